/*
 * Walks the parsed program tree and builds a CodeDom compile unit: one namespace holding a
 * generated class for each module item, with the program's structures as nested classes, its
 * globals as static fields and its methods as members. Generate runs the passes in a fixed order
 * (structures, then globals, then methods) because each later pass looks up names that earlier
 * passes registered in userTypes, in the class's fields or in the method list. While statements
 * are walked, the current method (codeMethod) and a stack of block kinds are shared state that
 * name lookup and declaration checks read. Calls are only recorded during the walk and are
 * resolved afterwards in ProcessMapInvokes, once every method exists, so a call may name a method
 * declared further down. Most problems abort the walk with a NodeException that carries the
 * offending parse node, while obsolete-method warnings are collected in SyntaxErrors instead.
 */
using System;
using System.CodeDom;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using KidsProgramming;
using KidsProgramming.Interpreter;

/// <summary>
/// Keeps all walk state in instance fields, so one instance builds one compile unit at a time;
/// Generate recreates the collections at its start, which lets an instance be reused for another
/// tree.
/// </summary>
class KplCodeGenerator
{
    /// <summary>
    /// Root of the tree passed to Generate. Structures, globals and the entry point check read this
    /// root, while methods are read from each module item.
    /// </summary>
    private SourceNode parseTree;
    private CodeCompileUnit codeUnit;
    /// <summary>
    /// Namespace holding every generated class; FindMethodDefinition searches all classes in it, so
    /// methods from earlier module items are also found.
    /// </summary>
    private CodeNamespace codeNS;
    /// <summary>
    /// Class currently being filled. FindVariable falls back to its fields, which is how globals
    /// become visible inside method bodies.
    /// </summary>
    private CodeTypeDeclaration codeClass;
    /// <summary>
    /// Method whose body is being walked, or null before the first method. Parameter and local
    /// lookup, return checks and label checks all read it; it is not cleared when a method ends,
    /// only when Generate starts.
    /// </summary>
    private CodeMemberMethod codeMethod;
    /// <summary>
    /// CodeTypeDeclaration objects for the user's structures, in declaration order; type
    /// resolution, field initializers and name-clash checks search it case-insensitively.
    /// </summary>
    private ArrayList userTypes;

    /// <summary>
    /// Matches a backslash, an x and exactly two hex digits, ignoring case; it is built in Generate
    /// before any string literal is walked.
    /// </summary>
    private Regex regexEscapedString;

    /// <summary>
    /// Returns an underscore followed by the 32 hex digits of a new GUID with its dashes removed;
    /// the leading underscore keeps the name a valid identifier even when the GUID starts with a
    /// digit.
    /// </summary>
    private static string unique()
    {
        return "_" + Guid.NewGuid().ToString().Replace("-", "");
    }

    /// <summary>
    /// Static, so the counter is shared by every instance and keeps counting across Generate calls;
    /// names therefore never repeat within the process, the first one being _TMPVAR_1.
    /// </summary>
    private static int _tempVarCount = 0;
    private static string GetTempVariable()
    {
        return "_TMPVAR_" + (++_tempVarCount);
    }


    /// <summary>
    /// Shared reference to void, returned for methods and parameters that have no Type node;
    /// ValidateEntryPoint and the return checks test its base type name, System.Void.
    /// </summary>
    private CodeTypeReference voidType = new CodeTypeReference(typeof(void));

    /// <summary>
    /// Collects warnings that do not stop the walk. In this class only obsolete-method warnings are
    /// added here, while errors are thrown.
    /// </summary>
    private ArrayList syntaxErrors;

    public ArrayList SyntaxErrors
    {
        get
        {
            return syntaxErrors;
        }
    }

    /// <summary>
    /// Stack of block kind strings such as METHOD, LOOP, FOR, IF, ELSE, SELECT and CASE;
    /// WalkLocalDecl reads its top to forbid declarations inside blocks.
    /// </summary>
    private Stack blockStack;

    #region parsing utility methods

    /// <summary>
    /// Every caller pairs this with PopScope in a finally block, so the stack stays balanced when a
    /// NodeException escapes a nested walk.
    /// </summary>
    public void PushScope(string blockType)
    {
        blockStack.Push(blockType);
    }
    public void PopScope()
    {
        blockStack.Pop();
    }
    /// <summary>
    /// Empty string when no block is open, which is the state while global variables are declared;
    /// otherwise the most recently pushed kind.
    /// </summary>
    public string CurrentScope
    {
        get
        {
            if (blockStack.Count == 0) return "";
            return (string) blockStack.Peek();
        }
    }

    #endregion

    /// <summary>
    /// Builds the whole compile unit and returns it, or throws a NodeException at the first error
    /// found.
    /// </summary>
    public CodeCompileUnit Generate(SourceNode parseTree)
    {
        regexEscapedString = new Regex(@"[\\]x[0-9a-f]{2}", RegexOptions.Compiled|RegexOptions.IgnoreCase);

        this.parseTree = parseTree;
                    
        codeUnit = new CodeCompileUnit();
        // The namespace gets a GUID-based name so it cannot clash with any name the user writes.
        codeNS = new CodeNamespace(KplCodeGenerator.unique());
        
        userTypes = new ArrayList();
        syntaxErrors = new ArrayList();

        blockStack = new Stack();
        codeMethod = null;

        // Both lists must exist before any method is walked, because WalkMethod and
        // WalkFunctionMethodCall append to them.
        mapMethods = new ArrayList();
        mapCalls = new ArrayList();
        codeUnit.Namespaces.Add(codeNS);
        
        // Each module item becomes its own class; every pass below writes into codeClass, which is
        // reassigned for each item.
        ParseNodeList block = parseTree.FindChildren("Module Items");

        foreach (SourceNode current in block)
        {
            codeClass = new CodeTypeDeclaration(KplCodeGenerator.unique());                                                
            codeClass.IsClass = true;
            codeClass.Attributes = MemberAttributes.Public;                
            // Every generated class derives from IUserProgram; ValidateEntryPoint then marks Main
            // as implementing it.
            codeClass.BaseTypes.Add(typeof(KidsProgramming.Interpreter.IUserProgram));
            codeNS.Types.Add(codeClass);

            // Shell members and color constants go in before any user declaration, so the name
            // checks that scan codeClass members during later passes already see whatever these
            // calls add.
            ShellMethodRegistry.ExposeShellMethods(codeClass);
            ConstantExporter.AddColorConstants(codeClass);

            // Structures must come first: GetCodeTypeReference resolves type names through
            // userTypes and throws for a name not yet declared. Both this pass and the globals
            // pass read the root tree, not the current module item.
            DeclareStructures(parseTree, codeClass);
            // Globals come before methods because WalkMethod rejects a method name already used by
            // a field of codeClass.
            DeclareGlobalVariables(parseTree, codeClass);

            DeclareMethods(current, codeClass);                
                        
            // Entry point validation and call mapping run only after every method of the item
            // exists, so a call can name a method declared later in the source.
            ValidateEntryPoint();                
            // Resolves every recorded call; the first undefined method, wrong argument count or
            // void method used as a value throws.
            ProcessMapInvokes();
        }
       
        return codeUnit;
    }



    // Process all invokes
    private void ProcessMapInvokes()        
    {
        // Go and map all methods with their MethodInvokeExpressions
        foreach (CodeMethodInvokeExpression mie in mapCalls)
        {
            MapCall(mie);
        }          
    }

    // Map a CodeMethodInvokeExpression
    private void MapCall(CodeMethodInvokeExpression mie)
    {
        // Get the name of the method
        string methodName = mie.Method.MethodName;

        // The parse node stored by WalkFunctionMethodCall is where any error for this call is
        // reported.
        SourceNode callNode = (SourceNode)mie.UserData["ParseNode"];

        // Find the method that has this name
        CodeMemberMethod userMethod = FindMethodDefinition(methodName);
        
        // If the method is null, then it doesn't exist and this is an error
        if (userMethod == null)
        { throw new NodeException(String.Format(Localizer.GetString("Error.MethodNotDefined", "Method '{0}' has not been defined"), methodName), callNode); }

        
        // Set the method name
        mie.Method.MethodName = userMethod.Name;

        // By this point the call's name has been replaced with the definition's own spelling, so
        // the generated code calls the declared name even when AppEnvironment.CompareValues
        // matched a differently written one. The flag was stored by WalkFunctionMethodCall: true
        // for calls inside expressions, false for calls used as statements.
        bool requireReturnType = (bool)mie.UserData["RequireReturnType"];

        // If the usage of this function requires that the userMethod has a type associated with it,
        // this function returns a value.
        // If the user method's type is not specified, then the method is a procedure and cannot be
        // called from within an expression
        if (requireReturnType == true)
        {
            // The base type of a void reference is System.Void, so a procedure used as a value, as
            // in x = DoStuff(), is rejected, while DoStuff() written alone as a statement is
            // accepted.
            string methodType = userMethod.ReturnType.BaseType;

            // Throw an exception if the method doesn't return anything
            if (AppEnvironment.CompareValues(methodType, "System.Void") == 0)
            { throw new NodeException(String.Format(Localizer.GetString("Error.MethodDoesNotReturnValue", "Method '{0}' does not return a value and cannot be used in an expression"), userMethod.Name), callNode); }
        }

        // Method overloads with different number of parameters are not allowed
        if (mie.Parameters.Count != userMethod.Parameters.Count)
        { throw new NodeException(String.Format(Localizer.GetString("Error.ParseArgumentCountMismatch", "Call to method '{0}' does not have the correct number of arguments."), userMethod.Name), callNode); }

        // Check to see if method is obsolete and add a compile time warning
        CheckForObsoleteMethod(userMethod, callNode);
    }

    #region Methods

    /// <summary>
    /// Case-insensitive: a structure named Point also matches point or POINT.
    /// </summary>
    private bool IsUserType(string identifier)
    {
        foreach (CodeTypeDeclaration userType in userTypes)
        {
            if (userType.Name.ToLower() == identifier.ToLower())
            { return true; }
        }
        return false;
    }



    // Walk through structures and declare them
    private void DeclareStructures(SourceNode treeNode, CodeTypeDeclaration ctd)
    {
        // Find the Structure
        SourceNode userTypesNode = treeNode.FindChild("UserTypes");

        // If Structure is empty, return null
        if (userTypesNode == null)
        { return; }

        // Each structure becomes a nested class of the generated class, declared in source order.
        foreach (SourceNode structure in userTypesNode.FindChildren("Structure"))
        {
            CodeTypeDeclaration userType = WalkStructure(structure);
            ctd.Members.Add(userType);
        }
    }

