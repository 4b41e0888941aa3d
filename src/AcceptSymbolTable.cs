/*
 * The AcceptSymbol of every grammar symbol, at the symbol's index; a DFA state's accept index
 * points here.
 */
using System.Collections;

internal class AcceptSymbolTable
{
    private ArrayList items = new ArrayList();

    public AcceptSymbol this[int index]
    {
        get { return (AcceptSymbol)items[index]; }
    }

    public int Count
    {
        get { return items.Count; }
    }

    public void Add(AcceptSymbol value)
    {
        items.Add(value);
    }
}
