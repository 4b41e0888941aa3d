/*
 * A method or function found by the preview pass, with its parameters, locals, return type and
 * the comment above it.
 */
using System;
using System.Collections;

internal class MethodToken : DocumentToken {
	private ArrayList parameters = new ArrayList();
	private ArrayList variables = new ArrayList();
	private string comment = "";
	private string returnType = "";

	public MethodToken(DocumentToken identifier) : base(identifier.Text, identifier.Offset) {
	}

	/// <summary>
	/// ParameterTokens in declaration order.
	/// </summary>
	public ArrayList GetParameters() {
		return parameters;
	}

	/// <summary>
	/// VariableTokens of the locals in declaration order.
	/// </summary>
	public ArrayList GetVariables() {
		return variables;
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

	/// <summary>
	/// Empty for a method.
	/// </summary>
	public string GetReturnType() {
		return returnType;
	}

	public void SetReturnType(string type) {
		returnType = type;
	}
}
