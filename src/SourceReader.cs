/// <summary>
/// Holds the whole text in a buffer with one mutable TextPosition that every read advances in
/// place, starting a new line on '\n' and moving a column otherwise. Position hands out and takes
/// copies, so callers rewind by assigning a Position they read earlier.
/// </summary>
internal class SourceReader
{
    /* Private Members */

    private System.Text.StringBuilder buffer;
    private TextPosition position;
    private int length;

    /* Constructors */

    private SourceReader() { }

    public SourceReader(string Text)
    {
        buffer = new System.Text.StringBuilder(Text);
        position = new TextPosition(0, 0, 0);
        length = buffer.Length;
    }

    /* Methods */

    public bool EndOfInput
    {
        // An index equal to the length means end; PeekChar and ReadChar throw EndOfStreamException
        // there.
        get { return position.Index >= length; }
    }

    public TextPosition Position
    {
        get { return position.Clone(); }
        set { position = value.Clone(); }
    }

    public string Substring(int start, int count)
    {
        return buffer.ToString(start, count);
    }

    public char PeekChar()
    {
        if (this.EndOfInput)
            throw new System.IO.EndOfStreamException("Attempted to read past the end of the input stream");
        return buffer[position.Index];
    }

    public char ReadChar()
    {
        if (this.EndOfInput)
            throw new System.IO.EndOfStreamException("Attempted to read past the end of the input stream");
        char c = buffer[position.Index];
        if (c == '\n')
            position.NextLine();
        else
            position.NextColumn();
        return c;
    }

    public void SkipPast(string text)
    {
        // Counts how many characters of text have matched so far; after a partial match fails, the
        // reader rewinds to one past the partial match's start, so overlaps are retried. E.g.
        // "aab" in "aaab": "aa" matches at 0, 'a' fails, the scan resumes at 1 and matches there.
        // Without a match, the reader ends at end of input.
        int matched = 0;
        int textLength = text.Length;
        TextPosition matchStart = null;
        while (!this.EndOfInput)
        {
            TextPosition before = position.Clone();
            if (this.ReadChar() == text[matched])
            {
                if (matched == 0)
                    matchStart = before;
                matched++;
                if (matched == textLength)
                {
                    // Leaves the reader at the start of the match, not past it.
                    position = matchStart;
                    return;
                }
            }
            else
            {
                if (matched > 0)
                {
                    position = matchStart;
                    this.ReadChar();
                }
                matched = 0;
            }
        }
    }
}
