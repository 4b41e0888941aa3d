/*
 * Saves a property bag to a disk file and loads it back. SaveFile writes the serialized XML as
 * UTF-16 little-endian with a leading byte-order mark. LoadFile returns an empty bag for a missing
 * file, skips the mark when present, decodes the rest as UTF-16 and deserializes it into a new
 * bag.
 */
using System.Text;

class PropertyFile
{
    private PropertyFile()
    {

    }
    public static void SaveFile(string Filename, PropertyBag Store)
    {
        Store.SerializeToString();
        if (System.IO.File.Exists(Filename))
        {
            // The file is deleted before it is recreated, so a failure after this point leaves no
            // file at all.
            System.IO.File.Delete(Filename);
        }
        string output = Store.SerializeToString();
        byte[] res        = Encoding.Unicode.GetBytes(output);
        // Encoding.Unicode's preamble is the two bytes FF FE, which mark little-endian UTF-16.
        byte[] preamble   = Encoding.Unicode.GetPreamble();
        using (System.IO.FileStream fs = System.IO.File.Create(Filename))
        {
            fs.Write(preamble, 0, preamble.Length);
            fs.Write(res, 0, res.Length);
        }
    }
    public static PropertyBag LoadFile(string Filename)
    {
        if (! System.IO.File.Exists(Filename))
        {
            return new PropertyBag();
        }
        System.IO.FileInfo fi = new System.IO.FileInfo(Filename);
        // The buffer is sized to the whole file. bytesRead then gives the part actually filled,
        // which is smaller when the mark was skipped.
        byte[] input = new byte[(int)fi.Length];

        byte[] preamble = Encoding.Unicode.GetPreamble();
        int bytesRead;

        using (System.IO.FileStream fs = System.IO.File.Open(Filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
        {
            // Check preamble
            int length = preamble.Length;
            byte[] dataToCheck = new byte[length];
            // For example, a 100-byte file that starts with FF FE reads those 2 bytes here and 98
            // bytes below. Without the mark, the stream rewinds and all 100 bytes are read. A file
            // shorter than 2 bytes leaves zeros in dataToCheck and also rewinds.
            fs.Read(dataToCheck, 0, dataToCheck.Length);
            for (int i = 0; i < dataToCheck.Length; i++)
            {
                if (dataToCheck[i] != preamble[i])
                {
                    fs.Position = 0;
                    break;
                }
            }
            bytesRead = fs.Read(input, 0, input.Length);
        }
        // An empty file decodes to "", and LoadXml then throws an XmlException.
        string source = Encoding.Unicode.GetString(input, 0, bytesRead);

        PropertyBag propsResult = new PropertyBag();
        propsResult.DeserializeFromString(source);
        return propsResult;
        
    }
}
