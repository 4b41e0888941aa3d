/*
 * The start of one record of a grammar file: the record marker, the number of entries and the
 * first entry, a byte that says what the record holds. The entries after it are read by whatever
 * the record fills.
 */
internal enum RecordKind : byte
{
    Multi = 77, Parameters = 80, InitialStates = 73, Symbol = 83, CharSet = 67, Rule = 82, DfaState = 68, LalrState = 76
}

internal class GrammarRecord
{
    private RecordKind kind;
    private int entryCount;

    public GrammarRecord(GrammarReader Input)
    {
        if (Input.ReadRecordKind() != RecordKind.Multi)
            throw new GrammarFormatException("The grammar file contains an invalid record");
        entryCount = Input.ReadEntryCount();
        kind = (RecordKind)Input.ReadByteEntry();
    }

    public RecordKind Kind
    {
        get { return kind; }
    }

    /// <summary>
    /// Counts every entry of the record, the kind entry included.
    /// </summary>
    public int EntryCount
    {
        get { return entryCount; }
    }
}
