/*
 * Declares user32 and gdi32 functions for painting outside Windows Forms, such as device contexts,
 * compatible bitmaps and update rectangles. It also offers a helper that runs the message loop
 * only when input is waiting.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal class NativeMethods {
	/// <summary>
	/// GetInputState reports whether mouse or keyboard messages are queued for the calling thread.
	/// </summary>
	[DllImport("user32.dll")]
	public static extern bool GetInputState();
	
	[StructLayout(LayoutKind.Sequential)]
	public struct NativeRect {
		/// <summary>
		/// Matches the Win32 RECT layout, where right and bottom are the edges just past the area.
		/// </summary>
		public int left, top, right, bottom;
	}
	
	[DllImport("User32.dll", EntryPoint="GetUpdateRect")]
	public static extern int GetUpdateRect(IntPtr hwnd, ref NativeRect lpRect, bool bErase);
	[DllImport("User32.dll", EntryPoint="GetWindowRect", SetLastError=true)]
	public static extern bool GetWindowRect(IntPtr hwnd, ref NativeRect rect);
	[DllImport("user32.dll")]
	public static extern IntPtr GetDesktopWindow();
	[DllImport("user32.dll")]
	public static extern IntPtr GetForegroundWindow();
	
	/// <summary>
	/// Same field order as the Win32 PAINTSTRUCT. The eight reserved ints fill its 32 reserved
	/// bytes, so the size matches what BeginPaint writes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct PaintStruct {
		public IntPtr hdc;
		public int fErase;
		public NativeRect rcPaint;
		public int fRestore;
		public int fIncUpdate;
		public int reserved1;
		public int reserved2;
		public int reserved3;
		public int reserved4;
		public int reserved5;
		public int reserved6;
		public int reserved7; 
		public int reserved8;
	}
	
	/// <summary>
	/// Each BeginPaint must be matched by EndPaint on the same window with the same PaintStruct.
	/// </summary>
	[DllImport("User32.dll", EntryPoint="BeginPaint")]
	public static extern IntPtr BeginPaint(IntPtr hwnd, ref PaintStruct ps);
	[DllImport("user32.dll", EntryPoint="ReleaseDC")]
	public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
	[DllImport("user32.dll", EntryPoint="GetWindowDC")]
	public static extern IntPtr GetWindowDC(IntPtr hwnd);
	/// <summary>
	/// Device contexts from GetDC or GetWindowDC are given back with ReleaseDC, while those from
	/// CreateCompatibleDC are freed with DeleteDC.
	/// </summary>
	[DllImport("user32.dll", EntryPoint="GetDC")]
	public static extern IntPtr GetDC(IntPtr hwnd);
	[DllImport("gdi32.dll", EntryPoint="CreateCompatibleDC", ExactSpelling=true, SetLastError=true)]
	public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

	[DllImport("gdi32.dll", EntryPoint="DeleteDC", ExactSpelling=true, SetLastError=true)]
	public static extern bool DeleteDC(IntPtr hdc);
	/// <summary>
	/// Returns the previously selected object, which has to be selected back before the DC or the
	/// new object is deleted.
	/// </summary>
	[DllImport("gdi32.dll", EntryPoint="SelectObject", ExactSpelling=true)]
	public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

	[DllImport("User32.dll", EntryPoint="EndPaint")]
	public static extern bool EndPaint(IntPtr hWnd, ref PaintStruct lpPaint);
	[DllImport("gdi32.dll", EntryPoint="DeleteObject", ExactSpelling=true, SetLastError=true)]
	public static extern bool DeleteObject(IntPtr hObject);
	[DllImport("gdi32.dll", EntryPoint="CreateCompatibleBitmap", ExactSpelling=true, SetLastError=true)]
	public static extern IntPtr CreateCompatibleBitmap(IntPtr hDC, int nWidth, int nHeight);
	/// <summary>
	/// crColor is a COLORREF, with red in the lowest byte and blue in the third.
	/// </summary>
	[DllImport("gdi32.dll", EntryPoint="SetPixel", ExactSpelling=true, SetLastError=true)]
	public static extern int SetPixel(IntPtr hdc, int X, int Y, int crColor);
	[DllImport("gdi32.dll", EntryPoint="BitBlt", ExactSpelling=true, SetLastError=true)]
	public static extern bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop);
	[DllImport("gdi32.dll", EntryPoint="StretchBlt", ExactSpelling=true, SetLastError=true)]
	public static extern bool StretchBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidthDest, int nHeightDest, IntPtr hdcSrc, int nXSrc, int nYSrc, int nWidthSrc, int nHeightSrc, int dwRop);
	
	public static bool PumpMessagesIfInput() {
		//Processar as mensagens somente se houver entrada pendente
		if(GetInputState()) {
			System.Windows.Forms.Application.DoEvents();
			return true;
		}
		return false;
	}
}
