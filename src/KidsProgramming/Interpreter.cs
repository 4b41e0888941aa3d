/*
 * Runs CodeDom statements for Interpreter2, with one evaluator class for each statement kind
 * behind a shared interface. Assignments, declarations and expression statements call back into
 * the interpreter to evaluate expressions and reach variables. Conditions and loops push a new
 * frame for their nested statements and run them until the end or until a return flag is set on
 * the frame, then pop it. A return stores its value on the current frame and raises that flag,
 * which stops the statement loops.
 */
using System;
using System.Windows.Forms;

using System.CodeDom;

namespace KidsProgramming
{
	/// <summary>
	/// We treat different statements differently. 'ExecuteStatement' will do the right thing.
	/// This class is the interface between the different special-purpose classes.
	/// </summary>
	internal interface IStatementEvaluator
	{
		/// <summary>
		/// Each implementation casts Statement to the CodeDom type it handles, so any other kind of
		/// statement throws InvalidCastException.
		/// </summary>
		void Evaluate( Interpreter2 Interpreter, CodeStatement Statement );
	}


	/// <summary>
	/// This statement evaluator handles assign statement (arrayex = z). All sorts of things
	/// (e.g. a.b = x) are possible, so it has to be flexible.
	/// </summary>
	internal class AssignStatementEvaluator : IStatementEvaluator
	{
		public void Evaluate( Interpreter2 Interpreter, CodeStatement Statement )
		{
			CodeAssignStatement Assign = (CodeAssignStatement)Statement;
            
			if ( Assign.Left is CodeVariableReferenceExpression )
			{
				CodeVariableReferenceExpression LeftVariableReference = (CodeVariableReferenceExpression)Assign.Left;
				// An undeclared name throws before the right side is evaluated.
				Variable Var = Interpreter.FindVariable( LeftVariableReference.VariableName );
				if ( Var == null )
					throw new System.Exception("Variable not found");
				
                // The constant check comes before the right side is evaluated, so assigning to a
                // constant throws without running that expression. A new value passes through
                // Variable.Value, which converts it to the declared type.
                if ( Var.IsConstant )
                    throw new System.Exception(String.Format(Localizer.GetString("Error.CannotAssignToConst","Cannot assign a value to constant '{0}'"), Var.Name));
                
                
                object RightValue = Interpreter.EvaluateExpression( Assign.Right );
                Var.Value = RightValue;
			}
			
			else if ( Assign.Left is CodeArrayIndexerExpression )
			{
				CodeArrayIndexerExpression LeftArrayIndexer = (CodeArrayIndexerExpression)Assign.Left;
				// The target array and the index are evaluated before the right side.
				System.Array TargetArray = (System.Array)Interpreter.EvaluateExpression( LeftArrayIndexer.TargetObject );
				
				int Index = (int)Interpreter.EvaluateExpression( LeftArrayIndexer.Indices[0] );
				// Indices are 1-based. For an array of length 3, indices 1 to 3 are accepted and 0
				// or 4 throw. The message shows the array's own lower and upper bounds. Only the
				// first index is used.
				if ( (Index < 1) || (Index > TargetArray.Length) )
				{
					string ErrorMessage = Localizer.GetString("Error.InvalidIndex","Index {0} is outside the bounds of the array ({1} to {2})");
					throw new System.IndexOutOfRangeException( String.Format( ErrorMessage, Index, TargetArray.GetLowerBound(0), TargetArray.GetUpperBound(0) ) );
				}
				
			
				// The value is converted as a variable of the element type would convert it.
				Variable Element = new Variable( TargetArray.GetType().GetElementType(), "" );
				Element.Value = Interpreter.EvaluateExpression( Assign.Right );
				TargetArray.SetValue( Element.Value, Index );
			}
			
			else if ( Assign.Left is CodeFieldReferenceExpression )
			{
				CodeFieldReferenceExpression LeftFieldReference = (CodeFieldReferenceExpression)Assign.Left;
				// The target must evaluate to an ObjectInstance. The field is found by its exact
				// name in that instance's collection and set through Variable.Value.
				ObjectInstance Structure = (ObjectInstance)Interpreter.EvaluateExpression( LeftFieldReference.TargetObject );
				Structure.Fields[LeftFieldReference.FieldName].Value = Interpreter.EvaluateExpression( Assign.Right );
			}
			else
				throw new System.Exception( Localizer.GetString("Error.InvalidLHS","The expression on the left side of an assignment statement must be a variable, field, or array index") );
				
			    
		}
	}
	
