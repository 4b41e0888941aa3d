/*
 * Returns the literal value stored in a primitive expression, unchanged.
 */
using System.CodeDom;

internal class PrimitiveEvaluator : IExpressionEvaluator
{
	public object Evaluate(Interpreter2 Interpreter, CodeExpression Expression)
	{
		return ((CodePrimitiveExpression) Expression).Value;
	}
}
