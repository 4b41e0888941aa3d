/*
 * Creates an instance of a type declared inside the script program. It looks up the declaration by
 * its base type name in the table built by Interpreter2.LoadTypes, and fails with a "Type not
 * found" error when no declaration matches.
 */
using System;
using System.CodeDom;
using KidsProgramming;

internal class ObjectCreateEvaluator : IExpressionEvaluator
{
	public object Evaluate(Interpreter2 Interpreter, CodeExpression Expression)
	{
		CodeObjectCreateExpression codeObjectCreateExpression = (CodeObjectCreateExpression) Expression;
		CodeTypeDeclaration codeTypeDeclaration = Interpreter.GetTypeDeclaration(codeObjectCreateExpression.CreateType.BaseType);
		if (codeTypeDeclaration == null)
		{
			throw new System.Exception(string.Format(Localizer.GetString("Error.TypeNotFound", "Type not found: {0}"), codeObjectCreateExpression.CreateType.BaseType.ToString()));
		}
		// Object setup, such as field initialisation, is left to the ObjectInstance constructor.
		return new ObjectInstance(Interpreter, codeTypeDeclaration);
	}
}
