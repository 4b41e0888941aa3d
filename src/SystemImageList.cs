/*
 * Wraps the shell's system image list of file icons for drawing and icon lookup. Its state is
 * either a COM IImageList in m_ImageList or a native handle in m_hIml. Every drawing and query
 * method checks m_ImageList first, using the COM interface when it is set and the flat comctl32
 * functions otherwise. CreateImageList runs in both constructors and whenever ImageSize changes,
 * and it reads m_Size, so m_Size must be set first. Dispose releases only the COM object. The
 * structures and interface below mirror native layouts and must keep their order.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

internal partial class SystemImageList : IDisposable {
  #region Platform Invoke

  [DllImport("shell32")]
  private static extern IntPtr SHGetFileInfo(
    string pszPath,
    int dwFileAttributes,
    ref ShellFileInfo psfi,
    uint cbFileInfo,
    uint uFlags);

  [DllImport("user32.dll")]
  private static extern int DestroyIcon(
    IntPtr hIcon);

  [DllImport("kernel32")]
  private static extern int FormatMessage(
    int dwFlags,
    IntPtr lpSource,
    int dwMessageId,
    int dwLanguageId,
    string lpBuffer,
    uint nSize,
    int lpArguments);

  [DllImport("kernel32")]
  private static extern int GetLastError();

  [DllImport("comctl32")]
  private static extern int ImageList_Draw(
    IntPtr hIml,
    int i,
    IntPtr hdcDst,
    int x,
    int y,
    int fStyle);

  [DllImport("comctl32")]
  private static extern int ImageList_DrawIndirect(
    ref ImageListDrawParams pimldp);

  [DllImport("comctl32")]
  private static extern int ImageList_GetIconSize(
    IntPtr hIml,
    ref int cx,
    ref int cy);

  [DllImport("comctl32")]
  private static extern IntPtr ImageList_GetIcon(
    IntPtr hIml,
    int i,
    int flags);

  /// <summary>
  /// The two declarations of this export differ only in the last argument: one returns the list as
  /// an IImageList, the other as a raw pointer.
  /// </summary>
  [DllImport("shell32.dll", EntryPoint = "#727")]
  private static extern int SHGetImageList(
    int iImageList,
    ref Guid riid,
    ref IImageList ppv);

  [DllImport("shell32.dll", EntryPoint = "#727")]
  private static extern int SHGetImageList(
    int iImageList,
    ref Guid riid,
    ref IntPtr ppv);

  #endregion

  /// <summary>
  /// Passed as the flags when extracting or drawing an icon, so the result is drawn transparently.
  /// </summary>
  private const int ILD_TRANSPARENT = 1;

  private IntPtr m_hIml;
  private IImageList m_ImageList;
  private bool disposed;

  /// <summary>
  /// Gets the native imagelist handle.
  /// </summary>
  public IntPtr Handle {
    get { return m_hIml; }
  }

  /// <summary>
  /// Gets or sets the size of the underlying image list.
  /// </summary>
  public ImageListSize ImageSize {
    get { return m_Size; }
    // Storing the size first lets CreateImageList build the list for the new size.
    set {
      m_Size = value;
      CreateImageList();
    }
  }

  /// <summary>
  /// gets the images size for the image list (Windows version dependant).
  /// </summary>
  public Size IconSize {
    // Reports the size of the list as it actually is, which can differ by Windows version for the
    // same ImageSize. Both calls fill cx and cy through references.
    get {
      int cx = 0;
      int cy = 0;

      if (m_ImageList == null) {
        ImageList_GetIconSize(m_hIml, ref cx, ref cy);
      } else {
        m_ImageList.GetIconSize(ref cx, ref cy);
      }

      return new Size(cx, cy);
    }
  }


  /// <summary>
  /// Returns null when the call yields no handle; otherwise the Icon is a copy of the native
  /// icon, whose handle is then destroyed.
  /// </summary>
  public Icon GetIcon(int i) {
    Icon ico = null;
    IntPtr hIcon = IntPtr.Zero;

    if (m_ImageList == null) {
      hIcon = ImageList_GetIcon(this.Handle, i, ILD_TRANSPARENT);
    } else {
      // Use COM instead
      m_ImageList.GetIcon(i, ILD_TRANSPARENT, ref hIcon);
    }

    if (hIcon != IntPtr.Zero) {
      ico = (Icon)Icon.FromHandle(hIcon).Clone();
      DestroyIcon(hIcon);
    }

    return ico;
  }

  /// <summary>
  /// Gets an image index depending on the file's extension.
  /// Not recommended.
  /// </summary>
  public int GetFileIconIndex(string filename) {
    return this.GetFileIconIndex(filename, false);
  }

  /// <summary>
  /// Gets an image index depending on the file's extension.
  /// </summary>
  public int GetFileIconIndex(string filename, bool checkDisk) {
    // Both shorter overloads end in the three-argument form, passing 0 as its last argument.
    return this.GetFileIconIndex(filename, checkDisk, 0);
  }

  /// <summary>
  /// Draws an image of the list transparently.
  /// </summary>
  public void Draw(IntPtr hdc, int index, int x, int y) {
    this.Draw(hdc, index, x, y, ImageDrawStyle.Transparent);
  }

  /// <summary>
  /// draws an image of the list in the given style.
  /// </summary>
  /// <param name="hdc"></param>
  /// <param name="index"></param>
  /// <param name="x"></param>
  /// <param name="y"></param>
  /// <param name="style"></param>
  public void Draw(IntPtr hdc, int index, int x, int y, ImageDrawStyle style) {
    // The flat call takes the draw style directly as its flags.
    if (m_ImageList == null) {
      // Using unmanaged c++ method
      ImageList_Draw(m_hIml, index, hdc, x, y, (int)style);
      return;
    }
    ImageListDrawParams pimldp = new ImageListDrawParams();
    // In these draw parameters, the MaskHandle slot carries the destination device context.
    pimldp.MaskHandle = hdc;
    // Size tells the native side which structure layout it received, so it must come from
    // Marshal.SizeOf.
    pimldp.Size = Marshal.SizeOf(pimldp);
    pimldp.ImageIndex = index;
    pimldp.X = x;
    pimldp.Y = y;
    pimldp.ForegroundColor = -1;
    // Width and Height stay 0 here, unlike in the Draw that takes a size.
    pimldp.DrawStyle = (int)style;

    // Use COM Imagelist interface
    m_ImageList.Draw(ref pimldp);
  }


  /// <summary>
  /// draws an image of the list in the given style and size, using a set
  /// of parameters that are passed in as a structure
  /// </summary>
  /// <param name="hdc"></param>
  /// <param name="index"></param>
  /// <param name="x"></param>
  /// <param name="y"></param>
  /// <param name="style"></param>
  /// <param name="width"></param>
  /// <param name="height"></param>
  public void Draw(IntPtr hdc, int index, int x, int y, ImageDrawStyle style, int width, int height) {
    ImageListDrawParams pimldp = new ImageListDrawParams();

    pimldp.MaskHandle = hdc;
    pimldp.Size = Marshal.SizeOf(pimldp);
    pimldp.ImageIndex = index;
    pimldp.X = x;
    pimldp.Y = y;
    pimldp.Width = width;
    pimldp.Height = height;
    pimldp.DrawStyle = (int)style;

    if (m_ImageList == null) {
      // Only the flat call needs the list handle in the structure, because the COM interface
      // already knows its own list.
      pimldp.ImageListHandle = m_hIml;
      ImageList_DrawIndirect(ref pimldp);
      return;
    }
    // Use COM Imagelist interface
    m_ImageList.Draw(ref pimldp);

  }

  /// <summary>
  /// True for 5.1 and later: 5.0 gives false, 5.1 and 5.2 give true, and any major version above 5
  /// gives true.
  /// </summary>
  private bool IsWinXP_or_2003() {
    bool result = false;
    if (Environment.OSVersion.Version.Major > 5) {
      result = true;
    } else if (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1) {
      result = true;
    }
    return result;
  }

  public SystemImageList() {
    m_hIml = IntPtr.Zero;
    m_ImageList = null;

    m_Size = ImageListSize.Small;

    disposed = false;

    CreateImageList();
  }

  /// <summary>
  /// m_Size gets the requested size before CreateImageList reads it, overwriting the earlier Small
  /// assignment.
  /// </summary>
  public SystemImageList(ImageListSize size) {
    m_hIml = IntPtr.Zero;
    m_ImageList = null;

    m_Size = ImageListSize.Small;

    disposed = false;

    m_Size = size;

    CreateImageList();
  }


  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// The finalizer passes false, so there the list is only marked disposed and this method does not
  /// release its COM object. Calling Dispose more than once releases the object just once.
  /// </summary>
  public virtual void Dispose(bool disposing) {
    if (!disposed) {
      if (disposing) {
        if (m_ImageList != null) {
          Marshal.ReleaseComObject(m_ImageList);
        }
        m_ImageList = null;
      }
    }
    disposed = true;
  }

  ~SystemImageList() {
    Dispose(false);
  }

  #region Structures

  /// <summary>
  /// These exist only to give native calls the right memory layout; the private fields are never
  /// read.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct ImageRect {
    private int left;
    private int top;
    private int right;
    private int bottom;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct ImagePoint {
    private int x;
    private int y;
  }

  /// <summary>
  /// Field order mirrors the native draw parameter structure and must not change, since the layout
  /// is sequential.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct ImageListDrawParams {
    public int Size;
    public IntPtr ImageListHandle;
    public int ImageIndex;
    public IntPtr MaskHandle;
    public int X;
    public int Y;
    public int Width;
    public int Height;
    public int XBitmap;
    public int YBitmap;
    public int BackgroundColor;
    public int ForegroundColor;
    public int DrawStyle;
    public int RasterOperation;
    public int State;
    public int Frame;
    public int EffectColor;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct ImageInfo {
    public IntPtr ImageBitmap;
    public IntPtr MaskBitmap;
    public int Flags;
    public int Reserved;
    public ImageRect Bounds;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct ShellFileInfo {
    public IntPtr IconHandle;
    public int IconIndex;
    public int Attributes;
    /// <summary>
    /// Fixed-length string buffers of 260 and 80 characters are marshaled inline, so the structure
    /// size passed as cbFileInfo matches the native one.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string DisplayName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
    public string TypeName;
  }

  #endregion

  #region Image list COM interface

  // Defined in commoncontrols.h

  [Guid("46EB5926-582E-4017-9FDF-E8998DAA0950")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComImport]
  private interface IImageList {
    /// <summary>
    /// Methods must stay in the native interface's vtable order. PreserveSig makes each one return
    /// its HRESULT as an int instead of throwing.
    /// </summary>
    [PreserveSig]
    int Add(
      IntPtr hbmImage,
      IntPtr hbmMask,
      ref int pi);

    [PreserveSig]
    int ReplaceIcon(
      int i,
      IntPtr hicon,
      ref int pi);

    [PreserveSig]
    int SetOverlayImage(
      int iImage,
      int iOverlay);

    [PreserveSig]
    int Replace(
      int i,
      IntPtr hbmImage,
      IntPtr hbmMask);

    [PreserveSig]
    int AddMasked(
      IntPtr hbmImage,
      int crMask,
      ref int pi);

    [PreserveSig]
    int Draw(
      ref ImageListDrawParams pimldp);

    [PreserveSig]
    int Remove(
      int i);

    [PreserveSig]
    int GetIcon(
      int i,
      int flags,
      ref IntPtr picon);

    [PreserveSig]
    int GetImageInfo(
      int i,
      ref ImageInfo pImageInfo);

    [PreserveSig]
    int Copy(
      int iDst,
      IImageList punkSrc,
      int iSrc,
      int uFlags);

    [PreserveSig]
    int Merge(
      int i1,
      IImageList punk2,
      int i2,
      int dx,
      int dy,
      ref Guid riid,
      ref IntPtr ppv);

    [PreserveSig]
    int Clone(
      ref Guid riid,
      ref IntPtr ppv);

    [PreserveSig]
    int GetImageRect(
      int i,
      ref ImageRect prc);

    [PreserveSig]
    int GetIconSize(
      ref int cx,
      ref int cy);

    [PreserveSig]
    int SetIconSize(
      int cx,
      int cy);

    [PreserveSig]
    int GetImageCount(
      ref int pi);

    [PreserveSig]
    int SetImageCount(
      int uNewCount);

    [PreserveSig]
    int SetBkColor(
      int clrBk,
      ref int pclr);

    [PreserveSig]
    int GetBkColor(
      ref int pclr);

    [PreserveSig]
    int BeginDrag(
      int iTrack,
      int dxHotspot,
      int dyHotspot);

    [PreserveSig]
    int EndDrag();

    [PreserveSig]
    int DragEnter(
      IntPtr hwndLock,
      int x,
      int y);

    [PreserveSig]
    int DragLeave(
      IntPtr hwndLock);

    [PreserveSig]
    int DragMove(
      int x,
      int y);

    [PreserveSig]
    int SetDragCursorImage(
      ref IImageList punk,
      int iDrag,
      int dxHotspot,
      int dyHotspot);

    [PreserveSig]
    int DragShowNolock(
      int fShow);

    [PreserveSig]
    int GetDragImage(
      ref ImagePoint ppt,
      ref ImagePoint pptHotspot,
      ref Guid riid,
      ref IntPtr ppv);

    [PreserveSig]
    int GetItemFlags(
      int i,
      ref int dwFlags);

    [PreserveSig]
    int GetOverlayImage(
      int iOverlay,
      ref int piIndex);
  };
  #endregion
}