    // Walk through individual Structure
    private CodeTypeDeclaration WalkStructure(SourceNode treeNode)
    {
        // The structure's name is used exactly as written, so generated references and
        // FindStructure results carry this spelling.
        SourceNode identifier = treeNode.FindChild("ID");

        // Create a class
        CodeTypeDeclaration userClass = new CodeTypeDeclaration(identifier.Value);
        userClass.IsClass = true;
        
        // Push it to our array, so that later declarations can refer to it
        userTypes.Add(userClass);

        // Walk through the field list
        SourceNode fieldList = treeNode.FindChild("FieldList");

        // Each child of FieldList is walked as one field. The structure is already in userTypes at
        // this point, so IsUserType and GetCodeTypeReference know its name while its fields are
        // walked.
        foreach (SourceNode field in fieldList.FindChildren())
        {
            CodeMemberField classField = WalkStructureField(field);
            userClass.Members.Add(classField);
        }

        // If there are no fields, throw an exception
        if (userClass.Members.Count == 0)
        { throw new NodeException(String.Format(Localizer.GetString("Error.EmptyStructure", "The structure {0} does not have any fields defined."), identifier.Value), identifier); }

        return userClass;
    }

    // Walk through individual field of a structure
    private CodeMemberField WalkStructureField(SourceNode node)
    {
        SourceNode identifier = node.FindChild("ID");
        SourceNode type = node.FindChild("Type");
        // The type's name node is accepted as either Identifier or ID; its text decides below
        // whether the field gets a new structure instance or a primitive or array initializer.
        SourceNode fieldIdentifier = type.FindChild(new string[] { "Identifier", "ID" });
        SourceNode arrayRank = type.FindChild("ArrayRankSpecifier");
        
        // Array fields are sized from the rank specifier: with three or more children, as in [ 10
        // ], the second child is walked as the size expression, and with only the two brackets the
        // array gets length 1. Structure-typed fields get a new instance, so such a field is not
        // null once the object is created.
        CodeMemberField field = new CodeMemberField();
        field.Attributes = MemberAttributes.Public;
        field.Name = identifier.Value;
        // Throws InvalidTypeReference for a type that is neither built in nor a structure declared
        // earlier.
        field.Type = GetCodeTypeReference(type);

        // Array Initializers
        if (IsUserType(fieldIdentifier.Value) == false)
        {
            // It's not a structure
            if (field.Type.ArrayElementType == null)
            {
                // A scalar field starts at its type's default, for example 0 for int or an empty
                // string for string.
                field.InitExpression = new CodePrimitiveExpression(GetDefaultValue(type));
            }
            else
            {
                // It's an array
                if (arrayRank.FindChildren().Count > 2)
                {
                    // Array initialization statement is Identifier [ Initializer ] where initializer
                    // provided by user may be an expression, and the language is 1 based
                    field.InitExpression = new CodeArrayCreateExpression(field.Type.BaseType, WalkExpression(arrayRank.FindChildren()[1]));
                }
                else
                {
                    // Initialize a blank array of default size
                    field.InitExpression = new CodeArrayCreateExpression(field.Type.BaseType, 1);
                }
            }
        }
        else
        {
            // it's a user structure.  need to create it
            field.InitExpression = new CodeObjectCreateExpression(fieldIdentifier.Value, new CodeExpression[] {});
        }
        return field;
    }

    // Walk through the methods of a module and declare them
    private void DeclareMethods(SourceNode node, CodeTypeDeclaration ctd)
    {
        // Each method is added to the class only after WalkMethod returns, so while a method is
        // walked FindMethodDefinition finds it through codeMethod rather than through the class
        // members.
        foreach (SourceNode current in node.FindChildren("Method"))
        {
            CodeMemberMethod method = WalkMethod(current);
            ctd.Members.Add(method);
        }
    }


    /// <summary>
    /// Declare all global variables
    /// </summary>
    /// <param name="treeNode">Root treenode</param>
    private void DeclareGlobalVariables(SourceNode treeNode, CodeTypeDeclaration ctd)        
    {
        // Globals come from the Global Variables node of the root; when it is absent there are no
        // globals.
        SourceNode blockStatements = treeNode.FindChild("Global Variables");

        if (blockStatements == null) return;

        foreach (SourceNode statement in blockStatements.FindChildren("Local Decl"))
        {
            // WalkLocalDecl runs here with an empty scope stack, which its block check allows, and
            // builds a declaration statement whose name, type and initializer are copied onto a
            // field.
            CodeVariableDeclarationStatement var = (CodeVariableDeclarationStatement)WalkLocalDecl(statement);

            CodeMemberField field = new CodeMemberField();
            // Public static, so every method of the generated class shares one value for each
            // global.
            field.Attributes = MemberAttributes.Public | MemberAttributes.Static;
            field.Name = var.Name;
            field.Type = var.Type;
            field.InitExpression = var.InitExpression;
            // The parse node is kept so errors about this field can point back to its declaration.
            field.UserData.Add("ParseNode", statement);
            ctd.Members.Add(field);
        }
    }

    /// <summary>
    /// Full lookup: method parameters, then method locals, then class fields.
    /// </summary>
    private CodeObject FindVariable(string name)
    {
        return FindVariable(name, false);
    }

    // First look through method parameters then method variable decls
    // then struct variable decls
    private CodeObject FindVariable(string name, bool methodScopeOnly)
    {
        // Parameters are checked before locals and locals before class fields, so a local named
        // like a global hides the global.
        if (codeMethod != null)
        {
            foreach (CodeParameterDeclarationExpression parameter in codeMethod.Parameters)
            {
                if (parameter.Name.ToLower() == name.ToLower())
                {
                    return parameter;
                }
            }

            // Only the method's top-level statements are scanned, which covers every local because
            // WalkLocalDecl refuses declarations inside blocks. Statements are appended as they
            // are walked, so a local is found only after its declaration.
            foreach (CodeStatement statement in codeMethod.Statements)
            {
                if (statement is CodeVariableDeclarationStatement)
                {
                    CodeVariableDeclarationStatement cvds = (CodeVariableDeclarationStatement)statement;
                    if (cvds.Name.ToLower() == name.ToLower())
                    {
                        return cvds;
                    }
                }
            }
        }
        // With methodScopeOnly true the search stops at method scope; WalkLocalDecl uses this for
        // its duplicate check, so a local may share a global's name.
        if (methodScopeOnly == true) return null;

        foreach (CodeObject codeObject in codeClass.Members)
        {
            if (codeObject is CodeMemberField)
            {
                CodeMemberField cmf = (CodeMemberField)codeObject;
                // Any @ at either end of a field name is trimmed before the case-insensitive
                // compare, so a field named @count matches count.
                if (cmf.Name.Trim(new char[] { '@' }).ToLower() == name.ToLower())
                {
                    return cmf;
                }
            }
        }
        return null;
    }

    // Find a method by name
    private CodeMemberMethod FindMethodDefinition(string methodName)
    {
        // The method being walked is checked first because it is not yet in codeClass.Members; a
        // zero result from AppEnvironment.CompareValues counts as a match.
        if (this.codeMethod != null && AppEnvironment.CompareValues(this.codeMethod.Name, methodName) == 0) return codeMethod;

        // Every generated class in the namespace is searched in order, and the first matching
        // method wins.
        foreach (CodeTypeDeclaration ctd in codeNS.Types)
        {
            if (ctd.IsClass != true) continue;
            foreach (CodeTypeMember ctm in ctd.Members)
            {
                if (ctm is CodeMemberMethod)
                {
                    CodeMemberMethod cmm = (CodeMemberMethod)ctm;

                    if (AppEnvironment.CompareValues(cmm.Name, methodName) == 0)
                    {
                        return cmm;
                    }
                }
            }
        }
        return null;
    }

    // Walk methods
    private CodeMemberMethod WalkMethod(SourceNode node)
    {
        // The finally block pops the METHOD scope even when one of the checks below throws.
        try
        {
            PushScope("METHOD");
            // Get the name of the method
            SourceNode identifier = node.FindChild("ID");
            CodeMemberMethod method = new CodeMemberMethod();
            method.Name = identifier.Value;
            method.Attributes = MemberAttributes.Public;
            // A method with no Type child gets the shared void reference and is a procedure; one
            // with a Type is a function.
            method.ReturnType = GetCodeTypeReference(node);
            // Stored so ValidateEntryPoint and other checks can report errors at the method's
            // declaration.
            method.UserData.Add("ParseNode", node);

            // The new name must not match a structure, a variable or field reachable through
            // FindVariable, or an existing method; the third check is also what catches two
            // methods with the same name.
            if (IsUserType(method.Name))
            {
                throw new NodeException(String.Format(Localizer.GetString("Error.MethodNameInUse", "The name {0} is already in use as the name of a {1}"), method.Name, "structure"), identifier);
            }
            if (this.FindVariable(method.Name) != null)
            {
                throw new NodeException(String.Format(Localizer.GetString("Error.MethodNameInUse", "The name {0} is already in use as the name of a {1}"), method.Name, "global variable"), identifier);
            }
            if (FindMethodDefinition(method.Name) != null)
            {
                throw new NodeException(String.Format(Localizer.GetString("Error.DuplicateMethod", "Duplicate method: Method '{0}' is already defined"), method.Name), identifier);
            }

            // push this method to the memberCollection so other functions
            // can find it when mapping and parameter/variable lookup
            codeMethod = method;
            mapMethods.Add(method);

            // Add the parameters
            WalkParameters(method, node);

            // Add the statements
            WalkStatements(method.Statements, node);

            // if the method declares a function type, but doesn't end with a
            // return statement, this routine will throw an error
            if (HasReturnStatement(method) == false)
            {
                // Thrown for a function with no RETURN among its top-level statements or, as
                // HasReturnStatement checks them, in every branch of a top-level IF or SELECT;
                // procedures always pass.
                throw new NodeException(String.Format(Localizer.GetString("Error.NoReturnValue", "Function '{0}' does not return a value to the caller."), method.Name), identifier);
            }

            return method;
        }
        finally
        {
            PopScope();
        }
    }

