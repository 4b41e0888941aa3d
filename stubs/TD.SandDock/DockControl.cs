// Stand-in for the TD.SandDock docking library: a dockable pane or document with tab text.
using System;
using System.Windows.Forms;

namespace TD.SandDock {
  public class DockControl : UserControl {
    private string tabText;
    private string toolTipText = "";
    public event EventHandler TabTextChanged;

    // Until set, the tab shows the control's Text.
    public string TabText {
      get { return tabText ?? Text; }
      set {
        tabText = value;
        if (TabTextChanged != null) {
          TabTextChanged(this, EventArgs.Empty);
        }
      }
    }

    public string ToolTipText {
      get { return toolTipText; }
      set { toolTipText = value ?? ""; }
    }
  }
}
