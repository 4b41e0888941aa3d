/*
 * Saves and restores an object's state as text or a stream; each Serialize method either fills a
 * target the caller supplies or returns a new string or stream.
 */
using System.Text;
using System.IO;

namespace KidsProgramming
{
    public interface IPersistable
    {
        void SerializeToString(StringBuilder Target);
        string SerializeToString();
        void SerializeToStream(Stream Target);
        Stream SerializeToStream();
        void DeserializeFromString(StringBuilder Source);
        void DeserializeFromString(string Source);
        void DeserializeFromStream(Stream Source);
    }
}
