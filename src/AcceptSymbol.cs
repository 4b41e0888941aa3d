/*
 * A grammar symbol as the scanner and parser see it: its index in the grammar's symbol table, its
 * name and its kind. EndOfFile and Error are symbols 0 and 1, which every grammar file holds.
 */
internal enum SymbolKind
{
    Nonterminal, Terminal, Noise, EndOfFile, CommentStart, CommentEnd, CommentLine, Error
}

internal class AcceptSymbol
{
    public static readonly AcceptSymbol EndOfFile = new AcceptSymbol(0, "EOF", SymbolKind.EndOfFile);
    public static readonly AcceptSymbol Error = new AcceptSymbol(1, "Error", SymbolKind.Error);

    private int index;
    private string name;
    private SymbolKind kind;

    public AcceptSymbol(int Index, string Name, SymbolKind Kind)
    {
        index = Index;
        name = Name;
        kind = Kind;
    }

    public int Index
    {
        get { return index; }
    }

    public string Name
    {
        get { return name; }
    }

    public SymbolKind Kind
    {
        get { return kind; }
    }
}
