/*
 * Wraps an error message together with the source node it came from, so the error can be reported
 * with its place in the source; all three position numbers read as 0 when no node was given.
 */
using System;
using System.CodeDom;
using System.Windows.Forms;

class NodeException : System.Exception
{
    private SourceNode node;

    public NodeException(string Message, SourceNode Node)
        : base(Message)
    {
        node = Node;
    }

    public SourceNode GetNode
    {
        get { return node; }
    }

    public int Line
    {
        get
        {
            if (node != null)
                return node.CodeObject.UserData.Line();
            return 0;
        }
    }

    /// <summary>
    /// Column is read from the node's Row value and Offset from its Column value, so the property
    /// names do not line up one-for-one with the user data calls.
    /// </summary>
    public int Column
    {
        get
        {
            if (node != null)
                return node.CodeObject.UserData.Row();
            return 0;
        }
    }

    public int Offset
    {
        get
        {
            if (node != null)
                return node.CodeObject.UserData.Column();
            return 0;
        }
    }
}
