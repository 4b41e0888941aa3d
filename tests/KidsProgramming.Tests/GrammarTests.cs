using System;
using System.Collections;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Xunit;

public class GrammarTests {
	/// <summary>
	/// A full program with structures, initialized globals, arrays, functions, loops, Select Case
	/// and string escapes. The file test requires its Main to compile to more than ten statements.
	/// </summary>
	private const string Sample1 = @"// Sample 1: structures, globals, arrays, functions, loops, Select Case, escapes
Program Scoreboard

Structure Player
    Name As String
    Scores As Int[3]
    Average As Decimal
End Structure

Structure Team
    Title As String
    Leader As Player
End Structure

Var Greeting As String = ""Hello,\x20world!\x0A""
Var Quote As String = ""She said \""go\"".""
Var Limits As Int[] = {10, 20, 30}
Var Roster As Player[4]
Define MaxRounds As Int = 3
Var Finished As Bool = False

Function Sum(a As Int, b As Int) As Int
    Var total As Int = 0
    total = a + b
    Return total
End Function

Function Grade(points As Int) As String
    Var letter As String = ""?""
    If points >= 90 Then
        letter = ""A""
    Else
        If points >= 75 Then
            letter = ""B""
        Else
            letter = ""C""
        End If
    End If
    Return letter
End Function

Method ShowPlayer(p As Player)
    ConsoleWriteLine(p.Name + "": "" + Grade(p.Scores[1]))
End Method

Method Main()
    Var i As Int
    Var j As Int = 1
    Var best As Int = 0
    Var p As Player
    Var t As Team
    Var message As String
    ShowConsole()
    ClearConsole()
    ConsoleWrite(Greeting)
    ConsoleWriteLine(Quote)
    p.Name = ""Ann""
    For i = 1 To MaxRounds Step 1
        p.Scores[i] = Sum(i * 10, 55)
    End For
    t.Title = ""Blue""
    t.Leader.Name = ""Bob""
    t.Leader.Scores[2] = 88
    For i = 1 To 9 Step 2
        best = best + i Mod 4
    End For
    While j <= ArrayLength(Limits) And Not Finished
        If Limits[j] > 15 Or j = 1 Then
            best = best + Limits[j]
        End If
        j = j + 1
    End While
    Select Grade(best)
        Case ""A""
            message = ""top""
        End Case
        Case ""B""
            message = ""good""
        End Case
        Case Else
            message = ""keep going""
        End Case
    End Select
    ShowPlayer(p)
    PrintLine(""Best: "" + best + "" ("" + message + "")"")
    Finished = True
    Roster[1] = p
End Method

End Program";

	/// <summary>
	/// Covers drawing calls, decimals, nested structures, array parameters, the counted Loop, key
	/// polling and keywords in mixed case such as "while", "IF" and "end WHILE".
	/// </summary>
	private const string Sample2 = @"/* Sample 2: drawing, decimals, nested structures, array parameters,
   the counted Loop, key handling and mixed-case keywords */
Program Shapes

Structure Point
    X As Int
    Y As Int
End Structure

Structure Ring
    Center As Point
    Radius As Decimal
End Structure

Var Origin As Point
Var Rings As Ring[3]
Var Palette As Int[] = {Red, Green, Blue}
Var Speed As Decimal = 2.5

Function Distance(a As Point, b As Point) As Decimal
    Var dx As Int
    Var dy As Int
    dx = a.X - b.X
    dy = a.Y - b.Y
    Return Sqrt(dx * dx + dy * dy)
End Function

Function Largest(values As Int[]) As Int
    Var k As Int
    Var biggest As Int = 0
    For k = 1 To ArrayLength(values)
        If values[k] > biggest Then
            biggest = values[k]
        End If
    End For
    Return biggest
End Function

Method DrawRing(r As Ring, shade As Int)
    Color(shade)
    MoveTo(r.Center.X, r.Center.Y)
    Circle(r.Radius * 2, False)
End Method

Method Main()
    Var n As Int = 0
    Var key As String = """"
    Var total As Decimal = 0.0
    Var sizes As Int[] = {3, 9, 4}
    Var label As String
    SetScreenSize(400, 300)
    Clear(White)
    PenWidth(2)
    Origin.X = 200
    Origin.Y = 150
    Loop 3
        n = n + 1
        Rings[n].Center.X = Origin.X + (n - 1) * 40
        Rings[n].Center.Y = Origin.Y
        Rings[n].Radius = Speed * n
        DrawRing(Rings[n], Palette[n])
    End Loop
    total = Distance(Rings[1].Center, Rings[3].Center) / 2.0
    label = FormatString(""{0:F2}"", total)
    Select Largest(sizes)
        Case 9
            Trace(""largest is nine"")
        End Case
        Case (4 + 5 * 2)
            Trace(""unexpected"")
        End Case
    End Select
    n = 0
    while n < 100 AND key = """"   // lower/upper case keywords are accepted
        Delay(10)
        n = n + 1
        IF IsKeyDown(""Escape"") then
            key = ""esc""
        end if
    end WHILE
    Print(""Done: "" + label + ""\x21"")
    Status(ToUpper(Substring(""shapes"", 1, 3)))
    Alert(""Bye\x0Afrom Shapes"", ""Shapes"")
End Method
End Program";

