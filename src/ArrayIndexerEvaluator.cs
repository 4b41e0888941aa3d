/*
 * Reads one element of a 1-based array from an indexing expression, using only the first index.
 */
using System;
using System.CodeDom;

class ArrayIndexerEvaluator : IExpressionEvaluator
{
    public object Evaluate(Interpreter2 Interpreter, CodeExpression Expression)
    {
        CodeArrayIndexerExpression indexExpr = (CodeArrayIndexerExpression)Expression;

        Array array = (Array)Interpreter.EvaluateExpression(indexExpr.TargetObject);
        int index = (int)Interpreter.EvaluateExpression(indexExpr.Indices[0]);

        // Valid indexes run from 1 to Length, matching arrays created with a lower bound of 1; for
        // a three-element array, index 0 or 4 throws with the bounds 1 to 3 in the message.
        if (index < 1 || index > array.Length)
        {
            string errMsg = Localizer.GetString("Error.InvalidIndex", "Index {0} is outside the bounds of the array ({1} to {2})");
            throw new IndexOutOfRangeException(string.Format(errMsg, index, array.GetLowerBound(0), array.GetUpperBound(0)));
        }

        return array.GetValue(index);
    }
}
