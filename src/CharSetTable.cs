/*
 * The character sets that the scanner's edges test, each an explicit string of characters, kept in
 * the order of their indexes.
 */
using System.Collections;

internal class CharSetTable
{
    private ArrayList items = new ArrayList();

    public CharacterSet this[int index]
    {
        get { return (CharacterSet)items[index]; }
    }

    public int Count
    {
        get { return items.Count; }
    }

    public void Add(CharacterSet value)
    {
        items.Add(value);
    }
}

internal class CharacterSet
{
    private int index;
    private string characters;

    internal CharacterSet(GrammarReader Input)
    {
        index = Input.ReadIntegerEntry();
        characters = Input.ReadStringEntry();
    }

    public int Index
    {
        get { return index; }
    }

    public string Characters
    {
        get { return characters; }
    }
}
