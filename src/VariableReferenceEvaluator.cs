/*
 * Returns the current value of a named variable, searching the current scope first and then the
 * globals.
 */
using System.CodeDom;

internal class VariableReferenceEvaluator : IExpressionEvaluator
{
	public object Evaluate(Interpreter2 Interpreter, CodeExpression Expression)
	{
		return Interpreter.FindVariable(((CodeVariableReferenceExpression) Expression).VariableName).Value;
	}
}
