/*
 * Calls a method by name for the interpreter. Host methods registered as reflected methods are
 * handed to ReflectedMethodEvaluator. Script methods are run here: the arguments are evaluated,
 * a new frame is pushed and they are bound into it, and the statements are executed until a
 * return sets WasReturnCalled or they run out. The frame's return value is read before PopFrame.
 * Errors are rethrown with the method name prepended, which builds a readable call chain.
 */
using System;
using System.CodeDom;
using KidsProgramming;

internal class MethodInvokeEvaluator : IExpressionEvaluator
{
	/// <summary>
	/// Set on every Evaluate call so that BindArguments can evaluate arguments and add variables
	/// through the same interpreter.
	/// </summary>
	private Interpreter2 interpreter;
	private ReflectedMethodEvaluator reflectedEvaluator = new ReflectedMethodEvaluator();
	
	public object Evaluate(Interpreter2 Interpreter, CodeExpression Expression)
	{
		this.interpreter = Interpreter;
		CodeMethodInvokeExpression codeMethodInvokeExpression = (CodeMethodInvokeExpression) Expression;
		string methodName = codeMethodInvokeExpression.Method.MethodName;
		try
		{
			// A host method is checked first. Interpreter2.LoadMethods already drops script
			// methods that share a host method's name, so the host method always wins.
			if (Interpreter.HasReflectedMethod(methodName))
			{
				return this.reflectedEvaluator.Evaluate(Interpreter, Expression);
			}
			CodeMemberMethod codeMemberMethod = Interpreter.GetMethod(methodName);
			if (codeMemberMethod == null)
			{
				throw new System.Exception(string.Format(Localizer.GetString("Error.MethodNotFound", "Method {0} was not found"), methodName));
			}
			// BindArguments evaluates the arguments in the caller's scope, then pushes the frame, so
			// AddVariable places the parameters in it.
			CodeScope frame = this.BindArguments(codeMemberMethod, codeMethodInvokeExpression);
			frame.Statements = codeMemberMethod.Statements;
			while (!frame.WasReturnCalled && frame.GetCurrentStatement() != null)
			{
				CodeStatement codeStatement = frame.GetCurrentStatement();
				try
				{
					this.interpreter.ExecuteStatement(codeStatement);
				}
				catch (GotoException jump)
				{
					if (!Interpreter.JumpToLabel(frame, jump))
					{
						throw;
					}
					continue;
				}
				frame.MoveNext();
			}
			// The value is read before the frame is popped and returned directly.
			object returnValue = frame.ReturnValue;
			Interpreter.PopFrame();
			return returnValue;
		}
		catch (ExecutionStoppedException)
		{
			// A stop request is passed up untouched, without a name prefix, so that RunMain can
			// recognise it and end quietly.
			throw;
		}
		catch (System.Exception ex)
		{
			// The innermost failure gets "Name: message", and each outer method adds "Name->". For
			// example, a failure "x" in Draw called from Main reads "Main->Draw: x".
			if (ex.InnerException == null)
			{
				throw new System.Exception(methodName + ": " + ex.Message, ex);
			}
			throw new System.Exception(methodName + "->" + ex.Message, ex);
		}
	}
	/// <summary>
	/// Evaluates each argument in order and stores it as a new variable named after the matching
	/// declared parameter, in the method's new frame, which it returns. If the method declares no
	/// parameter collection, no arguments are bound at all.
	/// </summary>
	private CodeScope BindArguments(CodeMemberMethod method, CodeMethodInvokeExpression invocation)
	{
		if (method.Parameters == null)
		{
			return this.interpreter.PushFrame(invocation);
		}
		if (method.Parameters.Count != invocation.Parameters.Count)
		{
			string message = Localizer.GetString("Error.MethodArgumentMismatch", "An invalid number of arguments was passed to method {0}");
			throw new System.Exception(string.Format(message, method.Name));
		}
		object[] values = new object[invocation.Parameters.Count];
		for (int i = 0; i < invocation.Parameters.Count; i++)
		{
			object argument = this.interpreter.EvaluateExpression(invocation.Parameters[i]);
			// Arrays and script objects are cloned before binding, so that a callee reassigning
			// their elements or fields does not change the caller's copy. Other values are passed
			// as they are.
			if (argument is Array)
			{
				argument = ((Array)argument).Clone();
			}
			else if (argument is ObjectInstance)
			{
				argument = ((ObjectInstance)argument).Clone();
			}
			values[i] = argument;
		}
		CodeScope frame = this.interpreter.PushFrame(invocation);
		for (int i = 0; i < values.Length; i++)
		{
			Variable variable = new Variable(method.Parameters[i]);
			variable.Value = values[i];
			this.interpreter.AddVariable(variable);
		}
		return frame;
	}
}
