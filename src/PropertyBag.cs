/*
 * Stores settings as objects in a string-keyed Hashtable. The typed getters and setters all funnel
 * through the object overloads. A getter reads the stored value as text and parses it back to the
 * requested type, and a missing key is stored with its default on first read. Serialization writes
 * one XML element per key in sorted order, recording the value's type name so that deserialization
 * can rebuild it with Type.GetType and Convert.ChangeType. Values that implement IPersistable are
 * written as nested XML text and rebuilt recursively.
 */
using System;
using System.IO;
using System.Text;
using System.IO.IsolatedStorage;
using System.Xml;
using System.Collections;
using System.Security.Policy;
using System.Security.Principal;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using KidsProgramming;

[Serializable]
class PropertyBag : IProperties, IPersistable
{
    /// <summary>
    /// Written verbatim by SerializeToString as the first text of the output; nothing checks that
    /// it matches the encoding actually used.
    /// </summary>
    private const string XML_HEADER = "<?xml version=\"1.0\" encoding=\"ISO-10646-UCS-2\"?>";
    private const string XML_ROOT = "Properties";
    private const string XML_ATTR_TYPE = "Type";
    /// <summary>
    /// Only the presence of this attribute matters when loading; its value is never read.
    /// </summary>
    private const string XML_ATTR_IS_COMPLEX = "IsComplexType";

    /// <summary>
    /// Protected so that derived bags can replace the table wholesale, as StoredPropertyBag does
    /// when it loads.
    /// </summary>
    protected Hashtable properties;

    public PropertyBag()
    {
        properties = new Hashtable();
    }
    
    /// <summary>
    /// Hashtable.Clone is shallow, so the copy shares value objects such as nested bags with this
    /// one. The result is always a plain PropertyBag, even when this is a derived class.
    /// </summary>
    public virtual PropertyBag Clone()
    {
        PropertyBag resultProperty = new PropertyBag();
        resultProperty.properties = (Hashtable) properties.Clone();
        return resultProperty;
    }
    #region Exposed Methods
    // Convenient property accessors
    public virtual ICollection Keys
    {
        get
        {
            return properties.Keys;
        }
    }
    public virtual ICollection Values
    {
        get
        {
            return properties.Values;
        }
    }
    public virtual string GetProperty(string Key)
    {
        // The default is "", so reading a missing key through this overload stores "" under that
        // key.
        return GetProperty(Key,"");
    }
    public virtual System.DateTime GetProperty(string Key, System.DateTime DefaultValue)
    {
        // Round-trips through text in the current culture. DateTime.ToString() drops fractional
        // seconds, so a default of 10:00:00.750 is read back as 10:00:00.
        return DateTime.Parse(GetProperty(Key, (object)DefaultValue).ToString());
    }
    public virtual Enum GetProperty(string Key, Enum DefaultValue)
    {
        // Uses the default's runtime type to parse the stored name, so DefaultValue must not be
        // null. Flags values written as "A, B" parse back into the combined value.
        return (Enum) Enum.Parse(DefaultValue.GetType(), GetProperty(Key, (object)DefaultValue).ToString());
    }
    public virtual string GetProperty(string Key, string DefaultValue)
    {
        // A null default would reach ToString on null here; only the object overload accepts null.
        return GetProperty(Key, (object)DefaultValue).ToString();
    }
    public virtual bool GetProperty(string Key, bool DefaultValue)
    {
        return bool.Parse(GetProperty(Key, (object)DefaultValue).ToString());
    }
    public virtual double GetProperty(string Key, double DefaultValue)
    {
        // Stored text that does not parse, for example "abc" under a key read as a number, throws
        // FormatException and does not fall back to the default.
        return double.Parse(GetProperty(Key, (object)DefaultValue).ToString());
    }
    public virtual decimal GetProperty(string Key, decimal DefaultValue)
    {
        return decimal.Parse(GetProperty(Key, (object)DefaultValue).ToString());
    }
    public virtual long GetProperty(string Key, long DefaultValue)
    {
        return long.Parse(GetProperty(Key, (object)DefaultValue).ToString());
    }

