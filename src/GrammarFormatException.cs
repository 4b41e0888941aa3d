/*
 * The error raised when grammar data is malformed. It derives from IOException, so handlers that
 * catch IOException catch it too. The protected constructor lets the Serializable exception be
 * rebuilt after serialization.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

[Serializable]
internal class GrammarFormatException : IOException
{
    public GrammarFormatException(string Message) : base(Message)
    {
    }

    public GrammarFormatException(string Message, Exception Inner) : base(Message, Inner)
    {
    }

    protected GrammarFormatException(SerializationInfo Info, StreamingContext Context) : base(Info, Context)
    {
    }
}
