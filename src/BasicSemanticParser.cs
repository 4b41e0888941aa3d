/*
 * Checks a teaching-language program in two passes over the editor's token stream. After every
 * edit, PostParse runs a quick preview pass that rebuilds the program name and the lists of
 * methods, functions, structures and globals, and restarts a one-second timer. When the timer
 * fires with no newer edit, OnStop runs the strict check. That check rebuilds a CodeDom model of
 * the program, collects TokenExceptions into Errors until ErrorLimit is reached, and then invokes
 * the parse-completed callback. Both passes read the document kept in _doc, and the strict pass
 * uses currentScope to enforce the order: program name, then structures, then globals, then
 * methods and functions. The editor also calls this class for outlining start and end points and
 * for the text shown on collapsed regions.
 */
using System;
using System.Collections;
using System.Xml.Schema;
using System.Xml;
using System.CodeDom;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using ActiproSoftware.SyntaxEditor;


/// <summary>
/// Acts as the editor's semantic parser; all parse results live in instance fields, and the _doc
/// field holds one document at a time.
/// </summary>
internal class BasicSemanticParser : SemanticDefaultParser
{
	public delegate void ParseCompletedHandler(object sender, EventArgs e);

	/// <summary>
	/// Multicast callback invoked at the end of every strict check, whether the check found errors,
	/// finished cleanly or failed; null while no handler is registered.
	/// </summary>
	private ParseCompletedHandler parseCompleted;

	/// <summary>
	/// Synchronized locks on this instance, the same monitor that CreatePauseTimer and OnStop lock,
	/// so adding or removing a handler waits while a strict check is running.
	/// </summary>
	[MethodImpl(MethodImplOptions.Synchronized)]
	public void AddParseCompletedHandler(ParseCompletedHandler handler) {
		parseCompleted = (ParseCompletedHandler)Delegate.Combine(parseCompleted, handler);
	}

	[MethodImpl(MethodImplOptions.Synchronized)]
	public void RemoveParseCompletedHandler(ParseCompletedHandler handler) {
		parseCompleted = (ParseCompletedHandler)Delegate.Remove(parseCompleted, handler);
	}

	/// <summary>
	/// Number of errors at which the strict check stops; the default is 1. The count is compared
	/// with >= when an error is thrown, so errors added without throwing count too; a value of zero
	/// or less sets no limit and the check runs to the end of the document.
	/// </summary>
	public int ErrorLimit {
		get { return maxErrorsToReport; }
		set { maxErrorsToReport = value; }
	}

	/// <summary>
	/// TokenExceptions from the last strict check. The list is cleared when a check starts.
	/// Duplicate-variable and undefined-variable errors are also added here without being thrown,
	/// so they do not stop parsing.
	/// </summary>
	public ArrayList Errors {
		get { return _errors; }
	}

	/// <summary>
	/// Set by the preview pass from the identifier after the Program keyword; stays empty when none
	/// is found.
	/// </summary>
	public string ProgramName {
		get { return _programName; }
	}

	public ArrayList Methods {
		get { return _methods; }
	}

	/// <summary>
	/// Functions are kept in _functions, while methods declared with the Method keyword or the Main
	/// entry point go to _methods.
	/// </summary>
	public ArrayList Functions {
		get { return _functions; }
	}

	/// <summary>
	/// Holds one DocumentToken for each structure name found by the preview pass.
	/// </summary>
	public ArrayList Types {
		get { return _types; }
	}

	/// <summary>
	/// Holds a VariableToken for each var or define declaration the preview pass found before any
	/// method or function.
	/// </summary>
	public ArrayList Globals {
		get { return _globals; }
	}

	/// <summary>
	/// Read by PostParse to decide whether regions are collapsed after a programmatic text
	/// replacement.
	/// </summary>
	private bool _collapsesOnReplace = true;
	/// <summary>
	/// The last document given to the preview pass; the timer's strict check and the collapsed-text
	/// lookups both read it.
	/// </summary>
	private Document _doc = null;
	private string _programName = "";

	private ArrayList _globals = new ArrayList();
	private ArrayList _functions = new ArrayList();
	private ArrayList _methods = new ArrayList();
	private ArrayList _types = new ArrayList();
	private ArrayList _errors = new ArrayList();

	/// <summary>
	/// Scope state of the strict check. It is empty at the start, PROGRAM after the program name,
	/// TYPES after a structure, GLOBALS after a global and METHODS once a method or function
	/// begins. Structures are accepted only in PROGRAM or TYPES, and globals only in PROGRAM, TYPES
	/// or GLOBALS, so a structure placed after a global is a keyword error.
	/// </summary>
	private string currentScope = "";
	/// <summary>
	/// Model rebuilt by each strict check. Its Name is the program name, and its Members hold
	/// structures as CodeTypeDeclaration, globals as CodeMemberField and methods as
	/// CodeMemberMethod, added in declaration order. Later lookups search only what has been added
	/// so far.
	/// </summary>
	private System.CodeDom.CodeTypeDeclaration codeDomProgram;
	/// <summary>
	/// Replaced on each edit; CreatePauseTimer disables the previous instance, so only the newest
	/// timer is enabled.
	/// </summary>
	private System.Timers.Timer pauseTimer = null;
	private int maxErrorsToReport = 1;

	/// <summary>
	/// True both when the stream has run past its last token and when the next token is the
	/// end-of-document token, so callers stop before reading that token.
	/// </summary>
	private static bool IsEOF(TokenStream tokenStream) {
		return tokenStream.IsPastEnd || tokenStream.Peek().IsEndOfDocument;
	}

	/// <summary>
	/// Throws with the token at the current position, so the error marks the place where the input
	/// ran out.
	/// </summary>
	private static void VerifyNotEOF(TokenStream tokenStream) {
		if (IsEOF(tokenStream)) {
			throw new TokenException(Localizer.GetString("Error.UnexpectedEOF", "Unexpected end of file"), tokenStream.Peek());
		}
	}

	/// <summary>
	/// Skips spaces but not line breaks first, so when the line has ended the line break is the
	/// token it sees next.
	/// </summary>
	private static void VerifyNotEOL(TokenStream tokenStream) {
		SkipWhitespace(tokenStream);
		VerifyNotEOF(tokenStream);

		if (tokenStream.Peek().Key == "LineTerminatorToken") {
			throw new TokenException(Localizer.GetString("Error.UnexpectedEOL", "Unexpected end of line"), tokenStream.Peek());
		}
	}

	/// <summary>
	/// Requires the rest of the line to be blank; used after End Structure so that nothing may
	/// follow it on that line.
	/// </summary>
	private static void VerifyStructureEndLine(TokenStream tokenStream) {
		SkipWhitespace(tokenStream);
		VerifyNotEOF(tokenStream);

		if (tokenStream.Peek().Key != "LineTerminatorToken") {
			throw new TokenException(Localizer.GetString("Error.ExpectedEOL", "Expected end of line"), tokenStream.Peek());
		}
	}

