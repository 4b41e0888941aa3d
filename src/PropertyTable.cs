/*
 * The grammar's parameters (such as "Name" or "Start Symbol") read as name and value string pairs.
 */
using System.Collections;

internal class PropertyTable
{
    private Hashtable values;

    internal PropertyTable(GrammarReader Input, int EntryCount)
    {
        values = new Hashtable();
        for (int i = 1; i + 1 < EntryCount; i += 2)
        {
            string name = Input.ReadStringEntry();
            values[name] = Input.ReadStringEntry();
        }
    }

    /// <summary>
    /// Null for a parameter the grammar does not set.
    /// </summary>
    public string this[string Name]
    {
        get { return (string)values[Name]; }
    }
}
