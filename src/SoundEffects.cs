/*
 * Plays sound files through the WinMM PlaySound function, combining the bit flags below with
 * bitwise OR. PlayFile starts a file and returns at once, while PlayDefault passes a null sound
 * with defaultFlags. The flags are public, mutable static fields, so changing one affects every
 * later call.
 */
using System.Runtime.InteropServices;

/// <summary>
/// Class for Exposing the WinMM API's function for playing and stopping wav sounds
/// 
/// PlaySound Falgs
/// </summary>
internal class SoundEffects {
  [DllImport("winmm.dll")]
  public static extern bool PlaySound(
    string pszSound,
    int hMod,
    int fdwSound);

  /// <summary>
  /// Values other than strings are ignored and nothing plays.
  /// </summary>
  internal static void PlayObject(object o) {
    if (o is string) {
      PlayFile((string)o);
    }
  }

  public static void PlayFile(string path) {
    // With async and no-wait, the call returns before the sound ends and gives up if the driver is
    // busy. The no-default flag keeps a missing file silent instead of playing the system sound.
    PlaySound(path, 0, asyncFlag | noDefaultFlag | fileNameFlag | noWaitFlag);
    // Pumps pending window messages so the interface keeps responding between repeated plays.
    System.Windows.Forms.Application.DoEvents();
    // Waiting period so that multiple plays work correctly
    System.Threading.Thread.Sleep(1);
  }



  public static void PlayDefault() {
    PlaySound(null, 0, defaultFlags);
  }

  #region Flags
  /// <summary>
  /// the function silences any currently playing waveform sound if sound name is null
  /// </summary>
  public static int defaultFlags = 0x00000040;
  /// <summary>
  /// The function returns immediately after beginning the sound.
  /// </summary>
  public static int asyncFlag = 0x00000001;
  /// <summary>
  /// The function returns after the sound has finished playing.
  /// </summary>
  public static int syncFlag = 0x00000000;
  /// <summary>
  /// causes the function not to use the system default sound if the sound specified in the soundname parameter is not found.
  /// </summary>
  public static int noDefaultFlag = 0x00000002;
  /// <summary>
  /// The sound memory image is loaded from a memory file specified by hmod. 
  /// </summary>
  public static int memoryFlag = 0x00000004;
  /// <summary>
  /// The sound plays repeatedly until its played again recursivly
  /// </summary>
  public static int loopFlag = 0x00000008;
  /// <summary>
  /// If a sound is currently playing, the function does not play the next sound 
  /// </summary>
  public static int noStopFlag = 0x00000010;
  /// <summary>
  /// If the sound driver is busy, the function returns without playing the sound.
  /// </summary>
  public static int noWaitFlag = 0x00002000;
  /// <summary>
  /// plays the sound using the specified sound event identified by the identifier given. 
  /// </summary>
  public static int aliasFlag = 0x00010000;
  /// <summary>
  /// treats the sound parameter as a predefined system sound identifier
  /// </summary>
  public static int systemFlags = 0x00110000;
  /// <summary>
  /// treats the sound parameter as a file name 
  /// </summary>
  public static int fileNameFlag = 0x00020000;
  /// <summary>
  /// treats the sound parameter as a resource identifier
  /// </summary>
  public static int resourceFlag = 0x00040004;
  #endregion
}
