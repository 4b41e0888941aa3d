/*
 * A node of the parse tree: a token, or a rule with its child nodes in source order. Name is the
 * symbol's name as the grammar spells it. Value is the token's text, or for a rule the text of its
 * first token ("" when it holds none), and Position is where that token starts. Every lookup looks
 * at the direct children only.
 */
using System;
using System.Xml;

internal class SourceNode : ISymbolNode
{
    private AcceptSymbol symbol;
    private string value;
    private TextPosition position;
    private ParseNodeList children;

    public SourceNode(Token2 Token)
    {
        symbol = Token.Symbol;
        value = Token.Text;
        position = Token.Position;
        children = new ParseNodeList();
    }

    /// <summary>
    /// A rule node; an empty rule starts at EmptyPosition, the place of the token that follows it.
    /// </summary>
    public SourceNode(AcceptSymbol Symbol, ParseNodeList Children, TextPosition EmptyPosition)
    {
        symbol = Symbol;
        children = Children;
        value = "";
        position = EmptyPosition;
        foreach (SourceNode child in children)
        {
            if (child.value.Length > 0)
            {
                value = child.value;
                position = child.position;
                break;
            }
        }
    }

    public AcceptSymbol Symbol
    {
        get { return symbol; }
    }

    public string Name
    {
        get { return symbol.Name; }
    }

    public string Value
    {
        get { return value; }
    }

    public TextPosition Position
    {
        get { return position; }
    }

    internal ParseNodeList Children
    {
        get { return children; }
    }

    public SourceNode FindChild(string Name)
    {
        return FindChild(new string[] { Name });
    }

    public SourceNode FindChild(string[] Names)
    {
        foreach (SourceNode child in children)
        {
            if (Array.IndexOf(Names, child.Name) != -1)
                return child;
        }
        return null;
    }

    /// <summary>
    /// A new list each time, so callers may change it.
    /// </summary>
    public ParseNodeList FindChildren()
    {
        return (ParseNodeList)children.Clone();
    }

    public ParseNodeList FindChildren(string Name)
    {
        ParseNodeList result = new ParseNodeList();
        foreach (SourceNode child in children)
        {
            if (child.Name == Name)
                result.Add(child);
        }
        return result;
    }

    public int IndexOf(string Name)
    {
        for (int i = 0; i < children.Count; i++)
        {
            if (children[i].Name == Name)
                return i;
        }
        return -1;
    }

    public void ToXmlNode(XmlNode Parent)
    {
        XmlDocument document = Parent as XmlDocument ?? Parent.OwnerDocument;
        XmlElement element = document.CreateElement("Node");
        element.SetAttribute("name", Name);
        element.SetAttribute("value", value);
        Parent.AppendChild(element);
        foreach (SourceNode child in children)
            child.ToXmlNode(element);
    }
}
