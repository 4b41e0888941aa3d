/*
 * Builds and caches, for each .NET type, one compiled object that can call any of that type's own
 * public instance methods by name. Create generates a class with a Hashtable that maps method
 * names to wrappers made by DynamicMethodFactory.CreateWrapperType. The generated constructor
 * fills that table, and the GetMethod and Invoke methods look names up in it. The class is
 * compiled and created through ScriptCompiler, and the instance is stored in a static table keyed
 * by type. Later requests for the same type get that same instance back, with no new compile.
 */
using System;
using System.CodeDom;
using System.Reflection;
using System.Collections;
using KidsProgramming;

class DynamicObjectFactory
{
    /// <summary>
    /// This cache is shared across all callers for the life of the process; this class only adds to
    /// it and never removes an entry.
    /// </summary>
    private static Hashtable dynamicObjects = new Hashtable();

    public static IDynamicObject Create(Type declaringType, params string[] References)
    {
        if (dynamicObjects.ContainsKey(declaringType))
        {
            return (IDynamicObject)dynamicObjects[declaringType];
        }

        // The namespace and the class each get their own fresh name.
        string namespaceName = GenerateUniqueName();
        string objectName = GenerateUniqueName();

        CodeCompileUnit ccu = new System.CodeDom.CodeCompileUnit();
        CodeNamespace ns = new CodeNamespace(namespaceName);
        ccu.Namespaces.Add(ns);

        string[] imports = { "System", "System.Collections", typeof(IDynamicMethod).Namespace };

        foreach (string import in imports)
        {
            ns.Imports.Add(new CodeNamespaceImport(import));
        }

        CodeTypeDeclaration typeDeclaration = new CodeTypeDeclaration(objectName);
        typeDeclaration.BaseTypes.Add(typeof(IDynamicObject));
        typeDeclaration.Attributes = MemberAttributes.Public;
        typeDeclaration.IsClass = true;
        ns.Types.Add(typeDeclaration);

        CodeMemberField methodsField = new CodeMemberField(typeof(Hashtable), "_DynamicMethods");
        methodsField.InitExpression = new CodeObjectCreateExpression(typeof(Hashtable));
        typeDeclaration.Members.Add(methodsField);

        CodeConstructor ctor = new CodeConstructor();
        ctor.Attributes = MemberAttributes.Public;
        typeDeclaration.Members.Add(ctor);

        // GetMethods returns public methods, inherited ones included. The filter keeps only those
        // declared on this exact type, and drops property and event accessors (special names) and
        // static methods.
        MethodInfo[] methods = declaringType.GetMethods();
        ArrayList wrappedNames = new ArrayList();
        foreach (MethodInfo method in methods)
        {
            if (method.DeclaringType == declaringType && !method.IsSpecialName && !method.IsStatic && !wrappedNames.Contains(method.Name))
            {
                wrappedNames.Add(method.Name);
                CodeTypeDeclaration methodDec = DynamicMethodFactory.CreateWrapperType(method);
                ns.Types.Add(methodDec);

                CodeObjectCreateExpression objExpr = new CodeObjectCreateExpression(methodDec.Name);
                    
                CodeFieldReferenceExpression methodsRE = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), methodsField.Name);
                CodeMethodInvokeExpression mi = new CodeMethodInvokeExpression();
                mi.Method.MethodName = "Add";
                mi.Method.TargetObject = methodsRE;
                // The key is the bare, case-sensitive method name. Of public instance overloads
                // that share a name, only the first that GetMethods returns is wrapped.
                mi.Parameters.Add(new CodePrimitiveExpression(method.Name));
                mi.Parameters.Add(objExpr);
                ctor.Statements.Add(mi);
           }
        }

        typeDeclaration.Members.Add(BuildGetMethod(methodsField));
        typeDeclaration.Members.Add(BuildInvokeMethod(methodsField));

        // The compile happens only on a cache miss. The cache entry is added only after the
        // compile succeeds, so a failed compile leaves nothing stored and the next call tries
        // again.
        object objInstance = ScriptCompiler.CompileAndCreate(ccu, declaringType, ns.Name + "." + typeDeclaration.Name, null, References);

        dynamicObjects.Add(declaringType, objInstance);

        return (IDynamicObject)objInstance;
    }

    private static CodeMemberMethod BuildInvokeMethod(CodeMemberField methodsField)
    {
        CodeMemberMethod methodItem = new CodeMemberMethod();
        methodItem.Attributes = MemberAttributes.Public;
        methodItem.Name = "Invoke";
        methodItem.ReturnType = new CodeTypeReference(typeof(object));
        methodItem.ImplementationTypes.Add(typeof(IDynamicObject));

        CodeParameterDeclarationExpression target = new CodeParameterDeclarationExpression();
        target.Name = "Target";
        target.Type = new CodeTypeReference(typeof(object));
        methodItem.Parameters.Add(target);

        CodeParameterDeclarationExpression method = new CodeParameterDeclarationExpression();
        method.Name = "MethodName";
        method.Type = new CodeTypeReference(typeof(string));
        methodItem.Parameters.Add(method);

        CodeParameterDeclarationExpression parameters = new CodeParameterDeclarationExpression();
        parameters.Name = "Parameters";
        parameters.Type = new CodeTypeReference("params object[]");
        methodItem.Parameters.Add(parameters);

        CodeIndexerExpression lookup = new CodeIndexerExpression();
        // The field is referred to by its bare name, which in the generated C# resolves to the
        // instance field _DynamicMethods.
        lookup.TargetObject = new CodeVariableReferenceExpression(methodsField.Name);
        lookup.Indices.Add(new CodeVariableReferenceExpression(method.Name));
        // A Hashtable returns null for a key it does not hold, and null casts to IDynamicMethod
        // without error. So an unknown name gives a null command rather than an exception at this
        // point.
        CodeCastExpression castExpr = new CodeCastExpression(typeof(IDynamicMethod).FullName, lookup);
        CodeVariableDeclarationStatement commandDeclaration = new CodeVariableDeclarationStatement(typeof(IDynamicMethod).FullName, "command");
        commandDeclaration.InitExpression = castExpr;

        methodItem.Statements.Add(commandDeclaration);

        CodeVariableReferenceExpression command = new CodeVariableReferenceExpression(commandDeclaration.Name);
        CodeConditionStatement cs = new CodeConditionStatement();
        // For example, Invoke(target, "Jump") on a type with no Jump method reaches this check
        // with a null command and throws "Method does not exist".
        cs.Condition = new CodeBinaryOperatorExpression(command, CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(null));
        cs.TrueStatements.Add(new CodeThrowExceptionStatement(new CodeObjectCreateExpression(typeof(Exception), new CodePrimitiveExpression("Method does not exist"))));

        methodItem.Statements.Add(cs);

        CodeMethodInvokeExpression mi2 = new CodeMethodInvokeExpression();
        mi2.Method.TargetObject = command;
        mi2.Method.MethodName = "Invoke";
        mi2.Parameters.Add(new CodeVariableReferenceExpression(target.Name));
        // The Parameters array is passed on whole, so its elements keep the positions the
        // wrapper's casts index by.
        mi2.Parameters.Add(new CodeVariableReferenceExpression(parameters.Name));

        CodeMethodReturnStatement ret = new CodeMethodReturnStatement();
        ret.Expression = mi2;
        methodItem.Statements.Add(ret);

        return methodItem;
    }

    private static CodeMemberMethod BuildGetMethod(CodeMemberField methodsField)
    {
        CodeMemberMethod method = new CodeMemberMethod();
        method.Name = "GetMethod";
        method.Attributes = MemberAttributes.Public;
        method.ReturnType = new CodeTypeReference(typeof(IDynamicMethod));
        method.ImplementationTypes.Add(typeof(IDynamicObject));

        CodeParameterDeclarationExpression methodName = new CodeParameterDeclarationExpression();
        methodName.Name = "MethodName";
        methodName.Type = new CodeTypeReference(typeof(string));
        method.Parameters.Add(methodName);

        CodeIndexerExpression lookup = new CodeIndexerExpression();
        lookup.TargetObject = new CodeVariableReferenceExpression(methodsField.Name);
        lookup.Indices.Add(new CodeVariableReferenceExpression(methodName.Name));
        // Unlike Invoke, GetMethod has no null check and returns null for a name it does not know.
        CodeCastExpression castExpr = new CodeCastExpression(typeof(IDynamicMethod).FullName, lookup);

        CodeMethodReturnStatement ret = new CodeMethodReturnStatement();
        ret.Expression = castExpr;
        method.Statements.Add(ret);

        return method;
    }

    private static string GenerateUniqueName()
    {
        return "_" + Guid.NewGuid().ToString().Replace("-", "");
    }
}
