/*
 * The record half of GrammarReader. A record is the byte 'M', an entry count (UInt16) and the
 * entries, each a type byte and its value: 'E' none, 'b' a byte, 'B' a byte 0 or 1, 'I' a signed
 * Int16, 'S' UTF-16 text ending in a zero unit. The first entry says what the record holds; the
 * tables of one kind come in the order of their indexes.
 */
internal partial class GrammarReader
{
    internal int ReadEntryCount()
    {
        return reader.ReadUInt16();
    }

    internal byte ReadByteEntry()
    {
        ReadEntryType('b');
        return reader.ReadByte();
    }

    internal bool ReadBooleanEntry()
    {
        ReadEntryType('B');
        return reader.ReadByte() == 1;
    }

    internal int ReadIntegerEntry()
    {
        ReadEntryType('I');
        return reader.ReadInt16();
    }

    internal string ReadStringEntry()
    {
        ReadEntryType('S');
        return ReadNullTerminatedString();
    }

    internal void ReadEmptyEntry()
    {
        ReadEntryType('E');
    }

    private void ReadEntryType(char type)
    {
        if (PeekByte() != type)
            throw new GrammarFormatException("The grammar file holds an entry of type " + PeekByte() + " where '" + type + "' was expected");
        reader.ReadByte();
    }

    private void ReadNextRecord()
    {
        GrammarRecord record = ReadRecord();
        switch (record.Kind)
        {
            case RecordKind.Parameters:
                properties = new PropertyTable(this, record.EntryCount);
                break;
            case RecordKind.InitialStates:
                initialStates = new IndexPair(this);
                break;
            case RecordKind.Symbol:
                Symbol symbol = new Symbol(this);
                symbols.Add(symbol);
                acceptSymbols.Add(new AcceptSymbol(symbol.Index, symbol.Name, (SymbolKind)ReadIntegerEntry()));
                break;
            case RecordKind.CharSet:
                if (charSets == null)
                    charSets = new CharSetTable();
                charSets.Add(new CharacterSet(this));
                break;
            case RecordKind.Rule:
                rules.Add(new GrammarRule(this, record.EntryCount));
                break;
            case RecordKind.DfaState:
                dfaStates.Add(new DfaState(this, record.EntryCount));
                break;
            case RecordKind.LalrState:
                lalrStates.Add(new LalrState(this, record.EntryCount));
                break;
            default:
                throw new GrammarFormatException("The grammar file contains an unknown record: " + record.Kind);
        }
    }
}
