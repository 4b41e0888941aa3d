/*
 * The grammar's rules in the order of their indexes. A rule is read as its index, its head symbol,
 * an empty entry and one symbol index per symbol of its right side.
 */
using System.Collections;

internal class RuleTable
{
    private ArrayList items = new ArrayList();

    public GrammarRule this[int index]
    {
        get { return (GrammarRule)items[index]; }
    }

    public int Count
    {
        get { return items.Count; }
    }

    public void Add(GrammarRule value)
    {
        items.Add(value);
    }
}

internal class GrammarRule
{
    private int index;
    private int head;
    private int[] symbols;

    internal GrammarRule(GrammarReader Input, int EntryCount)
    {
        index = Input.ReadIntegerEntry();
        head = Input.ReadIntegerEntry();
        Input.ReadEmptyEntry();
        symbols = new int[EntryCount - 4];
        for (int i = 0; i < symbols.Length; i++)
            symbols[i] = Input.ReadIntegerEntry();
    }

    public int Index
    {
        get { return index; }
    }

    public int Head
    {
        get { return head; }
    }

    public int[] Symbols
    {
        get { return symbols; }
    }
}