	/// <summary>
	/// This statement evaluator handles all conditional statements (like if) After evaluation of
	/// the condition expression, Statements or FalseStatements is copied into the Execution
	/// stack
	/// </summary>
	internal class ConditionStatementEvaluator : IStatementEvaluator
	{
		public void Evaluate( Interpreter2 Interpreter, CodeStatement Statement )
		{
			CodeConditionStatement Condition = (CodeConditionStatement)Statement;
			
			object ConditionResult = Interpreter.EvaluateExpression( Condition.Condition );
			    
			// The condition must yield a boxed bool, and any other result throws
			// InvalidCastException.
			bool IsConditionTrue = (bool) ConditionResult;
			    
			if ( IsConditionTrue )
			{
				CopyContentToStack( Interpreter, Statement, Condition.TrueStatements );
			}
			else
			{
				CopyContentToStack( Interpreter, Statement, Condition.FalseStatements );
			}
		}
		
		private void CopyContentToStack( Interpreter2 Interpreter, CodeStatement Statement, CodeStatementCollection CollectionStatements )
		{
			// An empty or missing branch pushes no frame at all.
			if ( CollectionStatements == null || CollectionStatements.Count == 0 )
				return;			
			
			// The frame records this statement as its context, so the evaluators that run inside
			// it can find it.
			CodeScope CurrentFrame = Interpreter.PushFrame( Statement );
			CurrentFrame.Statements = CollectionStatements;
			
	   		// The frame moves forward before each statement runs, so a nested statement runs with
	   		// the frame already past it. The loop ends after the last statement, or once a return
	   		// sets WasReturnCalled on this frame.
	   		while( (CurrentFrame.WasReturnCalled == false) && (CurrentFrame.GetCurrentStatement() != null) )
			{
				CodeStatement StatementToExecute = CurrentFrame.GetCurrentStatement();
				CurrentFrame.MoveNext();
				
				try
				{
					Interpreter.ExecuteStatement( StatementToExecute );
				}
				catch ( GotoException Jump )
				{
					if ( !Interpreter.JumpToLabel( CurrentFrame, Jump ) )
						throw;
				}
			}
			
			Interpreter.PopFrame();
		}
	}

	/// <summary>
	/// This statement evaluator handles expression statements.
	/// </summary>

    internal class ExpressionStatementEvaluator : IStatementEvaluator
	{
		public void Evaluate( Interpreter2 Interpreter, CodeStatement Statement )
		{
			CodeExpressionStatement Expression = (CodeExpressionStatement)Statement;
			
			Interpreter.EvaluateExpression(Expression.Expression);
		}
	}

	/// <summary>
	/// Handles the For statement evaluation.
	/// </summary>
	internal class ForStatementEvaluator : IStatementEvaluator
	{
		public void Evaluate( Interpreter2 Interpreter, CodeStatement Statement )
		{
			CodeIterationStatement Iteration = (CodeIterationStatement)Statement;
			
			// The init statement runs in the current frame, before any body frame is pushed.
			Interpreter.ExecuteStatement(Iteration.InitStatement);
			
			if ( Interpreter.CurrentScope.WasReturnCalled ) return;
            
			// Each pass runs the test, then the body, then the increment, then the test again. If
			// the test is false before the first pass, the body never runs. The test must yield a
			// bool.
			bool TestValue = (bool)Interpreter.EvaluateExpression(Iteration.TestExpression);
			
			while ( !Interpreter.CurrentScope.WasReturnCalled && TestValue != false )
			{
				// The body runs in its own frame, which is popped before the checks below, so
				// those checks read the frame that holds the loop.
				CopyContentToStack( Interpreter, Statement, Iteration.Statements );
				
				if ( Interpreter.CurrentScope.WasReturnCalled ) return;
				
				Interpreter.ExecuteStatement(Iteration.IncrementStatement);
				
				if ( Interpreter.CurrentScope.WasReturnCalled )
					return;
				
				TestValue = (bool)Interpreter.EvaluateExpression(Iteration.TestExpression);
			}
		}
		
