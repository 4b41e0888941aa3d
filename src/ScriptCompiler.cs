/*
 * Compiles a CodeDOM compile unit in memory with the C# code provider, then creates an instance of
 * the named type from the result. The compiler always references the assembly of IDynamicMethod,
 * the shell type's assembly, the core library and System, plus any extra paths passed in. The
 * first real error stops the build; warnings are ignored.
 */
using KidsProgramming;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;

internal class ScriptCompiler
{
	public static object CompileAndCreate(CodeCompileUnit compileUnit, Type shellType, string typeName, object[] args, params string[] references)
	{
		Microsoft.CSharp.CSharpCodeProvider cSharpCodeProvider = new Microsoft.CSharp.CSharpCodeProvider();
		ICodeCompiler codeCompiler = cSharpCodeProvider.CreateCompiler();
		CompilerParameters compilerParameters = new CompilerParameters();
		// Adds the calling assembly's folder as a library path, so that references given only by
		// file name can be found next to it.
		compilerParameters.CompilerOptions = "/lib:\"" + Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) + "\"";
		compilerParameters.GenerateExecutable = false;
		compilerParameters.GenerateInMemory = true;
		compilerParameters.IncludeDebugInformation = false;
		compilerParameters.ReferencedAssemblies.Add(typeof(IDynamicMethod).Assembly.Location);
		compilerParameters.ReferencedAssemblies.Add(shellType.Assembly.Location);
		compilerParameters.ReferencedAssemblies.Add(typeof(System.Exception).Assembly.Location);
		compilerParameters.ReferencedAssemblies.Add(typeof(IComponent).Assembly.Location);
		if (references != null && references.Length > 0)
		{
			for (int i = 0; i < references.Length; i++)
			{
				compilerParameters.ReferencedAssemblies.Add(references[i]);
			}
		}
		CompilerResults compilerResults = codeCompiler.CompileAssemblyFromDomBatch(compilerParameters, new CodeCompileUnit[]
		{
			compileUnit
		});
		// Errors is scanned in order, and the first entry that is not a warning throws. A build
		// with only warnings carries on.
		if (compilerResults.Errors.Count > 0)
		{
			foreach (CompilerError compilerError in compilerResults.Errors)
			{
				if (!compilerError.IsWarning)
				{
					throw new System.Exception("Error " + compilerError.ErrorNumber + " during compile: " + compilerError.ErrorText);
				}
			}
		}
		if (compilerResults.CompiledAssembly == null)
		{
			throw new System.Exception("Could not retrieve compiled assembly");
		}
		Assembly compiledAssembly = compilerResults.CompiledAssembly;
		// With no arguments, the default constructor is used. Assembly.CreateInstance returns null
		// when typeName is not found, and that null reaches the caller.
		if (args == null || args.Length == 0)
		{
			return compiledAssembly.CreateInstance(typeName);
		}
		// With arguments, the constructor is chosen to match the values in args, and the current
		// culture is used for binding.
		return compiledAssembly.CreateInstance(typeName, false, BindingFlags.Default, null, args, CultureInfo.CurrentCulture, null);
	}
}