    // walk through the parameter list
    // build this list in a hashtable to maintain unique identifiers
    private void WalkParameters(CodeMemberMethod method, SourceNode node)
    {
        // Keys are lower-cased names, so a and A count as the same parameter.
        Hashtable identifierList = new Hashtable();

        SourceNode parameterList = node.FindChild("Param List");

        ArrayList parameterArray = new ArrayList();

        // Parameter list contains "(", ParameterItems, ")"
        SourceNode paramItems = parameterList.FindChild("Param Items");

        // Several parameters arrive under a Param Items node that mixes parameter items with comma
        // tokens; a single parameter may sit directly under Param List as a Param Item.
        if (paramItems != null)
        {
            AddToList(parameterArray, paramItems.FindChildren());
        }
        else
        {
            SourceNode paramItem = parameterList.FindChild("Param Item");
            if (paramItem != null)
            {
                parameterArray.Add(paramItem);
            }
        }

        foreach (SourceNode current in parameterArray)
        {
            // Comma tokens are skipped; every other child is walked as a parameter.
            if (current.Value == ",")
            {
                continue;
            }
            CodeParameterDeclarationExpression parameter = WalkParameter(current);
            // A parameter may not share its name with a structure, a shell method, a declared
            // method or an earlier parameter, and each case has its own message.
            if (IsUserType(parameter.Name) == true)
            {
                throw new NodeException(String.Format(Localizer.GetString("Error.IdentifierIsStructure", "The name {0} is already in use as the name of a user defined structure."), parameter.Name), current);
            }
            if (ShellMethodRegistry.HasShellMethod(parameter.Name) == true)
            {
                throw new NodeException(String.Format(Localizer.GetString("Error.IdentifierIsSystemMethod", "The name {0} is already in use as the name of a system method or function."), parameter.Name), current);
            }
            if (FindMethodDefinition(parameter.Name) != null)
            {
                throw new NodeException(String.Format(Localizer.GetString("Error.IdentifierIsMethod", "The name {0} is already in use as the name of a method or function."), parameter.Name), current);
            }
            if (identifierList.ContainsKey(parameter.Name.ToLower()) == true)
            {
                throw new NodeException(String.Format(Localizer.GetString("Error.DuplicateParameter", "Parameter '{0}' is already defined."), parameter.Name), current);
            }

            // Parameters keep source order, and their count is what MapCall compares against each
            // call's argument count.
            identifierList.Add(parameter.Name.ToLower(), parameter);
            method.Parameters.Add(parameter);
        }
    }


    // Walk a parameter
    private CodeParameterDeclarationExpression WalkParameter(SourceNode node)
    {
        CodeParameterDeclarationExpression parameter = new CodeParameterDeclarationExpression();

        SourceNode identifier = node.FindChild("ID");

        parameter.Name = identifier.Value;

        // A parameter node without a Type child would get the shared void reference.
        parameter.Type = GetCodeTypeReference(node);


        return parameter;
    }

    // Get the attribute for a method indicating its return type
    private CodeTypeReference GetCodeTypeReference(SourceNode node)
    {
        SourceNode typeNode;

        // if the node is a type node, don't try to FindChild()
        if (node.Name.ToLower() == "type") typeNode = node;
        else
        {
            // Otherwise the node's Type child is used; methods and parameters pass their own
            // declaration node here.
            typeNode = node.FindChild("Type");
        }
        // If type node is null then we're defining a subroutine (has no return type)
        // codeDom automatically defines subroutines that way
        if (typeNode == null)
        {
            // The same void reference object is returned every time, and no ParseNode is attached
            // to it, unlike the other branch.
            return voidType;
        }
        else
        {
            SourceNode identifier = typeNode.FindChild("Identifier");
            SourceNode arrayRank = typeNode.FindChild("ArrayRankSpecifier");

            // Any exception in this block, whether an unknown type name from KPLTypeToCSType or a
            // missing Identifier child, becomes one InvalidTypeReference error at the identifier.
            try
            {
                // if the identifier is a builtin type, then we need
                // to return it as a CodeTypeReference of type that name
                string systemType = KPLTypeToCSType(identifier.Value);

                CodeTypeReference arrayRef;
                if (arrayRank != null)
                {
                    // The rank is the specifier's child count minus the two brackets, but at least
                    // 1: [ ] has 2 children giving max(1, 0) = 1, and [ 10 ] has 3 children giving
                    // 1.
                    arrayRef = new CodeTypeReference(systemType, Math.Max(1, arrayRank.FindChildren().Count - 2));

                }
                else
                {
                    arrayRef = new CodeTypeReference(systemType);
                }
                // The parse node lets later errors about this type point at its declaration.
                arrayRef.UserData.Add("ParseNode", node);
                return arrayRef;
            }
            catch (Exception)
            {
                throw new NodeException(String.Format(Localizer.GetString("Error.InvalidTypeReference", "The identifier {0} is not a recognized data type"), identifier.Value), identifier);
            }
        }
    }

    // Find a structure
    private CodeTypeDeclaration FindStructure(string id)
    {
        // Case-insensitive search by name; returns the first structure declared with that name, or
        // null.
        foreach (CodeTypeDeclaration cls in userTypes)
        {
            if (cls.Name.ToLower() == id.ToLower())
                return cls;
        }
        return null;
    }

    // convert a KPL type to a CS Type
    private string KPLTypeToCSType(string input)
    {
        // Built-in names are matched case-insensitively and mapped to .NET types; KPL decimal
        // becomes System.Double, so decimal values are double-precision floating point in the
        // generated code.
        switch (input.ToLower())
        {
            case "string": return typeof(string).ToString();
            case "int": return typeof(int).ToString();
            case "bool": return typeof(bool).ToString();
            case "decimal": return typeof(double).ToString();
            default:
                break;
        }
        // Any other name must be a structure declared earlier, and the structure's declared
        // spelling is returned; otherwise a plain Exception is thrown, which GetCodeTypeReference
        // turns into a NodeException.
        CodeTypeDeclaration userStructure = this.FindStructure(input);
        if (userStructure != null)
        {
            return userStructure.Name;
        }
        throw new Exception(String.Format(Localizer.GetString("Error.UnrecognizedKPLType", "Unrecognized KPL type: {0}"), input));
    }

    #endregion


    // Walk the Program node
    private void ValidateEntryPoint()
    {
        // Confirm entry point is a PROGRAM file
        if (this.parseTree.Value.ToLower() != "program")
        { return; }

        // Only a tree whose root value reads program, in any case, is checked; other roots return
        // before this lookup. The lookup goes through AppEnvironment.CompareValues, so the method
        // found may be spelled differently from Main.
        CodeMemberMethod method = FindMethodDefinition("Main");

        // Check whether a function named "Main" has been declared
        if (method == null)
        { throw new NodeException(Localizer.GetString("Error.NoEntryPoint", "Program entry point not defined: No method named Main() could be found."), this.parseTree); }

        // Rename the method to Main so it gets mapped correctly
        method.Name = "Main";

        // Declare that the method implements the IUserProgram interface
        method.ImplementationTypes.Add(typeof(KidsProgramming.Interpreter.IUserProgram));

        // Check that the method has zero parameters and is a void
        SourceNode parseNode = (SourceNode)method.UserData["ParseNode"];
        // The method must have no parameters and a base type of System.Void, so a Main with one
        // parameter or with a return type is rejected at its own declaration.
        if (method.Parameters.Count != 0 || method.ReturnType.BaseType.ToLower() != "system.void")
        { throw new NodeException(Localizer.GetString("Error.InvalidEntryPoint", "Method Main() must be defined as a METHOD with no parameters"), parseNode); }
    }

    #region Statements

    // Returns the declared name of a variable, parameter or field
    private string resolveName(string id, CodeObject co)
    {
        // Returns the name as declared on the found object, so a reference written in another case
        // uses the declared spelling; for any other object the input id comes back unchanged.
        if (co is CodeVariableDeclarationStatement)
        { id = ((CodeVariableDeclarationStatement)co).Name; }
        else if (co is CodeParameterDeclarationExpression)
        { id = ((CodeParameterDeclarationExpression)co).Name; }
        else if (co is CodeMemberField)
        { id = ((CodeMemberField)co).Name; }
        return id;
    }

    // Go over the collections looking for a name by identifier
    private string FindResolvedName(string id)
    {
        // Falls back to the identifier as written when nothing is found;
        // resolveVariableReferenceExpression then reports the missing variable.
        CodeObject co = FindVariable(id);
        if (co == null)
            return id;
        return resolveName(id, co);
    }

    private CodeTypeReference FindCodeTypeReference(CodeObject co)
    {
        // Returns the declared type of a variable, parameter or field, or null for any other
        // object.
        if (co is CodeVariableDeclarationStatement)
        { return ((CodeVariableDeclarationStatement)co).Type; }
        else if (co is CodeParameterDeclarationExpression)
        { return ((CodeParameterDeclarationExpression)co).Type; }
        else if (co is CodeMemberField)
        { return ((CodeMemberField)co).Type; }
        return null;
    }

