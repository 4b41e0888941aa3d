// Stands in for the SyntaxEditor library's lexer and the language definition it loads; the words
// come from Keywords.txt beside the program.
using System;
using System.Collections;
using System.IO;

namespace ActiproSoftware.SyntaxEditor {
	internal static class Lexer {
		/// <summary>
		/// Lower-case spelling (two-word spellings with one space) to { key, divider flag }.
		/// </summary>
		private static Hashtable words = LoadWords();

		private static Hashtable LoadWords() {
			Hashtable table = new Hashtable();
			// The token rules are fixed in this method and in Lex, and only the word list is read
			// from a file, while the library's dynamic lexer takes its patterns from an XML
			// language definition.
			string path = Path.Combine(Path.GetDirectoryName(typeof(Lexer).Assembly.Location), "Keywords.txt");
			foreach (string line in File.ReadAllLines(path)) {
				int colon = line.IndexOf(':');
				if (line.StartsWith("#") || colon < 0) {
					continue;
				}
				string[] head = line.Substring(0, colon).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				object[] entry = new object[] { head[0], head.Length > 1 && head[1] == "divider" };
				foreach (string spelling in line.Substring(colon + 1).Split(',')) {
					table[String.Join(" ", spelling.Trim().ToLower().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))] = entry;
				}
			}
			return table;
		}

		private static bool IsWordChar(char c) {
			return Char.IsLetterOrDigit(c) || c == '_';
		}

		private static bool IsBlank(char c) {
			return c != '\n' && Char.IsWhiteSpace(c);
		}

		/// <summary>
		/// Splits text (line ends already "\n") into tokens, ending with the end-of-document token.
		/// </summary>
		public static Token[] Lex(string text) {
			ArrayList tokens = new ArrayList();
			int n = text.Length;
			int i = 0;

			while (i < n) {
				int start = i;
				char c = text[i];
				char next = i + 1 < n ? text[i + 1] : '\0';

				if (c == '\n') {
					tokens.Add(new Token("LineTerminatorToken", i, "\n", true, false, false));
					i++;
				} else if (IsBlank(c)) {
					while (i < n && IsBlank(text[i])) {
						i++;
					}
					tokens.Add(new Token("WhitespaceToken", start, text.Substring(start, i - start), true, false, false));
				} else if (c == '/' && next == '/') {
					tokens.Add(new Token("CommentStartToken", i, "//", false, false, false));
					i += 2;
					int end = text.IndexOf('\n', i);
					if (end < 0) {
						end = n;
					}
					Add(tokens, "CommentTextToken", text, i, end);
					tokens.Add(new Token("CommentEndToken", end, "", false, false, false));
					i = end;
				} else if (c == '/' && next == '*') {
					tokens.Add(new Token("MultiLineCommentStartToken", i, "/*", false, false, false));
					i += 2;
					int end = text.IndexOf("*/", i);
					Add(tokens, "CommentTextToken", text, i, end < 0 ? n : end);
					if (end < 0) {
						i = n;
					} else {
						tokens.Add(new Token("MultiLineCommentEndToken", end, "*/", false, false, false));
						i = end + 2;
					}
				} else if (c == '"') {
					tokens.Add(new Token("StringDelimiterToken", i, "\"", false, false, false));
					i++;
					while (i < n && text[i] != '"' && text[i] != '\n') {
						i += text[i] == '\\' && i + 1 < n && text[i + 1] != '\n' ? 2 : 1;
					}
					Add(tokens, "StringToken", text, start + 1, i);
					if (i < n && text[i] == '"') {
						tokens.Add(new Token("StringDelimiterToken", i, "\"", false, false, false));
						i++;
					}
				} else if (Char.IsDigit(c)) {
					while (i < n && Char.IsDigit(text[i])) {
						i++;
					}
					if (i + 1 < n && text[i] == '.' && Char.IsDigit(text[i + 1])) {
						i++;
						while (i < n && Char.IsDigit(text[i])) {
							i++;
						}
					}
					Add(tokens, "NumberToken", text, start, i);
				} else if (IsWordChar(c)) {
					i = LexWord(tokens, text, start);
				} else if ((c == '<' && (next == '>' || next == '=')) || (c == '>' && next == '=')) {
					Add(tokens, "OperatorToken", text, i, i + 2);
					i += 2;
				} else {
					string key = "OperatorToken";
					if (c == '(') {
						key = "OpenParenthesisToken";
					} else if (c == ')') {
						key = "CloseParenthesisToken";
					} else if (c == ',' || c == '.') {
						key = "PunctuationToken";
					}
					Add(tokens, key, text, i, i + 1);
					i++;
				}
			}

			tokens.Add(new Token("EndOfDocumentToken", n, "", false, false, true));
			return (Token[])tokens.ToArray(typeof(Token));
		}

		private static void Add(ArrayList tokens, string key, string text, int start, int end) {
			if (end > start) {
				tokens.Add(new Token(key, start, text.Substring(start, end - start), false, false, false));
			}
		}

		/// <summary>
		/// Lexes a word at start, joined with the next word on the line when the pair is a
		/// two-word spelling; returns the offset after it.
		/// </summary>
		private static int LexWord(ArrayList tokens, string text, int start) {
			int n = text.Length;
			int i = start;
			while (i < n && IsWordChar(text[i])) {
				i++;
			}
			string word = text.Substring(start, i - start).ToLower();

			int second = i;
			while (second < n && IsBlank(text[second])) {
				second++;
			}
			int end = second;
			while (end < n && IsWordChar(text[end])) {
				end++;
			}
			object[] entry = null;
			if (second > i && end > second) {
				entry = (object[])words[word + " " + text.Substring(second, end - second).ToLower()];
			}
			if (entry == null) {
				entry = (object[])words[word];
				end = i;
			}

			if (entry == null) {
				tokens.Add(new Token("IdentifierToken", start, text.Substring(start, i - start), false, false, false));
			} else {
				tokens.Add(new Token((string)entry[0], start, text.Substring(start, end - start), false, (bool)entry[1], false));
			}
			return end;
		}
	}
}
