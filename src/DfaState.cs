/*
 * A scanner state read from a grammar record: its index, whether it accepts, the index of what it
 * accepts, and its outgoing edges. It keeps the reader so that AcceptSymbol resolves through the
 * reader's AcceptSymbols table at the time it is read rather than during construction.
 */
using System;

internal class DfaState : IComparable
{
    private DfaEdgeCollection edges;
    private GrammarReader reader;
    private int index;
    private bool isAcceptState;
    private int acceptIndex;

    private DfaState()
    {
    }

    /// <summary>
    /// Reads an integer, a boolean, an integer and an empty entry in that order, then one DfaEdge
    /// per remaining group of three entries.
    /// </summary>
    internal DfaState(GrammarReader Input, int EntryCount)
    {
        reader = Input;
        index = Input.ReadIntegerEntry();
        isAcceptState = Input.ReadBooleanEntry();
        acceptIndex = Input.ReadIntegerEntry();
        Input.ReadEmptyEntry();
        edges = new DfaEdgeCollection();
        // For example, EntryCount 11 gives (11-5)/3 = 2 edges. Integer division drops any
        // remainder, so 12 also gives 2, and each DfaEdge consumes three entries.
        for (int i = 0; i < (EntryCount - 5) / 3; i++)
        {
            edges.Add(new DfaEdge(Input));
        }
    }

    public int Index
    {
        get
        {
            return index;
        }
    }

    public bool IsAcceptState
    {
        get
        {
            return isAcceptState;
        }
    }

    public int AcceptIndex
    {
        get
        {
            return acceptIndex;
        }
    }

    public AcceptSymbol AcceptSymbol
    {
        get
        {
            // An accepting state with acceptIndex -1 also throws, so callers should check
            // IsAcceptState and AcceptIndex first.
            if (!IsAcceptState || acceptIndex == -1)
            {
                throw new Exception("This DFA State does not have an AcceptSymbol");
            }
            return reader.AcceptSymbols[acceptIndex];
        }
    }

    public DfaEdgeCollection Edges
    {
        get
        {
            return edges;
        }
    }

    public int CompareTo(object obj)
    {
        // Orders states by index; obj must be a DfaState.
        return index.CompareTo(((DfaState)obj).index);
    }
}
