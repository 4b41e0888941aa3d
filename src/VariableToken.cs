/*
 * A global or local variable found by the preview pass, with its type text and the comment above
 * it.
 */
using System;

internal class VariableToken : DocumentToken {
	private string variableType;
	private string comment = "";

	public VariableToken(DocumentToken identifier, string variableType) : base(identifier.Text, identifier.Offset) {
		this.variableType = variableType;
	}

	/// <summary>
	/// Empty when the declaration has no 'As'.
	/// </summary>
	public string GetVariableType() {
		return variableType;
	}

	/// <summary>
	/// The comment lines above the declaration, joined with &lt;br/&gt;.
	/// </summary>
	public string GetComment() {
		return comment;
	}

	public void SetComment(string comment) {
		this.comment = comment;
	}
}
