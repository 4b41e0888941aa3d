/*
 * Reads a field of a script object: evaluates the target, casts it to ObjectInstance, and returns
 * the named field's value from its Variables.
 */
using System.CodeDom;
using KidsProgramming;

internal class FieldReferenceEvaluator : IExpressionEvaluator
{
	public object Evaluate(Interpreter2 Interpreter, CodeExpression Expression)
	{
		CodeFieldReferenceExpression codeFieldReferenceExpression = (CodeFieldReferenceExpression) Expression;
		ObjectInstance instance = (ObjectInstance)Interpreter.EvaluateExpression(codeFieldReferenceExpression.TargetObject);
		return instance.Fields[codeFieldReferenceExpression.FieldName].Value;
	}
}
