/*
 * A grammar symbol read from two consecutive entries: an integer index, then a name. It sorts by
 * that index.
 */
using System;

internal class Symbol : IComparable
{
    private GrammarReader reader;
    private int index;
    private string name;

    private Symbol()
    {
    }

    internal Symbol(GrammarReader Input)
    {
        reader = Input;
        // The order matters, because the reader hands out entries one after another: the index
        // comes first, then the name.
        index = Input.ReadIntegerEntry();
        name = Input.ReadStringEntry();
    }

    public int Index
    {
        get
        {
            return index;
        }
    }

    public string Name
    {
        get
        {
            return name;
        }
    }

    public int CompareTo(object obj)
    {
        // Throws InvalidCastException when obj is not a Symbol.
        return index.CompareTo(((Symbol)obj).index);
    }
}
