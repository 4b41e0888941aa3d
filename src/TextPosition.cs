/*
 * A place in a source text: the character index, the line and the column, all counted from 0. The
 * reader moves one object along as it reads, so keepers of a place take a Clone.
 */
internal class TextPosition
{
    private int index;
    private int line;
    private int column;

    public TextPosition(int Index, int Line, int Column)
    {
        index = Index;
        line = Line;
        column = Column;
    }

    public int Index
    {
        get { return index; }
    }

    public int Line
    {
        get { return line; }
    }

    public int Column
    {
        get { return column; }
    }

    public void NextLine()
    {
        index++;
        line++;
        column = 0;
    }

    public void NextColumn()
    {
        index++;
        column++;
    }

    public TextPosition Clone()
    {
        return new TextPosition(index, line, column);
    }
}
