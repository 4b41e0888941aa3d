/*
 * A node that exposes its AcceptSymbol and can write itself as XML under a parent.
 */
using System.Xml;

internal interface ISymbolNode
{
    AcceptSymbol Symbol { get; }
    void ToXmlNode(XmlNode Parent);
}
