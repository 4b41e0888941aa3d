/*
 * The compile step of the main window. It parses the program and every file its Include lines name
 * (each file once, searched with AppEnvironment.ResolveFilePath) with the loaded grammar, puts the
 * structures, globals and methods of the included files in front of the program's own and hands the
 * tree to KplCodeGenerator. Syntax and compile errors come out as a NodeException, as does an
 * included file that cannot be read (with no node, so at line 0).
 */
using System.CodeDom;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;

internal class ProgramCompiler
{
    /// <summary>
    /// Warnings, when not null, receives the generator's warnings (NodeException objects).
    /// </summary>
    public static CodeCompileUnit Compile(string FileName, string SourceCode, ArrayList Warnings = null)
    {
        ProjectItemCollection items = new ProjectItemCollection();
        items.Add(new ProjectItem(FileName, SourceCode));
        for (int i = 0; i < items.Count; i++)
        {
            foreach (string include in items[i].Includes)
            {
                if (items.ContainsFileName(Path.GetFileName(include)))
                    continue;
                try
                {
                    items.Add(new ProjectItem(AppEnvironment.ResolveFilePath(include)));
                }
                catch (IOException ex)
                {
                    throw new NodeException(ex.Message, null);
                }
            }
        }
        LalrParser parser = new LalrParser(AppEnvironment.KIDSGrammar);
        SourceNode program = parser.Parse(items[0].SourceCode);
        for (int i = 1; i < items.Count; i++)
        {
            SourceNode included = parser.Parse(items[i].SourceCode);
            foreach (string part in new string[] { "UserTypes", "Global Variables", "Module Items" })
                program.FindChild(part).Children.InsertRange(0, included.FindChild(part).Children);
        }
        KplCodeGenerator generator = new KplCodeGenerator();
        CodeCompileUnit unit = generator.Generate(program);
        if (Warnings != null)
            Warnings.AddRange(generator.SyntaxErrors);
        return unit;
    }
}
