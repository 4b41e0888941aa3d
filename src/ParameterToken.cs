/*
 * A parameter of a method or function found by the preview pass, with its type text.
 */
using System;
using ActiproSoftware.SyntaxEditor;

internal class ParameterToken : DocumentToken {
	private string parameterType;

	public ParameterToken(Document document, Token token, string parameterType) : base(document, token) {
		this.parameterType = parameterType;
	}

	public string GetParameterType() {
		return parameterType;
	}
}
