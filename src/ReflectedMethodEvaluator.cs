/*
 * Calls a host method on the runtime shell. The method's parameter list is read once through
 * reflection and cached by name. Each argument is evaluated and, when it does not fit the declared
 * parameter type, converted to that type. The call itself goes through the dynamic shell's
 * IDynamicMethod with the converted arguments.
 */
using KidsProgramming;
using System;
using System.CodeDom;

internal class ReflectedMethodEvaluator : IExpressionEvaluator
{
	/// <summary>
	/// Maps a method name to its ParameterInfo array. Entries are added on first use and never
	/// removed for the life of this evaluator.
	/// </summary>
	private System.Collections.Hashtable parameterCache = new System.Collections.Hashtable();
	/// <summary>
	/// Wraps Convert.ToInt32 so that a bad value gives a language-level "not a valid INT" error
	/// instead of a framework exception. The conversion rounds: 3.7 becomes 4.
	/// </summary>
	private int ToInt(object value)
	{
		try
		{
			return Convert.ToInt32(value);
		}
		catch (System.Exception)
		{
			throw new System.Exception(string.Format(Localizer.GetString("Error.InvalidFormatINT", "{0} does not appear to be a valid INT"), value.ToString()));
		}
	}
	private decimal ToDecimal(object value)
	{
		try
		{
			return Convert.ToDecimal(value);
		}
		catch (System.Exception)
		{
			throw new System.Exception(string.Format(Localizer.GetString("Error.InvalidFormatDECIMAL", "{0} does not appear to be a valid DECIMAL"), value));
		}
	}
	public object Evaluate(Interpreter2 Interpreter, CodeExpression Expression)
	{
		CodeMethodInvokeExpression codeMethodInvokeExpression = (CodeMethodInvokeExpression) Expression;
		string methodName = codeMethodInvokeExpression.Method.MethodName;
		IDynamicMethod method = Interpreter.DynamicShell.GetMethod(methodName);
		System.Reflection.ParameterInfo[] parameters = (System.Reflection.ParameterInfo[])this.parameterCache[methodName];
		if (parameters == null)
		{
			// Type.GetMethod looks up by name alone and finds public methods only.
			System.Reflection.MethodInfo methodInfo = Interpreter.RuntimeShell.GetType().GetMethod(methodName);
			parameters = methodInfo.GetParameters();
			this.parameterCache.Add(methodName, parameters);
		}
		object[] arguments = new object[parameters.Length];
		// Arguments are read by the declared parameter count. Extra arguments in the call are
		// never evaluated.
		for (int i = 0; i < parameters.Length; i++)
		{
			object argument = Interpreter.EvaluateExpression(codeMethodInvokeExpression.Parameters[i]);
			Type parameterType = parameters[i].ParameterType;
			Type argumentType = argument.GetType();
			// A value is converted only when its type is not already assignable to the parameter.
			// So "12" passed to an int parameter becomes 12, and 5 passed to a string parameter
			// becomes "5".
			if (!parameterType.IsAssignableFrom(argumentType))
			{
				if (parameterType == typeof(decimal))
				{
					argument = this.ToDecimal(argument);
				}
				else if (parameterType == typeof(int))
				{
					argument = this.ToInt(argument);
				}
				else if (parameterType == typeof(string))
				{
					argument = argument.ToString();
				}
				else if (parameterType == typeof(float))
				{
					argument = Convert.ToSingle(argument);
				}
				else if (parameterType == typeof(double))
				{
					argument = Convert.ToDouble(argument);
				}
				else
				{
					string message = Localizer.GetString("Error.TypeMismatch", "Argument type mismatch: Cannot convert the value passed for parameter '{0}' to the correct type");
					throw new System.Exception(string.Format(message, parameters[i].Name));
				}
			}
			arguments[i] = argument;
		}
		// The call is the current node while the shell method runs, so Trace and an error raised
		// inside it name the line of the call, not the last part of its arguments.
		Interpreter.SetCurrentNode(Expression);
		object result = method.Invoke(Interpreter.RuntimeShell, arguments);
		// Clears the argument array after the call, so it no longer refers to the argument values.
		for (int j = 0; j < parameters.Length; j++)
		{
			arguments[j] = null;
		}
		return result;
	}
}
