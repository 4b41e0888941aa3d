/*
 * Measures elapsed seconds with the Windows performance counter, using one start reading shared by
 * the whole process. Reset stores the start, and Elapsed divides the ticks since then by the
 * counter frequency.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;

/// <summary>
/// Highresolution timer
/// </summary>
internal class PerformanceTimer {

  /// <summary>
  /// Query high performance counter 
  /// </summary>
  [DllImport("Kernel32.dll")]
  private static extern bool QueryPerformanceCounter(out long x);

  /// <summary>
  /// Query high performance frequency
  /// </summary>
  [DllImport("Kernel32.dll")]
  private static extern bool QueryPerformanceFrequency(out long x);

  private static long startCount;
  private static long freq;

  static PerformanceTimer() {
    if (!QueryPerformanceFrequency(out freq))
      throw new Win32Exception();
    startCount = 0;
    QueryPerformanceCounter(out startCount); //throw away first reading 
  }

  public static void Reset() {
    startCount = 0; //do dummy reading since first one is off 
    QueryPerformanceCounter(out startCount); //get time 
  }

  public static double Elapsed {
    get {
      long endTime = 0;
      QueryPerformanceCounter(out endTime);
      double ticks = endTime - startCount;
      // With a frequency of 10,000,000 and 25,000,000 ticks since Reset, the result is 2.5
      // seconds.
      return ticks / freq;
    }

  }
}