    // go over the collections looking for a variable, parameter or field
    // with the specified name
    // return a CodeVariableReferenceExpression with the correct reference to the variable
    private CodeExpression resolveVariableReferenceExpression(SourceNode node)
    {
        // The identifier may be an Identifier or ID child. Example: with a local declared as
        // Total, source written total resolves to Total, and the reference expression uses that
        // name.
        SourceNode idNode = node.FindChild(new string[] { "Identifier", "ID" });
        string id = idNode.Value;

        // Get the proper name for this variable.  This helps with language
        // specific reserved identifiers
        id = FindResolvedName(id);

        // Get the variable declaration for the identifier
        CodeObject co = FindVariable(id);
        // The error message shows the name as the user typed it, not the resolved spelling.
        if (co == null)
        { throw new NodeException(String.Format(Localizer.GetString("Error.VariableNotDefined", "A variable or parameter named '{0}' could not be found"), idNode.Value), node); }
        
        // Create a variable reference expression
        CodeExpression expression = new CodeVariableReferenceExpression(id);
        expression.UserData.Add("ParseNode", node);

        // codeTypeRef tracks the type of the expression built so far and changes with each
        // qualifier, so for a[2].x it checks that a is an array, then that its element type is a
        // structure with a field x.
        CodeTypeReference codeTypeRef = FindCodeTypeReference(co);

        // Find Qualifiers
        SourceNode variableQualifiers = node.FindChild("Variable Qualifiers");
        // Without qualifiers the plain variable reference is the result.
        if (variableQualifiers == null || variableQualifiers.FindChildren().Count == 0) return expression;

        foreach (SourceNode qualifier in variableQualifiers.FindChildren())
        {
            SourceNode attribute = qualifier;

            // A qualifier may come wrapped in a Variable Qualifier node or directly as an
            // ArrayRankSpecifier or MemberID node.
            if (attribute.Name == "Variable Qualifier")                
            {
                attribute = attribute.FindChild(new string[] {"ArrayRankSpecifier", "MemberID"});
            }


            if (attribute.Name == "ArrayRankSpecifier")
            {
                // Array indexing
                if (codeTypeRef.ArrayElementType == null)
                { throw new NodeException(String.Format(Localizer.GetString("Error.VariableIsNotAnArray", "Variable '{0}' is not an array"), id), attribute); }

                // Only the first child that is not a bracket or comma becomes the index
                // expression.
                SourceNode indexParam = null;
                foreach (SourceNode indexNode in attribute.FindChildren())
                {
                    if (indexNode.Value != "[" &&
                        indexNode.Value != "]" &&
                        indexNode.Value != ",")
                    {
                        indexParam = indexNode;
                        break;
                    }
                }
                if (indexParam == null)
                {
                    throw new NodeException(Localizer.GetString("Error.MissingIndex", "You must provide an index expression"), attribute);
                }
                // id collects the path text, such as scores[i], only for error messages further
                // along the chain.
                id += "[" + indexParam.Value + "]";
                CodeExpression param = WalkExpression(indexParam);
                CodeArrayIndexerExpression arrayReference = new CodeArrayIndexerExpression(expression, new CodeExpression[] { param });
                arrayReference.UserData.Add("ParseNode", attribute);
                expression = arrayReference;
                // After indexing, the expression's type becomes the array's element type, which
                // the next qualifier is checked against.
                codeTypeRef = codeTypeRef.ArrayElementType;
            }
            else if (attribute.Name == "MemberID")
            {
                // Structure member access
                CodeTypeDeclaration codeType = FindStructure(codeTypeRef.BaseType);
                // Member access needs the current type to name a declared structure, so member
                // access on a built-in type such as int fails here.
                if (codeType == null)
                { throw new NodeException(String.Format(Localizer.GetString("Error.VariableIsNotStructure", "Variable '{0}' is not a defined STRUCTURE or CLASS"), id), attribute); }

                // Find the matching member of the structure
                string memberName = attribute.Value.TrimStart(new char[] {'.'});

                // The member name has its leading dot removed and is matched case-insensitively
                // against the structure's fields; the generated reference uses the field's
                // declared spelling.
                CodeMemberField member = null;
                foreach (CodeTypeMember currentMember in codeType.Members)
                {
                    if ((currentMember is CodeMemberField) && (String.Compare(currentMember.Name, memberName, true) == 0))
                    {
                        member = (CodeMemberField)currentMember;
                        break;
                    }
                }
                if (member == null)
                { throw new NodeException(String.Format(Localizer.GetString("Error.FieldNotDefined", "STRUCTURE '{0}' does not have a FIELD named '{1}'"), codeTypeRef.BaseType, memberName), node); }

                // Add a member reference expression
                id += "." + member.Name;
                // The field's type becomes the current type for the next qualifier, which allows
                // chains such as a.b.c through nested structures.
                codeTypeRef = member.Type;

                CodeFieldReferenceExpression e = new CodeFieldReferenceExpression(expression, member.Name);
                e.UserData.Add("ParseNode", attribute);
                expression = e;
            }
            else
            {
                throw new NodeException(String.Format(Localizer.GetString("Error.UnhandledQualifier", "Unhandled variable qualifier type: {0}"), attribute.Name), attribute);
            }
        }
        return expression;
    }

    /// <summary>
    /// Convert known escaped sequences into characters
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    private string ReplaceEscapedCharacters(string input)
    {
        // Using regular expressions to iterate over the string looking for encoded characters
        MatchCollection mc = regexEscapedString.Matches(input);

        // No encoded characters found, return.
        if (mc.Count == 0)
        { return input; }            

        // Example: the text A\x0aB has one match, \x0a; Substring(2) gives 0a, which parses as hex
        // 10 and becomes the newline character. String.Replace swaps every copy of a match at
        // once, so repeated copies later in the collection find nothing left to replace.
        foreach (Match current in mc)
        {
            // Grab the 2 digit hex value, parse it and convert the character
            string val = current.Value;
            int characterCode = Convert.ToInt32(val.Substring(2), 16);
            input = input.Replace(val, ((char)characterCode).ToString());
        }
        return input;
    }

    // Walk a symbol
    private CodeExpression WalkSymbol(SourceNode node)
    {
        // The first child's name, lower-cased, selects the kind of literal.
        SourceNode symbol = node.FindChildren()[0];
        string symbolKind = symbol.Name.ToLower();

        switch (symbolKind)
        {
            case "intliteral":
                try
                {
                    // Parsed with the invariant culture so the result does not depend on regional
                    // settings; a value outside the Int32 range, such as 3000000000, fails and
                    // becomes InvalidFormatINT.
                    return new CodePrimitiveExpression(Int32.Parse(symbol.Value, NumberFormatInfo.InvariantInfo));
                }
                catch (Exception)
                {
                    throw new NodeException(String.Format(Localizer.GetString("Error.InvalidFormatINT", "{0} does not appear to be a valid INT"), symbol.Value), node);
                }
            case "realliteral":
                try
                {
                    // The invariant culture means 1.5 is always read with a dot; the result is a
                    // System.Double constant, the type KPL decimal maps to.
                    return new CodePrimitiveExpression(Double.Parse(symbol.Value, NumberFormatInfo.InvariantInfo));
                }
                catch (Exception)
                {
                    throw new NodeException(String.Format(Localizer.GetString("Error.InvalidFormatDECIMAL", "{0} does not appear to be a valid DECIMAL"), symbol.Value), node);
                }
            case "stringliteral":
                // Strip beginning and ending quotes, and any escaped quotes
                string strHold = symbol.Value.Replace("\\\"", "\"");
                // Escaped quotes are replaced before the outer quotes are cut off, and then the
                // first and last characters are removed; for the literal "say \"hi\"" the result
                // is say "hi".
                strHold = strHold.Substring(1);
                strHold = strHold.Substring(0, strHold.Length - 1);
                // Get rid of escaped characters and return                    
                strHold = ReplaceEscapedCharacters(strHold);
                return new CodePrimitiveExpression(strHold);
            case "false":
                // Boolean.Parse receives the lower-cased token name, so TRUE or False in source
                // both work.
                return new CodePrimitiveExpression(Boolean.Parse(symbolKind));
            case "true":
                return new CodePrimitiveExpression(Boolean.Parse(symbolKind));
            // For a parenthesized value the second child is the inner expression, which is walked
            // recursively.
            case "(":
            case "value":
                return WalkExpression(node.FindChildren()[1]);
            default:
                break;
        }
        // Unknown kinds throw a plain Exception that names the parent node, not the unrecognized
        // child.
        throw new Exception(String.Format(Localizer.GetString("Error.UnknownSymbolType", "Unhandled symbol type: {0}"), node.Name));
    }

    // Walk a statement starting with a variable; only method calls are valid here
    private CodeStatement WalkVariable(SourceNode node)
    {
        // A statement that begins with a variable is accepted only when it ends in an argument
        // list, which makes it a procedure call whose result is discarded.
        if (IsMethodCall(node))
        {
            return new CodeExpressionStatement(WalkProcedureCall(node));
        }
        throw new NodeException(Localizer.GetString("Error.InvalidVariableStatement", "Not a valid statement. Expected a variable assignment or method call statement."), node);
    }

    private int CountParsedItems(IEnumerable items)
    {
        // Returns 0 for null; otherwise counts the items by enumerating them.
        if (items == null)
        {
            return 0;
        }
        int counter = 0;
        foreach (object o in items)
        {
            counter++;
        }
        return counter;
    }

    /// <summary>
    /// Keeps every node whose value is not a comma, preserving order.
    /// </summary>
    private ArrayList RemoveCommaTokens(ParseNodeList treeNode)
    {
        ArrayList result = new ArrayList();
        foreach (SourceNode current in treeNode)
        {
            if (!(current.Value == ","))
            {
                result.Add(current);
            }
        }
        return result;
    }

    // Create an array like: new [] { a, b, c}
    // Using the passed array elem type as the type of the array.
    private CodeArrayCreateExpression WalkArrayInitExpression(SourceNode treeNode, CodeTypeReference type)
    {
        // Example: {1, 2, 3} leaves three items once commas are dropped, so the array is created
        // with size 3 and those three initializers; the type argument is passed through unchanged.
        SourceNode argItems = treeNode.FindChild("Argument Items");

        ArrayList argItemList = RemoveCommaTokens(argItems.FindChildren());

        CodeArrayCreateExpression arrayInit = new CodeArrayCreateExpression(type, argItemList.Count);

        foreach (SourceNode current in argItemList)
        {
            arrayInit.Initializers.Add(WalkExpression(current));
        }
        return arrayInit;
    }