    public virtual int GetProperty(string Key, int DefaultValue)
    {
        return int.Parse(GetProperty(Key, (object)DefaultValue).ToString());
    }
    public virtual short GetProperty(string Key, short DefaultValue)
    {
        return short.Parse(GetProperty(Key, (object)DefaultValue).ToString());
    }
    public virtual byte GetProperty(string Key, byte DefaultValue)
    {
        return byte.Parse(GetProperty(Key, (object)DefaultValue).ToString());
    }

    public virtual char GetProperty(string Key, char DefaultValue)
    {
        // char.Parse needs exactly one character, so a stored string such as "ab" throws
        // FormatException.
        return char.Parse(GetProperty(Key, (object)DefaultValue).ToString());
    }

    /// <summary>
    /// Every typed getter ends here. A missing key with a non-null default stores that default as a
    /// side effect, so it is included in later saves. A null default is returned without being
    /// stored. An existing key returns its value as stored, whatever its type.
    /// </summary>
    public virtual object GetProperty(string Key, object DefaultValue)
    {
        if (! properties.ContainsKey(Key))
        {
            if (DefaultValue != null)
            {
                SetProperty(Key, DefaultValue);
            }
            return DefaultValue;
        }
        else
        {
            return properties[Key];
        }
    }



    public virtual void SetProperty(string Key, System.DateTime PropertyValue)
    {
        SetProperty(Key, (object)PropertyValue);
    }
    public virtual void SetProperty(string Key, Enum PropertyValue)
    {
        SetProperty(Key, (object)PropertyValue);
    }
    public virtual void SetProperty(string Key, string PropertyValue)
    {
        SetProperty(Key, (object)PropertyValue);
    }
    public virtual void SetProperty(string Key, bool PropertyValue)
    {
        SetProperty(Key, (object)PropertyValue);
    }
    public virtual void SetProperty(string Key, double PropertyValue)
    {
        SetProperty(Key, (object)PropertyValue);
    }
    public virtual void SetProperty(string Key, decimal PropertyValue)
    {
        SetProperty(Key, (object)PropertyValue);
    }
    public virtual void SetProperty(string Key, long PropertyValue)
    {
        SetProperty(Key, (object)PropertyValue);
    }
    public virtual void SetProperty(string Key, int PropertyValue)
    {
        SetProperty(Key, (object)PropertyValue);
    }
    public virtual void SetProperty(string Key, short PropertyValue)
    {
        SetProperty(Key, (object)PropertyValue);
    }
    public virtual void SetProperty(string Key, byte PropertyValue)
    {
        SetProperty(Key, (object)PropertyValue);
    }
    public virtual void SetProperty(string Key, char PropertyValue)
    {
        SetProperty(Key, (object)PropertyValue);
    }

