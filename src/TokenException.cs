/*
 * An error found by the editor's live check (BasicSemanticParser), with the token it points at.
 */
using System;
using ActiproSoftware.SyntaxEditor;

internal class TokenException : Exception {
	private Token token;

	public TokenException(string message, Token token) : base(message) {
		this.token = token;
	}

	/// <summary>
	/// The offending token; Document.OffsetToPosition(Token.StartOffset) gives its line.
	/// </summary>
	public Token Token {
		get { return token; }
	}
}
