/*
 * Parses a text with the grammar's LALR tables over the Tokenizer's tokens and builds the tree of
 * SourceNode objects. Noise tokens and the line ends before the first token are dropped. A rule
 * whose right side is a single nonterminal makes no node of its own (except the rules named in the
 * grammar's "Trim Exempt" parameter), and a left-recursive rule puts its items side by side in one
 * node. Text that does not fit the grammar raises a NodeException at the offending token.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;

internal class LalrParser
{
    private GrammarReader grammar;
    /// <summary>
    /// Names of rule heads whose single-nonterminal rules still get a node of their own; Reduce
    /// checks them against head.Name.
    /// </summary>
    private ArrayList trimExempt;

    public LalrParser(GrammarReader Grammar)
    {
        grammar = Grammar;
        trimExempt = new ArrayList();
        string exempt = grammar.Properties != null ? grammar.Properties["Trim Exempt"] : null;
        if (exempt != null)
        {
            // Example: a parameter "<Statement> <Expr>" adds Statement and Expr, without the angle
            // brackets.
            foreach (Match match in Regex.Matches(exempt, "<([^>]*)>"))
                trimExempt.Add(match.Groups[1].Value);
        }
    }

    public SourceNode Parse(string Text)
    {
        Tokenizer tokenizer = grammar.CreateTokenizer(Text);
        Stack states = new Stack();
        Stack nodes = new Stack();
        // The states stack starts with this state and no node, so it always holds one entry more
        // than the nodes stack.
        states.Push(grammar.InitialStates.Second);
        Token2 token = NextToken(tokenizer, true);
        while (true)
        {
            LalrState state = grammar.LalrStates[(int)states.Peek()];
            LalrAction action = state[token.Symbol.Index];
            // No action means this token cannot come next in the current state.
            if (action == null)
                throw SyntaxError(token, state);
            if (action.Kind == LalrActionKind.Accept)
                return (SourceNode)nodes.Pop();
            if (action.Kind == LalrActionKind.Shift)
            {
                states.Push(action.Target);
                nodes.Push(new SourceNode(token));
                token = NextToken(tokenizer, false);
                continue;
            }
            // A reduction pops one state and one node per right-side symbol, filling children from
            // the end so they keep the rule's order, then takes the goto on the rule's head from
            // the state that is uncovered.
            GrammarRule rule = grammar.Rules[action.Target];
            SourceNode[] children = new SourceNode[rule.Symbols.Length];
            for (int i = children.Length - 1; i >= 0; i--)
            {
                states.Pop();
                children[i] = (SourceNode)nodes.Pop();
            }
            // The next token's position is handed to the new node, so it knows where the text
            // after it begins.
            nodes.Push(Reduce(rule, children, token.Position));
            states.Push(grammar.LalrStates[(int)states.Peek()][rule.Head].Target);
        }
    }

    private Token2 NextToken(Tokenizer tokenizer, bool first)
    {
        Token2 token = tokenizer.NextToken();
        // Noise is skipped everywhere, NewLine only before the first token, so blank lines at the
        // start of a program never reach the parser.
        while (token.Symbol.Kind == SymbolKind.Noise || (first && token.Symbol.Name == "NewLine"))
            token = tokenizer.NextToken();
        return token;
    }

    private SourceNode Reduce(GrammarRule rule, SourceNode[] children, TextPosition next)
    {
        AcceptSymbol head = grammar.AcceptSymbols[rule.Head];
        // Example: for a rule like <Value> ::= <Number>, the Number node is passed up unchanged
        // unless Value is trim exempt.
        if (children.Length == 1 && grammar.AcceptSymbols[rule.Symbols[0]].Kind == SymbolKind.Nonterminal && !trimExempt.Contains(head.Name))
            return children[0];
        ParseNodeList list = new ParseNodeList();
        for (int i = 0; i < children.Length; i++)
        {
            // Left recursion flattens: for <List> ::= <List> ',' <Item>, the children of the
            // earlier List node go in front, so three items end up as siblings of one node rather
            // than nested; at i == 0 the list is still empty, so the insert places them first.
            if (i == 0 && rule.Symbols[0] == rule.Head && children[0].Name == head.Name)
                list.InsertRange(0, children[0].Children);
            else
                list.Add(children[i]);
        }
        return new SourceNode(head, list, next);
    }

    private NodeException SyntaxError(Token2 token, LalrState state)
    {
        // The tokenizer gives text that no DFA state accepts the Error symbol, which is reported
        // as unrecognized rather than unexpected.
        if (token.Symbol.Kind == SymbolKind.Error)
            return new NodeException(string.Format(Localizer.GetString("Error.UnrecognizedText", "Unrecognized text: {0}"), token.Text.Trim()), new SourceNode(token));
        StringBuilder expected = new StringBuilder();
        // Lists the symbol of every non-Goto action in symbol order, because Actions comes from a
        // SortedList; Goto actions are on nonterminals and are left out.
        foreach (LalrAction action in state.Actions)
        {
            if (action.Kind == LalrActionKind.Goto)
                continue;
            if (expected.Length > 0)
                expected.Append(", ");
            expected.Append(Describe(grammar.AcceptSymbols[action.Symbol], null));
        }
        string message = Localizer.GetString("Error.SyntaxError", "Syntax error: {0} was not expected here. Expected: {1}");
        return new NodeException(string.Format(message, Describe(token.Symbol, token.Text), expected), new SourceNode(token));
    }

    private static string Describe(AcceptSymbol symbol, string text)
    {
        // Example: symbol Identifier with no text gives Identifier; symbol ( with no text gives
        // '('; a token with text x gives 'x'.
        if (symbol.Kind == SymbolKind.EndOfFile)
            return Localizer.GetString("Syntax.EndOfFile", "end of file");
        if (symbol.Name == "NewLine")
            return Localizer.GetString("Syntax.EndOfLine", "end of line");
        if (text == null && Regex.IsMatch(symbol.Name, "[A-Za-z]"))
            return symbol.Name;
        return "'" + (text ?? symbol.Name) + "'";
    }
}
