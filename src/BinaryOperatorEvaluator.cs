/*
 * Evaluates binary operators on values produced by the interpreter. "And" and "Or" are handled
 * first, so their right side is evaluated only when needed. Every other operator evaluates both
 * sides, then picks a type rule in a fixed order: string wins, then floating point, then int. When
 * no rule fits, the method breaks out of the switch and reaches the shared "not defined for type"
 * error at the end. Operands are always converted pairwise, so the type of one side decides how
 * the other side is read.
 */
using System;
using System.CodeDom;

internal class BinaryOperatorEvaluator : IExpressionEvaluator
{
	private bool IsFloatingPoint(object value)
	{
		return value is decimal || value is float || value is double;
	}
	/// <summary>
	/// Dispatches on the operator. Comparisons and arithmetic fall through to the final error when
	/// neither side is a string, a floating-point value or an int, for example two booleans.
	/// </summary>
	public object Evaluate(Interpreter2 Interpreter, CodeExpression Expression)
	{
		CodeBinaryOperatorExpression codeBinaryOperatorExpression = (CodeBinaryOperatorExpression) Expression;
		if (codeBinaryOperatorExpression.Operator == CodeBinaryOperatorType.BooleanAnd)
		{
			return this.EvaluateAnd(Interpreter, codeBinaryOperatorExpression);
		}
		if (codeBinaryOperatorExpression.Operator == CodeBinaryOperatorType.BooleanOr)
		{
			return this.EvaluateOr(Interpreter, codeBinaryOperatorExpression);
		}
		object left = Interpreter.EvaluateExpression(codeBinaryOperatorExpression.Left);
		object right = Interpreter.EvaluateExpression(codeBinaryOperatorExpression.Right);
		switch (codeBinaryOperatorExpression.Operator)
		{
		case CodeBinaryOperatorType.GreaterThan:
			// When either side is a string, both are compared as text, ignoring case. So "abc" >
			// "ABD" is false, and the number 3 compared with "3" compares "3" with "3".
			if (left is string || right is string)
			{
				return new System.Collections.CaseInsensitiveComparer().Compare(left.ToString(), right.ToString()) > 0;
			}
			if (this.IsFloatingPoint(left) || this.IsFloatingPoint(right))
			{
				return Convert.ToDouble(left) > Convert.ToDouble(right);
			}
			// When one side is an int, the other side goes through Convert.ToInt32. So 2 > true
			// compares 2 with 1.
			if (left is int || right is int)
			{
				return Convert.ToInt32(left) > Convert.ToInt32(right);
			}
			break;
		case CodeBinaryOperatorType.LessThan:
			if (left is string || right is string)
			{
				return new System.Collections.CaseInsensitiveComparer().Compare(left.ToString(), right.ToString()) < 0;
			}
			if (this.IsFloatingPoint(left) || this.IsFloatingPoint(right))
			{
				return Convert.ToDouble(left) < Convert.ToDouble(right);
			}
			if (left is int || right is int)
			{
				return Convert.ToInt32(left) < Convert.ToInt32(right);
			}
			break;
		case CodeBinaryOperatorType.GreaterThanOrEqual:
			if (left is string || right is string)
			{
				return new System.Collections.CaseInsensitiveComparer().Compare(left.ToString(), right.ToString()) >= 0;
			}
			if (this.IsFloatingPoint(left) || this.IsFloatingPoint(right))
			{
				return Convert.ToDouble(left) >= Convert.ToDouble(right);
			}
			if (left is int || right is int)
			{
				return Convert.ToInt32(left) >= Convert.ToInt32(right);
			}
			break;
		case CodeBinaryOperatorType.LessThanOrEqual:
			if (left is string || right is string)
			{
				return new System.Collections.CaseInsensitiveComparer().Compare(left.ToString(), right.ToString()) <= 0;
			}
			if (this.IsFloatingPoint(left) || this.IsFloatingPoint(right))
			{
				return Convert.ToDouble(left) <= Convert.ToDouble(right);
			}
			if (left is int || right is int)
			{
				return Convert.ToInt32(left) <= Convert.ToInt32(right);
			}
			break;
		case CodeBinaryOperatorType.Multiply:
			if (this.IsFloatingPoint(left) || this.IsFloatingPoint(right))
			{
				return Convert.ToDouble(left) * Convert.ToDouble(right);
			}
			// A non-floating side is converted with Convert.ToInt32 even when it is a numeric
			// string: "5" * 2 gives 10, because Multiply has no string rule.
			if (left is int || right is int)
			{
				return Convert.ToInt32(left) * Convert.ToInt32(right);
			}
			break;
		case CodeBinaryOperatorType.Modulus:
			if (this.IsFloatingPoint(left) || this.IsFloatingPoint(right))
			{
				return Convert.ToDouble(left) % Convert.ToDouble(right);
			}
			if (left is int || right is int)
			{
				return Convert.ToInt32(left) % Convert.ToInt32(right);
			}
			break;
		case CodeBinaryOperatorType.Divide:
			if (this.IsFloatingPoint(left) || this.IsFloatingPoint(right))
			{
				return Convert.ToDouble(left) / Convert.ToDouble(right);
			}
			if (left is int || right is int)
			{
				// Both sides are ints here, so this is integer division: 7 / 2 gives 3, while 7 /
				// 2.0 gives 3.5 through the double branch.
				return Convert.ToInt32(left) / Convert.ToInt32(right);
			}
			break;
		case CodeBinaryOperatorType.Subtract:
			if (this.IsFloatingPoint(left) || this.IsFloatingPoint(right))
			{
				return Convert.ToDouble(left) - Convert.ToDouble(right);
			}
			if (left is int || right is int)
			{
				return Convert.ToInt32(left) - Convert.ToInt32(right);
			}
			break;
		case CodeBinaryOperatorType.Add:
			// For Add, a string on either side means concatenation: "3" + 4 gives "34", not 7.
			if (left is string || right is string)
			{
				return left.ToString() + right.ToString();
			}
			if (this.IsFloatingPoint(left) || this.IsFloatingPoint(right))
			{
				return Convert.ToDouble(left) + Convert.ToDouble(right);
			}
			if (left is int || right is int)
			{
				return Convert.ToInt32(left) + Convert.ToInt32(right);
			}
			break;
		case CodeBinaryOperatorType.IdentityInequality:
			if (left is string || right is string)
			{
				// String inequality ignores case, so "Red" <> "red" is false.
				return new System.Collections.CaseInsensitiveComparer().Compare(right.ToString(), left.ToString()) != 0;
			}
			// Numbers with a floating-point side compare as doubles, so int 1 equals 1.0; other
			// values use object.Equals.
			if (this.IsFloatingPoint(left) || this.IsFloatingPoint(right))
			{
				return Convert.ToDouble(left) != Convert.ToDouble(right);
			}
			return !left.Equals(right);
		case CodeBinaryOperatorType.IdentityEquality:
		case CodeBinaryOperatorType.ValueEquality:
			if (left is string || right is string)
			{
				return new System.Collections.CaseInsensitiveComparer().Compare(right.ToString(), left.ToString()) == 0;
			}
			if (this.IsFloatingPoint(left) || this.IsFloatingPoint(right))
			{
				return Convert.ToDouble(left) == Convert.ToDouble(right);
			}
			return left.Equals(right);
		case CodeBinaryOperatorType.Assign:
			// Both sides have already been evaluated. The result is just the right-hand value, and
			// nothing is stored here.
			return right;
		default:
		{
			string message = Localizer.GetString("Error.InvalidBinaryOperator", "Unrecognized binary operator: {0}");
			throw new System.Exception(string.Format(message, codeBinaryOperatorExpression.Operator.ToString()));
		}
		}
		// Reached only through a break, meaning neither side matched any type rule for an
		// arithmetic or comparison operator.
		string typeMessage = Localizer.GetString("Error.BinaryOperatorUnhandledType", "Binary operator {0} is not defined for type {1}");
		throw new System.Exception(string.Format(typeMessage, codeBinaryOperatorExpression.Operator.ToString(), left.GetType().ToString()));
	}
	/// <summary>
	/// Short-circuit AND: the right side is never evaluated when the left side is false. Both sides
	/// must evaluate to bool; only a bool value passes the IsAssignableFrom check.
	/// </summary>
	private bool EvaluateAnd(Interpreter2 interpreter, CodeBinaryOperatorExpression expression)
	{
		object left = interpreter.EvaluateExpression(expression.Left);
		if (!left.GetType().IsAssignableFrom(typeof(bool)))
		{
			// Evaluating the operands moved the interpreter's current node to a sub-expression.
			// Resetting it makes the error point at the whole condition.
			interpreter.SetCurrentNode(expression);
			throw new System.Exception(Localizer.GetString("Error.LHSConditionIsNotBoolean", "The condition on the left hand side of the expression does not evaluate as a boolean"));
		}
		if (!(bool) left)
		{
			return false;
		}
		object right = interpreter.EvaluateExpression(expression.Right);
		if (!right.GetType().IsAssignableFrom(typeof(bool)))
		{
			interpreter.SetCurrentNode(expression);
			throw new System.Exception(Localizer.GetString("Error.RHSConditionIsNotBoolean", "The condition on the right hand side of the expression does not evaluate as a boolean"));
		}
		return (bool)right;
	}
	/// <summary>
	/// Short-circuit OR: a true left side returns at once, without evaluating the right side. Both
	/// sides have the same bool-only check as in EvaluateAnd.
	/// </summary>
	private bool EvaluateOr(Interpreter2 interpreter, CodeBinaryOperatorExpression expression)
	{
		object left = interpreter.EvaluateExpression(expression.Left);
		if (!left.GetType().IsAssignableFrom(typeof(bool)))
		{
			interpreter.SetCurrentNode(expression);
			throw new System.Exception(Localizer.GetString("Error.LHSConditionIsNotBoolean", "The condition on the left hand side of the expression does not evaluate as a boolean"));
		}
		if ((bool) left)
		{
			return true;
		}
		object right = interpreter.EvaluateExpression(expression.Right);
		if (!right.GetType().IsAssignableFrom(typeof(bool)))
		{
			interpreter.SetCurrentNode(expression);
			throw new System.Exception(Localizer.GetString("Error.RHSConditionIsNotBoolean", "The condition on the right hand side of the expression does not evaluate as a boolean"));
		}
		return (bool)right;
	}
}
