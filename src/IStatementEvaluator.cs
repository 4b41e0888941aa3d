/*
 * Contract for objects that carry out one CodeDom statement for an Interpreter2.
 */
using System.CodeDom;

internal interface IStatementEvaluator
{
    void Evaluate(Interpreter2 Interpreter, CodeStatement Statement);
}