	private static string Program(string globals, string body) {
		// Globals sit between the program header and Main, so each global line pushes the body's
		// line numbers down by one.
		return "Program P\r\n" + globals + "Method Main()\r\n" + body + "\r\nEnd Method\r\nEnd Program\r\n";
	}

	/// <summary>
	/// The generated C# of a compiled program, without whitespace.
	/// </summary>
	private static string Code(string program) {
		StringWriter writer = new StringWriter();
		new CSharpCodeProvider().GenerateCodeFromCompileUnit(ProgramCompiler.Compile("test.kpl", program), writer, new CodeGeneratorOptions());
		// Split with a null separator splits on any whitespace and Concat rejoins the pieces, so
		// "int[] a = new int[] {5}" becomes "int[]a=newint[]{5}". Spaces inside string literals
		// are removed as well.
		return string.Concat(writer.ToString().Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
	}

	[Fact]
	public void SamplesCompileFromFilesToAProgramClassWithMain() {
		// A fresh folder named by a new Guid, so runs do not share files.
		string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		foreach (string sample in new string[] { Sample1, Sample2 }) {
			string path = Path.Combine(folder, "sample.kpl");
			// The samples are written with "\n" endings, so this test compiles LF text while the
			// other tests use CRLF.
			File.WriteAllText(path, sample.Replace("\r\n", "\n"));
			CodeCompileUnit unit = ProgramCompiler.Compile(path, File.ReadAllText(path));
			CodeTypeDeclaration program = unit.Namespaces[0].Types[0];
			// Types[0] of the first namespace is taken to be the program class, and it must
			// contain a Main with more than ten statements.
			Assert.Contains(program.Members.Cast<CodeTypeMember>(), m => m is CodeMemberMethod && m.Name == "Main" && ((CodeMemberMethod)m).Statements.Count > 10);
		}
	}

	[Fact]
	public void IncludedFilesJoinTheProgramOnce() {
		string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		string library = Path.Combine(folder, "library.kpl");
		// The include directive is a comment line that holds the quoted absolute path of the
		// library.
		string include = "// Include \"" + library + "\"\r\n";
		File.WriteAllText(library, include + "Program L\r\nStructure Pair\r\n  X As Int\r\nEnd Structure\r\nFunction Twice(a As Int) As Int\r\n  Return a * 2\r\nEnd Function\r\nEnd Program\r\n");
		// The library includes itself and the program names it twice, yet compilation must still
		// succeed and resolve both Pair and Twice.
		string code = Code(include + include + Program("Var v As Pair\r\n", "  v.X = Twice(3)"));
		Assert.Contains("v.X=Twice(3);", code);
	}

	/// <summary>
	/// The expected fragments show precedence and associativity. "10 - 2 + 3 * 4 / 2 Mod 5" groups
	/// left to right at each level, giving ((10-2)+(((3*4)/2)%5)). And binds tighter than Or, and
	/// Not becomes "!=true". In a KPL string, "\x41" becomes "A", while a backslash before "t"
	/// stays a literal backslash and is doubled in the C# output.
	/// </summary>
	[Theory]
	[InlineData("  Var x As Int\r\n  x = 10 - 2 + 3 * 4 / 2 Mod 5", "x=((10-2)+(((3*4)/2)%5));")]
	[InlineData("  Var b As Bool\r\n  b = b Or b Or b And b\r\n  b = Not (Not b)", "b=((b||b)||(b&&b));b=((b!=true)!=true);")]
	[InlineData("  Var x As Int\r\n  x = ((5))\r\n  Return", "x=5;return;")]
	[InlineData("  Var a As Int[] = {5}\r\n  a[1] = 3", "int[]a=newint[]{5};a[1]=3;")]
	[InlineData("  Var s As String = \"a\\x41\\\"b\" /* note\r\n */\r\n  s = \"C:\\temp\" // end", "strings=\"aA\\\"b\";s=\"C:\\\\temp\";")]
	[InlineData("  Var x As Int\r\n  If x > 1 Then\r\n    x = 1\r\n  Else\r\n    x = 2\r\n  End If", "if((x>1)){x=1;}else{x=2;}")]
	[InlineData("  Var x As Int\r\n  While x < 5\r\n    x = x + 1\r\n  End While\r\n  Loop 3\r\n    x = 0\r\n  End Loop", "for(;(x<5);){x=(x+1);}for(int_TMPVAR_")]
	[InlineData("  Var i As Int\r\n  For i = 1 To 10 Step i * 2\r\n    PrintLine(i)\r\n  End For", "for(i=1;((((i*2)>=0)&&(i<=10))||(((i*2)<0)&&(i>=10)));i=(i+(i*2))){PrintLine(i);}")]
	[InlineData("  Var x As Int\r\n  Select x\r\n    Case 1\r\n      x = 2\r\n    End Case\r\n    Case Else\r\n      x = 3\r\n    End Case\r\n  End Select", "if((x==1)){x=2;}else{x=3;}")]
	[InlineData("again:\r\n  Goto again", "again:gotoagain;")]
	[InlineData("  Var d As Decimal = 1.5\r\n  d = d * 2.25", "doubled=1.5D;d=(d*2.25D);")]
	public void StatementsBecomeTheirCode(string body, string expected) {
		// Contains is used because the fragment sits inside the whole generated class.
		Assert.Contains(expected, Code(Program("", body)));
	}

	[Theory]
	[InlineData("", "  Var x As Int\r\n  x = = 1", "4:7 Syntax error: '=' was not expected here.")]
	[InlineData("", "  Var x As Int\r\n  x = 1 #", "4:9 Unrecognized text: #")]
	[InlineData("", "  Var x As Int\r\n  Select x\r\n    Case Else\r\n    End Case\r\n  End Select", "5:10 Syntax error: 'Else'")]
	[InlineData("Structure G\r\n  X As Int\r\nEnd Structure\r\nVar g As G\r\n", "  For g.X = 1 To 3\r\n  End For", "7:8 Syntax error: '.X'")]
	[InlineData("", "  Foo()", "3:3 Method 'Foo' has not been defined")]
	[InlineData("Method Foo()\r\nEnd Method\r\n", "  Var x As Int\r\n  x = Foo()", "6:7 Method 'Foo' does not return a value")]
	[InlineData("", "  PrintLine(1, 2)", "3:3 Call to method 'PrintLine' does not have the correct number of arguments.")]
	[InlineData("", "  Var a As Int[]\r\n  a[] = 3", "4:4 You must provide an index expression")]
	[InlineData("", "  Var x As Int\r\n  x", "4:3 Not a valid statement.")]
	[InlineData("", "  Var x As Int\r\n  If x > 1\r\n    Var y As Int\r\n  End If", "5:5 Variables cannot be defined within block statements")]
	[InlineData("Function F() As Int\r\nEnd Function\r\n", "", "2:10 Function 'F' does not return a value to the caller.")]
	public void ErrorsNameTheirLineAndColumn(string globals, string body, string expected) {
		// Assert.Throws requires exactly NodeException; a subclass or another exception fails the
		// test.
		NodeException error = Assert.Throws<NodeException>(() => Code(Program(globals, body)));
		// StartsWith lets a message carry more text after the part being checked, as with "Syntax
		// error: 'Else'".
		Assert.StartsWith(expected, error.Line + ":" + error.Column + " " + error.Message);
	}

	[Fact]
	public void SkipPastOverALineEndKeepsTheLineCount() {
		SourceReader reader = new SourceReader("ab\ncd\nef");
		reader.SkipPast("\ncd");
		Assert.Equal("2 0 2", reader.Position.Index + " " + reader.Position.Line + " " + reader.Position.Column);
		// Moving from index 2 to "f" at index 7 crosses the newlines at indexes 2 and 5, so the
		// line goes from 0 to 2 and the column restarts at 1.
		reader.SkipPast("f");
		Assert.Equal("7 2 1", reader.Position.Index + " " + reader.Position.Line + " " + reader.Position.Column);
	}

	[Fact]
	public void ReaderRewindsToASavedPosition() {
		SourceReader reader = new SourceReader("abc");
		// The test relies on the saved position not moving with later reads, so that assigning it
		// back rewinds the reader.
		TextPosition start = reader.Position;
		reader.ReadChar();
		reader.ReadChar();
		reader.Position = start;
		Assert.Equal('a', reader.ReadChar());
	}

	[Fact]
	public void GeneratorBuildsTheSameTreeTwice() {
		SourceNode tree = new LalrParser(AppEnvironment.KIDSGrammar).Parse(Program("Var g As Int\r\n", "  Var x As Int\r\n  x = g"));
		KplCodeGenerator generator = new KplCodeGenerator();
		// The result of the first run is discarded. The second run on the same tree must still
		// yield exactly one namespace, so state left over from the first run must not add to it.
		generator.Generate(tree);
		Assert.Single(generator.Generate(tree).Namespaces);
	}

	[Fact]
	public void EqualIntListsFindTheSameHashtableEntry() {
		IntList first = new IntList();
		// The two lists are distinct objects with equal contents. A Hashtable lookup with the
		// second list must find the entry stored under the first, which requires equal hash codes
		// and Equals to return true.
		IntList second = new IntList();
		foreach (IntList list in new IntList[] { first, second }) {
			list.Add(1);
			list.Add(2);
		}
		Hashtable table = new Hashtable();
		table[first] = "found";
		Assert.Equal("found", table[second]);
	}
}
