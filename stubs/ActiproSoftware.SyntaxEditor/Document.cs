// Stands in for the SyntaxEditor library's Document, its lines, Position and DocumentModification.
using System;
using System.Collections;

namespace ActiproSoftware.SyntaxEditor {
	[Flags]
	public enum DocumentModificationFlags {
		None = 0,
		ProgrammaticTextReplacement = 1
	}

	public class DocumentModification {
		private DocumentModificationFlags flags;

		public DocumentModification(DocumentModificationFlags flags) {
			this.flags = flags;
		}

		public bool HasFlag(DocumentModificationFlags flag) {
			return (flags & flag) == flag;
		}
	}

	/// <summary>
	/// Line and character, both 0-based.
	/// </summary>
	public class Position {
		private int line, character;

		public Position(int line, int character) {
			this.line = line;
			this.character = character;
		}

		public int Line { get { return line; } }
		public int Character { get { return character; } }
	}

	public class DocumentLine {
		private string text;
		private int startOffset;

		internal DocumentLine(string text, int startOffset) {
			this.text = text;
			this.startOffset = startOffset;
		}

		public string Text { get { return text; } }
		public int StartOffset { get { return startOffset; } }
	}

	public class DocumentLineCollection {
		private DocumentLine[] lines;

		internal DocumentLineCollection(string text) {
			string[] parts = text.Split('\n');
			lines = new DocumentLine[parts.Length];
			int offset = 0;
			for (int i = 0; i < parts.Length; i++) {
				lines[i] = new DocumentLine(parts[i], offset);
				offset += parts[i].Length + 1;
			}
		}

		public int Count { get { return lines.Length; } }
		public DocumentLine this[int index] { get { return lines[index]; } }
	}

	/// <summary>
	/// Holds the text, its tokens, lines and outlining. Every change relexes the whole text and then
	/// calls the semantic parser: PreParse, GetTokenOutliningAction per token, PostParse, and
	/// SetOutliningNodeCollapsedText per outlining node.
	/// </summary>
	public class Document {
		private string text = "";
		private TokenCollection tokens;
		private DocumentLineCollection lines;
		private DocumentOutlining outlining = new DocumentOutlining();
		private SemanticDefaultParser semanticParser;
		private bool modified;

		public Document() {
			Parse(DocumentModificationFlags.None);
		}

		/// <summary>
		/// Raised after every change of the text, typed or set.
		/// </summary>
		public event EventHandler TextChanged;
		public event EventHandler ModifiedChanged;

		/// <summary>
		/// Setting it is a programmatic replacement and leaves Modified as it is.
		/// </summary>
		public string Text {
			get { return text; }
			set { SetText(value, DocumentModificationFlags.ProgrammaticTextReplacement); }
		}

		/// <summary>
		/// Set by edits made in the editor; the owner clears it after a load or save.
		/// </summary>
		public bool Modified {
			get { return modified; }
			set {
				if (modified != value) {
					modified = value;
					if (ModifiedChanged != null) {
						ModifiedChanged(this, EventArgs.Empty);
					}
				}
			}
		}

		/// <summary>
		/// Setting a parser parses the current text with it.
		/// </summary>
		public SemanticDefaultParser SemanticParser {
			get { return semanticParser; }
			set {
				semanticParser = value;
				Parse(DocumentModificationFlags.None);
			}
		}

		public TokenCollection Tokens { get { return tokens; } }
		public DocumentLineCollection Lines { get { return lines; } }
		public DocumentOutlining Outlining { get { return outlining; } }

		public TokenStream GetTokenStream(int offset) {
			TokenCollection snapshot = tokens;
			return new TokenStream(this, snapshot.ToArray(), snapshot.IndexOf(offset));
		}

		public string GetTokenText(Token token) {
			return token.Text;
		}

		public Position OffsetToPosition(int offset) {
			DocumentLineCollection snapshot = lines;
			int line = snapshot.Count - 1;
			while (line > 0 && snapshot[line].StartOffset > offset) {
				line--;
			}
			return new Position(line, offset - snapshot[line].StartOffset);
		}

		public int PositionToOffset(Position position) {
			DocumentLine line = lines[Math.Max(0, Math.Min(position.Line, lines.Count - 1))];
			return line.StartOffset + Math.Max(0, Math.Min(position.Character, line.Text.Length));
		}

		/// <summary>
		/// An edit typed in the editor: marks the document modified.
		/// </summary>
		internal void ReplaceText(string value) {
			SetText(value, DocumentModificationFlags.None);
			Modified = true;
		}

		private void SetText(string value, DocumentModificationFlags flags) {
			text = (value == null ? "" : value).Replace("\r\n", "\n").Replace('\r', '\n');
			Parse(flags);
		}

		private void Parse(DocumentModificationFlags flags) {
			DocumentModification modification = new DocumentModification(flags);
			tokens = new TokenCollection(Lexer.Lex(text));
			lines = new DocumentLineCollection(text);
			outlining.RootNode = new OutliningNode(this, null, 0, null);

			if (semanticParser != null) {
				semanticParser.PreParse(this, modification);
				if (semanticParser.AutomaticOutliningSupportType == AutomaticOutliningSupportType.TokenParsing) {
					outlining.Build(this, semanticParser);
				}
				semanticParser.PostParse(this, modification);
				outlining.RootNode.SetCollapsedText(semanticParser);
			}

			if (TextChanged != null) {
				TextChanged(this, EventArgs.Empty);
			}
		}
	}
}
