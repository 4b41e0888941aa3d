/*
 * Runs small KPL programs through the compiler and Interpreter2 and checks what they trace, then
 * exercises the supporting runtime pieces directly. Run wraps each program text in a "Program P"
 * block and compiles it. It runs Main against one shared Shell host and reads the host's private
 * trace buffer back as a "|"-separated string. A run-time error is appended as "line: message".
 * The later tests build CodeScope, VariableCollection, the dynamic call wrappers and DataFile by
 * hand, with no program involved.
 */
using System;
using System.CodeDom;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using KidsProgramming;
using Xunit;

public class InterpreterTests {
	/// <summary>
	/// Created on the first Run and reused by every later one, so each run must clear the trace
	/// before it starts.
	/// </summary>
	private static Shell host;

	/// <summary>
	/// Compiles the program, runs Main under Interpreter2 with a Shell host and returns the trace,
	/// one "|" after each message; a run-time error is added as "line: message".
	/// </summary>
	private static string Run(string program) {
		CodeCompileUnit unit = ProgramCompiler.Compile("test.kpl", "Program P\r\n" + program + "End Program\r\n");
		if (host == null) {
			host = new Shell();
		}
		host.ClearTrace();
		// The program class is taken as the first type of the first namespace in the compiled
		// unit.
		Interpreter2 interp = new Interpreter2(unit.Namespaces[0].Types[0], host);
		string error = "";
		try {
			interp.RunMain();
		} catch (Exception e) {
			// CurrentParseNode is the node being run when the exception escaped; its zero-based
			// line plus one gives the editor line, e.g. "a[3] = 1" in the first
			// RuntimeErrorsGiveTheirLine case reports 4.
			error = (interp.CurrentParseNode.Position.Line + 1) + ": " + e.Message;
		}
		// Reached whether or not Main threw, because the catch above swallows the exception.
		interp.Dispose();
		// TraceMessages is non-public, so it is read by reflection; each message ends in CRLF,
		// which becomes "|", and any error text follows the last one.
		return typeof(Shell).GetField("TraceMessages", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host).ToString().Replace("\r\n", "|") + error;
	}

	[Fact]
	public void VariablesConstantsAndOperators() {
		string trace = Run("Define Limit As Int = 7\r\nVar Total As Decimal = 2.5\r\nMethod Main()\r\n  Var n As Int = 17\r\n  Var b As Bool = False\r\n  Trace(\"n=\" + n Mod 5 + \", t=\" + Total)\r\n  b = Not b And (n < Limit Or Total = 2.5)\r\n  Trace(b)\r\n  Trace(Green)\r\n  Trace(FormatString(\"0.00\", 3.14159))\r\nEnd Method\r\n");
		// 17 Mod 5 is 2, and the traced Total is 2.5; b ends True because both Not b and the Or
		// are True; Green traces as its index in ConstantValues; "0.00" rounds 3.14159 to 3.14.
		Assert.Equal("n=2, t=2.5|True|" + ConstantExporter.ConstantValues.IndexOf(Color.Green) + "|3.14|", trace);
	}

	[Fact]
	public void NestedStructureParameterIsACopy() {
		string trace = Run("Structure Point\r\n  X As Int\r\nEnd Structure\r\nStructure Ring\r\n  Center As Point\r\n  Radius As Int\r\nEnd Structure\r\nMethod Move(r As Ring)\r\n  r.Center.X = 99\r\n  Trace(r.Center.X)\r\nEnd Method\r\nMethod Main()\r\n  Var a As Ring\r\n  a.Center.X = 5\r\n  a.Radius = 3\r\n  Move(a)\r\n  Trace(a.Center.X + a.Radius)\r\nEnd Method\r\n");
		// Move changes its own copy, nested Center included, so Main still sees Center.X 5 plus
		// Radius 3, which is 8.
		Assert.Equal("99|8|", trace);
	}

