/*
 * A scanner transition read from three entries: a character-set index, a target state index and an
 * empty entry. Characters and Target resolve those indexes through the reader's tables each time
 * they are read.
 */
using System;

internal class DfaEdge : IComparable
{
    private GrammarReader reader;
    private int charSetIndex;
    private int targetIndex;

    private DfaEdge()
    {
    }

    internal DfaEdge(GrammarReader Input)
    {
        reader = Input;
        charSetIndex = Input.ReadIntegerEntry();
        targetIndex = Input.ReadIntegerEntry();
        // The empty entry is consumed so that the next read starts at the following edge.
        Input.ReadEmptyEntry();
    }

    public int CharSetIndex
    {
        get
        {
            return charSetIndex;
        }
    }

    public string Characters
    {
        get
        {
            // Looks up the reader's character-set table on every access, so that table must be
            // loaded before this is read.
            return reader.CharSets[charSetIndex].Characters;
        }
    }

    public int TargetIndex
    {
        get
        {
            return targetIndex;
        }
    }

    public DfaState Target
    {
        get
        {
            // Resolved through the reader on each access, so a target state that is read after
            // this edge still resolves.
            return reader.DfaStates[targetIndex];
        }
    }

    public int CompareTo(object obj)
    {
        // Edges compare by target index, not by character set.
        return targetIndex.CompareTo(((DfaEdge)obj).targetIndex);
    }
}
