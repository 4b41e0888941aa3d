/*
 * Holds process-wide application state in static members: the settings bag, the loaded grammar,
 * the current directory and a cache of resolved file names. The static constructor loads settings
 * and the grammar before any member can be used. If the grammar is missing or fails to load, it
 * shows a message and asks the application to exit. Directory properties derive from the assembly
 * location and the roaming application data folder. ResolveFilePath searches those folders in a
 * fixed order and caches each answer.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Diagnostics;
using ActiproSoftware.SyntaxEditor;
using KidsProgramming;

internal class AppEnvironment {
  private static StoredPropertyBag properties;
  private static GrammarReader grammar;
  private static string currentDirectory;

  /// <summary>
  /// Strings compare ignoring case under the current culture, and other values fall back to their
  /// IComparable ordering. WorkingDirectory relies on this to treat paths that differ only in case
  /// as equal.
  /// </summary>
  private static CaseInsensitiveComparer comparer = new CaseInsensitiveComparer(CultureInfo.CurrentCulture);

  static FindReplaceOptions findOptions = new FindReplaceOptions();

  private AppEnvironment() {
  }
  /// <summary>
  /// Maps each requested file name to the path ResolveFilePath chose, including names that were
  /// never found. Entries last until ClearPathCache.
  /// </summary>
  private static Hashtable fileReferences;
  static AppEnvironment() {
    properties = new StoredPropertyBag("KPLSettings.xml");

    string path = Path.Combine(AppDirectory, "KPF.cgt");
    if (!File.Exists(path)) {
      string s = Localizer.GetString("Error.GrammarNotFound", "Could not find the grammar file: {0}");
      MessageBox.Show(string.Format(s, path), Localizer.GetString("FatalErrorCaption", "KPL Fatal Error"));
      Application.Exit();
      return;
    }
    try {
      grammar = new GrammarReader(path);
    } catch (Exception ex) {
      string s = Localizer.GetString("Error.ErrorLoadingGrammar", "There was an error loading the grammar definition file: {0}");
      MessageBox.Show(string.Format(s, ex.Message), Localizer.GetString("FatalErrorCaption", "KPL Fatal Error"));
      Application.Exit();
    }
    // Setting the starting directory
    currentDirectory = AppDirectory;
    fileReferences = new Hashtable();
  }

  /// <summary>
  /// Only int, the three floating types and bool can fail, and every floating target becomes a
  /// double, so a Decimal request yields a double. A null type, or a value already of that type, is
  /// returned unchanged. Failures are rethrown with a localized message naming the value: "abc" to
  /// int gives "abc does not appear to be a valid INT".
  /// </summary>
  public static object ConvertValue(Type type, object o) {
    //Converts the given data to the given type if we dont already have that type
    if (type != null && !type.Equals(o.GetType())) {
      if (type == typeof(int)) {
        try {
          o = Convert.ToInt32(o);
        } catch (Exception) {
          throw new Exception(string.Format(Localizer.GetString("Error.InvalidFormatINT", "{0} does not appear to be a valid INT"), o));
        }
      } else if (type == typeof(Decimal) || type == typeof(double) || type == typeof(float)) {
        try {
          o = Convert.ToDouble(o);
        } catch (Exception) {
          throw new Exception(string.Format(Localizer.GetString("Error.InvalidFormatDECIMAL", "{0} does not appear to be a valid DECIMAL"), o));
        }
      } else if (type == typeof(bool)) {
        try {
          o = Convert.ToBoolean(o);
        } catch (Exception) {
          throw new Exception(string.Format(Localizer.GetString("Error.InvalidFormatBOOL", "{0} does not appear to be a valid BOOL"), o));
        }
      } else if (type == typeof(string)) {
        o = Convert.ToString(o);
      }
    }
    return o;
  }

  public static int CompareValues(object v1, object v2) {
    return comparer.Compare(v1, v2);
  }


  /// <summary>
  /// Builds the name table once into a shared table, then maps the lowercased simple type name to a
  /// language name; anything not in the table is UNKNOWN. An array replaces that result with its
  /// element's name plus "[]", so Int32[] gives INT[].
  /// </summary>
  public static string GetTypeDisplayName(Type type) {
    if (LookupTables.TypeNameIds == null) {
      Hashtable table = new Hashtable(26, 0.5f);
      table.Add("string", 0);
      table.Add("int32", 1);
      table.Add("int", 2);
      table.Add("float", 3);
      table.Add("decimal", 4);
      table.Add("single", 5);
      table.Add("double", 6);
      table.Add("bool", 7);
      table.Add("boolean", 8);
      table.Add("object", 9);
      table.Add("array", 10);
      table.Add("runtimestructure", 11);
      LookupTables.TypeNameIds = table;
    }
    string kidsType = type.Name.ToLower();
    int lastdot = kidsType.LastIndexOf(".");
    if (lastdot != -1) {
      // Substring keeps the dot itself, which the Trim then removes: "a.b" becomes ".b" and then
      // "b".
      kidsType = kidsType.Substring(lastdot).Trim(new char[] { '.' });
    }
    object typeId = LookupTables.TypeNameIds[kidsType];
    switch (typeId != null ? (int)typeId : -1) {
      case 0:
        kidsType = "STRING";
        break;
      case 1:
      case 2:
        kidsType = "INT";
        break;
      case 3:
      case 4:
      case 5:
      case 6:
        kidsType = "DECIMAL";
        break;
      case 7:
      case 8:
        kidsType = "BOOL";
        break;
      case 9:
        kidsType = "ANY";
        break;
      case 10:
        kidsType = "ARRAY";
        break;
      case 11:
        kidsType = "STRUCTURE";
        break;
      default:
        kidsType = "UNKNOWN";
        break;
    }
    if (type.IsArray) {
      // GetArrayElementType cuts at the first bracket, so an Int32[][] is also reported as INT[].
      kidsType = String.Concat(GetTypeDisplayName(GetArrayElementType(type)), "[]");
    }
    return kidsType;
  }

  /// <summary>
  /// Parses the element type from the type's text name: "System.Int32[]" is cut at the first
  /// bracket to "System.Int32" and then looked up with Type.GetType.
  /// </summary>
  public static System.Type GetArrayElementType(System.Type type) {
    if (type.IsArray) {
      string s = type.ToString();
      int pos = s.IndexOf("[");
      return System.Type.GetType(s.Substring(0, pos));
    }
    return type;
  }
  public static void SaveSettings() {
    properties.Save();
  }

  public static void ClearPathCache() {
    fileReferences.Clear();
  }

  /// <summary>
  /// Answers come from the cache first, so a file added or removed after its first lookup keeps its
  /// old answer until ClearPathCache.
  /// </summary>
  public static string ResolveFilePath(string FileName) {
    if (fileReferences.ContainsKey(FileName)) {
      return (string)fileReferences[FileName];
    }

    if (FileName.Trim() == "") {
      return "";
    }

    // Any name with a directory part, relative ones too, is taken as given. Only bare names are
    // searched for.
    if (Path.GetDirectoryName(FileName) != "") {
      // Absolute path, so use the file
      fileReferences[FileName] = FileName;
      return FileName;
    }

    // Otherwise we need to search
    string finalPath = FileName;

    // Search order
    // 1) The current directory (Typically the user programs dir)
    // 2) The media directory
    // 3) The default images directory
    // 4) The default sounds directory
    // 5) The KPL directory
    if (File.Exists(Path.Combine(currentDirectory, FileName))) {
      finalPath = Path.Combine(currentDirectory, FileName);
    } else if (File.Exists(Path.Combine(MediaDirectory, FileName))) {
      finalPath = Path.Combine(MediaDirectory, FileName);
    } else if (File.Exists(Path.Combine(ImagesDirectory, FileName))) {
      finalPath = Path.Combine(ImagesDirectory, FileName);
    } else if (File.Exists(Path.Combine(SoundsDirectory, FileName))) {
      finalPath = Path.Combine(SoundsDirectory, FileName);
    } else if (File.Exists(Path.Combine(AppDirectory, FileName))) {
      finalPath = Path.Combine(AppDirectory, FileName);
    }

    // If no folder held the file, finalPath is still the bare name, and that is cached too.
    fileReferences[FileName] = finalPath;

    return finalPath;
  }

  public static FindReplaceOptions FindOptions {
    get {
      return findOptions;
    }
  }

  public static string WorkingDirectory {
    get {
      // Ensure we always return a valid directory
      // We do this since many applications leave the current directory trap 
      // To ensure that this problem doesnt make it into the Kids Environment
      // We ensure that it is valid before returning it.
      if (currentDirectory == "" || !Directory.Exists(currentDirectory)) {
        // Only the stored value is reset here; the getter leaves the process current directory
        // unchanged.
        currentDirectory = UserProgramsDirectory;
      }
      return currentDirectory;
    }
    set {
      if (value == null || value == "") {
        value = UserProgramsDirectory;
      }
      // "C:\Kids" and "c:\kids" count as the same folder here, so switching between them does not
      // call SetCurrentDirectory.
      if (CompareValues(value, currentDirectory) != 0) {
        currentDirectory = value;
        Directory.SetCurrentDirectory(currentDirectory);
      }
    }
  }

  public static GrammarReader KIDSGrammar {
    get {
      return grammar;
    }
  }

  public static IProperties Settings {
    get {
      return properties;
    }
  }

  public static string AppDirectory {
    get {
      string assemblyPath = Assembly.GetExecutingAssembly().Location;
      int pos = assemblyPath.LastIndexOf(Path.DirectorySeparatorChar);
      // Keeps the trailing separator: "C:\Apps\kpl.exe" yields "C:\Apps\", which Path.Combine
      // joins without adding another.
      return assemblyPath.Substring(0, pos + 1);
    }
  }

  public static string DataDirectory {
    get {
      string userAppDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
      string kidsFolder = Path.Combine(userAppDataFolder, "KidsProgramming");
      // With a debugger attached the application folder is always used, so debugging runs never
      // touch the per-user data folder.
      if (!Debugger.IsAttached && Directory.Exists(kidsFolder)) {
        return kidsFolder;
      } else {
        return AppDirectory;
      }
    }
  }

  public static string MediaDirectory {
    get {
      return Path.Combine(DataDirectory, "Media");
    }
  }

  public static string SoundsDirectory {
    get {
      return Path.Combine(MediaDirectory, "Sounds");
    }
  }

  public static string ImagesDirectory {
    get {
      return Path.Combine(MediaDirectory, "Images");
    }
  }

  public static string UserProgramsDirectory {
    get {
      return Path.Combine(DataDirectory, @"User Programs\");
    }
  }
}