		private void CopyContentToStack( Interpreter2 Interpreter, CodeStatement Statement, CodeStatementCollection CollectionStatements )
		{
			if ( CollectionStatements == null || CollectionStatements.Count == 0 )
				return;			
			
			CodeScope CurrentFrame = Interpreter.PushFrame( Statement );
			CurrentFrame.Statements = CollectionStatements;
			
	   		// Unlike the condition evaluator, this loop moves the frame forward only after the
	   		// statement has run.
	   		while( (CurrentFrame.WasReturnCalled == false) && (CurrentFrame.GetCurrentStatement() != null) )
			{
				CodeStatement StatementToExecute = CurrentFrame.GetCurrentStatement();
				
				try
				{
					Interpreter.ExecuteStatement( StatementToExecute );
				}
				catch ( GotoException Jump )
				{
					if ( !Interpreter.JumpToLabel( CurrentFrame, Jump ) )
						throw;
					continue;
				}
				
				CurrentFrame.MoveNext();
			}
			
			Interpreter.PopFrame();
		}
	}

	/// <summary>
	/// Handle the return statement of a method invocation.
	/// </summary>
	internal class ReturnStatementEvaluator : IStatementEvaluator
	{
		public void Evaluate( Interpreter2 Interpreter, CodeStatement Statement )
		{
			// The method call being returned from is found through the contexts recorded in the
			// frame chain.
			CodeMethodInvokeExpression MethodInvokeExpression = (CodeMethodInvokeExpression)Interpreter.CurrentScope.FindContext( typeof(CodeMethodInvokeExpression) );
			CodeMemberMethod MethodToCall = Interpreter.GetMethod( MethodInvokeExpression.Method.MethodName );
			
			CodeMethodReturnStatement ReturnStatement = (CodeMethodReturnStatement)Statement;
			// A bare return leaves the result null.
			object ResultValue = null;
			CodeExpression ValueToReturn = ReturnStatement.Expression;
			if ( ValueToReturn != null )
				ResultValue = Interpreter.EvaluateExpression( ValueToReturn );
				
			Interpreter.CurrentScope.ReturnValue = ResultValue;
			
			// Setting the flag on the current frame stops the statement loops that check it.
			Interpreter.CurrentScope.WasReturnCalled = true;
		}
	}

	/// <summary>
	/// This does nothing.
	/// </summary>
	internal class EmptyStatementEvaluator : IStatementEvaluator
	{
		public void Evaluate( Interpreter2 Interpreter, CodeStatement Statement )
		{
		}
	}

	/// <summary>
	/// Handle the variable declaration instruction.
	/// </summary>
	internal class VariableDeclarationEvaluator : IStatementEvaluator
	{
		public void Evaluate( Interpreter2 Interpreter, CodeStatement Statement )
		{
			CodeVariableDeclarationStatement Declaration = (CodeVariableDeclarationStatement)Statement;
			
			// The variable is registered before its initializer runs, so its name already exists
			// while that expression is evaluated. The constructor stores a primitive initializer
			// unconverted. Assigning it again through Value converts it to the declared type, so a
			// DECIMAL declared with 3 stores the double 3.0.
			Variable Variable = new Variable( Declaration );
			// A declaration run again (after a Goto back) replaces the variable it made before.
			if ( Interpreter.StackDepth > 0 && Interpreter.CurrentScope.Variables[Variable.Name] != null )
				Interpreter.CurrentScope.Variables.Remove( Interpreter.CurrentScope.Variables[Variable.Name] );
			Interpreter.AddVariable( Variable );
			
			if ( Declaration.InitExpression != null )
			{
				try
				{
					Variable.Value = Interpreter.EvaluateExpression( Declaration.InitExpression );
				}
				catch
				{
					// Rethrows the same exception with its stack trace. The variable stays
					// registered.
					throw;
				}
			}
		}
	}




}
