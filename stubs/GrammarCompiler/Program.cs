/*
 * Stands in for the grammar compiler that turned the grammar text into KPF.cgt. Usage:
 * GrammarCompiler <grammar.grm> <output.cgt>. It reads parameters, character sets, terminals
 * (regular expressions) and rules, builds the scanner DFA itself, hands the LALR(1) tables to
 * bison (its XML report) and writes the records that GrammarReader reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

class GrammarCompiler
{
    const int Shift = 1, Reduce = 2, Goto = 3, Accept = 4;

    class Terminal { public string Name; public bool Literal; public int Kind; public int Start, End; }

    List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
    Dictionary<string, bool[]> sets = new Dictionary<string, bool[]>();
    List<Terminal> terminals = new List<Terminal>();
    List<string> nonterminals = new List<string>();
    List<KeyValuePair<string, List<string>>> rules = new List<KeyValuePair<string, List<string>>>();
    /// <summary>
    /// Starts as true, so a grammar without a "Case Sensitive" parameter is read case-sensitively,
    /// unlike GOLD Builder, where that parameter defaults to False. When it is false, only quoted
    /// text is widened to both letter cases, and character sets such as [abc] or {Letter} are not.
    /// </summary>
    bool caseSensitive = true;

    // NFA: epsilon moves, moves over a character set (index into setList), accepting terminal.
    List<List<int>> eps = new List<List<int>>();
    List<List<int[]>> moves = new List<List<int[]>>();
    List<int> accepts = new List<int>();
    List<bool[]> setList = new List<bool[]>();
    Dictionary<string, int> setIds = new Dictionary<string, int>();

    static int Main(string[] args)
    {
        try
        {
            GrammarCompiler compiler = new GrammarCompiler();
            compiler.Read(File.ReadAllLines(args[0]));
            compiler.Write(args[1]);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine((args.Length > 0 ? args[0] : "GrammarCompiler") + ": error: " + ex.Message);
            return 1;
        }
    }

    // ---- reading the grammar text ----

    static string StripComment(string line)
    {
        // Only the '!' line comment is stripped. GOLD grammars also allow !* ... *! block
        // comments; here "!*" just cuts the line like '!', and the lines inside the block are
        // still read as grammar text.
        char close = '\0';
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (close != '\0') { if (c == close) close = '\0'; }
            else if (c == '\'' || c == '"') close = c;
            else if (c == '[') close = ']';
            else if (c == '!') return line.Substring(0, i);
        }
        return line;
    }

    static List<string> Lex(string text)
    {
        List<string> tokens = new List<string>();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            int end;
            if (c == '{' || c == '[' || c == '<' || c == '\'' || c == '"')
            {
                char close = c == '{' ? '}' : c == '[' ? ']' : c == '<' ? '>' : c;
                end = text.IndexOf(close, i + 1);
                if (end < 0) throw new Exception("Missing " + close + " in: " + text);
                end++;
            }
            else if (char.IsLetterOrDigit(c) || c == '_')
            {
                end = i;
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            }
            else if (text.Substring(i).StartsWith("::=")) end = i + 3;
            else end = i + 1;
            tokens.Add(text.Substring(i, end - i));
            i = end;
        }
        return tokens;
    }

    void Read(string[] lines)
    {
        List<string> statements = new List<string>();
        foreach (string raw in lines)
        {
            string line = StripComment(raw).Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("|") && statements.Count > 0) statements[statements.Count - 1] += " " + line;
            else statements.Add(line);
        }
        List<string> ruleStatements = new List<string>();
        foreach (string statement in statements)
        {
            if (statement.StartsWith("<")) { ruleStatements.Add(statement); continue; }
            int eq = statement.IndexOf('=');
            if (eq < 0) throw new Exception("Not a definition: " + statement);
            string name = statement.Substring(0, eq).Trim(), body = statement.Substring(eq + 1).Trim();
            if (name.StartsWith("\""))
            {
                name = name.Trim('"');
                if (body.StartsWith("'")) body = body.Trim('\'');
                parameters.Add(new KeyValuePair<string, string>(name, body));
                if (name == "Case Sensitive") caseSensitive = body.ToLower() == "true";
            }
            else if (name.StartsWith("{")) sets[name] = SetExpression(Lex(body));
            else
            {
                // Only Whitespace and names ending in "Comment" get kind 2, and every other
                // terminal, including "Comment Start", "Comment End" and "Comment Line", is
                // written as kind 1. GOLD Builder gives those three the kinds 4, 5 and 6 that an
                // engine uses to handle comments.
                Terminal t = new Terminal { Name = name, Kind = name == "Whitespace" || name.EndsWith("Comment") ? 2 : 1 };
                List<string> tokens = Lex(body);
                int pos = 0;
                int[] fragment = Alternation(tokens, ref pos);
                if (pos != tokens.Count) throw new Exception("Unexpected " + tokens[pos] + " in " + name);
                AddTerminal(t, fragment);
            }
        }
        // Rules: <Head> ::= symbols | symbols ...; quoted symbols become literal terminals.
        foreach (string statement in ruleStatements)
        {
            List<string> tokens = Lex(statement);
            if (tokens.Count < 2 || tokens[1] != "::=") throw new Exception("Not a rule: " + statement);
            string head = tokens[0];
            if (!nonterminals.Contains(head)) nonterminals.Add(head);
            List<string> alternative = new List<string>();
            for (int i = 2; i <= tokens.Count; i++)
            {
                if (i == tokens.Count || tokens[i] == "|")
                {
                    rules.Add(new KeyValuePair<string, List<string>>(head, alternative));
                    alternative = new List<string>();
                    continue;
                }
                string symbol = tokens[i];
                if (symbol.StartsWith("'"))
                {
                    string text = symbol.Trim('\'');
                    if (!terminals.Any(t => t.Literal && t.Name == text))
                    {
                        int[] fragment = Literal(text);
                        AddTerminal(new Terminal { Name = text, Literal = true, Kind = 1 }, fragment);
                    }
                }
                alternative.Add(symbol);
            }
        }
    }

    void AddTerminal(Terminal t, int[] fragment)
    {
        t.Start = fragment[0];
        t.End = fragment[1];
        accepts[t.End] = terminals.Count;
        terminals.Add(t);
    }

    bool[] NamedSet(string name)
    {
        bool[] set = new bool[65536];
        // Only these six sets are predefined. GOLD Builder predefines more, such as {Printable},
        // {Alphanumeric}, {Space} and {HT}, so a grammar that uses one of those without defining
        // it stops here with "Unknown set".
        for (int c = 1; c < 65536; c++)
        {
            char ch = (char)c;
            switch (name)
            {
                case "{All}": set[c] = true; break;
                case "{Letter}": set[c] = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z'); break;
                case "{Digit}": set[c] = ch >= '0' && ch <= '9'; break;
                case "{Whitespace}": set[c] = char.IsWhiteSpace(ch); break;
                case "{CR}": set[c] = ch == '\r'; break;
                case "{LF}": set[c] = ch == '\n'; break;
                default:
                    if (!sets.ContainsKey(name)) throw new Exception("Unknown set " + name);
                    return sets[name];
            }
        }
        return set;
    }

    bool[] SetAtom(string token)
    {
        if (token.StartsWith("{")) return NamedSet(token);
        bool[] set = new bool[65536];
        foreach (char c in token.Substring(1, token.Length - 2)) set[c] = true;
        return set;
    }

    bool[] SetExpression(List<string> tokens)
    {
        bool[] result = (bool[])SetAtom(tokens[0]).Clone();
        for (int i = 1; i + 1 < tokens.Count; i += 2)
        {
            bool[] operand = SetAtom(tokens[i + 1]);
            for (int c = 0; c < 65536; c++)
                result[c] = tokens[i] == "+" ? result[c] || operand[c] : result[c] && !operand[c];
        }
        return result;
    }

    // ---- regular expressions to NFA fragments {start, end} ----

    int NewState()
    {
        eps.Add(new List<int>());
        moves.Add(new List<int[]>());
        accepts.Add(-1);
        return eps.Count - 1;
    }

    int SetId(bool[] set)
    {
        StringBuilder key = new StringBuilder();
        for (int c = 0; c < 65536; c++) if (set[c]) key.Append((char)c);
        int id;
        if (!setIds.TryGetValue(key.ToString(), out id))
        {
            id = setList.Count;
            setList.Add(set);
            setIds[key.ToString()] = id;
        }
        return id;
    }

    int[] Atom(bool[] set)
    {
        int a = NewState(), b = NewState();
        moves[a].Add(new int[] { SetId(set), b });
        return new int[] { a, b };
    }

    int[] Literal(string text)
    {
        int start = NewState(), end = start;
        foreach (char c in text)
        {
            bool[] set = new bool[65536];
            set[c] = true;
            if (!caseSensitive) { set[char.ToUpperInvariant(c)] = true; set[char.ToLowerInvariant(c)] = true; }
            int next = NewState();
            moves[end].Add(new int[] { SetId(set), next });
            end = next;
        }
        return new int[] { start, end };
    }

    int[] Alternation(List<string> tokens, ref int pos)
    {
        int[] first = Sequence(tokens, ref pos);
        if (pos >= tokens.Count || tokens[pos] != "|") return first;
        int start = NewState(), end = NewState();
        eps[start].Add(first[0]);
        eps[first[1]].Add(end);
        while (pos < tokens.Count && tokens[pos] == "|")
        {
            pos++;
            int[] next = Sequence(tokens, ref pos);
            eps[start].Add(next[0]);
            eps[next[1]].Add(end);
        }
        return new int[] { start, end };
    }

    int[] Sequence(List<string> tokens, ref int pos)
    {
        int[] result = null;
        while (pos < tokens.Count && tokens[pos] != "|" && tokens[pos] != ")")
        {
            string token = tokens[pos++];
            int[] item;
            if (token == "(")
            {
                item = Alternation(tokens, ref pos);
                if (pos >= tokens.Count || tokens[pos++] != ")") throw new Exception("Missing )");
            }
            else if (token.StartsWith("'")) item = Literal(token.Substring(1, token.Length - 2));
            else if (token.StartsWith("{") || token.StartsWith("[")) item = Atom(SetAtom(token));
            else throw new Exception("Unexpected " + token + " in a terminal");
            if (pos < tokens.Count && (tokens[pos] == "*" || tokens[pos] == "+" || tokens[pos] == "?"))
            {
                string op = tokens[pos++];
                int start = NewState(), end = NewState();
                eps[start].Add(item[0]);
                eps[item[1]].Add(end);
                if (op != "+") eps[start].Add(end);
                if (op != "?") eps[item[1]].Add(item[0]);
                item = new int[] { start, end };
            }
            if (result == null) result = item;
            else
            {
                eps[result[1]].Add(item[0]);
                result = new int[] { result[0], item[1] };
            }
        }
        if (result == null)
        {
            int s = NewState();
            result = new int[] { s, s };
        }
        return result;
    }

    // ---- scanner DFA ----

    int[] Closure(IEnumerable<int> states)
    {
        HashSet<int> seen = new HashSet<int>(states);
        Stack<int> work = new Stack<int>(seen);
        while (work.Count > 0)
            foreach (int next in eps[work.Pop()])
                if (seen.Add(next)) work.Push(next);
        int[] result = seen.ToArray();
        Array.Sort(result);
        return result;
    }

    // Builds the DFA; each state is {accepted symbol or -1, edges as (char set string, target)}.
    List<KeyValuePair<int, List<KeyValuePair<string, int>>>> BuildDfa()
    {
        // Split the characters into classes that every character set either holds whole or not at all.
        int[] classOf = new int[65536];
        int classCount = 1;
        foreach (bool[] set in setList)
        {
            Dictionary<int, int> split = new Dictionary<int, int>();
            for (int c = 1; c < 65536; c++)
            {
                int key = classOf[c] * 2 + (set[c] ? 1 : 0);
                int id;
                if (!split.TryGetValue(key, out id)) split[key] = id = split.Count + 1;
                classOf[c] = id;
            }
            classCount = split.Count + 1;
        }
        List<int>[] classChars = new List<int>[classCount];
        for (int k = 0; k < classCount; k++) classChars[k] = new List<int>();
        for (int c = 1; c < 65536; c++) classChars[classOf[c]].Add(c);
        List<int>[] classesOfSet = new List<int>[setList.Count];
        for (int s = 0; s < setList.Count; s++)
        {
            classesOfSet[s] = new List<int>();
            for (int k = 0; k < classCount; k++)
                if (classChars[k].Count > 0 && setList[s][classChars[k][0]]) classesOfSet[s].Add(k);
        }

        int root = NewState();
        foreach (Terminal t in terminals) eps[root].Add(t.Start);
        List<int[]> dfaSets = new List<int[]>();
        Dictionary<string, int> dfaIndex = new Dictionary<string, int>();
        var dfa = new List<KeyValuePair<int, List<KeyValuePair<string, int>>>>();
        Func<int[], int> find = delegate (int[] key)
        {
            string name = string.Join(",", key);
            int index;
            if (!dfaIndex.TryGetValue(name, out index))
            {
                dfaIndex[name] = index = dfaSets.Count;
                dfaSets.Add(key);
            }
            return index;
        };
        find(Closure(new int[] { root }));
        for (int d = 0; d < dfaSets.Count; d++)
        {
            SortedDictionary<int, HashSet<int>> targets = new SortedDictionary<int, HashSet<int>>();
            List<int> accepted = new List<int>();
            foreach (int n in dfaSets[d])
            {
                if (accepts[n] >= 0) accepted.Add(accepts[n]);
                foreach (int[] move in moves[n])
                    foreach (int k in classesOfSet[move[0]])
                    {
                        if (!targets.ContainsKey(k)) targets[k] = new HashSet<int>();
                        targets[k].Add(move[1]);
                    }
            }
            SortedDictionary<int, List<int>> charsByTarget = new SortedDictionary<int, List<int>>();
            foreach (KeyValuePair<int, HashSet<int>> target in targets)
            {
                int to = find(Closure(target.Value));
                if (!charsByTarget.ContainsKey(to)) charsByTarget[to] = new List<int>();
                charsByTarget[to].AddRange(classChars[target.Key]);
            }
            // A keyword or operator wins over a terminal defined by a pattern that reads the same text.
            List<int> literals = accepted.Where(t => terminals[t].Literal).Distinct().ToList();
            List<int> winners = literals.Count > 0 ? literals : accepted.Distinct().ToList();
            if (winners.Count > 1)
                throw new Exception("Terminals " + string.Join(", ", winners.Select(t => terminals[t].Name)) + " accept the same text");
            var edges = new List<KeyValuePair<string, int>>();
            foreach (KeyValuePair<int, List<int>> edge in charsByTarget)
            {
                edge.Value.Sort();
                edges.Add(new KeyValuePair<string, int>(new string(edge.Value.Select(c => (char)c).ToArray()), edge.Key));
            }
            dfa.Add(new KeyValuePair<int, List<KeyValuePair<string, int>>>(winners.Count == 1 ? winners[0] + 2 : -1, edges));
        }
        return dfa;
    }

    // ---- LALR(1) tables from bison ----

    List<List<int[]>> BuildLalr(List<int[]> table, int start)
    {
        string folder = Path.Combine(Path.GetTempPath(), "grammarcompiler-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            StringBuilder y = new StringBuilder("%expect 0\n%define lr.default-reduction accepting\n%start N" + start + "\n");
            int firstRule = 2 + terminals.Count;
            foreach (int t in table.SelectMany(r => r.Skip(1)).Where(s => s < firstRule).Distinct()) y.Append("%token T" + t + "\n");
            y.Append("%%\n");
            foreach (int[] rule in table)
            {
                y.Append("N" + rule[0] + ":");
                foreach (int symbol in rule.Skip(1)) y.Append(symbol < firstRule ? " T" : " N").Append(symbol);
                y.Append(rule.Length == 1 ? " %empty ;\n" : " ;\n");
            }
            File.WriteAllText(Path.Combine(folder, "grammar.y"), y.ToString());
            ProcessStartInfo info = new ProcessStartInfo("bison", "--xml=grammar.xml -o grammar.c grammar.y");
            info.WorkingDirectory = folder;
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            Process bison = Process.Start(info);
            string errors = bison.StandardError.ReadToEnd();
            bison.WaitForExit();
            if (bison.ExitCode != 0) throw new Exception("bison failed:\n" + errors);

            XmlDocument report = new XmlDocument();
            report.Load(Path.Combine(folder, "grammar.xml"));
            var states = new List<List<int[]>>();
            foreach (XmlElement state in report.SelectNodes("//automaton/state"))
            {
                var actions = new List<int[]>();
                foreach (XmlElement transition in state.SelectNodes("actions/transitions/transition"))
                {
                    string symbol = transition.GetAttribute("symbol");
                    int target = int.Parse(transition.GetAttribute("state"));
                    if (symbol == "$end") actions.Add(new int[] { 0, Accept, 0 });
                    else actions.Add(new int[] { int.Parse(symbol.Substring(1)), transition.GetAttribute("type") == "shift" ? Shift : Goto, target });
                }
                foreach (XmlElement reduction in state.SelectNodes("actions/reductions/reduction"))
                {
                    string symbol = reduction.GetAttribute("symbol"), rule = reduction.GetAttribute("rule");
                    if (rule == "accept" || reduction.GetAttribute("enabled") != "true") continue;
                    if (symbol == "$default") throw new Exception("Unexpected default reduction in state " + state.GetAttribute("number"));
                    actions.Add(new int[] { symbol == "$end" ? 0 : int.Parse(symbol.Substring(1)), Reduce, int.Parse(rule) - 1 });
                }
                states.Add(actions);
            }
            return states;
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    // Index of <Rule>, 'literal' or terminal name: 0 end of file, 1 error, the terminals, the rules' heads.
    int SymbolIndex(string name)
    {
        if (name.StartsWith("<"))
        {
            int n = nonterminals.IndexOf(name);
            if (n < 0) throw new Exception("Rule " + name + " is used but not defined");
            return 2 + terminals.Count + n;
        }
        bool literal = name.StartsWith("'");
        int t = terminals.FindIndex(x => x.Literal == literal && x.Name == (literal ? name.Substring(1, name.Length - 2) : name));
        if (t < 0) throw new Exception("Terminal " + name + " is used but not defined");
        return t + 2;
    }

    // ---- writing the table file ----

    BinaryWriter output;

    void Entry(object value)
    {
        if (value == null) output.Write((byte)'E');
        else if (value is bool) { output.Write((byte)'B'); output.Write((byte)((bool)value ? 1 : 0)); }
        else if (value is int)
        {
            int number = (int)value;
            if (number < short.MinValue || number > short.MaxValue) throw new Exception("Table too large");
            output.Write((byte)'I');
            output.Write((short)number);
        }
        else
        {
            output.Write((byte)'S');
            WriteString((string)value);
        }
    }

    void WriteString(string text)
    {
        foreach (char c in text) output.Write((ushort)c);
        output.Write((ushort)0);
    }

    void Record(char kind, List<object> entries)
    {
        output.Write((byte)'M');
        output.Write((ushort)(entries.Count + 1));
        output.Write((byte)'b');
        output.Write((byte)kind);
        foreach (object entry in entries) Entry(entry);
    }

    void Write(string path)
    {
        List<int[]> table = rules.Select(r => new[] { r.Key }.Concat(r.Value).Select(SymbolIndex).ToArray()).ToList();
        int start = SymbolIndex(parameters.First(p => p.Key == "Start Symbol").Value);
        var dfa = BuildDfa();
        var lalr = BuildLalr(table, start);

        using (output = new BinaryWriter(File.Create(path)))
        {
            // The header text differs from the "GOLD Parser Tables/v1.0" that GOLD Builder writes
            // at the start of its table files.
            WriteString("GOLD table file written by the grammar compiler stand-in");
            List<object> entries = new List<object>();
            foreach (KeyValuePair<string, string> parameter in parameters) { entries.Add(parameter.Key); entries.Add(parameter.Value); }
            Record('P', entries);
            // Both initial states are fixed at 0 rather than looked up. The first DFA state is the
            // closure of the root, which BuildDfa registers first, and bison numbers its start
            // state 0.
            Record('I', new List<object> { 0, 0 });
            Record('S', new List<object> { 0, "EOF", 3 });
            Record('S', new List<object> { 1, "Error", 7 });
            for (int t = 0; t < terminals.Count; t++) Record('S', new List<object> { t + 2, terminals[t].Name, terminals[t].Kind });
            for (int n = 0; n < nonterminals.Count; n++)
                Record('S', new List<object> { 2 + terminals.Count + n, nonterminals[n].Trim('<', '>'), 0 });
            List<string> charSets = dfa.SelectMany(d => d.Value.Select(e => e.Key)).Distinct().ToList();
            for (int c = 0; c < charSets.Count; c++) Record('C', new List<object> { c, charSets[c] });
            for (int r = 0; r < rules.Count; r++)
            {
                entries = new List<object> { r, table[r][0], null };
                foreach (int symbol in table[r].Skip(1)) entries.Add(symbol);
                Record('R', entries);
            }
            for (int d = 0; d < dfa.Count; d++)
            {
                entries = new List<object> { d, dfa[d].Key >= 0, dfa[d].Key, null };
                foreach (KeyValuePair<string, int> edge in dfa[d].Value)
                    entries.AddRange(new object[] { charSets.IndexOf(edge.Key), edge.Value, null });
                Record('D', entries);
            }
            for (int l = 0; l < lalr.Count; l++)
            {
                entries = new List<object> { l, null };
                foreach (int[] action in lalr[l]) entries.AddRange(new object[] { action[0], action[1], action[2], null });
                Record('L', entries);
            }
        }
    }
}