    // Find a local declared type
    private CodeStatement WalkLocalDecl(SourceNode node)
    {
        // Declarations are allowed only at global level, where the stack is empty, or directly in
        // a method body; inside LOOP, FOR, IF, ELSE, SELECT or CASE they are rejected, which is
        // why FindVariable scans only a method's top-level statements.
        if (this.CurrentScope != "" && CurrentScope != "METHOD")
        {
            throw new NodeException(Localizer.GetString("Error.InvalidVariableDeclaration", "Variables cannot be defined within block statements"), node);
        }

        // The declaration's parts are read from the Var Decl Item node: its name node, its Type
        // and the Type's rank specifier.
        SourceNode varDeclItem = node.FindChild("Var Decl Item");
        SourceNode idNode = varDeclItem.FindChild("Var Decl ID");
        SourceNode typeNode = varDeclItem.FindChild("Type");
        SourceNode arrayRank = typeNode.FindChild("ArrayRankSpecifier");

        // Make sure the variable doesn't already exist
        CodeObject testName = FindVariable(idNode.Value, true);
        // Only parameters and locals of the current method count as duplicates here; a global with
        // the same name is hidden rather than rejected.
        if (testName != null)
        {
            throw new NodeException(String.Format(Localizer.GetString("Error.DuplicateIdentifier", "Duplicate variable '{0}'.  A method parameter or variable already exists with this name."), idNode.Value), idNode);
        }

        // Make sure we don't have any structures with this name
        if (IsUserType(idNode.Value) == true)
        {
            throw new NodeException(String.Format(Localizer.GetString("Error.IdentifierIsStructure", "The name {0} is already in use as the name of a user defined structure."), idNode.Value), idNode);
        }
        // As with parameters, a variable may not share its name with a shell method or a declared
        // method, including the method being walked.
        if (ShellMethodRegistry.HasShellMethod(idNode.Value) == true)
        {
            throw new NodeException(String.Format(Localizer.GetString("Error.IdentifierIsSystemMethod", "The name {0} is already in use as the name of a system method or function."), idNode.Value), idNode);
        }
        if (FindMethodDefinition(idNode.Value) != null)
        {
            throw new NodeException(String.Format(Localizer.GetString("Error.IdentifierIsMethod", "The name {0} is already in use as the name of a method or function."), idNode.Value), idNode);
        }

        //
        // The variable's data has been all been validated.  It's name does not conflict with any reserved
        // identifiers.  Create a new statement to declare a variable.
        //
        CodeVariableDeclarationStatement cvds = new CodeVariableDeclarationStatement();
        // The name is kept as written, and later references in any case resolve to it.
        cvds.Name = idNode.Value;
        cvds.Type = GetCodeTypeReference(typeNode);
        cvds.UserData["ParseNode"] = idNode;

        // A non-array takes its initializer or a default value. An array takes an initializer
        // after the name if one is present, otherwise a size from the brackets as in [ 5 ],
        // otherwise length 1.
        if (cvds.Type.ArrayElementType == null)
        {
            // In the case that the variable is not an array we're just going to assign a default value to the variable
            cvds.InitExpression = WalkInitExpression(varDeclItem, GetDefaultValue(typeNode));
        }
        else if (varDeclItem.FindChildren().Count > 3)
        {
            // In this case we have something in the language like:
            //
            // Var
            //     myIntArray[]int = {1, 2, 3, 4};
            //
            SourceNode expressionNode = varDeclItem.FindChildren()[3];
            // The fourth child of the declaration item is the initializer: a brace list becomes an
            // array creation with those elements, and anything else, such as a function call, is
            // walked as an ordinary expression.
            if (expressionNode.Name == "Array Init Expression")
            {
                cvds.InitExpression = WalkArrayInitExpression(expressionNode, cvds.Type);
            }
            else
            {
                cvds.InitExpression = WalkExpression(expressionNode);
            }

            // Errors in the initializer point at the initializer node itself.
            cvds.InitExpression.UserData["ParseNode"] = expressionNode;
        }
        else if (arrayRank.FindChildren().Count > 2)
        {
            // No initialization, but an array has been specified, so create a default array Get array parameters
            // and create the array of default value parameters
            cvds.InitExpression = new CodeArrayCreateExpression(cvds.Type.BaseType, WalkExpression(arrayRank.FindChildren()[1]));
        }
        else
        {
            // No initialization, but it's an array.  Create an array of default data type
            // size 1.
            cvds.InitExpression = new CodeArrayCreateExpression(cvds.Type.BaseType, 1);
        }
        return cvds;
    }

    // Build the initializer of a declared variable
    private CodeExpression WalkInitExpression(SourceNode treeNode, object primitive)
    {
        CodeExpression init = null;

        // Finds the position of the = token among the declaration item's children; -1 means the
        // declaration has no initializer.
        int eqlIndex = treeNode.IndexOf("=");

        if (eqlIndex == -1)
        {
            SourceNode type = treeNode.FindChild("Type");
            SourceNode identifier = type.FindChild(new string[] {"Identifier", "ID"});

            // Without an initializer, a structure-typed variable gets a new instance so its fields
            // can be used at once; any other type gets the passed default value as a constant.
            if (IsUserType(identifier.Value) == false)
            {
                init = new CodePrimitiveExpression(primitive);
            }
            else
            {
                init = new CodeObjectCreateExpression(identifier.Value, new CodeExpression[] {});
            }
        }
        else
        {
            // With an initializer, the child right after = is walked as the value expression.
            init = WalkExpression(treeNode.FindChildren()[eqlIndex + 1]);
        }

        if (init != null)
        {
            // Set with the indexer rather than Add, so a ParseNode already attached by
            // WalkExpression is replaced by the whole declaration item.
            init.UserData["ParseNode"] = treeNode;
        }
        return init;
    }

    private object GetDefaultValue(SourceNode typeNode)
    {
        // Matches the Identifier child's text case-insensitively. A structure type yields null
        // because callers create a new instance for it instead of using a constant, and an unknown
        // name throws a plain Exception.
        SourceNode identifier = typeNode.FindChild("Identifier");
        string typeName = identifier.Value;
        switch (typeName.ToLower())
        {
            case "int":
                return 0;
            case "string":
                return "";
            case "decimal":
                return 0.0f;
            case "bool":
                return false;
            default:
                if (IsUserType(typeName) == true)
                {
                    return null;
                }
                else
                {
                    throw new Exception(string.Format(Localizer.GetString("Error.UnknownType", "Unhandled type {0}"), typeName.ToString()));
                }
        }
    }

    // Walk while loop
    private CodeStatement WalkWhileLoop(SourceNode node)
    {
        try
        {
            PushScope("LOOP");
            string exError = Localizer.GetString("Error.InvalidWhileLoop", "WHILE loop must be in the following format: WHILE <Expression> \r\n    <Statements>...\r\nEND WHILE");

            // The first child must be the WHILE keyword and the second is the condition;
            // WalkStatements finds the body among the node's children.
            if (node.FindChildren().Count < 2)
            { throw new NodeException(exError, node); }
            if (node.FindChildren()[0].Name.ToLower() != "while")
            { throw new NodeException(exError, node); }

            // CodeDom has no while statement, so an iteration statement with empty snippet init
            // and increment parts stands in for one, testing the condition before each pass.
            CodeIterationStatement codeWhile = new CodeIterationStatement();
            codeWhile.TestExpression = WalkExpression(node.FindChildren()[1]);
            codeWhile.InitStatement = new CodeSnippetStatement("");
            codeWhile.IncrementStatement = new CodeSnippetStatement("");
            WalkStatements(codeWhile.Statements, node);

            return codeWhile;
        }
        finally
        {
            PopScope();
        }
    }

    private CodeStatement WalkRepeatLoop(SourceNode node)
    {
        // Counts with a fresh temporary int starting at 1 while it is <= the given count, adding 1
        // after each pass; for a count of 3 the body runs with the counter at 1, 2 and 3 and stops
        // at 4, and a count of 0 or less runs it zero times.
        string uniqueVar = GetTempVariable();
        CodeVariableDeclarationStatement varInit = new CodeVariableDeclarationStatement(typeof(int), uniqueVar, new CodePrimitiveExpression(1));

        CodeIterationStatement codeWhile = new CodeIterationStatement();
        // The source location of the children is stored under Location, while other statements
        // store a ParseNode.
        codeWhile.UserData["Location"] = node.FindChildren().Location;

        CodeVariableReferenceExpression codeVariable = new CodeVariableReferenceExpression(varInit.Name);

        // condition ... (@varRef <= N)
        CodeBinaryOperatorExpression compLessThanOrEqual = new CodeBinaryOperatorExpression();
        compLessThanOrEqual.Left = codeVariable;
        compLessThanOrEqual.Operator = CodeBinaryOperatorType.LessThanOrEqual;
        // The count expression sits in the test, so it is evaluated again before every pass; a
        // body that changes it changes the number of passes.
        compLessThanOrEqual.Right = WalkExpression(node.FindChildren()[1]);


        // Increment... (@varRef = (@varRef + 1))
        CodeAssignStatement assign = new CodeAssignStatement();
        assign.Left = codeVariable;
        assign.Right = new CodeBinaryOperatorExpression(codeVariable, CodeBinaryOperatorType.Add, new CodePrimitiveExpression(1));

        codeWhile.InitStatement = varInit;
        codeWhile.TestExpression = compLessThanOrEqual;
        codeWhile.IncrementStatement = assign;

        node.FindChild("Statements");
        // No scope is pushed for this loop, so WalkLocalDecl sees whatever block encloses it.
        WalkStatements(codeWhile.Statements, node);
        return codeWhile;
    }

    // Walk for loop
    private CodeStatement WalkForLoop(SourceNode node)
    {
        // for i = 0 to 100
        try
        {
            PushScope("FOR");
            string exError = Localizer.GetString("Error.InvalidForLoop", "FOR loop must be in the following format: FOR <VARIABLE> = <StartValue> TO <EndValue>");

            // Expected children: FOR, the loop variable, =, the start value, TO, the end value,
            // then a Step Opt node. Example: FOR i = 1 TO 10 STEP 2 becomes init i = 1, test i <=
            // 10 and increment i = i + 2.
            if (node.FindChildren().Count < 3)
            { throw new NodeException(exError, node); }
            if (node.FindChildren()[0].Name.ToLower() != "for")
            { throw new NodeException(exError, node); }
            if (node.FindChildren()[1].Name.ToLower() != "identifier")
            { throw new NodeException(exError, node); }
            if (node.FindChildren()[2].Name != "=")
            { throw new NodeException(exError, node); }
            if (node.FindChildren()[4].Name.ToLower() != "to")
            { throw new NodeException(exError, node); }

            // The loop variable is walked as an ordinary variable reference, so it must already be
            // declared as a local, parameter or global.
            CodeIterationStatement codeFor = new CodeIterationStatement();

            // Init... var = 1;
            codeFor.InitStatement = WalkForInit(node);

            // Test... var <= X
            codeFor.TestExpression = WalkForBoolExpression((CodeAssignStatement)codeFor.InitStatement, node);


            // Increment... var += 1
            codeFor.IncrementStatement = WalkForIncrement((CodeAssignStatement)codeFor.InitStatement, node);
   
            WalkStatements(codeFor.Statements, node);

            return codeFor;
        }
        finally
        {
            PopScope();
        }
    }

