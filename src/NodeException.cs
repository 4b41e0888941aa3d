/*
 * Wraps an error message together with the source node it came from, so the error can be reported
 * with its place in the source. Line and Column count from 1 as a person counts them, Offset is the
 * character index from 0; all three read as 0 when no node was given.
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

    public SourceNode Node
    {
        get { return node; }
    }

    public int Line
    {
        get
        {
            if (node != null)
                return node.Position.Line + 1;
            return 0;
        }
    }

    public int Column
    {
        get
        {
            if (node != null)
                return node.Position.Column + 1;
            return 0;
        }
    }

    public int Offset
    {
        get
        {
            if (node != null)
                return node.Position.Index;
            return 0;
        }
    }
}
