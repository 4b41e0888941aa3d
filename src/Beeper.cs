/*
 * Declares the user32 MessageBeep function for playing system alert sounds.
 */
using System.Runtime.InteropServices;

/// <summary>
/// Exposes some Win32 Api Calls
/// </summary>
internal class Beeper {
  [DllImport("user32.dll")]
  public static extern bool MessageBeep(uint Sound);
}
