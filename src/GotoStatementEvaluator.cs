/*
 * Goto and labels. A goto throws GotoException; the statement runner whose frame holds the label
 * catches it (Interpreter2.JumpToLabel) and goes on from the label, so a goto reaches a label in
 * its own statement list or in an enclosing one of the same method.
 */
using System;
using System.CodeDom;
using KidsProgramming;

internal class GotoException : Exception
{
	public readonly string Label;

	public GotoException(string label)
		: base(string.Format(Localizer.GetString("Error.LabelNotFound", "Label '{0}' was not found"), label))
	{
		this.Label = label;
	}
}

internal class GotoStatementEvaluator : IStatementEvaluator
{
	public void Evaluate(Interpreter2 Interpreter, CodeStatement Statement)
	{
		throw new GotoException(((CodeGotoStatement)Statement).Label);
	}
}

internal class LabeledStatementEvaluator : IStatementEvaluator
{
	public void Evaluate(Interpreter2 Interpreter, CodeStatement Statement)
	{
		CodeLabeledStatement labeled = (CodeLabeledStatement)Statement;
		if (labeled.Statement != null)
		{
			Interpreter.ExecuteStatement(labeled.Statement);
		}
	}
}
