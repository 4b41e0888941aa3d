/// <summary>
/// A pair of integers read in order from two consecutive grammar entries, first then second, and
/// exposed read-only.
/// </summary>
internal class IndexPair
{
    private int first;
    private int second;

    private IndexPair()
    {
    }

    internal IndexPair(GrammarReader Input)
    {
        first = Input.ReadIntegerEntry();
        second = Input.ReadIntegerEntry();
    }

    public int First
    {
        get
        {
            return first;
        }
    }

    public int Second
    {
        get
        {
            return second;
        }
    }
}
