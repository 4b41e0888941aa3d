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
		System.Reflection.ParameterInfo[] array = (System.Reflection.ParameterInfo[])this.parameterCache[methodName];
		if (array == null)
		{
			// Type.GetMethod looks up by name alone and finds public methods only.
			System.Reflection.MethodInfo method2 = Interpreter.RuntimeShell.GetType().GetMethod(methodName);
			array = method2.GetParameters();
			this.parameterCache.Add(methodName, array);
		}
		object[] array2 = new object[array.Length];
		// Arguments are read by the declared parameter count. Extra arguments in the call are
		// never evaluated.
		for (int i = 0; i < array.Length; i++)
		{
			object obj = Interpreter.EvaluateExpression(codeMethodInvokeExpression.Parameters[i]);
			Type parameterType = array[i].ParameterType;
			Type type = obj.GetType();
			// A value is converted only when its type is not already assignable to the parameter.
			// So "12" passed to an int parameter becomes 12, and 5 passed to a string parameter
			// becomes "5".
			if (!parameterType.IsAssignableFrom(type))
			{
				if (parameterType == typeof(decimal))
				{
					obj = this.ToDecimal(obj);
				}
				else if (parameterType == typeof(int))
				{
					obj = this.ToInt(obj);
				}
				else if (parameterType == typeof(string))
				{
					obj = obj.ToString();
				}
				else if (parameterType == typeof(float))
				{
					obj = Convert.ToSingle(obj);
				}
				else if (parameterType == typeof(double))
				{
					obj = Convert.ToDouble(obj);
				}
				else
				{
					string text = Localizer.GetString("Error.TypeMismatch", "Argument type mismatch: Cannot convert the value passed for parameter '{0}' to the correct type");
					throw new System.Exception(string.Format(text, array[i].Name));
				}
			}
			array2[i] = obj;
		}
		// The call is the current node while the shell method runs, so Trace and an error raised
		// inside it name the line of the call, not the last part of its arguments.
		Interpreter.SetCurrentNode(Expression);
		object result = method.Invoke(Interpreter.RuntimeShell, array2);
		// Clears the argument array after the call, so it no longer refers to the argument values.
		for (int j = 0; j < array.Length; j++)
		{
			array2[j] = null;
		}
		return result;
	}
}