	[Fact]
	public void ArraysStartAtOne() {
		string trace = Run("Structure Bag\r\n  Items As Int[3]\r\nEnd Structure\r\nVar Limits As Int[] = {10, 20, 30}\r\nFunction Largest(values As Int[]) As Int\r\n  Var k As Int\r\n  Var best As Int = 0\r\n  For k = 1 To ArrayLength(values)\r\n    If values[k] > best Then\r\n      best = values[k]\r\n    End If\r\n  End For\r\n  Return best\r\nEnd Function\r\nMethod Main()\r\n  Var b As Bag\r\n  Var d As Decimal[] = {1.5, 2}\r\n  Var s As String[2]\r\n  b.Items[3] = Limits[1] + Limits[3]\r\n  d[2] = 2.5\r\n  Trace(b.Items[3])\r\n  Trace(Largest(Limits))\r\n  Trace(s[1] + \"s\" + (d[1] + d[2]))\r\nEnd Method\r\n");
		// Indexes run from 1: Limits[1] + Limits[3] is 10 + 30 = 40, Largest finds 30, and the
		// unset s[1] adds nothing before "s" and 1.5 + 2.5 = 4.
		Assert.Equal("40|30|s4|", trace);
	}

	[Fact]
	public void FunctionsSeeTheirOwnLocalsAndGlobals() {
		string trace = Run("Var x As Int = 1\r\nFunction Fact(n As Int) As Int\r\n  If n <= 1 Then\r\n    Return 1\r\n  End If\r\n  Return n * Fact(n - 1)\r\nEnd Function\r\nFunction ReadX() As Int\r\n  Return x\r\nEnd Function\r\nMethod Main()\r\n  Var x As Int = 5\r\n  Trace(Fact(5))\r\n  Trace(ReadX() + x)\r\nEnd Method\r\n");
		// ReadX reads the global x (1), not Main's local x (5), so the sum is 6; Fact(5) is 120.
		Assert.Equal("120|6|", trace);
	}

	[Fact]
	public void LoopsSelectAndGoto() {
		string trace = Run("Method Main()\r\n  Var i As Int\r\n  Var n As Int = 0\r\n  Var s As String = \"\"\r\n  For i = 1 To 7 Step 3\r\n    Select i\r\n      Case 1\r\n        s = s + \"a\"\r\n      End Case\r\n      Case 4\r\n        s = s + \"b\"\r\n      End Case\r\n      Case Else\r\n        s = s + i\r\n      End Case\r\n    End Select\r\n  End For\r\n  For i = 10 To 1 Step 0 - 3\r\n    s = s + \",\" + i\r\n  End For\r\n  While n < 3\r\n    n = n + 1\r\n  End While\r\nagain:\r\n  n = n + 1\r\n  Loop 1\r\n    s = s + \"L\"\r\n  End Loop\r\n  If n < 6 Then\r\n    Goto again\r\n  Else\r\n    s = s + n\r\n  End If\r\n  For i = 1 To 5\r\n    If i = 2 Then\r\n      Goto done\r\n    End If\r\n    s = s + \"f\"\r\n  End For\r\n  s = s + \"skipped\"\r\ndone:\r\n  Trace(s)\r\nEnd Method\r\n");
		// The Step 3 loop visits 1, 4 and 7, which give "a", "b" and Case Else's "7". The Step -3
		// loop gives 10, 7, 4 and 1. Goto again repeats the labelled block until n is 6, giving
		// "LLL6". Goto done leaves the For loop at i = 2 after one "f" and skips "skipped".
		Assert.Equal("ab7,10,7,4,1LLL6f|", trace);
	}

	[Theory]
	[InlineData("Var a As Int[] = {1, 2}\r\n  a[3] = 1", "4: Main: Index 3 is outside the bounds of the array (1 to 2)")]
	[InlineData("Var a As Int[] = {1, 2}\r\n  Trace(a[0])", "4: Main->Trace: Index 0 is outside the bounds of the array (1 to 2)")]
	[InlineData("Var i As Int\r\n  Var s As String = \"abc\"\r\n  i = s", "5: Main: abc does not appear to be a valid INT")]
	public void RuntimeErrorsGiveTheirLine(string body, string expected) {
		Assert.Equal(expected, Run("Method Main()\r\n  " + body + "\r\nEnd Method\r\n"));
	}

	[Fact]
	public void TraceInTheEditorNamesTheLineOfItsCall() {
		// Runs in the editor, where each trace is prefixed with the file and the line of the Trace
		// call itself (6 and 7), not the line inside Square.
		string messages = RunWindowTests.Run("Function Square(n As Int) As Int\r\n  Return n * n\r\nEnd Function\r\nMethod Main()\r\n  Trace(\"sq7=\" + Square(7))\r\n  Trace(\"no: \" + (Not (1 > 2)))\r\nEnd Method\r\n", RunWindowTests.Ended);
		Assert.Equal("P Line 6 - sq7=49|P Line 7 - no: True|", messages);
	}

