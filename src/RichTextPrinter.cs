/*
 * Prints a character range of the rich text box onto one printer page by sending the control
 * EM_FORMATRANGE with a FORMATRANGE structure. The margin and page bounds are converted to twips,
 * and the structure is copied into unmanaged memory for the call. The result is the index of the
 * first character that did not fit, which a caller can pass back as charFrom for the next page.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

class RichTextPrinter : RichTextBox
{	
    private const int EM_FORMATRANGE = 1081;

    [DllImport("USER32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(
        IntPtr hWnd, 
        Int32 msg, 
        IntPtr wParam, 
        IntPtr lParam);

	public int PrintAll(PrintPageEventArgs ev)
	{
		return this.PrintRange(0, this.Text.Length, ev);
	}

    public int PrintRange(int charFrom, int charTo, PrintPageEventArgs ev)
    {
        TwipRectangle rectMargins;

        // Page bounds come in hundredths of an inch and a twip is 1/1440 inch, so each value is
        // multiplied by 14.4. Example: a 100 margin becomes 1440 twips, one inch.
        rectMargins.Top  = (int)(ev.MarginBounds.Top*14.4);
        rectMargins.Bottom = (int)(ev.MarginBounds.Bottom*14.4);
        rectMargins.Left = (int)(ev.MarginBounds.Left*14.4);
        rectMargins.Right = (int)(ev.MarginBounds.Right*14.4);

        TwipRectangle rectPhysical;

        rectPhysical.Top  = (int)(ev.PageBounds.Top*14.4);
        rectPhysical.Bottom = (int)(ev.PageBounds.Bottom*14.4);
        rectPhysical.Left = (int)(ev.PageBounds.Left*14.4);
        rectPhysical.Right = (int)(ev.PageBounds.Right*14.4);

        IntPtr hdc = ev.Graphics.GetHdc();

        FormatRange fmtRange = new FormatRange();
        fmtRange.Range.CpMax = charTo;
        fmtRange.Range.CpMin = charFrom;
        fmtRange.Hdc = hdc;
        fmtRange.HdcTarget = hdc;
        fmtRange.Rect = rectMargins;
        fmtRange.RectPage = rectPhysical;
        
        System.IntPtr res = System.IntPtr.Zero;
        
        // A nonzero wParam tells the control to render the text rather than only measure it.
        System.IntPtr wpar = new System.IntPtr( 1);
        
        System.IntPtr lpar = System.IntPtr.Zero;

        lpar = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(
            System.Runtime.InteropServices.Marshal.SizeOf(fmtRange));
        
        System.Runtime.InteropServices.Marshal.StructureToPtr(fmtRange,
            lpar, false);

        res = SendMessage(this.Handle, 
            EM_FORMATRANGE, wpar, 
                lpar);
        
        // SendMessage is synchronous, so the unmanaged copy can be freed as soon as it returns.
        System.Runtime.InteropServices.Marshal.FreeCoTaskMem(lpar);
        
        ev.Graphics.ReleaseHdc(hdc);
        
        return res.ToInt32();
    }

    /// <summary>
    /// The field order matches the Win32 RECT layout, and the three structs follow FORMATRANGE's
    /// field order, as the marshalling into unmanaged memory requires.
    /// </summary>
    private struct TwipRectangle
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
      
    private struct CharRange
    {
        public int CpMin;
        public int CpMax;
    }
    
    private struct FormatRange
    {
        public IntPtr Hdc;
        public IntPtr HdcTarget;
        public TwipRectangle Rect;
        public TwipRectangle RectPage;
        public CharRange Range;
    }
}
