/*
 * Tests the editor side of the language: the lexer's token keys, the strict background check, what
 * the semantic parser collects for the preview, and the indent-to-tabs conversion. Most checks go
 * through Check, which loads text into a document, attaches a parser, blocks until the parser
 * reports completion and then turns each error's token offset into a line. Expected lines are
 * zero-based: in "Program T\nMethod Main()\n  var i As Int\n  i = total + 1", the fourth line is
 * reported as 3.
 */
using System;
using System.Collections;
using System.Threading;
using ActiproSoftware.SyntaxEditor;
using Xunit;

public class EditorTests {
	/// <summary>
	/// A valid program with a structure, a commented global, a commented method and a function. The
	/// preview test expects each "//" line to attach to the declaration that follows it.
	/// </summary>
	private const string Sample = "Program Shapes\nStructure Point\n  X As Int\nEnd Structure\n// How many\nvar count As Int\n\n// Starts here\nMethod Main()\n  var i As Int\n  If count > 1 Then\n    i = count\n  End If\nEnd Method\nFunction Area(w As Int) As Int\n  Return w\nEnd Function\nEnd Program\n";

	/// <summary>
	/// Runs the strict check as the editor does (an edit, then the pause timer) and returns
	/// "line: message" for each error.
	/// </summary>
	private static ArrayList Check(string program) {
		Document document = new Document();
		document.Text = program;
		BasicSemanticParser parser = new BasicSemanticParser();
		// The handler is registered before SemanticParser is assigned, so a completion raised
		// right after the assignment is still seen; the event stays set, so WaitOne returns even
		// if Set came first.
		ManualResetEvent done = new ManualResetEvent(false);
		parser.AddParseCompletedHandler(delegate { done.Set(); });
		document.SemanticParser = parser;
		// A parse that never completes fails here after ten seconds instead of hanging the run.
		Assert.True(done.WaitOne(10000));

		ArrayList errors = new ArrayList();
		foreach (TokenException error in parser.Errors) {
			errors.Add(document.OffsetToPosition(error.Token.StartOffset).Line + ": " + error.Message);
		}
		return errors;
	}

	[Fact]
	public void LexerGivesTheKeysTheParserReliesOn() {
		Document document = new Document();
		document.Text = "var x As Int // c\r\nEnd Program";
		ArrayList keys = new ArrayList();
		for (int i = 0; i < document.Tokens.Count; i++) {
			Token token = document.Tokens[i];
			// Keeps every non-whitespace token plus line terminators; "*" marks content dividers.
			// The expected terminator text is "\n" although the source has "\r\n".
			if (!token.IsWhitespace || token.Key == "LineTerminatorToken") {
				keys.Add(token.Key + (token.IsContentDivider ? "*" : "") + ":" + document.GetTokenText(token));
			}
		}
		Assert.Equal(new string[] { "ReservedWordToken:var", "IdentifierToken:x", "ReservedWordToken:As", "NativeTypeToken:Int", "CommentStartToken://", "CommentTextToken: c", "CommentEndToken:", "LineTerminatorToken:\n", "EndNamespaceReservedWordToken*:End Program", "EndOfDocumentToken:" }, keys.ToArray());
	}

	[Fact]
	public void ValidProgramHasNoErrors() {
		Assert.Empty(Check(Sample));
	}

	[Fact]
	public void UndeclaredVariableIsReportedAtItsLine() {
		ArrayList errors = Check("Program T\nMethod Main()\n  var i As Int\n  i = total + 1\nEnd Method\nEnd Program\n");
		Assert.Equal(new object[] { "3: A variable or parameter named 'total' could not be found" }, errors.ToArray());
	}

	[Theory]
	[InlineData("Program T\nMethod Main()\n  var i As Int\n  i = total + 1\nEnd Method\nFoo\nBar\nEnd Program\n", "3: A variable or parameter named 'total' could not be found|5: Unexpected identifier")]
	[InlineData("Program T\nStructure P\n  // the place\n  X As Int\nEnd Structure\nEnd Program\n", "")]
	public void CheckStopsAtTheLimitAndPassesComments(string program, string expected) {
		// An empty error list joins to "", which matches the second case.
		Assert.Equal(expected, String.Join("|", (string[])Check(program).ToArray(typeof(string))));
	}

	[Fact]
	public void StructureAfterGlobalIsReportedAtItsLine() {
		ArrayList errors = Check("Program T\nvar g As Int\nStructure P\n  X As Int\nEnd Structure\nEnd Program\n");
		Assert.Equal("2: Unexpected keyword 'Structure'", errors[0]);
	}

	[Fact]
	public void PreviewFindsProgramPartsAndCollapsesRegions() {
		Document document = new Document();
		BasicSemanticParser parser = new BasicSemanticParser();
		document.SemanticParser = parser;
		// Unlike Check, there is no wait here, so the assertions below expect the parse results as
		// soon as Text is set.
		document.Text = Sample;

		Assert.Equal("Shapes", parser.ProgramName);
		MethodToken main = (MethodToken)parser.Methods[0];
		// Comments come back with a trailing "<br/>", and a method's first variable is "i".
		Assert.Equal("Main|Starts here<br/>|i", main.Text + "|" + main.GetComment() + "|" + ((VariableToken)main.GetVariables()[0]).Text);
		VariableToken count = (VariableToken)Assert.Single(parser.Globals);
		Assert.Equal("count|Int|How many<br/>", count.Text + "|" + count.GetVariableType() + "|" + count.GetComment());
		Assert.Equal("Area", ((MethodToken)Assert.Single(parser.Functions)).Text);

		// The second top-level outlining node is expected to be Main, already collapsed, with a
		// trailing space in its collapsed text.
		OutliningNode method = (OutliningNode)document.Outlining.RootNode.Nodes[1];
		Assert.Equal("Method Main() ", method.CollapsedText);
		Assert.True(method.Collapsed);
	}

	[Fact]
	public void ConvertIndentToTabsReplacesIndentation() {
		SyntaxEditor editor = new SyntaxEditor();
		// Four spaces make one indent level, so 4 spaces become one tab and 8 become two.
		editor.Text = "Method Main()\n    var i As Int\n        i = 1\nEnd Method\n";
		BasicSemanticParser.ConvertIndentToTabs(editor.Document, editor.SelectedView);
		Assert.Equal("Method Main()\n\tvar i As Int\n\t\ti = 1\nEnd Method\n", editor.Text);
	}
}