	[Fact]
	public void GlobalInitialiserCallsAFunction() {
		string trace = Run("Var x As Int = 1\r\nVar y As Int = Twice(4)\r\nVar z As Int = x + y\r\nFunction Twice(n As Int) As Int\r\n  Var x As Int = 100\r\n  Return n * 2\r\nEnd Function\r\nMethod Main()\r\n  Trace(z)\r\nEnd Method\r\n");
		// Globals initialise in order, so y = Twice(4) = 8 and z = 1 + 8 = 9; the local x inside
		// Twice leaves the global x at 1.
		Assert.Equal("9|", trace);
	}

	[Fact]
	public void DisposedScopeLeavesTheMethodBody() {
		CodeMemberMethod method = new CodeMemberMethod();
		method.Statements.Add(new CodeCommentStatement("body"));
		// The scope shares the method's own statement list, and a second scope is disposed as
		// well; the single comment statement added above must remain after both.
		CodeScope scope = new CodeScope(null, method);
		scope.Statements = method.Statements;
		scope.Dispose();
		new CodeScope(null, method).Dispose();
		Assert.Single(method.Statements);
	}

	[Fact]
	public void VariablesKeepTheirNamesAndArrayTypes() {
		VariableCollection variables = new VariableCollection();
		Variable total = new Variable(typeof(int), "Total");
		variables.Add(total);
		// Adding a second variable with the same name throws ArgumentException and leaves the
		// count and Version as one add left them.
		Assert.Throws<ArgumentException>(() => variables.Add(new Variable(typeof(int), "Total")));
		Assert.Equal(1, variables.Count);
		Assert.Equal(1, variables.Version);
		Assert.True(variables.Contains(total));
		Assert.Same(total, variables["Total"]);
		variables.Remove(total);
		variables.Add(total);

		Variable things = new Variable(typeof(object[]), "Things");
		// A string[] is accepted into an object[] variable, which follows from .NET array
		// covariance.
		things.Value = new string[] { "a" };
		Variable numbers = new Variable(typeof(int[]), "Numbers");
		// Assert.Throws matches the exact type, so the setter must throw System.Exception itself
		// when given an object[] for an int[] variable.
		Assert.Throws<Exception>(() => numbers.Value = new object[] { "a" });
	}

	public class Overloads {
		public int Twice(int n) { return n * 2; }
		public string Twice(string s) { return s + s; }
	}

	[Fact]
	public void DynamicWrappersCallOverloadedMethods() {
		// Looking up "Twice" by name must succeed although two overloads share the name.
		IDynamicObject shell = DynamicObjectFactory.Create(typeof(Overloads));
		Assert.NotNull(shell.GetMethod("Twice"));
		// The int overload is picked by its parameter types, so Invoke with 4 returns 8.
		IDynamicMethod method = DynamicMethodFactory.Create(typeof(Overloads).GetMethod("Twice", new Type[] { typeof(int) }));
		Assert.Equal(8, method.Invoke(new Overloads(), 4));
	}

	[Fact]
	public void DataFileReadsBackArraysAndStructures() {
		// The writer gets only "data.dat", and the reader the full path under the temporary
		// folder, so the test expects a bare name to resolve against WorkingDirectory.
		AppEnvironment.WorkingDirectory = Path.GetTempPath();
		// A one-dimensional array of length 2 with lower bound 1, like a KPL array, so GetValue(2)
		// reads 20.
		Array numbers = Array.CreateInstance(typeof(int), new int[] { 2 }, new int[] { 1 });
		numbers.SetValue(10, 1);
		numbers.SetValue(20, 2);
		ObjectInstance point = new ObjectInstance();
		point.Fields.Add(new Variable(typeof(int), "X"));
		point.Fields["X"].Value = 7;
		using (DataFile file = new DataFile("data.dat", FileAccess.Write)) {
			file.WriteValue(numbers);
			file.WriteValue(point);
		}
		using (DataFile file = new DataFile(Path.Combine(Path.GetTempPath(), "data.dat"), FileAccess.Read)) {
			// PeekType names the kind of the next stored value without consuming it; values come
			// back in the order written.
			Assert.Equal(PersistentDataType.Array, file.PeekType());
			Assert.Equal(20, file.ReadArray().GetValue(2));
			Assert.Equal(PersistentDataType.Structure, file.PeekType());
			Assert.Equal(7, file.ReadObjectInstance().Fields["X"].Value);
		}
	}
}
