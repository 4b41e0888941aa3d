/*
 * Represents one level of running code: a scope with its own variables, the CodeDOM object it
 * belongs to, a link to the enclosing scope, a cursor over a statement list, and a slot for a
 * returned value. Scopes chain through Parent. Looking up a context walks all the way out, while
 * looking up a variable stops at the nearest method scope. A runner steps by reading
 * GetCurrentStatement and then calling MoveNext, and records a return through ReturnValue and
 * WasReturnCalled.
 */
using System;
using System.CodeDom;
using KidsProgramming;

class CodeScope : IDisposable
{
    protected CodeScope parentScope;
    protected VariableCollection variableTable;
    protected CodeObject contextObject;
    protected CodeStatementCollection statementList;
    protected int statementIndex;
    protected object returnedValue;
    protected bool returnCalled;

    public CodeScope(CodeScope Parent, CodeObject Context)
    {
        parentScope = Parent;
        contextObject = Context;

        variableTable = new VariableCollection();
        statementList = null;
        statementIndex = 0;
        returnedValue = null;
        returnCalled = false;
    }

    public virtual CodeScope Parent
    {
        get {return parentScope;}
    }

    public virtual VariableCollection Variables
    {
        get { return variableTable; }
    }

    public virtual CodeObject Context
    {
        get {return contextObject;}
    }

    public virtual CodeStatementCollection Statements
    {
        get { return statementList; }
        set { statementList = value; }
    }

    public virtual object ReturnValue
    {
        get { return returnedValue; }
        set { returnedValue = value; }
    }

    public virtual bool WasReturnCalled
    {
        get { return returnCalled; }
        set { returnCalled = value; }
    }

    public CodeObject FindContext(Type ObjectType)
    {
        // The match is on the exact type, so a context whose type derives from ObjectType does not
        // match; the nearest matching scope wins.
        if (contextObject.GetType().Equals(ObjectType))
        {
            return contextObject;
        }

        if (parentScope != null)
        {
            return parentScope.FindContext(ObjectType);
        }

        return null;
    }

    public void DeclareVariable(CodeObject Object)
    {
        Variable variable = null;

        if (Object is System.CodeDom.CodeMemberField)
        {
            variable = new Variable((System.CodeDom.CodeMemberField)Object);
        }
        else if (Object is System.CodeDom.CodeParameterDeclarationExpression)
        {
            variable = new Variable((System.CodeDom.CodeParameterDeclarationExpression)Object);
        }
        else if (Object is System.CodeDom.CodeVariableDeclarationStatement)
        {
            variable = new Variable((System.CodeDom.CodeVariableDeclarationStatement)Object);
        }
        else
        {
            // Only fields, parameters and local declarations can become variables; anything else
            // throws, with the localized message naming the object's type.
            throw new System.Exception(string.Format(Localizer.GetString("Error.InvalidVariableType", "Unhandled variable type {0}"), Object.GetType().ToString()));
        }

        variableTable.Add(variable);
    }

    public Variable FindVariable(string Name)
    {
        Variable variable = variableTable[Name];

        if (variable != null)
        {
            return variable;
        }
        
        // A method scope (pushed with its call expression) ends the search after its own table
        // has been checked, so a method never sees its caller's variables.
        if (parentScope == null || contextObject is CodeMethodInvokeExpression)
        {
            return null;
        }

        return parentScope.FindVariable(Name);
    }

    public void ResetStatementIndex()
    {
        statementIndex = 0;
    }

    public bool MoveNext()
    {
        // MoveNext moves past the last statement and still returns true. With two statements,
        // going from index 1 to 2 returns true, then GetCurrentStatement returns null, and the
        // next MoveNext returns false.
        if (statementList == null || statementList.Count <= statementIndex)
        {
            return false;
        }

        statementIndex++;

        return true;
    }

    public bool MoveToLabel(string Label)
    {
        for (int i = 0; statementList != null && i < statementList.Count; i++)
        {
            if (statementList[i] is CodeLabeledStatement && string.Compare(((CodeLabeledStatement)statementList[i]).Label, Label, true) == 0)
            {
                statementIndex = i;
                return true;
            }
        }

        return false;
    }

    public CodeStatement GetCurrentStatement()
    {
        if (statementList == null || statementList.Count <= statementIndex)
        {
            return null;
        }

        return statementList[statementIndex];
    }

    public void ClearVariables()
    {
        this.Variables.Clear();
    }

    /// <summary>
    /// Only method and loop contexts have statements to load; any other context leaves the list
    /// null, so stepping ends at once.
    /// </summary>
    protected void LoadStatements()
    {
        statementList = null;

        if (contextObject is CodeMemberMethod)
        {
            statementList = ((CodeMemberMethod)contextObject).Statements;
        }
        else if (contextObject is CodeIterationStatement)
        {
            statementList = ((CodeIterationStatement)contextObject).Statements;
        }
    }

    #region "IDisposable Members"

    public void Dispose()
    {
        // Dispose is guarded by variableTable being non-null, and variableTable is set to null on
        // the first call, so a second call does nothing.
        if (variableTable != null)
        {
            variableTable.Dispose();
            variableTable = null;
            contextObject = null;
            // The list is the method's or loop's own statement collection, so it is only let go.
            statementList = null;
            parentScope = null;
        }
    }

    #endregion
}
