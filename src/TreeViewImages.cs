/*
 * Gives a tree view the native handle of a SystemImageList through a window message, so its nodes
 * can draw shell icons.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

/// <summary>
/// Assigns a system image list to a tree view.
/// </summary>
internal class TreeViewImages {
  // declare sendmessage function
  [DllImport("user32", CharSet = CharSet.Auto)]
  private static extern System.IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

  /// <summary>
  /// Reading treeView.Handle creates the tree's native window if it does not exist yet.
  /// </summary>
  public static void SetImageList(TreeView treeView, SystemImageList imageList, bool stateImages) {
    IntPtr imageListType = (IntPtr)0;
    if (stateImages) {
      imageListType = (IntPtr)2;
    }
    const int TVM_SETIMAGELIST = 4361;
    // TVM_SETIMAGELIST; the wparam selects the normal (0)
    // or the state (2) image list of the tree view
    SendMessage(treeView.Handle, TVM_SETIMAGELIST, imageListType, imageList.Handle);
  }
}
