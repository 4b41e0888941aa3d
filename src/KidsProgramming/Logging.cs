/*
 * Writes error text to the Windows event log under a source named from the product name and
 * version.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
namespace KidsProgramming {
  /// <summary>
  /// This is a simple class for logging informatin about the current application
  /// </summary>
  public class Logging {
    /// <summary>
    /// Logs an error string into the event log.
    /// </summary>
    /// <param name="Error">An Error Object containing Exception Information</param>
    public static void LogError(Exception Error) {
      // Error must not be null. The logged text joins its source, its message and its full
      // ToString output.
      LogErrorMessage("Error in " + Error.Source + "\r\nMessage: " + Error.Message + "\r\nFull Details: " + Error.ToString());
    }

    /// <summary>
    /// Logs an error string into the event log.
    /// </summary>
    /// <param name="Message">The message to log</param>
    public static void LogErrorMessage(string Message) {
      // Log to Event Viewer
      try {
        // Any failure to create, open or write the log is swallowed, so LogErrorMessage never
        // throws to its caller.
        using (EventLog log = new EventLog()) {
          log.Source = Application.ProductName + " " + Application.ProductVersion;
          log.WriteEntry(Message, EventLogEntryType.Error);
        }
      } catch (Exception) {
      }
    }
  }
}
