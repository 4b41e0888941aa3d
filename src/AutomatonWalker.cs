/// <summary>
/// Keeps one current state in the grammar's DFA and moves it along the first edge whose character
/// set contains the given character. Reset returns to the initial state looked up at construction,
/// and the tokenizer calls it before every token.
/// </summary>
internal class AutomatonWalker
{
    /* Private Members */

    private GrammarReader grammarReader;
    private DfaState startState;
    private DfaState currentState;

    /* Constructors */

    private AutomatonWalker() { }

    public AutomatonWalker(GrammarReader grammar)
    {
        grammarReader = grammar;
        startState = grammar.DfaStates[grammar.InitialStates.First];
        Reset();
    }

    /* Methods */

    public DfaState CurrentState
    {
        get { return this.currentState; }
    }

    public void Reset()
    {
        this.currentState = startState;
    }

    public DfaState Advance(char c)
    {
        DfaEdge edge = FindEdge(c);
        // With no matching edge, currentState is left unchanged.
        if (edge == null)
            return null;
        this.currentState = edge.Target;
        return this.currentState;
    }

    private DfaEdge FindEdge(char c)
    {
        foreach (DfaEdge edge in this.currentState.Edges)
        {
            if (edge.Characters.IndexOf(c) != -1)
                return edge;
        }
        return null;
    }
}
