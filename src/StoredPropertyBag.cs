/*
 * Keeps a property bag in per-user isolated storage as encrypted text. The static constructor
 * derives one entropy string for the whole class. The constructor records the storage name and
 * loads and decrypts any existing file. Save serializes the current values, encrypts them with the
 * same entropy and overwrites the file.
 */
using System;
using System.IO;
using System.Text;
using System.IO.IsolatedStorage;
using System.Collections;
using System.Security.Policy;
using System.Security.Principal;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

[Serializable]
class StoredPropertyBag : PropertyBag
{
    /// <summary>
    /// An MD5 hash of the class's full name, in Base64. Renaming the class or moving its namespace
    /// changes this value, and data saved earlier would then no longer decrypt.
    /// </summary>
    static string APP_HASH;
    /// <summary>
    /// Set during loading before anything can fail, so Save always has a name, even after a failed
    /// load.
    /// </summary>
    protected string StorageName;
    protected DataProtector Protector;
    static StoredPropertyBag()
    {
        string className = typeof(StoredPropertyBag).FullName;
        MD5 md5 = MD5.Create();
        Byte[] data = md5.ComputeHash(Encoding.Unicode.GetBytes(className));
        APP_HASH = Convert.ToBase64String(data);
    }

    public StoredPropertyBag(string Filename) : base()
    {
        Protector = new DataProtector(DataProtector.Store.UserStore);
        this.LoadFromIsolatedStorage(Filename);
    }

    #region Public Methods
    public virtual void Save()
    {
        SaveToIsolatedStorage();
    }
    #endregion

    #region Private Methods

    private IsolatedStorageFile GetIsolatedStorage()
    {
        // The store is scoped to the current user and to the domain and assembly identity, so a
        // different assembly identity sees a different store.
        return IsolatedStorageFile.GetUserStoreForDomain();
    }

    private void LoadFromIsolatedStorage(string Storage)
    {
        // Replaces the table first, so a load that finds no file starts from an empty bag.
        this.properties = new Hashtable();
        this.StorageName = Storage;
        try
        {
            using (IsolatedStorageFile sf = GetIsolatedStorage())
            {
                // The name is used as a search pattern, so wildcards in it match other files.
                if (sf.GetFileNames(Storage).Length == 0)
                    return;

                using (IsolatedStorageFileStream isfs = new IsolatedStorageFileStream(Storage, FileMode.Open, sf))
                {
                    using (StreamReader sr = new StreamReader(isfs))
                    {
                        string source = sr.ReadToEnd();
                        // The decryption entropy must be APP_HASH, the same value used when
                        // saving.
                        string output = Protector.DecryptWithEntropy(source, APP_HASH);
                        this.DeserializeFromString(output);
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private void SaveToIsolatedStorage()
    {
        using (IsolatedStorageFile sf = GetIsolatedStorage())
        {
            // FileMode.Create truncates an existing file, so the stored text is always replaced in
            // full.
            using (IsolatedStorageFileStream isfs = new IsolatedStorageFileStream(this.StorageName, FileMode.Create, sf))
            {
                string output = SerializeToString();
                using (StreamWriter sw = new StreamWriter(isfs))
                {
                    string encrypted = Protector.EncryptWithEntropy(output, APP_HASH);
                    // The Base64 text is ASCII-only, so the writer's default UTF-8 encoding writes
                    // it byte for byte.
                    sw.Write(encrypted);
                }
            }
        }
    }
    #endregion
}
