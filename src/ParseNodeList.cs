/*
 * An ordered list of parse tree nodes. Location is where the first node starts, null when empty.
 */
using System;
using System.Collections;

/// <summary>
/// Keeps SourceNode objects in an ArrayList that Add, InsertRange and Remove change in place; Clone
/// returns a separate list over the same nodes.
/// </summary>
internal class ParseNodeList : IEnumerable, ICloneable
{
    private ArrayList items;

    public ParseNodeList()
    {
        items = new ArrayList();
    }

    public int Count
    {
        get { return items.Count; }
    }

    public SourceNode this[int index]
    {
        get { return (SourceNode)items[index]; }
    }

    public TextPosition Location
    {
        // An empty list gives null instead of indexing past the end.
        get { return items.Count > 0 ? this[0].Position : null; }
    }

    public void Add(SourceNode node)
    {
        items.Add(node);
    }

    public void InsertRange(int index, ParseNodeList nodes)
    {
        // Copies the other list's node references in at index, leaving that list unchanged.
        items.InsertRange(index, nodes.items);
    }

    public void Remove(SourceNode node)
    {
        // Removes only the first matching entry and does nothing when none matches.
        items.Remove(node);
    }

    public object Clone()
    {
        ParseNodeList copy = new ParseNodeList();
        // Shallow copy: changing either list leaves the other alone, but the nodes are shared.
        copy.items = (ArrayList)items.Clone();
        return copy;
    }

    public IEnumerator GetEnumerator()
    {
        return items.GetEnumerator();
    }
}