	/// <summary>
	/// Consumes one token and returns its text. A reserved word gets a message naming that keyword,
	/// and any other non-identifier gets the generic message. Spaces after the name are skipped, so
	/// in 'x As Integer' the caller continues at As.
	/// </summary>
	private static string ReadAndVerifyAlphaIdentifier(TokenStream tokenStream) {
		VerifyNotEOL(tokenStream);

		Token t = tokenStream.Read();

		if (t.Key != "IdentifierToken") {
			if (t.Key == "ReservedWordToken") {
				// User tried to use a syntax keyword for a name
				throw new TokenException(KeywordError(tokenStream.Document.GetTokenText(t)), t);
			}
			throw new TokenException(Localizer.GetString("Error.ExpectedIdentifier", "Expected an identifier"), t);
		}

		SkipWhitespace(tokenStream);

		return tokenStream.Document.GetTokenText(t);
	}

	/// <summary>
	/// Strict check started by the timer. Each loop pass skips blank lines, reads one top-level
	/// token and dispatches on its key. A TokenException records the error and skips to the end of
	/// the line, so a bad line yields one error and parsing resumes on the next line. Any other
	/// exception ends the check quietly, but the callback still runs.
	/// </summary>
	private void ParseDocumentSyntax(Document document) {
		try {
			try {
				currentScope = "";
				// The empty name marks that no program name has been read yet; ParseProgramName
				// relies on this to reject a second Program line.
				codeDomProgram = new CodeTypeDeclaration("");
				_errors.Clear();

				bool shouldStop = false;

				// Starts at offset 0, so every check reads the whole document again.
				using (TokenStream tokenStream = document.GetTokenStream(0)) {
					while (!shouldStop && !IsEOF(tokenStream)) {
						try {
							// Also skips line breaks, so blank lines between declarations are
							// ignored.
							SkipWhitespace(tokenStream, true);

							Token token = tokenStream.Read();

							switch (token.Key) {
								case "CommentStartToken":
									ParseSingleLineComment(tokenStream);
									break;
								case "MultiLineCommentStartToken":
									ParseMultiLineComment(tokenStream);
									break;
								case "NamespaceReservedWordToken": // Program name declaration
									ParseProgramName(tokenStream);
									break;
								case "StructureReservedWordToken":
									ParseStructure(tokenStream);
									break;
								case "MethodReservedWordToken":
								case "FunctionReservedWordToken":
								case "StartMethodMain":
									ParseMethodOrFunction(tokenStream, token);
									break;
								case "EndNamespaceReservedWordToken":
								case "EndOfDocumentToken":
									// We're done
									shouldStop = true;
									break;
								// At top level, a plain reserved word is valid only as var or
								// define; ParseGlobalVariableSyntax rejects any other word.
								case "ReservedWordToken":
									ParseGlobalVariableSyntax(tokenStream, token);
									break;
								case "IdentifierToken":
									throw new TokenException(Localizer.GetString("Error.UnexpectedIdentifier", "Unexpected identifier"), token);
								default:
									// The token key is XML-encoded to form a resource key, and the
									// raw key is passed as the fallback description for the
									// 'Unexpected {0}' message.
									string tokenDescription = Localizer.GetString("TokenType." + XmlConvert.EncodeName(token.Key), token.Key);
									string errorMessage = Localizer.GetString("Error.UnexpectedToken", "Unexpected {0}");
									errorMessage = String.Format(errorMessage, tokenDescription);
									throw new TokenException(errorMessage, token);
							}

						} catch (TokenException ex) {

							// Parser error found

							// Add syntax error
							_errors.Add(ex);

							// Check to see if we've hit the last error to report
							if (maxErrorsToReport > 0 && _errors.Count >= maxErrorsToReport) {
								// Yes, so signal that we're done
								shouldStop = true;
							}

							// When an error is caught, try to move to the next whitespace character
							try {
								// Skipping to the line end keeps the loop from rereading the
								// failed token. If the crawl runs into the document end, the
								// loop's IsEOF test then ends the check.
								CrawlToEOL(tokenStream);
							} catch (Exception) {
								// An exception while crawling should simply mean we've reached the end of the document
							}

						}
					}
				}
			} catch (Exception) {
				// Any other failure ends the check quietly
			}
		} finally {
			// Runs from the finally block, so listeners hear about every check. It runs on the
			// timer's thread, inside the lock taken by OnStop.
			if (parseCompleted != null) {
				parseCompleted(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Consumes tokens up to and including the closing comment marker; an unterminated comment
	/// throws at the document end, and the main loop records that as an error.
	/// </summary>
	private void ParseMultiLineComment(TokenStream tokenStream) {
		Token t;

		do {
			VerifyNotEOF(tokenStream);
			t = tokenStream.Read();
		} while (t.Key != "MultiLineCommentEndToken");
	}

	/// <summary>
	/// Consumes tokens up to and including the end token of the single-line comment, which keeps
	/// the comment text from being checked as code.
	/// </summary>
	private void ParseSingleLineComment(TokenStream tokenStream) {
		Token t;

		do {
			VerifyNotEOF(tokenStream);
			t = tokenStream.Read();
		} while (t.Key != "CommentEndToken");
	}

	/// <summary>
	/// Handles one parameter: startToken is the name that has already been read, and 'As Type'
	/// follows it. The parameter is added to method.Parameters so that later identifiers in the
	/// body can resolve to it. On return, the stream is either at the unread close parenthesis or
	/// at the identifier after a comma, which the caller's loop reads next.
	/// </summary>
	private void ParseParameter(TokenStream tokenStream, Token startToken, CodeMemberMethod method) {
		Token t;
		string paramName;
		CodeTypeReference paramType;
		CodeParameterDeclarationExpression param;

		// We should be at the beginning of a variable now
		paramName = tokenStream.Document.GetTokenText(startToken);
		paramType = ParseStrictTypeReference(tokenStream);

		param = new CodeParameterDeclarationExpression(paramType, paramName);
		method.Parameters.Add(param);

		// Make sure the parameter list goes on
		SkipWhitespace(tokenStream);
		VerifyNotEOL(tokenStream);

		// Look at the next token
		t = tokenStream.Peek();

		// Verify we have an ending parenthesis or a comma
		if (t.Key != "CloseParenthesisToken") {

			string errorMessage = Localizer.GetString("Error.ExpectedParameter", "Expected a parameter seperator or close parenthesis");

			// A comma arrives as a punctuation token; any other punctuation, such as a semicolon,
			// gets the separator message.
			if (t.Key == "PunctuationToken") {
				// Punctuations should only be ,
				if (tokenStream.Document.GetTokenText(t) != ",") {
					throw new TokenException(errorMessage, t);
				}
				// Parse out the comma
				tokenStream.Read();

				// Make sure there's another identifier behind the comma
				SkipWhitespace(tokenStream);
				// Rejects a trailing comma, so '(a As Integer, )' fails at the close parenthesis.
				if (tokenStream.Peek().Key != "IdentifierToken") {
					throw new TokenException(Localizer.GetString("Error.ExpectedIdentifier", "Expected an identifier"), tokenStream.Peek());
				}
			} else {
				// Fallthru, unexpected token
				throw new TokenException(errorMessage, t);
			}
		}



		// Skip any trailing whitespace so verify not EOF doesn't fail
		SkipWhitespace(tokenStream);

		VerifyNotEOF(tokenStream);
	}

	/// <summary>
	/// Reads the parenthesized list that follows the name. Each pass reads one token: an identifier
	/// goes to ParseParameter, the close parenthesis ends the list, and anything
	/// else throws. 'Method Draw()' therefore adds no parameters and leaves the stream after ')'.
	/// Every step calls VerifyNotEOL, so the whole list must fit on one line.
	/// </summary>
	private void ParseParameterList(TokenStream tokenStream, CodeMemberMethod method) {
		SkipWhitespace(tokenStream);
		VerifyNotEOL(tokenStream);

		// Read the open parenthesis
		Token t = tokenStream.Read();
		if (t.Key != "OpenParenthesisToken") {
			throw new TokenException(Localizer.GetString("Error.ExpectedParameterList", "Expected method or function parameter list"), t);
		}

		while (true) {
			SkipWhitespace(tokenStream);
			VerifyNotEOL(tokenStream);

			t = tokenStream.Read();

			switch (t.Key) {
				case "IdentifierToken":
					// All good, keep truckin
					ParseParameter(tokenStream, t, method);
					break;
				case "CloseParenthesisToken":
					// Bail!
					return;
				default:
					// Unexpected token
					string tokenDescription = Localizer.GetString("TokenType." + XmlConvert.EncodeName(t.Key), t.Key);
					string errorMessage = Localizer.GetString("Error.UnexpectedToken", "Unexpected {0}");
					errorMessage = String.Format(errorMessage, tokenDescription);
					throw new TokenException(errorMessage, t);
			}
		}
	}

	/// <summary>
	/// Checks that an identifier used in a body is declared. It returns quietly when punctuation
	/// comes right before the name, when '(' follows it (a call), or when the name matches a
	/// parameter, an earlier local, a global already in the model, a browsable Color property, or a
	/// global from the preview pass. Otherwise it adds an error without throwing, so parsing of the
	/// method goes on.
	/// </summary>
	private void ParseVariableReference(TokenStream tokenStream, Token token, CodeMemberMethod method) {
		VerifyNotEOF(tokenStream);

		string variableName = tokenStream.Document.GetTokenText(token);

		using (TokenStream s = tokenStream.Clone())
		{
			// Steps back over the identifier itself so that PeekReverse sees the token before it;
			// working on a clone leaves the caller's position unchanged.
			s.ReadReverse();
			if (s.PeekReverse().Key == "PunctuationToken") {
				// Variable is a method or function reference
				return;
			}
		}

		// Determine if it's a built-in method or function call
		Token t = null;
		// Looks ahead past spaces on a clone; a '(' right after the name marks a call.
		using (TokenStream s = tokenStream.Clone()) {
			SkipWhitespace(s);
			t = s.Read();
		}
		if (t.Key == "OpenParenthesisToken") {
			// Built-in call
			return;
		}

		foreach (CodeParameterDeclarationExpression param in method.Parameters) {
			if (AppEnvironment.CompareValues(param.Name, variableName) == 0) {
				return;
			}
		}

		// Locals enter Statements only as their var line is parsed, so using a local above its
		// declaration reports an error.
		foreach (CodeStatement statement in method.Statements) {

			if (statement is CodeVariableDeclarationStatement) {
				string scopeVariablename = ((CodeVariableDeclarationStatement)statement).Name;

				if (AppEnvironment.CompareValues(scopeVariablename, variableName) == 0) {
					return;
				}
			}
		}

		// Globals are added to the model as the check reaches them, so at this point only those
		// above the current method are present.
		foreach (CodeTypeMember member in codeDomProgram.Members) {
			if (member is CodeMemberField) {
				CodeMemberField field = (CodeMemberField)member;
				if (AppEnvironment.CompareValues(field.Name, variableName) == 0) {
					return;
				}
			}

		}

		// Color names are accepted as predefined: each public property of Color is compared,
		// skipping special-name members and those marked not browsable.
		foreach (PropertyInfo prop in typeof(Color).GetProperties()) {
			if (prop.IsSpecialName) {
				continue;
			}

			object[] attributes = prop.GetCustomAttributes(typeof(System.ComponentModel.BrowsableAttribute), false);
			if (attributes.Length > 0 && !((System.ComponentModel.BrowsableAttribute)(attributes[0])).Browsable) {
				continue;
			}


			if (AppEnvironment.CompareValues(prop.Name, variableName) == 0) {
				return;
			}
		}

		// The preview list holds the globals declared before the first method or function in the
		// whole document.
		foreach (VariableToken v in _globals) {
			if (AppEnvironment.CompareValues(v.Text, variableName) == 0) {
				return;
			}
		}


		// Didn't find it, now throw error.
		string errorMessage = Localizer.GetString("Error.VariableNotDefined", "A variable or parameter named '{0}' could not be found");
		errorMessage = String.Format(errorMessage, variableName);
		_errors.Add(new TokenException(errorMessage, token));

		return;
	}


	/// <summary>
	/// Reads the token before the current one, skipping any whitespace (excluding LineTerminatorTokens).
	/// </summary>
	/// <param name="tokenStream">TokenStream to read</param>
	/// <returns>Token</returns>
	private Token ReadTokenIgnoreWhitespace(TokenStream tokenStream) {
		using (TokenStream clone = tokenStream.Clone()) {
			// The first step back lands on the token just read; the loop then moves over spaces
			// before it, stopping at a line break, which the final read returns. Null comes back
			// only at the document start.
			clone.ReadReverse();
			while (clone.Position > 0 && clone.PeekReverse().IsWhitespace && clone.PeekReverse().Key != "LineTerminatorToken") {
				clone.ReadReverse();
			}
			// We're not at the beginning of the document, so it's ok to read the previous token
			if (clone.Position > 0) {
				return clone.ReadReverse();
			} else {
				return null;
			}
		}
	}

	/// <summary>
	/// Peek at the next token in the stream, skipping any whitespace (excluding LineTerminatorTokens).
	/// </summary>
	/// <param name="tokenStream">TokenStream to read</param>
	/// <returns>Token</returns>
	private Token PeekTokenIgnoreWhitespace(TokenStream tokenStream) {
		using (TokenStream clone = tokenStream.Clone()) {
			// Works on a clone, so the caller's position does not move; returns null at the end of
			// the document.
			SkipWhitespace(clone);

			if (!IsEOF(clone)) {
				return clone.Read();
			} else {
				return null;
			}
		}
	}

	/// <summary>
	/// Parses a method or function from its name through its End keyword. The end key is built from
	/// the start key, so FunctionReservedWordToken expects EndFunctionReservedWordToken. In the
	/// body it records var and define locals, checks that identifiers are declared, and keeps a
	/// stack of block start keys so each end keyword must match the innermost open block.
	/// </summary>
	private void ParseMethodOrFunction(TokenStream tokenStream, Token token) {
		// We're in the method scope now
		currentScope = "METHODS";

		SkipWhitespace(tokenStream);
		VerifyNotEOL(tokenStream);

		string methodName = ReadAndVerifyAlphaIdentifier(tokenStream);

		CodeMemberMethod method = new CodeMemberMethod();
		method.Name = methodName;
		// The method is added before its body is read; its Parameters and Statements are what the
		// identifier lookups search.
		codeDomProgram.Members.Add(method);

		bool isFunction = token.Key == "FunctionReservedWordToken";
		// The Main entry point ends with End Method like any other method.
		string endKey = token.Key == "StartMethodMain" ? "EndMethodReservedWordToken" : "End" + token.Key;

		ParseParameterList(tokenStream, method);

		if (isFunction) {
			// Functions must give 'As Type' after the parameter list, e.g. 'Function Area(w As
			// Integer) As Integer'.
			method.ReturnType = ParseStrictTypeReference(tokenStream);
		}

		// Open statement blocks
		Stack blocks = new Stack();

		// The loop condition is only a guard; leaving the loop normally happens through the break
		// on the end key, and running past the document end throws.
		while (token.Key != endKey) {
			SkipWhitespace(tokenStream);
			VerifyNotEOF(tokenStream);

			token = tokenStream.Read();

			if (token.Key == endKey) {
				break;
			}

			switch (token.Key) {
				case "ReservedWordToken": {
					string keyword = tokenStream.Document.GetTokenText(token);

					// Reserved words other than var and define are not checked here.
					if (AppEnvironment.CompareValues(keyword, "var") != 0 && AppEnvironment.CompareValues(keyword, "define") != 0) {
						break;
					}

					// Locals may be declared only at the top level of the body, never inside an
					// open If, While, For, Select or Case block.
					if (blocks.Count > 0) {
						throw new TokenException(Localizer.GetString("Error.InvalidVariableDeclaration", "Unexpected variable declaration"), token);
					}

					ParseLocalVariable(method, tokenStream);
					break;
				}
				case "IdentifierToken": {
					// A quote directly before the identifier marks it as string text rather than a
					// variable.
					Token previous = ReadTokenIgnoreWhitespace(tokenStream);

					// Identifiers inside strings are not variables
					if (tokenStream.Document.GetTokenText(previous) == "\"") {
						break;
					}

					ParseVariableReference(tokenStream, token, method);
					break;
				}
				case "CommentStartToken":
					ParseSingleLineComment(tokenStream);
					break;
				case "LineTerminatorToken":
					// Also consumes the blank lines that follow.
					SkipWhitespace(tokenStream, true);
					break;
				case "StartCaseBlock":
					// A Case is valid only directly inside a Select. It is pushed so that its own
					// end keyword can close it, so a second Case before the first one's end is an
					// error.
					if (blocks.Count == 0 || (string)blocks.Peek() != "StartSelectBlock") {
						throw new TokenException(KeywordError(Localizer.GetString("TokenType." + token.Key, token.Key)), token);
					}
					blocks.Push(token.Key);
					break;
				case "StartIfBlock": {
					Token previous = ReadTokenIgnoreWhitespace(tokenStream);

					// When the If token follows another reserved word, no block is opened, and an
					// If directly after Else is a keyword error; only an If with no reserved word
					// before it pushes a block.
					if (previous.Key == "ReservedWordToken") {
						string previousWord = tokenStream.Document.GetTokenText(previous);
						if (AppEnvironment.CompareValues(previousWord, "Else") != 0) {
							break;
						}
						throw new TokenException(KeywordError(Localizer.GetString("TokenType." + token.Key, token.Key)), token);
					}

					blocks.Push(token.Key);
					break;
				}
				case "StartWhileBlock":
				case "StartSelectBlock":
				case "StartForBlock":
					blocks.Push(token.Key);
					break;
				case "EndCaseBlock":
				case "EndWhileBlock":
				case "EndIfBlock":
				case "EndSelectBlock":
				case "EndForBlock": {
					if (blocks.Count == 0) {
						throw new TokenException(KeywordError(Localizer.GetString("TokenType." + token.Key, token.Key)), token);
					}

					// The popped key is compared with the end key turned into a start key, e.g.
					// EndWhileBlock becomes StartWhileBlock, so an End If that meets an open While
					// throws.
					string openBlock = (string)blocks.Pop();
					if (AppEnvironment.CompareValues(openBlock, token.Key.Replace("End", "Start")) != 0) {
						throw new TokenException(KeywordError(Localizer.GetString("TokenType." + token.Key, token.Key)), token);
					}
					break;
				}
				default:
					// Any other token that is a content divider is reported as an unexpected
					// keyword, using its own text.
					if (token.IsContentDivider) {
						throw new TokenException(KeywordError(tokenStream.Document.GetTokenText(token)), token);
					}
					break;
			}
		}

		// This line is reached only after the end keyword, so token is that keyword; a block still
		// open means its end is missing, and the error is placed at the method's end keyword.
		if (blocks.Count > 0) {
			throw new TokenException(KeywordError(Localizer.GetString("TokenType." + token.Key, token.Key)), token);
		}
	}

	/// <summary>
	/// Adds an error for each earlier local or parameter with the same name, without throwing, so
	/// the declaration is still recorded; a name matching both a local and a parameter gives two
	/// errors.
	/// </summary>
	private void CheckDuplicateVariable(Token token, string variableName, CodeMemberMethod method) {
		foreach (CodeStatement statement in method.Statements) {
			if (statement is CodeVariableDeclarationStatement) {
				CodeVariableDeclarationStatement variable = (CodeVariableDeclarationStatement)statement;
				if (AppEnvironment.CompareValues(variable.Name, variableName) == 0) {
					string errorMessage = String.Format(Localizer.GetString("Error.DuplicateIdentifier", "Duplicate variable '{0}'.  A method parameter or variable already exists with this name."), variableName);
					_errors.Add(new TokenException(errorMessage, token));
				}
			}
		}

		foreach (CodeParameterDeclarationExpression param in method.Parameters) {
			if (AppEnvironment.CompareValues(param.Name, variableName) == 0) {
				string errorMessage = String.Format(Localizer.GetString("Error.DuplicateIdentifier", "Duplicate variable '{0}'.  A method parameter or variable already exists with this name."), variableName);
				_errors.Add(new TokenException(errorMessage, token));
			}
		}
	}

	private void ParseLocalVariable(CodeMemberMethod method, TokenStream tokenStream) {
		SkipWhitespace(tokenStream);
		VerifyNotEOL(tokenStream);

		// Peeking before the read keeps the name token, so the duplicate error can point at it.
		Token nameToken = tokenStream.Peek();
		string variableName = ReadAndVerifyAlphaIdentifier(tokenStream);

		CheckDuplicateVariable(nameToken, variableName, method);

		// The local is added after the duplicate check so that it is not compared with itself.
		CodeTypeReference variableType = ParseStrictTypeReference(tokenStream);

		CodeVariableDeclarationStatement variable = new CodeVariableDeclarationStatement(variableType, variableName);
		method.Statements.Add(variable);
	}

	/// <summary>
	/// Adds the global to the model, then drops the rest of its line, so in 'var x As Integer = 5'
	/// nothing after the type is checked.
	/// </summary>
	private void ParseGlobalVariable(TokenStream tokenStream) {
		SkipWhitespace(tokenStream);
		VerifyNotEOL(tokenStream);

		string variableName = ReadAndVerifyAlphaIdentifier(tokenStream);
		CodeTypeReference variableType = ParseStrictTypeReference(tokenStream);

		CodeMemberField field = new CodeMemberField(variableType, variableName);
		codeDomProgram.Members.Add(field);

		CrawlToEOL(tokenStream);
	}

	/// <summary>
	/// Accepts only Var or Define, and only after a Program line and before any method, because the
	/// empty starting scope and METHODS are not in the allowed list.
	/// </summary>
	private void ParseGlobalVariableSyntax(TokenStream tokenStream, Token token) {
		string keyword = tokenStream.Document.GetTokenText(token);

		if (AppEnvironment.CompareValues(keyword, "Var") != 0 && AppEnvironment.CompareValues(keyword, "Define") != 0) {
			throw new TokenException(KeywordError(keyword), token);
		}

		if (currentScope != "PROGRAM" && currentScope != "TYPES" && currentScope != "GLOBALS") {
			throw new TokenException(KeywordError(keyword), token);
		}

		// We're in the global code scope now
		currentScope = "GLOBALS";

		ParseGlobalVariable(tokenStream);
	}

	private static string ExpectedKeywordError(string keyword) {
		string errorMessage = Localizer.GetString("Error.ExpectedKeyword", "Expected the keyword {0}");

		return String.Format(errorMessage, keyword);
	}

	/// <summary>
	/// Consumes tokens up to and including the closing bracket and returns their joined text, so
	/// '[', '10', ']' give '[10]'; a line that ends before ']' throws.
	/// </summary>
	private string ParseArrayDefinition(TokenStream tokenStream) {
		StringBuilder definition = new StringBuilder();
		Token t;
		string text;

		do {
			VerifyNotEOL(tokenStream);
			t = tokenStream.Read();
			text = tokenStream.Document.GetTokenText(t);
			definition.Append(text);
		} while (text != "]");

		return definition.ToString();
	}

	/// <summary>
	/// A structure name is a valid type only if that structure was declared above, because the
	/// model holds only the structures parsed so far.
	/// </summary>
	private void VerifyStructureDefinition(TokenStream tokenStream, Token token) {
		string typeName = tokenStream.Document.GetTokenText(token);

		foreach (CodeTypeMember member in codeDomProgram.Members) {
			if (member is CodeTypeDeclaration) {
				CodeTypeDeclaration structure = (CodeTypeDeclaration)member;
				if (AppEnvironment.CompareValues(structure.Name, typeName) == 0) {
					return;
				}
			}
		}

		throw new TokenException(String.Format(Localizer.GetString("Error.InvalidTypeReference", "Data type {0} has not been defined"), typeName), token);
	}

	/// <summary>
	/// Reads 'As Type' and returns it as a CodeTypeReference. The type may be a built-in type token
	/// or a declared structure name, and a reserved word in that place gets a keyword error. The
	/// stream is left after the type, or after the closing ']' for an array.
	/// </summary>
	private CodeTypeReference ParseStrictTypeReference(TokenStream tokenStream) {
		SkipWhitespace(tokenStream);
		VerifyNotEOL(tokenStream);

		Token t = tokenStream.Read();

		if (t.Key != "ReservedWordToken") {
			throw new TokenException(ExpectedKeywordError("As"), t);
		}

		if (AppEnvironment.CompareValues("As", tokenStream.Document.GetTokenText(t)) != 0) {
			throw new TokenException(ExpectedKeywordError("As"), t);
		}

		SkipWhitespace(tokenStream);
		VerifyNotEOL(tokenStream);

		string dataType = "";
		t = tokenStream.Read();
		if (t.Key == "NativeTypeToken" || (t.Key == "IdentifierToken")) {
			if (t.Key == "IdentifierToken") {
				VerifyStructureDefinition(tokenStream, t);
			}
			dataType = tokenStream.Document.GetTokenText(t);
		} else if (t.Key == "ReservedWordToken") {
			// User tried to use a syntax keyword for a variable name.  Nice try.
			throw new TokenException(KeywordError(tokenStream.Document.GetTokenText(t)), t);
		} else {
			throw new TokenException(Localizer.GetString("Error.ExpectedDataType", "Expected a data type"), t);
		}

		CodeTypeReference codeDomType = new CodeTypeReference(dataType);

		VerifyNotEOF(tokenStream);
		// The bracket must follow the type directly, because no whitespace is skipped before this
		// peek.
		if (tokenStream.Document.GetTokenText(tokenStream.Peek()) == "[") {
			codeDomType = new CodeTypeReference(codeDomType, 1);
			ParseArrayDefinition(tokenStream);
		}

		return codeDomType;
	}

	/// <summary>
	/// Parses 'Structure Name', then one 'member As Type' per line until End Structure, adding each
	/// member to a new type in the model. It is allowed only after the program name and before
	/// globals or methods, and its error points at the Structure keyword.
	/// </summary>
	private void ParseStructure(TokenStream tokenStream) {
		if (currentScope != "PROGRAM" && currentScope != "TYPES") {
			// Structures can only be declared inside the parent program space
			throw new TokenException(KeywordError("Structure"), tokenStream.PeekReverse());
		}

		// We're in the types definition scope now
		currentScope = "TYPES";

		// Verify space after keyword
		SkipWhitespace(tokenStream);

		// Verify we're not at the end of the document without a name or just EOLs
		VerifyNotEOL(tokenStream);

		string structureName = ReadAndVerifyAlphaIdentifier(tokenStream);

		CodeTypeDeclaration codeDomStructBlock = new CodeTypeDeclaration(structureName);
		codeDomProgram.Members.Add(codeDomStructBlock);


		// This first peek exits only when End Structure is already next; the check inside the loop
		// catches it after blank lines have been skipped.
		while (tokenStream.Peek().Key != "EndStructureReservedWordToken") {

			SkipWhitespace(tokenStream, true);
			VerifyNotEOF(tokenStream);

			if (tokenStream.Peek().Key == "EndStructureReservedWordToken") {
				// We're done
				break;
			}

			// A comment line between the members is passed over.
			if (tokenStream.Peek().Key == "CommentStartToken") {
				tokenStream.Read();
				ParseSingleLineComment(tokenStream);
				continue;
			}

			// We should be at the start of a structure member definition now.  Read the variable name.
			string memberName = ReadAndVerifyAlphaIdentifier(tokenStream);

			// Read the variable type, which is As [Type]
			CodeMemberField member = new CodeMemberField();
			member.Name = memberName;
			member.Type = ParseStrictTypeReference(tokenStream);
			// After the member is added, CrawlToEOL drops anything else on its line.
			codeDomStructBlock.Members.Add(member);

			// Make sure this structure member has a line terminator
			CrawlToEOL(tokenStream);
		}

		// Verify that we're not EOF and that the next token is the structure end tag
		if (!IsEOF(tokenStream) && tokenStream.Peek().Key == "EndStructureReservedWordToken") {
			// Consumes End Structure; nothing else may follow it on that line.
			tokenStream.Read();
			SkipWhitespace(tokenStream);
			VerifyStructureEndLine(tokenStream);
		}
	}

	private static string KeywordError(string str) {
		string errorMessage = Localizer.GetString("Error.UnexpectedKeyword", "Unexpected keyword '{0}'");

		return String.Format(errorMessage, str);
	}

	/// <summary>
	/// A second Program line is rejected because the model already has a name, and the error points
	/// at the keyword.
	/// </summary>
	private void ParseProgramName(TokenStream tokenStream) {
		// Check to see if there's already a program name declared
		if (codeDomProgram.Name != "") {
			throw new TokenException(KeywordError("Program"), tokenStream.PeekReverse());
		}

		// At this point we're parsing the definition, so verify that we're not EOF
		SkipWhitespace(tokenStream);

		// Setting currentScope to PROGRAM afterwards is what allows structures and globals to
		// follow.
		string programName = ReadAndVerifyAlphaIdentifier(tokenStream);

		// Set the program name
		codeDomProgram.Name = programName;

		// We're in the program scope now
		currentScope = "PROGRAM";
	}

	/// <summary>
	/// Preview helper: takes the first token after the keyword that is not whitespace. If it is an
	/// identifier, its text becomes the program name; otherwise the name stays empty. A divider or
	/// end token stops it at once.
	/// </summary>
	private void FetchProgramName(TokenStream stream) {
		_programName = "";

		while (stream.Position < stream.Length) {
			Token token = stream.Read();

			if (token.IsWhitespace) {
				continue;
			}

			if (token.IsEndOfDocument || token.IsContentDivider) {
				return;
			}

			if (token.Key == "IdentifierToken") {
				_programName = stream.Document.GetTokenText(token);
			}
			return;
		}
	}

	/// <summary>
	/// Returns the next identifier, passing over whitespace and any other tokens; returns null when
	/// a divider or the end of the document comes first.
	/// </summary>
	private DocumentToken FetchIdentifier(TokenStream stream) {
		while (!IsEOF(stream)) {
			Token token = stream.Read();

			if (token.IsWhitespace) {
				continue;
			}

			if (token.IsEndOfDocument || token.IsContentDivider) {
				return null;
			}

			if (token.Key == "IdentifierToken") {
				return new DocumentToken(stream.Document, token);
			}
		}

		return null;
	}

	/// <summary>
	/// Adds at most one identifier to the list.
	/// </summary>
	private void FetchIdentifiers(ArrayList list, TokenStream stream) {
		DocumentToken identifier = FetchIdentifier(stream);

		if (identifier != null) {
			list.Add(identifier);
		}
	}

	private static void SkipWhitespace(TokenStream tokenStream) {
		SkipWhitespace(tokenStream, false);
	}

	/// <summary>
	/// Stops at the first non-whitespace token, at the end of the document, or at a line break when
	/// skipLineTerminators is false; whatever stops it is left unread.
	/// </summary>
	private static void SkipWhitespace(TokenStream tokenStream, bool skipLineTerminators) {
		while (!IsEOF(tokenStream)) {
			Token t = tokenStream.Peek();

			if (t.IsEndOfDocument) {
				break;
			}

			if (!t.IsWhitespace) {
				return;
			}

			if (!skipLineTerminators && t.Key == "LineTerminatorToken") {
				return;
			}

			tokenStream.Read();
		}
	}

	/// <summary>
	/// Moves to the next line break and leaves it unread, discarding the tokens on the way;
	/// reaching the document end throws from VerifyNotEOF.
	/// </summary>
	private static void CrawlToEOL(TokenStream tokenStream) {
		while (!IsEOF(tokenStream)) {
			SkipWhitespace(tokenStream);
			VerifyNotEOF(tokenStream);

			if (tokenStream.Peek().Key == "LineTerminatorToken") {
				return;
			}

			Token t = tokenStream.Read();
			if (t.Key == "LineTerminatorToken") {
				return;
			}
		}
	}

	/// <summary>
	/// Lenient type reader for the preview pass. It returns an empty string when no 'as' follows;
	/// otherwise it joins the tokens up to a line break, ')', '=' or ',' and drops the spaces
	/// between them, so 'As Integer [ 5 ]' gives 'Integer[5]'.
	/// </summary>
	private string ParseAsTypeText(TokenStream stream) {
		SkipWhitespace(stream);

		if (IsEOF(stream) || stream.Peek().Key != "ReservedWordToken" || stream.Document.GetTokenText(stream.Peek()).ToLower() != "as") {
			return String.Empty;
		}

		stream.Read();
		SkipWhitespace(stream);

		string typeText = "";
		while (!IsEOF(stream)) {
			string nextText = stream.Document.GetTokenText(stream.Peek());
			if (nextText == "\n" || nextText == ")" || nextText == "=" || nextText == ",") {
				break;
			}

			typeText += stream.Document.GetTokenText(stream.Read());

			if (stream.Document.GetTokenText(stream.Peek()) != "\n") {
				SkipWhitespace(stream);
			}
		}

		return typeText.Trim();
	}

	/// <summary>
	/// Collects the comment lines directly above the given offset.
	/// </summary>
	private string GetCommentText(int offset) {
		Position position = _doc.OffsetToPosition(offset);
		Stack comments = new Stack();

		// Walks upward from the line above the declaration until it finds a line that does not
		// start with //. The stack restores top-down order, so '// a' followed by '// b' gives
		// 'a<br/>b<br/>'.
		for (int line = position.Line - 1; line >= 0; line--) {
			string lineText = _doc.Lines[line].Text.Trim();
			if (!lineText.StartsWith("//")) {
				break;
			}
			comments.Push(lineText.Substring(2).Trim());
		}

		string commentText = "";
		while (comments.Count > 0) {
			commentText = commentText + comments.Pop().ToString() + "<br/>";
		}

		return commentText;
	}

	/// <summary>
	/// Preview helper for one method or function. It records the name along with the comment lines
	/// above it. It then reads the parameters with their types up to ')' or the line end, and the
	/// return type for functions. Finally it collects every var or define local up to the next
	/// content divider or the end of the document.
	/// </summary>
	private void FetchMethodDeclaration(TokenStream stream, bool isFunction) {
		DocumentToken identifier = FetchIdentifier(stream);
		if (identifier == null) {
			return;
		}

		MethodToken method = new MethodToken(identifier);
		method.SetComment(GetCommentText(method.Offset));

		if (!isFunction) {
			_methods.Add(method);
		} else {
			_functions.Add(method);
		}

		SkipWhitespace(stream);
		if (IsEOF(stream) || stream.Document.GetTokenText(stream.Peek()) != "(") {
			return;
		}

		stream.Read();
		SkipWhitespace(stream);

		// Parameters
		while (!IsEOF(stream) && stream.Document.GetTokenText(stream.Peek()) != "\n" && !stream.Peek().IsEndOfDocument && !stream.Peek().IsContentDivider && stream.Document.GetTokenText(stream.Peek()) != ")") {
			Token t = stream.Read();
			if (t.Key == "IdentifierToken") {
				string parameterType = ParseAsTypeText(stream);
				method.GetParameters().Add(new ParameterToken(stream.Document, t, parameterType));
			}
			SkipWhitespace(stream);
		}

		if (isFunction) {
			// Only functions consume ')' here, so that the return type can be read; for a method,
			// the locals loop passes over it.
			if (stream.Document.GetTokenText(stream.Peek()) == ")") {
				stream.Read();
				SkipWhitespace(stream);
			}

			string returnType = ParseAsTypeText(stream);
			method.SetReturnType(returnType);
		}

		// Local variables
		while (!IsEOF(stream) && !stream.Peek().IsContentDivider && !stream.Peek().IsEndOfDocument) {
			Token t = stream.Read();

			if (t.IsEndOfDocument) {
				return;
			}

			if (!t.IsWhitespace && stream.Document.GetTokenText(t) != "\n" && t.Key == "ReservedWordToken") {
				string keyword = stream.Document.GetTokenText(t);
				if (AppEnvironment.CompareValues(keyword, "var") == 0 || AppEnvironment.CompareValues(keyword, "define") == 0) {
					VariableToken variable = FetchVariable(stream);
					if (variable != null) {
						method.GetVariables().Add(variable);
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns null when no identifier follows; the type text is empty when 'As' is missing.
	/// </summary>
	private VariableToken FetchVariable(TokenStream stream) {
		DocumentToken identifier = FetchIdentifier(stream);
		if (identifier == null) {
			return null;
		}

		string variableType = ParseAsTypeText(stream);
		VariableToken variable = new VariableToken(identifier, variableType);
		variable.SetComment(GetCommentText(identifier.Offset));

		return variable;
	}

	private void FetchGlobalVariableDefinition(TokenStream stream) {
		VariableToken variable = FetchVariable(stream);

		if (variable != null) {
			_globals.Add(variable);
		}
	}

	/// <summary>
	/// Restarts the timer that checks the document syntax after a pause.
	/// </summary>
	/// <param name="document">Document to be checked</param>
	private void CreatePauseTimer(Document document) {
		_doc = document;

		// Locking on this instance orders timer replacement against OnStop. Disabling the old
		// timer before replacing it means only the latest edit's timer can start a check, so
		// continuous typing delays the check until one second after the last edit.
		lock (this) {
			if (pauseTimer != null) {
				pauseTimer.Enabled = false;
			}

			// one second
			pauseTimer = new System.Timers.Timer(1000);
			// Elapsed is raised on a thread-pool thread, not the UI thread.
			pauseTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnStop);

			// don't auto reset
			pauseTimer.AutoReset = false;

			pauseTimer.Enabled = true;
			pauseTimer.Start();
		}
	}

	/// <summary>
	/// Searches through the document to find the program parts and schedules a syntax check.
	/// </summary>
	/// <param name="document">Document to be parsed</param>
	private void ParseDocumentPreview(Document document) {
		// Restarts the timer first, then rebuilds every list from scratch on each edit. Globals
		// are collected only while no method or function has been seen. An end-of-document token
		// ends the walk, and the lists are sorted after it.
		CreatePauseTimer(document);

		_doc = document;
		_programName = "";
		_methods.Clear();
		_functions.Clear();
		_globals.Clear();
		_types.Clear();

		using (TokenStream stream = document.GetTokenStream(0))
		{
			while (stream.Position < stream.Length) {
				Token token = stream.Read();

				if (token.IsWhitespace) {
					continue;
				}

				if (token.IsEndOfDocument) {
					// Ignore the rest of the file
					break;
				}

				switch (token.Key) {
					case "NamespaceReservedWordToken":
					case "ProgramReservedWordToken":
						FetchProgramName(stream);
						break;
					case "StartMethodMain":
						// Steps back until the StartMethodMain token is next again, so that
						// FetchMethodDeclaration reads from that token onward.
						while (stream.Peek().Key != "StartMethodMain") {
							stream.ReadReverse();
						}

						FetchMethodDeclaration(stream, false);
						break;
					case "MethodReservedWordToken":
						FetchMethodDeclaration(stream, false);
						break;
					case "FunctionReservedWordToken":
						FetchMethodDeclaration(stream, true);
						break;
					case "StructureReservedWordToken":
						FetchIdentifiers(_types, stream);
						break;
					case "ReservedWordToken":
						string varKeyword = document.GetTokenText(token);

						if (AppEnvironment.CompareValues(varKeyword, "var") != 0 && AppEnvironment.CompareValues(varKeyword, "define") != 0) {
							break;
						}

						// Globals count only before the first method or function.
						if (_functions.Count == 0 && _methods.Count == 0)
						{
							FetchGlobalVariableDefinition(stream);
						}
						break;
				}
			}
		}

		_globals.Sort();
		_methods.Sort();
		_types.Sort();
		_functions.Sort();
	}

	/// <summary>
	/// Indicates whether the outlining blocks are collapsed when the document text is replaced.
	/// </summary>
	public bool CollapsesOnReplace {
		get { return _collapsesOnReplace; }
		set { _collapsesOnReplace = value; }
	}

	/// <summary>
	/// Tells the editor to ask GetTokenOutliningAction about each token.
	/// </summary>
	public override AutomaticOutliningSupportType AutomaticOutliningSupportType {
		get { return AutomaticOutliningSupportType.TokenParsing; }
	}

	/// <summary>
	/// Maps block start and end tokens to outlining keys; a start and an end that share a key pair
	/// up, so StartIfBlock and EndIfBlock both use StatementBlock. Case blocks and unlisted tokens
	/// leave the ref values untouched.
	/// </summary>
	public override void GetTokenOutliningAction(TokenStream tokenStream, ref string outliningKey, ref OutliningNodeAction tokenAction) {
		Token token = tokenStream.Peek();

		switch (token.Key) {
			case "StartForBlock":
			case "StartIfBlock":
			case "StartWhileBlock":
			case "StartSelectBlock":
				outliningKey = "StatementBlock";
				tokenAction = OutliningNodeAction.Start;
				break;
			case "EndForBlock":
			case "EndIfBlock":
			case "EndSelectBlock":
			case "EndWhileBlock":
				outliningKey = "StatementBlock";
				tokenAction = OutliningNodeAction.End;
				break;
			case "StartMethodMain":
				outliningKey = "ProgramEntryPoint";
				tokenAction = OutliningNodeAction.Start;
				break;
			case "MethodReservedWordToken":
				outliningKey = "SubBlock";
				tokenAction = OutliningNodeAction.Start;
				break;
			case "EndMethodReservedWordToken":
				outliningKey = "SubBlock";
				tokenAction = OutliningNodeAction.End;
				break;
			case "FunctionReservedWordToken":
				outliningKey = "FunctionBlock";
				tokenAction = OutliningNodeAction.Start;
				break;
			case "EndFunctionReservedWordToken":
				outliningKey = "FunctionBlock";
				tokenAction = OutliningNodeAction.End;
				break;
			case "ClassReservedWordToken":
				outliningKey = "ClassBlock";
				tokenAction = OutliningNodeAction.Start;
				break;
			case "EndClassReservedWordToken":
				outliningKey = "ClassBlock";
				tokenAction = OutliningNodeAction.End;
				break;
			case "StructureReservedWordToken":
				outliningKey = "StructureBlock";
				tokenAction = OutliningNodeAction.Start;
				break;
			case "EndStructureReservedWordToken":
				outliningKey = "StructureBlock";
				tokenAction = OutliningNodeAction.End;
				break;
			case "ModuleReservedWordToken":
				outliningKey = "ModuleBlock";
				tokenAction = OutliningNodeAction.Start;
				break;
			case "EndModuleReservedWordToken":
				outliningKey = "ModuleBlock";
				tokenAction = OutliningNodeAction.End;
				break;
			case "ProgramReservedWordToken":
				outliningKey = "ProgramBlock";
				tokenAction = OutliningNodeAction.Start;
				break;
			case "EndProgramReservedWordToken":
				outliningKey = "ProgramBlock";
				tokenAction = OutliningNodeAction.End;
				break;
		}
	}

	/// <summary>
	/// Replaces each run of four spaces in every whitespace token, not only leading indentation,
	/// with a tab, so ten spaces become two tabs and two spaces. Each replacement goes through the
	/// view's selection, delete and insert.
	/// </summary>
	internal static void ConvertIndentToTabs(Document document, EditorView view) {
		ArrayList indentTokens = new ArrayList();
		TokenStream tokenStream = document.GetTokenStream(0);

		while (!IsEOF(tokenStream)) {
			Token token = tokenStream.Read();

			if (token.IsWhitespace) {
				string text = document.GetTokenText(token);
				string original = text;
				text = text.Replace("    ", "\t");
				if (original != text) {
					indentTokens.Add(token);
				}
			}
		}
		tokenStream.Dispose();

		// Replace from the end so the earlier offsets stay valid
		indentTokens.Reverse();

		foreach (Token token in indentTokens) {
			string text = document.GetTokenText(token).Replace("    ", "\t");
			view.Selection.SelectRange(token.StartOffset, token.Length);
			view.Delete();
			view.InsertText(text);
		}
	}

	public override void PreParse(Document document, DocumentModification modification) {
		base.PreParse(document, modification);
	}

	/// <summary>
	/// Runs after each document change: refreshes the preview lists and restarts the timer. When
	/// the text was replaced programmatically and CollapsesOnReplace is true, method, function, program,
	/// module and structure regions are collapsed, while statement blocks and the Main entry point
	/// stay open.
	/// </summary>
	public override void PostParse(Document document, DocumentModification modification) {
		ParseDocumentPreview(document);

		if (modification.HasFlag(DocumentModificationFlags.ProgrammaticTextReplacement) && CollapsesOnReplace) {
			document.Outlining.RootNode.CollapseDescendants("SubBlock");
			document.Outlining.RootNode.CollapseDescendants("FunctionBlock");
			document.Outlining.RootNode.CollapseDescendants("ProgramBlock");
			document.Outlining.RootNode.CollapseDescendants("ModuleBlock");
			document.Outlining.RootNode.CollapseDescendants("StructureBlock");
		}
	}

	/// <summary>
	/// Finds the node's start token and, for the keys handled below, takes the text of the first
	/// following token that is not whitespace, a line break or an open-parenthesis group. Only one
	/// token is taken, so 'If x &gt; 5' collapses to 'If x' and 'Function Area(w As Integer)' to
	/// 'Function Area() '.
	/// </summary>
	public override void SetOutliningNodeCollapsedText(OutliningNode node) {
		TokenCollection tokens = node.Document.Tokens;
		int index = tokens.IndexOf(node.StartOffset);
		string key = tokens[index].Key;

		switch (key) {
			case "StartForBlock":
			case "StartIfBlock":
			case "StartWhileBlock":
			case "StartSelectBlock":
			case "FunctionReservedWordToken":
			case "PropertyReservedWordToken":
			case "StartMethodMain":
			case "MethodReservedWordToken":
			case "ClassReservedWordToken":
			case "InterfaceReservedWordToken":
			case "EnumReservedWordToken":
			case "StructureReservedWordToken":
			case "ModuleReservedWordToken":
			case "NamespaceReservedWordToken":
				break;
			default:
				return;
		}

		// Find the text that follows the keyword
		string text = String.Empty;
		while (++index < tokens.Count) {
			if (tokens[index].IsWhitespace) {
				continue;
			}

			string nextKey = tokens[index].Key;
			if (nextKey == "LineTerminatorToken" || nextKey == "OpenParenthesisPatternGroup") {
				continue;
			}

			text = _doc.GetTokenText(tokens[index]);
			break;
		}

		switch (key) {
			case "StartMethodMain":
				node.CollapsedText = "Method Main()";
				break;
			case "StartForBlock":
				node.CollapsedText = String.Format("For {0}", text.Trim());
				break;
			case "StartIfBlock":
				node.CollapsedText = String.Format("If {0}", text.Trim());
				break;
			case "StartWhileBlock":
				node.CollapsedText = String.Format("While {0}", text.Trim());
				break;
			case "StartSelectBlock":
				node.CollapsedText = String.Format("Select {0}", text.Trim());
				break;
			case "FunctionReservedWordToken":
				node.CollapsedText = String.Format("Function {0}() ", text.Trim());
				break;
			case "MethodReservedWordToken":
				node.CollapsedText = String.Format("Method {0}() ", text.Trim());
				break;
			case "ClassReservedWordToken":
				node.CollapsedText = String.Format("Class {0} ", text.Trim());
				break;
			case "StructureReservedWordToken":
				node.CollapsedText = String.Format("Structure {0} ", text.Trim());
				break;
			case "ModuleReservedWordToken":
				node.CollapsedText = String.Format("Module {0} ", text.Trim());
				break;
			case "NamespaceReservedWordToken":
				node.CollapsedText = String.Format("Program {0} ", text.Trim());
				break;
		}
	}

	/// <summary>
	/// Holds the instance lock for the whole strict check, so checks never overlap and a
	/// CreatePauseTimer call from the editor waits until the check ends.
	/// </summary>
	private void OnStop(object sender, System.Timers.ElapsedEventArgs e) {
		lock (this) {
			ParseDocumentSyntax(_doc);
		}
	}
}
