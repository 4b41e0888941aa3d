/*
 * One token read by the Tokenizer: the symbol it was accepted as, where it starts and its text as
 * written.
 */
using System.Xml;

internal class Token2 : ISymbolNode
{
    private AcceptSymbol symbol;
    private TextPosition position;
    private string text;

    public Token2(AcceptSymbol Symbol, TextPosition Position, string Text)
    {
        symbol = Symbol;
        position = Position;
        text = Text;
    }

    public AcceptSymbol Symbol
    {
        get { return symbol; }
    }

    public TextPosition Position
    {
        get { return position; }
    }

    public string Text
    {
        get { return text; }
    }

    public void ToXmlNode(XmlNode Parent)
    {
        XmlDocument document = Parent as XmlDocument ?? Parent.OwnerDocument;
        XmlElement element = document.CreateElement("Token");
        element.SetAttribute("name", symbol.Name);
        element.InnerText = text;
        Parent.AppendChild(element);
    }
}