    private CodeStatement WalkForIncrement(CodeAssignStatement forDecl, SourceNode node)
    {
        CodeAssignStatement result = new CodeAssignStatement();
        // Reuses the init statement's target expression so the increment writes the same variable.
        result.Left = forDecl.Left;

        // See if there is a STEP option
        SourceNode stepOpt = node.FindChild("Step Opt");

        // Without a step option, default increment is 1
        if (stepOpt.FindChildren().Count == 0)
        {
            // An empty Step Opt means a step of 1; otherwise its second child is the step
            // expression, walked like any other expression.
            result.Right = WalkForIncrement(forDecl.Left, 1);
        }
        else
        {
            result.Right = WalkForIncrement(forDecl.Left, WalkExpression(stepOpt.FindChildren()[1]));
        }
        return result;
    }

    // Build an add expression advancing the loop variable
    private CodeExpression WalkForIncrement(CodeExpression expression, object primitive)
    {
        CodeBinaryOperatorExpression result = new CodeBinaryOperatorExpression();
        result.Left = expression;
        result.Operator = CodeBinaryOperatorType.Add;
        // An expression from STEP is used as it is; any other object is wrapped as a constant, as
        // with the default step of 1.
        if (primitive is CodeExpression == true)
        {
            result.Right = (CodeExpression)primitive;
        }
        else
        {
            // primitive was probably an int
            result.Right = new CodePrimitiveExpression(primitive);
        }
        return result;
    }

    // Build a FOR initialization statement
    private CodeStatement WalkForInit(SourceNode node)
    {
        // Generate the init statement
        CodeAssignStatement result = new CodeAssignStatement();
        // Children 1 and 3 are the loop variable and the start value; child 2 is the = token.
        result.Left = WalkExpression(node.FindChildren()[1]);
        result.Right = WalkExpression(node.FindChildren()[3]);
        return result;
    }

    // Build a FOR test statement
    private CodeExpression WalkForBoolExpression(CodeAssignStatement forDecl, SourceNode node)
    {
        // Generate a FOR (x <= 10) condition
        CodeBinaryOperatorExpression result = new CodeBinaryOperatorExpression();
        // The end value is child 5 and is evaluated again before each pass; the test is <=, and
        // with a STEP below 0 it is >=: (step >= 0 And x <= end) Or (step < 0 And x >= end).
        result.Left = forDecl.Left;
        result.Operator = CodeBinaryOperatorType.LessThanOrEqual;
        result.Right = WalkExpression(node.FindChildren()[5]);
        SourceNode stepOpt = node.FindChild("Step Opt");
        if (stepOpt.FindChildren().Count == 0)
        {
            return result;
        }
        CodeExpression step = WalkExpression(stepOpt.FindChildren()[1]);
        CodeExpression down = new CodeBinaryOperatorExpression(forDecl.Left, CodeBinaryOperatorType.GreaterThanOrEqual, result.Right);
        CodeExpression up = new CodeBinaryOperatorExpression(new CodeBinaryOperatorExpression(step, CodeBinaryOperatorType.GreaterThanOrEqual, new CodePrimitiveExpression(0)), CodeBinaryOperatorType.BooleanAnd, result);
        down = new CodeBinaryOperatorExpression(new CodeBinaryOperatorExpression(step, CodeBinaryOperatorType.LessThan, new CodePrimitiveExpression(0)), CodeBinaryOperatorType.BooleanAnd, down);
        return new CodeBinaryOperatorExpression(up, CodeBinaryOperatorType.BooleanOr, down);
    }

    private void AddToList(IList toList, IEnumerable fromList)
    {
        // Copies items in order; does nothing when either list is null.
        if (toList != null && fromList != null)
        {
            foreach (object next in fromList)
            {
                toList.Add(next);
            }
        }
    }

    private SourceNode FindCaseDefault(ParseNodeList selectParsed)
    {
        // Returns the single Case Default Block and removes it from the list passed in, so the
        // caller's CASE loop never sees it; a second one throws DuplicateCaseElse, and when there
        // is none the list is left unchanged and null is returned.
        SourceNode result = null;
        foreach (SourceNode current in selectParsed)
        {
            if (current.Name == "Case Default Block")
            {
                if (result != null)
                {
                    throw new NodeException(Localizer.GetString("Error.DuplicateCaseElse", "You can only have one CASE ELSE clause in a SELECT statement"), current);
                }
                result = current;
            }
        }
        if (result != null)
        {
            selectParsed.Remove(result);
        }
        return result;
    }



    private CodeStatement WalkSelectStatement(SourceNode treeNode)
    {
        try
        {
            PushScope("SELECT");
            // Only the first Select Blocks node is used; its children are the CASE clauses and at
            // most one CASE ELSE.
            ParseNodeList parsedBlocks = treeNode.FindChildren("Select Blocks");
            if (parsedBlocks == null || parsedBlocks.Count == 0)
            {
                throw new NodeException(Localizer.GetString("Error.InvalidSelectStatement", "A SELECT statement must contain at least one CASE <Expression> clause to be valid."), treeNode);
            }

            parsedBlocks = parsedBlocks[0].FindChildren();

            // Get the target of the SELECT BEGIN <id> , <expression>  NOTE id is IDENTIFIER
            SourceNode caseTarget = treeNode.FindChildren()[1];

            // Pull off the END CASE
            SourceNode caseDefault = FindCaseDefault(parsedBlocks);

            // Loop over the CASE clauses
            CodeConditionStatement result = null;
            // The clauses become an if/else chain: each new condition is nested in the false
            // branch of the previous one, so only the first matching CASE runs. Example: SELECT x
            // with CASE 1 and CASE 2 becomes if (x == 1) ... else if (x == 2) ....
            CodeConditionStatement lastNode = null;
            foreach (SourceNode current in parsedBlocks)
            {
                try
                {
                    PushScope("CASE");

                    SourceNode caseExpression = current.FindChild("Case Expression");

                    CodeConditionStatement ccs = new CodeConditionStatement();


                    if (lastNode != null)
                    {
                        lastNode.FalseStatements.Add(ccs);
                    }
                    else
                    {
                        result = ccs;
                    }

                    // build a (target == <Reference or Literal>)
                    CodeBinaryOperatorExpression compare = new CodeBinaryOperatorExpression();
                    // The target is walked again for every clause, so it is evaluated once per
                    // comparison, and the comparison uses value equality.
                    compare.Left = WalkExpression(caseTarget);
                    // Case values go through WalkSymbol, so they must be literals or parenthesized
                    // expressions.
                    compare.Right = WalkSymbol(caseExpression);
                    compare.Operator = CodeBinaryOperatorType.ValueEquality;
                    ccs.Condition = compare;

                    SourceNode statements = current.FindChild("Statements");
                    WalkStatements(ccs.TrueStatements, statements);

                    // keep this for adding the else case to the bottom of the false tree later
                    lastNode = ccs;
                }
                finally
                {
                    PopScope();
                }
            }
            if (caseDefault != null)
            {
                if (parsedBlocks.Count == 0)
                {
                    throw new NodeException(Localizer.GetString("Error.InvalidSelectStatement", "A SELECT statement must contain at least one CASE <Expression> clause to be valid."), caseDefault);
                }

                SourceNode elseBlocks = caseDefault.FindChild("Statements");
                // The CASE ELSE statements land in the false branch of the last clause, at the end
                // of the chain.
                WalkStatements(lastNode.FalseStatements, elseBlocks);
            }
            return result;
        }
        finally
        {
            PopScope();
        }
    }

    //
    // An If statement looks like If <expression>  Statements... Endif
    //
    private CodeStatement WalkIfStatement(SourceNode node)
    {
        try
        {
            PushScope("IF");
            CodeConditionStatement cs = new CodeConditionStatement();

            // The condition is the second child, after the IF keyword.
            cs.Condition = WalkIfCondition(node);

            // The true branch is the first Statements or Statement child of the IF node.
            SourceNode trueStatements = node.FindChild(new string[] { "Statements", "Statement"});
            WalkStatements(cs.TrueStatements, trueStatements);


            // An Else Blocks node puts its statements into the false branch under an ELSE scope;
            // an ELSE without statements leaves the false branch empty.
            SourceNode elseBlocks = node.FindChild("Else Blocks");
            if (elseBlocks != null)
            {
                try
                {
                    PushScope("ELSE");
                    trueStatements = elseBlocks.FindChild(new string[] { "Statements", "Statement" });
                    if (trueStatements != null)
                    {
                        WalkStatements(cs.FalseStatements, trueStatements);
                    }
                }
                finally
                {
                    PopScope();
                }
            }
            return cs;
        }
        finally
        {
            PopScope();
        }
    }

    // The condition of an IF statement
    private CodeExpression WalkIfCondition(SourceNode node)
    {
        SourceNode expression = node.FindChildren()[1];

        return WalkExpression(expression);
    }
    
    // Adds a compile time warning when the method matches an obsolete system method
    private void CheckForObsoleteMethod(CodeMemberMethod userMethod, SourceNode node)
    {
        // Any exception during the scan is swallowed, so a failure here never stops compilation.
        try
        {
            // For each shell method carrying ObsoleteAttribute, a message is built from the
            // resource key ObsoleteMethod.Type.Method, falling back to the attribute's message or
            // a generic text; a warning is recorded when that method's name equals the called
            // method's name exactly.
            foreach (MethodInfo methodInfo in ShellMethodRegistry.GetShellMethods)
            {
                // See if the MethodInfo has an Obsolete attribute tag
                object[] attributeArray = methodInfo.GetCustomAttributes(typeof(System.ObsoleteAttribute), true);

                if (attributeArray.Length == 0)
                    continue;

                // Cast the Attribute into an usable object
                System.ObsoleteAttribute attribute = (System.ObsoleteAttribute)attributeArray[0];

                // Determine deprecated method
                string message = Localizer.GetString("ObsoleteMethod." + methodInfo.DeclaringType.Name + "." + methodInfo.Name,
                    (attribute.Message != null) ? attribute.Message : methodInfo.Name + " has been marked as obsolete and should not be used");

                //
                // Add a compile time warning if the method matches an obsolete method
                // 
                if (methodInfo.Name == userMethod.Name)
                {
                    // The warning points at the call's identifier node and goes into syntaxErrors
                    // instead of being thrown, so compilation continues.
                    syntaxErrors.Add(new NodeException(message, node.FindChild(new string[] { "Identifier", "ID" })));
                }
            }
        }
        catch (Exception)
        { }
    }

