// Stands in for the SyntaxEditor library's Token, TokenCollection and TokenStream.
using System;

namespace ActiproSoftware.SyntaxEditor {
	/// <summary>
	/// One lexed token; immutable, and it keeps its own text so a reader on another thread sees a
	/// stable snapshot.
	/// </summary>
	public class Token {
		private string key;
		private int startOffset;
		private string text;
		private bool isWhitespace, isContentDivider, isEndOfDocument;

		internal Token(string key, int startOffset, string text, bool isWhitespace, bool isContentDivider, bool isEndOfDocument) {
			this.key = key;
			this.startOffset = startOffset;
			this.text = text;
			this.isWhitespace = isWhitespace;
			this.isContentDivider = isContentDivider;
			this.isEndOfDocument = isEndOfDocument;
		}

		public string Key { get { return key; } }
		public int StartOffset { get { return startOffset; } }
		public int Length { get { return text.Length; } }
		public int EndOffset { get { return startOffset + text.Length; } }
		public bool IsWhitespace { get { return isWhitespace; } }
		public bool IsContentDivider { get { return isContentDivider; } }
		public bool IsEndOfDocument { get { return isEndOfDocument; } }
		internal string Text { get { return text; } }
	}

	public class TokenCollection {
		private Token[] tokens;

		internal TokenCollection(Token[] tokens) {
			this.tokens = tokens;
		}

		public int Count { get { return tokens.Length; } }
		public Token this[int index] { get { return tokens[index]; } }

		/// <summary>
		/// Index of the token that covers the offset; the end-of-document token for the text end.
		/// </summary>
		public int IndexOf(int offset) {
			for (int i = 0; i < tokens.Length; i++) {
				if (tokens[i].EndOffset > offset) {
					return i;
				}
			}
			return tokens.Length - 1;
		}

		internal Token[] ToArray() {
			return tokens;
		}
	}

	/// <summary>
	/// A cursor over one token snapshot; Position is the index of the next token. Reading past the
	/// end gives the end-of-document token.
	/// </summary>
	public class TokenStream : IDisposable {
		private Document document;
		private Token[] tokens;
		private int position;

		internal TokenStream(Document document, Token[] tokens, int position) {
			this.document = document;
			this.tokens = tokens;
			this.position = position;
		}

		public Document Document { get { return document; } }
		public int Position { get { return position; } }
		public int Length { get { return tokens.Length; } }
		public bool IsPastEnd { get { return position >= tokens.Length; } }

		public Token Peek() {
			return tokens[Math.Min(position, tokens.Length - 1)];
		}

		public Token Read() {
			Token token = Peek();
			if (position < tokens.Length) {
				position++;
			}
			return token;
		}

		public Token PeekReverse() {
			return position > 0 ? tokens[position - 1] : null;
		}

		public Token ReadReverse() {
			if (position > 0) {
				position--;
			}
			return tokens[position];
		}

		public TokenStream Clone() {
			return new TokenStream(document, tokens, position);
		}

		public void Dispose() {
		}
	}
}
