/*
 * A name found by the editor's preview pass (BasicSemanticParser): its text and offset. Sorted by
 * name, ignoring case.
 */
using System;
using ActiproSoftware.SyntaxEditor;

internal class DocumentToken : IComparable {
	private string text;
	private int offset;

	public DocumentToken(Document document, Token token) : this(document.GetTokenText(token), token.StartOffset) {
	}

	protected DocumentToken(string text, int offset) {
		this.text = text;
		this.offset = offset;
	}

	public string Text {
		get { return text; }
	}

	public int Offset {
		get { return offset; }
	}

	public int CompareTo(object obj) {
		return AppEnvironment.CompareValues(text, ((DocumentToken)obj).text);
	}

	public override string ToString() {
		return text;
	}
}
