/*
 * The parser's LALR states in the order of their indexes. A state is read as its index, an empty
 * entry, then per action a symbol, the action's kind, its target (a state or, for a reduction, a
 * rule) and an empty entry.
 */
using System.Collections;

internal enum LalrActionKind
{
    Shift = 1, Reduce = 2, Goto = 3, Accept = 4
}

internal class LalrStateTable
{
    private ArrayList items = new ArrayList();

    public LalrState this[int index]
    {
        get { return (LalrState)items[index]; }
    }

    public int Count
    {
        get { return items.Count; }
    }

    public void Add(LalrState value)
    {
        items.Add(value);
    }
}

internal class LalrState
{
    private int index;
    private SortedList actions = new SortedList();

    internal LalrState(GrammarReader Input, int EntryCount)
    {
        index = Input.ReadIntegerEntry();
        Input.ReadEmptyEntry();
        for (int i = 0; i < (EntryCount - 3) / 4; i++)
        {
            int symbol = Input.ReadIntegerEntry();
            LalrActionKind kind = (LalrActionKind)Input.ReadIntegerEntry();
            actions[symbol] = new LalrAction(symbol, kind, Input.ReadIntegerEntry());
            Input.ReadEmptyEntry();
        }
    }

    public int Index
    {
        get { return index; }
    }

    /// <summary>
    /// The action on a symbol, or null when the symbol cannot come next in this state.
    /// </summary>
    public LalrAction this[int symbol]
    {
        get { return (LalrAction)actions[symbol]; }
    }

    /// <summary>
    /// In the order of their symbols.
    /// </summary>
    public ICollection Actions
    {
        get { return actions.Values; }
    }
}

internal class LalrAction
{
    private int symbol;
    private LalrActionKind kind;
    private int target;

    public LalrAction(int Symbol, LalrActionKind Kind, int Target)
    {
        symbol = Symbol;
        kind = Kind;
        target = Target;
    }

    public int Symbol
    {
        get { return symbol; }
    }

    public LalrActionKind Kind
    {
        get { return kind; }
    }

    public int Target
    {
        get { return target; }
    }
}
