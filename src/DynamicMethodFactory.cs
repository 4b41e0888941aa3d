/*
 * Builds, at run time, a compiled class that calls one instance method when given a target object
 * and an object array. Create puts together a CodeDOM compile unit under a fresh unique namespace,
 * adds the imports and the wrapper type from CreateWrapperType, and hands the unit to
 * ScriptCompiler to compile and create an instance. CreateWrapperType is also used on its own by
 * DynamicObjectFactory, which puts many such wrappers into one unit. The generated Invoke casts
 * the target to the method's declaring type and each array element to the matching parameter type
 * before making the call.
 */
using System;
using System.CodeDom;
using System.Reflection;
using KidsProgramming;

class DynamicMethodFactory
{
    public static IDynamicMethod Create(MethodInfo Method, params string[] References)
    {
        CodeCompileUnit ccu = new System.CodeDom.CodeCompileUnit();
        CodeNamespace ns = new CodeNamespace(GenerateUniqueName());
        ccu.Namespaces.Add(ns);

        string[] imports = { "System", "System.Collections", typeof(IDynamicMethod).Namespace };

        foreach (string import in imports)
        {
            ns.Imports.Add(new CodeNamespaceImport(import));
        }

        CodeTypeDeclaration type = CreateWrapperType(Method);
        ns.Types.Add(type);

        // The wrapper is named by its fully qualified name, the fresh namespace plus the fresh
        // type name, and the caller's reference list is passed on unchanged.
        return (IDynamicMethod)ScriptCompiler.CompileAndCreate(ccu, Method.DeclaringType, ns.Name + "." + type.Name, null, References);
    }

    internal static CodeTypeDeclaration CreateWrapperType(MethodInfo Method)
    {
        // The type name is also GUID-based, so many wrappers placed in one namespace never share a
        // name.
        CodeTypeDeclaration type = new CodeTypeDeclaration(GenerateUniqueName());
        type.BaseTypes.Add(typeof(IDynamicMethod));
        type.Attributes = MemberAttributes.Public;
        type.IsClass = true;

        CodeMemberField field = new CodeMemberField(typeof(MethodInfo), "methodInfo");
        field.Attributes = MemberAttributes.Public;
        // The field holds the wrapped method, found again by its name and parameter types.
        CodeArrayCreateExpression parameterTypes = new CodeArrayCreateExpression(typeof(Type));
        foreach (ParameterInfo pi in Method.GetParameters())
            parameterTypes.Initializers.Add(new CodeTypeOfExpression(pi.ParameterType));
        field.InitExpression = new CodeMethodInvokeExpression(new CodeTypeOfExpression(Method.DeclaringType), "GetMethod", new CodePrimitiveExpression(Method.Name), parameterTypes);
        type.Members.Add(field);
        
        CodeMemberProperty property = new CodeMemberProperty();
        property.Attributes = MemberAttributes.Public;
        property.HasGet = true;
        property.ImplementationTypes.Add(typeof(IDynamicMethod));
        property.Name = "MethodInfo";
        property.Type = new CodeTypeReference(typeof(MethodInfo));
        type.Members.Add(property);

        // The generated getter returns this.methodInfo.
        CodeMethodReturnStatement rs = new CodeMethodReturnStatement();
        rs.Expression = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), field.Name);
        property.GetStatements.Add(rs);

        CodeMemberMethod method = new CodeMemberMethod();
        method.Name = "Invoke";
        method.Attributes = MemberAttributes.Public;
        method.ImplementationTypes.Add(typeof(IDynamicMethod));
        method.ReturnType = new CodeTypeReference(typeof(object));

        type.Members.Add(method);

        CodeParameterDeclarationExpression target = new CodeParameterDeclarationExpression();
        target.Name = "Target";
        target.Type = new CodeTypeReference(typeof(object));

        method.Parameters.Add(target);

        CodeParameterDeclarationExpression parameters = new CodeParameterDeclarationExpression();
        parameters.Name = "Parameters";
        // The type is given as raw text so that the generated signature reads params object[], and
        // callers can pass the arguments as a plain list.
        parameters.Type = new CodeTypeReference("params object[]");

        method.Parameters.Add(parameters);

        CodeMethodInvokeExpression mi = new CodeMethodInvokeExpression();
        CodeCastExpression castExpr = new CodeCastExpression();
        castExpr.TargetType = new CodeTypeReference(Method.DeclaringType);
        castExpr.Expression = new CodeVariableReferenceExpression(target.Name);
        mi.Method = new CodeMethodReferenceExpression();
        mi.Method.TargetObject = castExpr;
        mi.Method.MethodName = Method.Name;

        // For a method Move(int a, string b) this builds
        // ((DeclaringType)Target).Move((int)Parameters[0], (string)Parameters[1]). If too few
        // arguments are passed, the generated code throws when it indexes past the array. If an
        // element is a boxed value of another type, for example a boxed int for a long parameter,
        // the cast throws.
        int index = 0;
        foreach (ParameterInfo pi in Method.GetParameters())
        {
            CodeArrayIndexerExpression indexer = new CodeArrayIndexerExpression();
            indexer.TargetObject = new CodeArgumentReferenceExpression(parameters.Name);
            indexer.Indices.Add(new CodePrimitiveExpression(index));
            CodeCastExpression cast = new CodeCastExpression(pi.ParameterType, indexer);
            mi.Parameters.Add(cast);

            index++;
        }

        // A void call cannot be returned, so it becomes a plain statement followed by return null;
        // callers always get an object back, and it is null for void methods.
        if (Method.ReturnType != typeof(void))
        {
            CodeMethodReturnStatement ret = new CodeMethodReturnStatement();
            ret.Expression = mi;
            method.Statements.Add(ret);
        }
        else
        {
            method.Statements.Add(new CodeExpressionStatement(mi));
            CodeMethodReturnStatement ret = new CodeMethodReturnStatement(new CodePrimitiveExpression(null));
            method.Statements.Add(ret);
        }

        return type;
    }

    /// <summary>
    /// Renders the compile unit as C# source into a string builder, with C-style braces, four-space
    /// indents and blank lines between members.
    /// </summary>
    private static void GetCode(CodeCompileUnit ccu)
    {
        Microsoft.CSharp.CSharpCodeProvider prov = new Microsoft.CSharp.CSharpCodeProvider();
        System.CodeDom.Compiler.ICodeGenerator generator = prov.CreateGenerator();

        System.CodeDom.Compiler.CodeGeneratorOptions options =
            new System.CodeDom.Compiler.CodeGeneratorOptions();

        options.BlankLinesBetweenMembers = true;
        options.IndentString = "    ";
        options.BracingStyle = "C";

        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        System.IO.StringWriter writer = new System.IO.StringWriter(builder);
        generator.GenerateCodeFromCompileUnit(ccu, writer, options);
    }

    private static string GenerateUniqueName()
    {
        // The underscore keeps the name a valid identifier even when the GUID text starts with a
        // digit, and the dashes are removed because identifiers cannot contain them.
        return "_" + Guid.NewGuid().ToString().Replace("-", "");
    }
}
