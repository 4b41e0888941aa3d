// Stand-in for the TD.SandBar toolbar and menu library: items shown through WinForms ToolStrip/MenuStrip.
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace TD.SandBar {
  public class ToolbarItemBase {
    private string text = "";
    private string toolTipText = "";
    private bool enabled = true;
    private bool visible = true;
    internal ToolStripItem view;

    public string Text {
      get { return text; }
      set { text = value ?? ""; Apply(); }
    }

    public string ToolTipText {
      get { return toolTipText; }
      set { toolTipText = value ?? ""; Apply(); }
    }

    public bool Enabled {
      get { return enabled; }
      set { enabled = value; Apply(); }
    }

    public bool Visible {
      get { return visible; }
      set { visible = value; Apply(); }
    }

    internal virtual ToolStripItem CreateView(bool inMenu) {
      return inMenu ? (ToolStripItem)new ToolStripMenuItem() : new ToolStripButton();
    }

    // The view is added to its strip before its properties are set, so images resolve.
    internal void AddTo(ToolStripItemCollection target, bool inMenu) {
      view = CreateView(inMenu);
      target.Add(view);
      Apply();
    }

    internal virtual void Apply() {
      if (view == null) {
        return;
      }
      view.Text = text;
      view.ToolTipText = toolTipText;
      view.Enabled = enabled;
      view.Available = visible;
    }
  }

  public class ButtonItem : ToolbarItemBase {
    private int imageIndex = -1;
    public event EventHandler Activate;

    public int ImageIndex {
      get { return imageIndex; }
      set { imageIndex = value; Apply(); }
    }

    internal override ToolStripItem CreateView(bool inMenu) {
      ToolStripItem item = base.CreateView(inMenu);
      item.Click += new EventHandler(this.ViewClick);
      return item;
    }

    internal override void Apply() {
      base.Apply();
      if (view != null && view.ImageIndex != imageIndex) {
        view.ImageIndex = imageIndex;
      }
    }

    private void ViewClick(object sender, EventArgs e) {
      if (Enabled) {
        OnActivate(EventArgs.Empty);
      }
    }

    protected virtual void OnActivate(EventArgs e) {
      if (Activate != null) {
        Activate(this, e);
      }
    }
  }

  public class ToolbarItemCollection : CollectionBase {
    internal event EventHandler Changed;

    public ToolbarItemBase this[int index] {
      get { return (ToolbarItemBase)List[index]; }
    }

    public int Add(ToolbarItemBase item) {
      return List.Add(item);
    }

    public void AddRange(ToolbarItemBase[] items) {
      InnerList.AddRange(items);
      OnChanged();
    }

    internal void Build(ToolStripItemCollection target, bool inMenu) {
      target.Clear();
      foreach (ToolbarItemBase item in InnerList) {
        item.AddTo(target, inMenu);
      }
    }

    private void OnChanged() {
      if (Changed != null) {
        Changed(this, EventArgs.Empty);
      }
    }

    protected override void OnInsertComplete(int index, object value) { OnChanged(); }
    protected override void OnRemoveComplete(int index, object value) { OnChanged(); }
    protected override void OnSetComplete(int index, object oldValue, object newValue) { OnChanged(); }
    protected override void OnClearComplete() { OnChanged(); }
  }

  public class MenuBarItem : ToolbarItemBase {
    private ToolbarItemCollection items = new ToolbarItemCollection();

    public MenuBarItem() {
      items.Changed += new EventHandler(this.ItemsChanged);
    }

    public ToolbarItemCollection Items {
      get { return items; }
    }

    internal override ToolStripItem CreateView(bool inMenu) {
      ToolStripMenuItem menu = new ToolStripMenuItem();
      items.Build(menu.DropDownItems, true);
      return menu;
    }

    private void ItemsChanged(object sender, EventArgs e) {
      if (view != null) {
        items.Build(((ToolStripMenuItem)view).DropDownItems, true);
      }
    }
  }

  public class ContextMenuBarItem : MenuBarItem {
    private ContextMenuStrip strip;

    public void Show(Control control, Point point) {
      if (strip == null) {
        strip = new ContextMenuStrip();
      }
      Items.Build(strip.Items, true);
      strip.Show(control, point);
    }
  }

  public class WhidbeyRenderer {
  }

  public class MenuBar : Control {
    private MenuStrip strip = new MenuStrip();
    private ToolbarItemCollection items = new ToolbarItemCollection();

    public MenuBar() {
      strip.Dock = DockStyle.Fill;
      Controls.Add(strip);
      Dock = DockStyle.Top;
      Height = strip.PreferredSize.Height;
      items.Changed += new EventHandler(this.ItemsChanged);
    }

    public ToolbarItemCollection Items {
      get { return items; }
    }

    private void ItemsChanged(object sender, EventArgs e) {
      items.Build(strip.Items, false);
    }
  }

  public class ToolBar : Control {
    private ToolStrip strip = new ToolStrip();
    private ToolbarItemCollection items = new ToolbarItemCollection();
    private WhidbeyRenderer renderer;

    /// <summary>
    /// These settings are only stored: nothing in this stub reads them, whereas SandBar acts on
    /// them when it shows and docks the toolbar.
    /// </summary>
    public bool AddRemoveButtonsVisible;
    public bool Closable;
    public int DockLine;
    public Guid Guid;
    public bool Resizable;

    public ToolBar() {
      strip.Dock = DockStyle.Fill;
      strip.GripStyle = ToolStripGripStyle.Hidden;
      Controls.Add(strip);
      Height = strip.PreferredSize.Height;
      Dock = DockStyle.Top;
      items.Changed += new EventHandler(this.ItemsChanged);
    }

    public ToolbarItemCollection Items {
      get { return items; }
    }

    public ImageList ImageList {
      get { return strip.ImageList; }
      set { strip.ImageList = value; }
    }

    /// <summary>
    /// The renderer is kept but never used for painting in this stub, whereas SandBar draws its
    /// bars with the renderer that is set.
    /// </summary>
    public WhidbeyRenderer Renderer {
      get { return renderer; }
      set { renderer = value; }
    }

    private void ItemsChanged(object sender, EventArgs e) {
      items.Build(strip.Items, false);
    }
  }
}