    /// <summary>
    /// Overwrites any existing value. A null value is accepted here, but serializing then fails at
    /// item.GetType().
    /// </summary>
    public virtual void SetProperty(string Key, object PropertyValue)
    {
        properties[Key] = PropertyValue;
    }
    public virtual void Clear()
    {
        properties.Clear();
    }
    public virtual void RemoveProperty(string Key)
    {
        properties.Remove(Key);
    }
    public virtual bool ContainsKey(string Key)
    {
        return properties.ContainsKey(Key);
    }
    public virtual Stream SerializeToStream()
    {
        StringBuilder sb = new StringBuilder();
        SerializeToString(sb);
        // The bytes are UTF-8, as DeserializeFromStream reads them.
        return new MemoryStream(Encoding.UTF8.GetBytes(sb.ToString()));
    }
    public virtual void SerializeToStream(Stream Target)
    {
        // StreamWriter defaults to UTF-8. The writer is flushed but not disposed, so Target stays
        // open for the caller.
        StreamWriter sw = new StreamWriter(Target);
        sw.Write(SerializeToString());
        sw.Flush();
    }
    public virtual string SerializeToString()
    {
        StringBuilder sb = new StringBuilder();
        SerializeToString(sb);
        return sb.ToString();
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Every key is a string because every setter takes a string key, so the cast in the loop
    /// holds. Sorting with the default comparer makes the output order independent of hash order.
    /// </summary>
    private ArrayList GetSortedKeys(IEnumerable InputKeys)
    {
        ArrayList alResult = new ArrayList();
        foreach (string key in InputKeys)
        {
            alResult.Add(key);
        }
        alResult.Sort();
        return alResult;
    }
    #endregion

    #region IPersistable Members

    public virtual void SerializeToString(StringBuilder Target)
    {
        // The writer appends directly to the caller's StringBuilder.
        XmlTextWriter xw = new XmlTextWriter(new StringWriter(Target));
        xw.Indentation = 4;
        xw.IndentChar = ' ';
        xw.Formatting = Formatting.Indented;
        // Raw writing emits the header text unchanged, without the writer generating its own
        // declaration.
        xw.WriteRaw(XML_HEADER);
        xw.WriteStartElement(XML_ROOT);        
        foreach (string sKey in GetSortedKeys(properties.Keys))
        {
            // Each key becomes an element name, so a key must be a valid XML name for the output
            // to load again.
            xw.WriteStartElement(sKey);
            object item = properties[sKey];
            string valueText;
            // Records the type's full name, for example "System.Int32". Loading resolves it with
            // Type.GetType, which finds such unqualified names only in mscorlib or the calling
            // assembly.
            xw.WriteAttributeString(XML_ATTR_TYPE, item.GetType().ToString());
            if (item is IPersistable)
            {
                xw.WriteAttributeString(XML_ATTR_IS_COMPLEX, true.ToString());
                // The nested XML is written as element text, so it is escaped here and unescaped
                // again through InnerText on load.
                valueText = ((IPersistable) item).SerializeToString();                    
            }
            else
            {
                valueText = item.ToString();
            }
            xw.WriteString(valueText);
            xw.WriteEndElement();
        }
        xw.WriteEndElement();

    }
    public virtual void DeserializeFromString(StringBuilder Source)
    {
        DeserializeFromString(Source.ToString());
    }
    public virtual void DeserializeFromString(string Source)
    {
        // Loading replaces the whole bag instead of merging into it.
        this.Clear();
        XmlDocument xd = new XmlDocument();
        // With no resolver, external DTDs and entities are never fetched while parsing.
        xd.XmlResolver = null;
        xd.LoadXml(Source);
        XmlNode root = xd.DocumentElement;
        foreach (XmlNode node in root.ChildNodes)
        {
            string key = node.Name;
            object obj = node.InnerText;
            // A child without a Type attribute throws NullReferenceException. An unknown type name
            // gives null, which the later conversion rejects.
            Type objType = Type.GetType(node.Attributes[XML_ATTR_TYPE].InnerText);
            if (node.Attributes[XML_ATTR_IS_COMPLEX] != null)
            {
                // The nested type needs a public parameterless constructor for
                // Activator.CreateInstance.
                IPersistable child = (IPersistable) Activator.CreateInstance(objType);
                child.DeserializeFromString((string)obj);
                obj = child;
            }
            else
            {
                // Converts the text back with the current culture, mirroring the culture-dependent
                // ToString used when saving; an enum is parsed back from its name.
                obj = objType.IsEnum ? Enum.Parse(objType, (string)obj) : Convert.ChangeType(obj, objType);
            }
            // Add throws ArgumentException when two elements share a name, so duplicate keys in
            // the input abort the load part way through.
            properties.Add(key, obj);
        }
    }
    public virtual void DeserializeFromStream(Stream Source)
    {
        // StreamReader honours a byte-order mark and otherwise reads UTF-8. Disposing the reader
        // also closes Source.
        using (StreamReader sr = new StreamReader(Source))
        {
            this.DeserializeFromString(sr.ReadToEnd());
        }
    }

    #endregion
}
