/*
 * Runs a parsed program through its code tree. The constructor registers an evaluator for each
 * node type, then indexes nested types, host methods marked with ShellMethodAttribute and script
 * methods, and finally evaluates the global field initialisers. RunMain and CallMethod both build
 * a synthetic method call and send it through EvaluateExpression. Scopes live on a stack of
 * CodeScope frames shared with MethodInvokeEvaluator through PushFrame and PopFrame. The running
 * flag is checked before every statement and expression, so EndExecution stops a program at the
 * next step by throwing ExecutionStoppedException.
 */
using KidsProgramming;
using System;
using System.CodeDom;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;

internal class Interpreter2 : IDisposable
{
	/// <summary>
	/// Holds the most recently constructed interpreter; Dispose sets it back to null.
	/// </summary>
	private static Interpreter2 current;
	private CodeTypeDeclaration program;
	private CodeScope currentScope;
	private VariableCollection globals;
	private Hashtable types;
	private Hashtable reflectedMethods;
	private Hashtable methods;
	private Hashtable evaluators;
	private Stack callStack;
	private object runtimeShell;
	private IDynamicObject dynamicShell;
	/// <summary>
	/// The node most recently executed or evaluated. CurrentParseNode uses it to report where an
	/// error happened.
	/// </summary>
	private CodeObject currentNode;
	/// <summary>
	/// Must be true while any code runs, because ExecuteStatement and EvaluateExpression throw
	/// ExecutionStoppedException when it is false. The constructor sets it for the global
	/// initialisers.
	/// </summary>
	private bool running;
	/// <summary>
	/// Counts executed statements so that the UI message queue is pumped every 250000 statements.
	/// </summary>
	private int statementCount = 0;
	public static Interpreter2 Current
	{
		get
		{
			return Interpreter2.current;
		}
	}
	public Interpreter2(CodeTypeDeclaration Program, object RuntimeShell)
	{
		this.dynamicShell = DynamicObjectFactory.Create(RuntimeShell.GetType(), "System.Windows.Forms.dll");
		this.program = Program;
		this.callStack = new Stack();
		this.currentScope = null;
		this.runtimeShell = RuntimeShell;
		this.currentNode = null;
		this.running = true;
		// The order matters. Evaluators must exist before LoadGlobals evaluates initialisers.
		// Reflected methods must be loaded before LoadMethods, which skips script methods whose
		// names they already use.
		this.RegisterEvaluators();
		this.LoadTypes();
		this.LoadReflectedMethods();
		this.LoadMethods();
		this.LoadGlobals();
		this.running = false;
		Interpreter2.current = this;
	}
	public SourceNode CurrentParseNode
	{
		get
		{
			if (this.currentNode == null)
			{
				return null;
			}
			// Returns the SourceNode stored under the "ParseNode" key in the node's UserData. The
			// result is null when the node carries none.
			return (SourceNode)this.currentNode.UserData["ParseNode"];
		}
	}
	internal void SetCurrentNode(CodeObject node)
	{
		this.currentNode = node;
	}
	public IDynamicObject DynamicShell
	{
		get
		{
			return this.dynamicShell;
		}
	}
	public object RuntimeShell
	{
		get
		{
			return this.runtimeShell;
		}
	}
	public int StackDepth
	{
		get
		{
			return this.callStack.Count;
		}
	}
	public CodeScope CurrentScope
	{
		get
		{
			return this.currentScope;
		}
	}
	/// <summary>
	/// Starts the program by calling a method named Main. A stop request ends the run quietly. Any
	/// other error is rethrown only while running is still true, so an error that comes after
	/// EndExecution is swallowed.
	/// </summary>
	public void RunMain()
	{
		try
		{
			this.running = true;
			// A fresh stack drops any frames left behind by an earlier run.
			this.callStack = new Stack();
			CodeMethodInvokeExpression codeMethodInvokeExpression = new CodeMethodInvokeExpression();
			codeMethodInvokeExpression.Method.MethodName = "Main";
			this.EvaluateExpression(codeMethodInvokeExpression);
			this.running = false;
		}
		catch (ExecutionStoppedException)
		{
		}
		catch (System.Exception ex)
		{
			if (this.running)
			{
				throw ex;
			}
		}
	}
	/// <summary>
	/// Calls a script or host method from outside the program. Each argument is wrapped in a
	/// primitive expression, which EvaluateExpression returns unchanged, so the values reach the
	/// method as they are.
	/// </summary>
	public void CallMethod(string methodName, ArrayList arguments)
	{
		CodeMethodInvokeExpression codeMethodInvokeExpression = new CodeMethodInvokeExpression();
		codeMethodInvokeExpression.Method.MethodName = methodName;
		if (arguments != null && arguments.Count > 0)
		{
			foreach (object argument in arguments)
			{
				codeMethodInvokeExpression.Parameters.Add(new CodePrimitiveExpression(argument));
			}
		}
		this.EvaluateExpression(codeMethodInvokeExpression);
	}
	public void EndExecution()
	{
		this.running = false;
	}
	public CodeTypeDeclaration GetTypeDeclaration(string name)
	{
		return (CodeTypeDeclaration)this.types[name];
	}
	public bool HasReflectedMethod(string name)
	{
		return this.reflectedMethods.ContainsKey(name);
	}
	public bool HasMethod(string name)
	{
		return this.methods.ContainsKey(name);
	}
	public CodeMemberMethod GetMethod(string name)
	{
		return (CodeMemberMethod)this.methods[name];
	}
	/// <summary>
	/// With no frame on the stack, as during LoadGlobals, the variable becomes a global. Otherwise
	/// it goes into the current scope.
	/// </summary>
	public void AddVariable(Variable variable)
	{
		if (this.StackDepth == 0)
		{
			this.globals.Add(variable);
			return;
		}
		this.CurrentScope.Variables.Add(variable);
	}
	/// <summary>
	/// Looks in the current scope first, then in the globals, and throws a "not found" error when
	/// neither has the name.
	/// </summary>
	public Variable FindVariable(string name)
	{
		Variable variable = null;
		if (this.CurrentScope != null)
		{
			variable = this.CurrentScope.FindVariable(name);
		}
		if (variable == null)
		{
			variable = this.globals[name];
		}
		if (variable == null)
		{
			string message = Localizer.GetString("Error.RuntimeVariableNotFound", "Variable {0} was not found in the current call stack");
			throw new System.Exception(string.Format(message, name));
		}
		return variable;
	}
	/// <summary>
	/// Removes the top frame. A return inside a frame not pushed for a method call carries its
	/// value and WasReturnCalled up, so it also ends the enclosing method, while a return inside a
	/// called method ends only that method. Returns the remaining stack depth.
	/// </summary>
	public int PopFrame()
	{
		object returnValue = this.currentScope.ReturnValue;
		bool wasReturnCalled = !(this.currentScope.Context is CodeMethodInvokeExpression) && this.currentScope.WasReturnCalled;
		this.callStack.Pop();
		this.currentScope = null;
		if (this.callStack.Count > 0)
		{
			this.currentScope = (CodeScope)this.callStack.Peek();
			if (wasReturnCalled)
			{
				this.currentScope.ReturnValue = returnValue;
				this.currentScope.WasReturnCalled = true;
			}
		}
		return this.callStack.Count;
	}
	/// <summary>
	/// Called by a statement runner that caught a GotoException: when its frame holds the label,
	/// the frames above it are popped and the frame resumes at the label.
	/// </summary>
	internal bool JumpToLabel(CodeScope frame, GotoException jump)
	{
		if (!frame.MoveToLabel(jump.Label))
		{
			return false;
		}
		while (this.currentScope != frame)
		{
			this.PopFrame();
		}
		return true;
	}
	public CodeScope PushFrame(CodeObject context)
	{
		CodeScope scope = new CodeScope(this.currentScope, context);
		this.callStack.Push(scope);
		this.currentScope = scope;
		return scope;
	}
	public void ExecuteStatement(CodeStatement statement)
	{
		if (!this.running)
		{
			throw new ExecutionStoppedException();
		}
		// Increments before comparing, so the 250001st statement triggers Application.DoEvents and
		// resets the count. This keeps the window responsive during long loops.
		if ((++statementCount) > 250000)
		{
			Application.DoEvents();
			statementCount = 0;
		}
		this.currentNode = statement;
		// Expression statements are evaluated directly, without going through the evaluator table.
		if (statement is CodeExpressionStatement)
		{
			this.EvaluateExpression(((CodeExpressionStatement)statement).Expression);
			return;
		}
		IStatementEvaluator evaluator = (IStatementEvaluator)this.evaluators[statement.GetType()];
		if (evaluator == null)
		{
			throw new System.Exception(string.Format(Localizer.GetString("Error.EvaluatorNotDefined", "There is no statement evaluator defined for {0}"), statement.GetType().ToString()));
		}
		evaluator.Evaluate(this, statement);
	}
	/// <summary>
	/// Common expression kinds are evaluated inline here. All others are looked up in the evaluator
	/// table by their exact runtime type.
	/// </summary>
	public object EvaluateExpression(CodeExpression expression)
	{
		if (!this.running)
		{
			throw new ExecutionStoppedException();
		}
		this.currentNode = expression;
		if (expression is CodePrimitiveExpression)
		{
			return ((CodePrimitiveExpression)expression).Value;
		}
		if (expression is CodeVariableReferenceExpression)
		{
			return this.FindVariable(((CodeVariableReferenceExpression)expression).VariableName).Value;
		}
		if (expression is CodeArrayIndexerExpression)
		{
			CodeArrayIndexerExpression codeArrayIndexerExpression = (CodeArrayIndexerExpression) expression;
			Array array = (Array)this.EvaluateExpression(codeArrayIndexerExpression.TargetObject);
			// The index value must be a boxed int; a double such as 2.0 fails the cast with an
			// InvalidCastException.
			int index = (int)this.EvaluateExpression(codeArrayIndexerExpression.Indices[0]);
			// Only indices from 1 to array.Length pass, and they are given to GetValue as they
			// are. The error message shows the array's actual lower and upper bounds.
			if (index < 1 || index > array.Length)
			{
				string message = Localizer.GetString("Error.InvalidIndex", "Index {0} is outside the bounds of the array ({1} to {2})");
				throw new System.IndexOutOfRangeException(string.Format(message, index, array.GetLowerBound(0), array.GetUpperBound(0)));
			}
			return array.GetValue(index);
		}
		else
		{
			if (expression is CodeFieldReferenceExpression)
			{
				CodeFieldReferenceExpression codeFieldReferenceExpression = (CodeFieldReferenceExpression) expression;
				ObjectInstance instance = (ObjectInstance)this.EvaluateExpression(codeFieldReferenceExpression.TargetObject);
				return instance.Fields[codeFieldReferenceExpression.FieldName].Value;
			}
			IExpressionEvaluator evaluator = (IExpressionEvaluator)this.evaluators[expression.GetType()];
			if (evaluator == null)
			{
				throw new System.Exception(string.Format(Localizer.GetString("Error.EvaluatorNotDefined", "There is no statement evaluator defined for {0}"), expression.GetType().ToString()));
			}
			return evaluator.Evaluate(this, expression);
		}
	}
	/// <summary>
	/// One table holds both statement and expression evaluators, keyed by exact CodeDOM type. A
	/// subclass of a registered type is never matched. Comments and snippets map to an evaluator
	/// that does nothing.
	/// </summary>
	private void RegisterEvaluators()
	{
		this.evaluators = new Hashtable();
		this.evaluators.Add(typeof(CodeArrayCreateExpression), new ArrayCreateEvaluator());
		this.evaluators.Add(typeof(CodeBinaryOperatorExpression), new BinaryOperatorEvaluator());
		this.evaluators.Add(typeof(CodeMethodInvokeExpression), new MethodInvokeEvaluator());
		this.evaluators.Add(typeof(CodeObjectCreateExpression), new ObjectCreateEvaluator());
		this.evaluators.Add(typeof(CodeAssignStatement), new AssignStatementEvaluator());
		this.evaluators.Add(typeof(CodeConditionStatement), new ConditionStatementEvaluator());
		this.evaluators.Add(typeof(CodeExpressionStatement), new ExpressionStatementEvaluator());
		this.evaluators.Add(typeof(CodeIterationStatement), new ForStatementEvaluator());
		this.evaluators.Add(typeof(CodeMethodReturnStatement), new ReturnStatementEvaluator());
		this.evaluators.Add(typeof(CodeVariableDeclarationStatement), new VariableDeclarationEvaluator());
		this.evaluators.Add(typeof(CodeSnippetStatement), new EmptyStatementEvaluator());
		this.evaluators.Add(typeof(CodeCommentStatement), new EmptyStatementEvaluator());
		this.evaluators.Add(typeof(CodeGotoStatement), new GotoStatementEvaluator());
		this.evaluators.Add(typeof(CodeLabeledStatement), new LabeledStatementEvaluator());
	}
	/// <summary>
	/// Indexes the nested type declarations of the program by name. A duplicate name makes
	/// Hashtable.Add throw.
	/// </summary>
	private void LoadTypes()
	{
		this.types = new Hashtable();
		foreach (CodeTypeMember item in this.program.Members)
		{
			if (item is CodeTypeDeclaration)
			{
				string name = ((CodeTypeDeclaration)item).Name;
				this.types.Add(name, item);
			}
		}
	}
	private void LoadReflectedMethods()
	{
		this.reflectedMethods = new Hashtable();
		// Type.GetMethods returns only public methods. Any of them carrying ShellMethodAttribute,
		// inherited or not, becomes callable by name; two such overloads with the same name make
		// Hashtable.Add throw.
		MethodInfo[] methods = this.runtimeShell.GetType().GetMethods();
		for (int i = 0; i < methods.Length; i++)
		{
			MethodInfo methodInfo = methods[i];
			object[] customAttributes = methodInfo.GetCustomAttributes(typeof(ShellMethodAttribute), true);
			if (customAttributes != null && customAttributes.Length != 0)
			{
				this.reflectedMethods.Add(methodInfo.Name, true);
			}
		}
	}
	/// <summary>
	/// Global fields are initialised in declaration order while the stack is empty. An initialiser
	/// can therefore read globals declared before it, but not those declared after it.
	/// </summary>
	private void LoadGlobals()
	{
		this.globals = new VariableCollection();
		foreach (CodeTypeMember item in this.program.Members)
		{
			if (item is CodeMemberField)
			{
				CodeMemberField codeMemberField = (CodeMemberField)item;
				this.currentNode = codeMemberField;
				object value = this.EvaluateExpression(codeMemberField.InitExpression);
				Variable variable = new Variable(codeMemberField);
				variable.Value = value;
				this.globals.Add(variable);
			}
		}
	}
	/// <summary>
	/// Script methods are indexed by name. Any method named like a host method is skipped, so calls
	/// to that name always reach the host.
	/// </summary>
	private void LoadMethods()
	{
		this.methods = new Hashtable();
		foreach (CodeTypeMember item in this.program.Members)
		{
			if (item is CodeMemberMethod)
			{
				string name = ((CodeMemberMethod)item).Name;
				if (!this.reflectedMethods.ContainsKey(name))
				{
					this.methods.Add(name, item);
				}
			}
		}
	}
	/// <summary>
	/// Releases the interpreter's tables and references. Clearing the static current instance means
	/// Current returns null afterwards.
	/// </summary>
	public void Dispose()
	{
		Interpreter2.current = null;
		this.program = null;
		this.currentScope = null;
		this.globals = null;
		this.types = null;
		this.reflectedMethods = null;
		this.methods = null;
		this.evaluators = null;
		this.callStack = null;
		this.runtimeShell = null;
		this.dynamicShell = null;
		this.currentNode = null;
	}
}
