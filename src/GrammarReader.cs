/*
 * Reads a compiled grammar file through a BinaryReader. Load checks a UTF-16 header that must
 * start with "GOLD" and creates the empty tables. It then reads records one after another until
 * the stream ends, which fills the tables. The symbol, state and edge objects keep this reader and
 * resolve cross-references through its tables later, so the reader has to stay reachable while
 * they are used.
 */
using System;
using System.IO;
using System.Text;

internal partial class GrammarReader
{
    private BinaryReader reader;
    private PropertyTable properties;
    private CharSetTable charSets;
    private IndexPair initialStates;
    private SymbolCollection symbols;
    private RuleTable rules;
    private LalrStateTable lalrStates;
    private DfaStateCollection dfaStates;
    private AcceptSymbolTable acceptSymbols;

    public GrammarReader(Stream Input)
    {
        Load(Input);
    }

    public GrammarReader(string Filename)
    {
        // The file is closed as soon as Load returns, so everything must be read during
        // construction.
        using (FileStream stream = File.Open(Filename, FileMode.Open, FileAccess.Read))
        {
            Load(stream);
        }
    }

    public AcceptSymbolTable AcceptSymbols
    {
        get
        {
            return acceptSymbols;
        }
    }

    public DfaStateCollection DfaStates
    {
        get
        {
            return dfaStates;
        }
    }

    public LalrStateTable LalrStates
    {
        get
        {
            return lalrStates;
        }
    }

    public RuleTable Rules
    {
        get
        {
            return rules;
        }
    }

    public SymbolCollection Symbols
    {
        get
        {
            return symbols;
        }
    }

    public PropertyTable Properties
    {
        get
        {
            return properties;
        }
    }

    public IndexPair InitialStates
    {
        get
        {
            return initialStates;
        }
    }

    internal CharSetTable CharSets
    {
        get
        {
            return charSets;
        }
    }

    public Tokenizer CreateTokenizer(string text)
    {
        return new Tokenizer(this, text);
    }

    public GrammarRecord ReadRecord()
    {
        return new GrammarRecord(this);
    }

    internal byte PeekByte()
    {
        // Reads the raw byte and goes back to its place; ReadByte returns -1 at the end of the
        // stream, and the cast turns that into 255.
        long place = reader.BaseStream.Position;
        int value = reader.BaseStream.ReadByte();
        reader.BaseStream.Position = place;
        return (byte)value;
    }

    internal RecordKind ReadRecordKind()
    {
        // The cast does not check the byte, so a value outside RecordKind passes through
        // unchanged.
        return (RecordKind)reader.ReadByte();
    }

    private void Load(Stream input)
    {
        reader = new BinaryReader(input);
        string header = ReadNullTerminatedString();
        // Only the prefix is checked; anything after "GOLD" in the header is accepted.
        if (!header.StartsWith("GOLD"))
        {
            throw new GrammarFormatException("The grammar file contained an invalid header: " + header);
        }
        symbols = new SymbolCollection();
        rules = new RuleTable();
        lalrStates = new LalrStateTable();
        dfaStates = new DfaStateCollection();
        acceptSymbols = new AcceptSymbolTable();
        // AtEnd reads Position and Length, so the stream must support seeking.
        while (!AtEnd)
        {
            ReadNextRecord();
        }
    }

    private string ReadNullTerminatedString()
    {
        StringBuilder text = new StringBuilder();
        // Reads 16-bit units until a zero unit. Without a terminator, an EndOfStreamException is
        // thrown.
        ushort character = reader.ReadUInt16();
        while (character != 0)
        {
            text.Append((char)character);
            character = reader.ReadUInt16();
        }
        return text.ToString();
    }

    private bool AtEnd
    {
        get
        {
            return reader.BaseStream.Position >= reader.BaseStream.Length;
        }
    }
}
