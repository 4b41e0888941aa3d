/// <summary>
/// Plays the default system beep, ignoring any error from the native call.
/// </summary>
internal class BeepHelper {
  public static void Beep() {
    try {
      Beeper.MessageBeep(0);
    } catch {
    }
  }
}
