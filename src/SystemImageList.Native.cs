/*
 * The native half of SystemImageList: the size and draw-style codes of the shell's image lists,
 * fetching the system list for m_Size, and looking up the icon index of a file.
 */
using System;
using System.Runtime.InteropServices;

internal enum ImageListSize {
  Large = 0,
  Small = 1,
  ExtraLarge = 2
}

internal enum ImageDrawStyle {
  Normal = 0,
  Transparent = 1
}

internal partial class SystemImageList {
  private const int FILE_ATTRIBUTE_NORMAL = 0x80;
  private const int SHGFI_SMALLICON = 0x1;
  private const int SHGFI_USEFILEATTRIBUTES = 0x10;
  private const int SHGFI_SYSICONINDEX = 0x4000;
  private const int SHGFI_ICON = 0x100;

  private ImageListSize m_Size;

  /// <summary>
  /// From XP on the list comes from SHGetImageList for the requested size; before that only the
  /// small and large lists exist, and SHGetFileInfo hands back their handle.
  /// </summary>
  private void CreateImageList() {
    if (IsWinXP_or_2003()) {
      Guid iidImageList = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");
      SHGetImageList((int)m_Size, ref iidImageList, ref m_hIml);
    } else {
      ShellFileInfo shfi = new ShellFileInfo();
      uint flags = SHGFI_USEFILEATTRIBUTES | SHGFI_SYSICONINDEX;
      if (m_Size == ImageListSize.Small) {
        flags |= SHGFI_SMALLICON;
      }
      m_hIml = SHGetFileInfo(".txt", FILE_ATTRIBUTE_NORMAL, ref shfi, (uint)Marshal.SizeOf(shfi.GetType()), flags);
    }
  }

  /// <summary>
  /// Without checkDisk only the extension counts, so the file need not exist.
  /// </summary>
  public int GetFileIconIndex(string filename, bool checkDisk, int flags) {
    ShellFileInfo shfi = new ShellFileInfo();
    uint shflags = SHGFI_SYSICONINDEX | (uint)flags;
    if (!checkDisk) {
      shflags |= SHGFI_USEFILEATTRIBUTES;
    }
    if (m_Size == ImageListSize.Small) {
      shflags |= SHGFI_SMALLICON;
    }
    SHGetFileInfo(filename, FILE_ATTRIBUTE_NORMAL, ref shfi, (uint)Marshal.SizeOf(shfi.GetType()), shflags);
    if (shfi.IconHandle != IntPtr.Zero) {
      DestroyIcon(shfi.IconHandle);
    }
    return shfi.IconIndex;
  }
}
