/*
 * Contract for objects that compute a value from one CodeDom expression for an Interpreter2.
 */
using System.CodeDom;

internal interface IExpressionEvaluator
{
    object Evaluate(Interpreter2 Interpreter, CodeExpression Expression);
}
