/// <summary>
/// Splits a text into tokens by feeding its characters one at a time through an AutomatonWalker
/// over the grammar's DFA and keeping the longest prefix that ended in an accepting state. Tokens
/// handed back through PushToken are served before any new scanning, so a caller can read ahead and
/// return tokens. The SourceReader holds the only read position, which NextToken rewinds after
/// overshooting and which SkipPast moves directly.
/// </summary>
internal class Tokenizer
{
    /* Private Members */

    private GrammarReader grammarReader;
    private SourceReader reader;
    private AutomatonWalker walker;
    /// <summary>
    /// Pushed-back tokens come out last in, first out.
    /// </summary>
    private System.Collections.Stack pushedTokens;

    /* Constructors */

    private Tokenizer() { }

    internal Tokenizer(GrammarReader grammar, string Text)
    {
        pushedTokens = new System.Collections.Stack();
        grammarReader = grammar;
        reader = new SourceReader(Text);
        walker = new AutomatonWalker(grammar);
    }

    /* Methods */

    public TextPosition CurrentPosition
    {
        get { return reader.Position; }
    }

    public bool EndOfInput
    {
        get { return reader.EndOfInput; }
    }

    public void SkipPast(string text)
    {
        reader.SkipPast(text);
    }

    public Token2 NextToken()
    {
        if (pushedTokens.Count > 0)
            return (Token2)pushedTokens.Pop();
        // Each token must start from the DFA's initial state, not from where the previous token
        // left the walker.
        walker.Reset();
        if (this.EndOfInput)
            return new Token2(AcceptSymbol.EndOfFile, this.CurrentPosition.Clone(), "{EOF}");
        TextPosition start = this.CurrentPosition.Clone();
        TextPosition acceptPosition = null;
        DfaState acceptState = null;
        DfaState state = walker.Advance(reader.ReadChar());
        while (state != null)
        {
            if (state.IsAcceptState)
            {
                // A copy, like every Position the reader hands out, so later reads leave it as it is.
                acceptPosition = reader.Position.Clone();
                acceptState = state;
            }
            if (reader.EndOfInput)
            {
                state = null;
                break;
            }
            state = walker.Advance(reader.ReadChar());
        }
        if (acceptPosition != null)
        {
            // Gives back characters read past the last accept; e.g. for "12+" where "1" and "12"
            // accept and '+' has no edge, '+' was already read, so the position rewinds to index 2
            // and '+' starts the next token.
            reader.Position = acceptPosition;
            int length = acceptPosition.Index - start.Index;
            string text = reader.Substring(start.Index, length);
            return new Token2(acceptState.AcceptSymbol, start.Clone(), text);
        }
        // Nothing accepted, so the error token covers every character read, including the one
        // without an edge, which always moves the reader at least one character.
        int errorLength = reader.Position.Index - start.Index;
        string errorText = reader.Substring(start.Index, errorLength);
        return new Token2(AcceptSymbol.Error, start.Clone(), errorText);
    }

    public void PushToken(Token2 token)
    {
        pushedTokens.Push(token);
    }
}