    /// <summary>
    /// mapCalls collects every generated call expression during the walk; ProcessMapInvokes
    /// resolves them after all methods exist.
    /// </summary>
    private ArrayList mapMethods;
    private ArrayList mapCalls;

    // Walk a method call used as a statement
    private CodeExpression WalkProcedureCall(SourceNode node)
    {
        // A call used as a statement needs no return value, so procedures are allowed here.
        return WalkFunctionMethodCall(node, false);
    }

    private CodeExpression WalkFunctionMethodCall(SourceNode node, bool requireReturnType)
    {
        // Set the expression collection to be the collection that must be passed to the method (using code dom method calls)
        string methodName = node.FindChildren()[0].Value;
        // The name is copied as written; MapCall later replaces it with the definition's spelling.
        CodeMethodReferenceExpression methodRef = new CodeMethodReferenceExpression();
        methodRef.MethodName = methodName;
        // Arguments are walked now, so errors inside them surface before the call itself is
        // checked.
        CodeExpression[] expCol = WalkArgList(node.FindChildren()[1]);

        CodeMethodInvokeExpression mie = new CodeMethodInvokeExpression(methodRef, expCol);

        // Add userData... "RequireReturnType" = should this method invocation return a value?
        mie.UserData.Add("RequireReturnType", requireReturnType);
        mie.UserData.Add("ParseNode", node.FindChildren()[0]);
        // Only recorded here; whether the method exists is checked later in MapCall.
        mapCalls.Add(mie);
        return mie;
    }

    // Walks a argument list:
    //
    // Argument List 
    //     ( Argument Items )
    //     ( )
    private CodeExpression[] WalkArgList(SourceNode node)
    {
        // Build expression collection as we walk thr arg tree
        CodeExpressionCollection expCol = new CodeExpressionCollection();

        // This returns:  Argument Item as a node or null
        IEnumerable exparray = RetrieveParameters(node);
        if (exparray == null)
        {
            return new CodeExpression[0];
        }
        // Each argument is walked as an expression and kept in order; the array's length is the
        // argument count that MapCall compares.
        foreach (SourceNode argItem in exparray)
        {
            expCol.Add(WalkExpression(argItem));
        }

        CodeExpression[] returnArray = new CodeExpression[expCol.Count];
        expCol.CopyTo(returnArray, 0);
        return returnArray;
    }

    private IEnumerable RetrieveParameters(SourceNode node)
    {
        // Descends through wrapping Argument List nodes until it reaches the items, then removes
        // parenthesis and comma tokens. Example: for ( a , b ) with Argument Items a , b the
        // result is [a, b], and for ( ) it is empty.
        IEnumerable items = null;
        SourceNode curNode = node;

        while (curNode != null)
        {
            // Recursive call for nested argument lists e.g. ( (a, b, c) )
            if (curNode.FindChildren()[0].Name == "Argument List")
            {
                // A list that wraps another list, as in ( (a, b) ), is unwrapped one level per
                // pass of the loop.
                curNode = curNode.FindChildren()[0];
            }
            else if (curNode.Name == "Argument List")
            {
                SourceNode argumentItems = curNode.FindChild(new string[] { "Argument Items", "Argument Item" });
                if (argumentItems != null) // ( <argument items> )
                {
                    curNode = curNode.FindChild(new string[] { "Argument Items", "Argument Item" });
                    items = curNode.FindChildren();
                    break;
                }
                else // ( )
                {
                    items = curNode.FindChildren();
                    break;
                }
            }
            else if (curNode.FindChildren()[0].Name == "Argument Items") // ( < argument item 1 >, < argument item 2 > )
            {
                items = curNode.FindChildren()[0].FindChildren();
                break;
            }
            else if (curNode.FindChildren()[0].Name == "Argument Item") // ( < argument item > )
            {
                items = curNode.FindChildren();
                break;
            }
            else if (curNode.FindChildren().Count >= 2 && curNode.FindChildren()[1].Name == "Variable Qualifiers") // recursive call of most above 
            {
                // A call written as a variable followed by qualifiers takes its arguments from the
                // qualifier node.
                items = RetrieveParameters( curNode.FindChildren()[1] );
                break;
            }
            else // ( )
            {
                items = new ParseNodeList();
                break;
            }
        }

        // Filter out ( and , and )
        ArrayList cleanedItems = new ArrayList();
        // Filtering is by node name, so only the (, ) and , tokens are dropped.
        foreach (SourceNode n in items)
        {
            if ((n.Name == "(") || (n.Name == ")") || (n.Name == ","))
            {
                continue;
            }
            cleanedItems.Add(n);
        }
        return cleanedItems;
    }


    private CodeStatement WalkAssignStatement(SourceNode node)
    {
        CodeStatement result = null;
        if (IsAssignStatement(node) == true)
        {
            result = OnAssignStatement(node);
        }
        return result;
    }

    private bool IsAssignStatement(SourceNode node)
    {
        if (node.FindChildren().Count < 2)
        {
            return false;
        }
        // An assignment has a Variable first and an Assign Op second; names are compared
        // lower-cased.
        return node.FindChildren()[0].Name.ToLower() == "variable" && 
            node.FindChildren()[1].Name.ToLower() == "assign op";
    }

    private CodeExpression WalkExpression(SourceNode node)
    {
        CodeExpression result = null;

        // Dispatches on the lower-cased node name. An expression node that is not a three-part AND
        // or OR leaves result null and ends in UnhandledSymbolType below.
        string type = node.Name.ToLower();

        // Test for methodCall
        if (type == "method call")
        {
            result = WalkFunctionMethodCall(node, true);
        }
        // now test for exp
        else if (type == "expression")
        {
            if (IsExpressionBoolean(node) == true)
            {
                result = WalkExpressionBoolean(node);
            }
        }
        else if (type == "variable" || type == "identifier")
        {
            // A variable or identifier ending in an argument list is a function call and must
            // return a value; otherwise it is a variable reference.
            if (IsMethodCall(node))
            {
                result = WalkFunctionMethodCall(node, true);
            }
            else
            {
                result = resolveVariableReferenceExpression(node);
            }
        }
        else if (type == "value")
        {
            result = WalkSymbol(node);
        }
        else if (type == "not exp")
        {
            result = WalkNotExpression(node);
        }
        else if (type == "power exp")
        {
            throw new NodeException(Localizer.GetString("Error.PowerExpressionNotSupported", "Power expressions using the '^' operator are not supported at this time"), node);
        }
        else if (type == "array init expression")
        {
            throw new NodeException(Localizer.GetString("Error.ArrayLiteralNotAllowed", "You cannot use an Array initialization expression to initialize on a non-Array variable"), node);
        }
        else if (type == "mult exp" ||
            type == "compare exp" ||
            type == "add exp" ||
            type == "modulus exp" ||
            type == "and exp" ||
            type == "or exp")
        {
            // Binary chains of any of these kinds are folded left to right by
            // WalkBinaryExpression on a copy of the child list; precedence between kinds comes
            // from how the parse tree nests them.
            result = WalkBinaryExpression((ParseNodeList)node.FindChildren().Clone());
        }

        if (result == null)
        {
            throw new NodeException(String.Format(Localizer.GetString("Error.UnhandledSymbolType", "Unhandled symbol type: {0}"), node.Name), node);
        }
        // A ParseNode set by a deeper walker is kept, so errors point at the most specific node.
        if (result.UserData.Contains("ParseNode") == false)
        {
            result.UserData.Add("ParseNode", node);
        }
        return result;
    }

    private CodeExpression WalkNotExpression(SourceNode node)
    {
        // Create a binary operator (Essentially if (a != true))

        CodeExpression exp = WalkExpression(node.FindChildren()[1]);

        // NOT a becomes a != true by identity inequality; the operand is the second child, after
        // the NOT token.
        CodeBinaryOperatorExpression notExp = new CodeBinaryOperatorExpression();
        notExp.Left = exp;
        notExp.Operator = CodeBinaryOperatorType.IdentityInequality;
        notExp.Right = new CodePrimitiveExpression(true);

        return notExp;
    }

    // This creates a tree of CodeBinaryOperatorExpressions
    // It walks a list of parsed items from a gold expression, and return
    // a binary operator expression (which is an expanding function).  To
    // avoid this from getting too complicated we walk the list with an arraylist
    // removing items as they get processed. 
    private CodeExpression WalkBinaryExpression(ParseNodeList nodes)
    {
        // Children alternate operand, operator, operand; each pass takes the next operator and the
        // operand after it and wraps the result so far as the left side. Example: a - b + c
        // becomes ((a - b) + c), so operators on one level associate to the left.
        ArrayList parsed = new ArrayList();
        foreach (SourceNode current in nodes)
        {
            parsed.Add(current);
        }

        // We process left to right, so grab 1 from the front
        CodeExpression result = WalkExpression((SourceNode)parsed[0]);
        result.UserData["ParseNode"] = parsed[0];
        // Remove the processed item
        parsed.RemoveAt(0);

        CodeBinaryOperatorExpression last = null;

        while (parsed.Count > 0)
        {
            // Create an expansion expression
            last = new CodeBinaryOperatorExpression();
            last.UserData.Add("ParseNode", parsed[0]);

            // Set the left side to this function call
            last.Left = result;

            // Walk the rhs expression from our list
            last.Right = WalkExpression((SourceNode)parsed[1]);

            // Convert string operator to CodeBinaryOperator using the list
            last.Operator = GetBinaryOperatorType(((SourceNode)parsed[0]).Value);

            // And save the thing off
            result = last;

            // Clear out the operators
            parsed.RemoveAt(0);
            // Two removals per pass drop the operator and operand just used.
            parsed.RemoveAt(0);
        }
        return last;
    }

