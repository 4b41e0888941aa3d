/*
 * Holds one project source file: its bare file name, its text, and the list of files named on its
 * Include lines. The text is either passed in or read from disk, where leading and trailing
 * spaces, tabs and line breaks are trimmed off. The Include list is worked out once, in the
 * constructor, and does not follow later changes.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections;

class ProjectItem
{
    private string fileName;
    private string code;
    private ArrayList includes;

    public ProjectItem(string FileName, string SourceCode)
    {
        // Only the name part is kept, so two files with the same name in different folders look
        // the same to the collection's name check.
        fileName = Path.GetFileName(FileName);
        code = SourceCode;
        includes = getIncludes();
    }

    public ProjectItem(string FileName)
    {
        fileName = Path.GetFileName(FileName);
        using (StreamReader sr = File.OpenText(FileName))
        {
            char[] chars = new char[] { ' ', '\t', '\r', '\n' };
            code = sr.ReadToEnd().Trim(chars);
        }
        includes = getIncludes();
    }

    public string FileName
    {
        get { return fileName; }
    }

    public string SourceCode
    {
        get { return code; }
    }

    public ArrayList Includes
    {
        get { return includes; }
    }

    private ArrayList getIncludes()
    {
        // A matching line has optional non-word characters, then Include in any case, then a
        // quoted name, then only non-word characters, if any, before the line end (such as a
        // carriage return), so an Include on the very last line or before a bare line feed is
        // found too.
        string pattern = @"^([\W]+)?Include([\W]+)?""(?<filename>.+)""[\W]*$";
        ArrayList results = new ArrayList();
        RegexOptions options = RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture;
        Regex regex = new Regex(pattern, options);
        MatchCollection matches = regex.Matches(code);

        foreach (Match match in matches)
        {
            // With ExplicitCapture the unnamed groups do not capture, so group 1 is the named
            // filename group; for the line Include "shapes.txt" followed by a line break, the
            // value added is shapes.txt.
            results.Add(match.Groups[1].Value);
        }

        return results;
    }
}