    private CodeBinaryOperatorType GetBinaryOperatorType(string input)
    {
        // The operator text is lower-cased, so MOD, And and OR match; = here is the equality test,
        // and <> maps to identity inequality.
        switch (input.ToLower())
        {
            case "+": return CodeBinaryOperatorType.Add;
            case "/": return CodeBinaryOperatorType.Divide;
            case ">": return CodeBinaryOperatorType.GreaterThan;
            case "<": return CodeBinaryOperatorType.LessThan;
            case "*": return CodeBinaryOperatorType.Multiply;
            case "-": return CodeBinaryOperatorType.Subtract;
            case "=": return CodeBinaryOperatorType.ValueEquality;
            case "mod": return CodeBinaryOperatorType.Modulus;
            case "or": return CodeBinaryOperatorType.BooleanOr;
            case "and": return CodeBinaryOperatorType.BooleanAnd;
            case "<>": return CodeBinaryOperatorType.IdentityInequality;
            case "<=": return CodeBinaryOperatorType.LessThanOrEqual;
            case ">=": return CodeBinaryOperatorType.GreaterThanOrEqual;
            default:
                break;
        }
        throw new Exception(String.Format(Localizer.GetString("Error.UnknownBinaryOperator", "Unknown binary operator: '{0}'"), input));
    }

    private CodeExpression WalkExpressionBoolean(SourceNode node)
    {
        CodeBinaryOperatorExpression exp = new CodeBinaryOperatorExpression();
        // Children are left operand, AND or OR operator, right operand.
        exp.Left = WalkExpression(node.FindChildren()[0]);
        exp.Right = WalkExpression(node.FindChildren()[2]);
        exp.Operator = GetBinaryOperatorType(node.FindChildren()[1].Value);
        return exp;
    }

    private bool IsExpressionBoolean(SourceNode node)
    {
        // Only a three-child node whose middle child is named or or and qualifies.
        if (node.FindChildren().Count != 3)
        {
            return false;
        }
        string type = node.FindChildren()[1].Name.ToLower();
        if (type == "or" || type == "and")
        {
            return true;
        }
        return false;
    }

    //
    // An assignment statement consists of a variable on the left, and an expression, function call or other
    // assignment value on the right
    //
    //
    private CodeStatement OnAssignStatement(SourceNode node)
    {
        CodeAssignStatement assign = new CodeAssignStatement();

        // Get the left hand side of the expression
        SourceNode variable = node.FindChild(new string[] { "Variable" });
        // The target is walked as a variable reference with its qualifiers, so a[1].x can be
        // assigned; the value is the third child, after the Assign Op.
        assign.Left = WalkExpression(variable);

        // Get the right hand side of the expression
        assign.Right = WalkExpression(node.FindChildren()[2]);

        return assign;
    }

    /// <summary>
    /// Walk a single statement of a method
    /// </summary>
    /// <param name="node"></param>
    /// <returns></returns>
    private CodeStatement WalkStatement(SourceNode node)
    {
        CodeStatement result = null;

        string name = node.Name.ToLower();

        // Dispatches on the lower-cased node name; a Statement wrapper is unwrapped to its first
        // child, and unknown kinds throw UnhandledStatementType.
        if (name == "loop stm")
        {
            result = WalkWhileLoop(node);
        }
        else if (name == "simpleloop")
        {
            result = WalkRepeatLoop(node);
        }
        else if (name == "for stm")
        {
            result = WalkForLoop(node);
        }
        else if (name == "variable")
        {
            result = WalkVariable(node);
        }
        else if (name == "statement")
        {
            result = WalkStatement(node.FindChildren()[0]);
        }
        else if (name == "method call")
        {
            CodeExpression exp = WalkProcedureCall(node);
            result = new CodeExpressionStatement(exp);
        }
        else if (name == "returnstatement")
        {
            result = WalkReturnStatement(node);
        }
        else if (name == "label")
        {
            result = WalkLabel(node);
        }
        else if (name == "non-block stm")
        {
            result = WalkAssignStatement(node);
        }
        else if (name == "local decl")
        {
            result = WalkLocalDecl(node);
        }
        else if (name == "if stm")
        {
            result = WalkIfStatement(node);
        }
        else if (name == "gotostatement")
        {
            result = WalkGotoStatement(node);
        }
        else if (name == "select stm")
        {
            result = WalkSelectStatement(node);
        }
        else
        {
            throw new NodeException(String.Format(Localizer.GetString("Error.UnhandledStatementType", "Unhandled statement type: {0}"), node.Name), node);
        }

        // Statements without their own ParseNode get this node, so later errors can map back to
        // the source.
        if (result.UserData.Contains("ParseNode") == false)
        {
            result.UserData.Add("ParseNode", node);
        }
        return result;
    }

    /// <summary>
    ///  Check whether the current node leads to a call to a function with some
    ///  return value.
    /// </summary>
    /// <param name="node"></param>
    /// <returns></returns>
    private bool IsMethodCall(SourceNode node)
    {
        if (node.FindChildren().Count == 0)
        {
            return false;
        }

        // A node named Method Call is always a call; otherwise a last child that is an argument
        // list marks one, as in Foo(1).
        if (node.Name == "Method Call")
        {
            return true;
        }

        // check for an argument list in the last node
        SourceNode lastChild = node.FindChildren()[node.FindChildren().Count - 1];
        if (lastChild.Name == "Argument List" ||
            lastChild.Name == "Argument Items" ||
            lastChild.Name == "Argument Item")
        {
            return true;
        }

        // check the variable qualifiers for a method call
        if (node.FindChildren().Count >= 2 && 
            node.FindChildren()[1].Name == "Variable Qualifiers")
        {
            // When the second child holds qualifiers, that node is checked the same way
            // recursively.
            SourceNode varQual = node.FindChildren()[1];
            return IsMethodCall(varQual);
        }

        return false;
    }


    private CodeStatement WalkReturnStatement(SourceNode node)
    {
        // Reads the return type of the method being walked. A RETURN with a value inside a
        // procedure throws NotAFunction, while a RETURN without a value is accepted in either kind
        // of method.
        string type = codeMethod.ReturnType.BaseType.ToLower();

        CodeMethodReturnStatement ret = new CodeMethodReturnStatement();

        if (node.FindChildren().Count > 1)
        {
            if (type == "void" || type == "system.void")
            {
                throw new NodeException(String.Format(Localizer.GetString("Error.NotAFunction", "Cannot return a value from method '{0}' because it is not a FUNCTION."), codeMethod.Name), node);
            }

            // Walk the rhs expression
            ret.Expression = WalkExpression(node.FindChildren()[1]);
        }
        return ret;
    }

    private CodeStatement WalkGotoStatement(SourceNode node)
    {
          // The label name is the second child with colons trimmed from both ends, which matches
          // the form WalkLabel stores.
          string id = node.FindChildren()[1].Value.Trim(new char[]{':'});

          // node.FindChildren()[0] ==  "goto"
          // node.FindChildren()[1] ==  label
          CodeGotoStatement gs = new CodeGotoStatement(id);
          return gs;
    }
    

    private CodeStatement WalkLabel(SourceNode node)
    {
        // Colons are trimmed, so a label written as done: is stored as done.
        string id = node.Value.Trim(new char[]{':'});

        // Make Sure this label is unique
        foreach (CodeStatement cs in codeMethod.Statements)
        {
            // Uniqueness is checked case-insensitively against the method's top-level statements
            // walked so far, so labels nested inside blocks are not compared; this message is not
            // localized.
            if (cs is CodeLabeledStatement == true &&
                ((CodeLabeledStatement)cs).Label.ToLower() == id.ToLower())
            {
                throw new NodeException("Duplicate label: Label '" + id + "' is already defined.", node);
            }
        }

        CodeLabeledStatement cls = new CodeLabeledStatement(id);
        return cls;
    }     

    // Walk though a method's statements
    //
    // This routine is commonly called by more specific statement walkers
    private void WalkStatements(CodeStatementCollection statementCollection, SourceNode node)
    {
        // A missing node adds nothing, which lets callers pass optional parts such as an empty
        // branch.
        if (node == null)
        {
            return;
        }

        // Extract Statements list node
        SourceNode statements = null;
        // Accepts either the Statements node itself or a parent holding a Statements or Statement
        // child.
        if (node.Name.ToLower() == "statements")
        {
            statements = node;
        }
        else
        {
            statements = node.FindChild(new string[] { "Statements", "Statement" });
        }


        if (statements == null)
        {
            return;
        }
        
        // Walk through the statements
        foreach (SourceNode current in statements.FindChildren())
        {
            // Each statement is appended as soon as it is walked, which FindVariable and WalkLabel
            // rely on to see earlier declarations and labels.
            CodeStatement cs = WalkStatement(current);
            statementCollection.Add(cs);
        }
    }

    #endregion

    #region Validation

    // Find a return statement with the passed codemember.  This is used to 
    // validate that all subroutine flow paths end with a return statement
    private bool HasReturnStatement(CodeMemberMethod cmm)
    {
        // Check return type to see if we need return statements
        string type = cmm.ReturnType.BaseType.ToLower();
        // Procedures need no RETURN and always pass.
        if (type == "void" || type == "system.void")
        {
            return true;
        }
        // A RETURN anywhere among the top-level statements satisfies the check.
        if (HasReturnStatement(cmm.Statements))
        {
            return true;
        }

        // Test if-selects
        foreach (CodeStatement cs in cmm.Statements)
        {
            // Otherwise any top-level condition statement (IF or SELECT chain) that passes the
            // overload below is enough.
            if (cs is CodeConditionStatement)
            {
                CodeConditionStatement ccs = (CodeConditionStatement)cs;
                if (HasReturnStatement(ccs) == true)
                    return true;
            }
        }

        return false;
    }

    private bool HasReturnStatement(CodeConditionStatement ccs)
    {
        // Both branches must return, so an IF whose true branch returns fails when its ELSE does
        // not; a branch passes with a RETURN or a nested IF or SELECT chain that passes.
        bool true_result = HasReturnStatement(ccs.TrueStatements);
        bool false_result = HasReturnStatement(ccs.FalseStatements);

        if (true_result == false)
        {
            // We've found the (empty) then case
            return false;
        }
        return false_result;
    }

    private bool HasReturnStatement(CodeStatementCollection collection)
    {
        // A null or empty collection has no return; at this level a RETURN counts, and so does an
        // IF or SELECT chain whose branches all return.
        if (collection == null || collection.Count == 0)
        {
            return false;
        }
        foreach (CodeStatement cs in collection)
        {
            if (cs is CodeMethodReturnStatement == true)
                return true;
            if (cs is CodeConditionStatement && HasReturnStatement((CodeConditionStatement)cs))
                return true;
        }
        return false;
    }

    #endregion validation
}
