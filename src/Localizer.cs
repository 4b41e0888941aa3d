/*
 * Translates interface text by looking up keys in a property file loaded once from
 * StringResources.xml in the application folder. Keys come from control names: dotted parent
 * chains for controls, form and control names for dock windows, and position indexes for menu and
 * toolbar items. Renaming or reordering an item therefore changes its key. When a key is missing,
 * the control's current text is the fallback value, so untranslated text stays as it is.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using TD.SandDock;
using TD.SandBar;

/// <summary>
/// Helper class for manages string resources for the UI as well as
/// generic strings that need to be globalized.
/// </summary>
internal class Localizer {
  private static PropertyBag properties;
  static Localizer() {
    // AppDirectory reads only the assembly location, so this works even while AppEnvironment's own
    // static constructor is still calling GetString.
    string resFile = Path.Combine(AppEnvironment.AppDirectory, "StringResources.xml");
    properties = PropertyFile.LoadFile(resFile);
  }

  /// <summary>
  /// Saves the string resources back out to disk
  /// </summary>
  public static void SaveResources() {
    string resFile = Path.Combine(AppEnvironment.AppDirectory, "StringResources.xml");
    PropertyFile.SaveFile(resFile, properties);
  }
  /// <summary>
  /// Returns the string stored under PropertyName, or InitialValue if there is none
  /// </summary>
  /// <param name="PropertyName"></param>
  /// <param name="InitialValue"></param>
  /// <returns></returns>
  public static string GetString(string PropertyName, string InitialValue) {
    return properties.GetProperty(PropertyName, InitialValue);
  }

  /// <summary>
  /// Gets a hierarchal name for the given control
  /// </summary>
  private static string GetHierarchalName(Control c) {
    // Walks from the control up through its parents, prefixing each name: a button okButton in
    // panel1 on MainForm gives "MainForm.panel1.okButton".
    StringBuilder builder = new StringBuilder();
    while (c != null) {
      if (builder.Length == 0) {
        builder.Append(c.Name);
      } else {
        builder.Insert(0, c.Name + ".");
      }
      c = c.Parent;
    }
    return builder.ToString();
  }

  /// <summary>
  /// Localizes all string properties for the controls on the given 
  /// Windows form recursivly by replacing the values with the values
  /// pulled from the string properties
  /// </summary>
  /// <param name="root"></param>
  public static void LocalizeControls(ContainerControl root) {
    if (root is Form) {
      root.Text = GetString(GetHierarchalName(root), root.Text);
    }

    // Controls with empty text are skipped, and an error on one control is ignored. Recursion
    // follows only ContainerControl children, such as user controls.
    foreach (Control c in root.Controls) {
      try {
        if (c.Text != "") {
          c.Text = GetString(GetHierarchalName(c), c.Text);
        }
      } catch (Exception) {
      }
      if (c is ContainerControl) {
        LocalizeControls(c as ContainerControl);
      }
    }
  }

  public static void LocalizeDockControl(DockControl control) {
    // The control must be on a form, since FindForm supplies the key prefix. The keys end in
    // .Text, .TabText and .Tooltip.
    string fullName = control.FindForm().Name + "." + control.Name;
    control.Text = properties.GetProperty(fullName + ".Text", control.Text);
    control.TabText = properties.GetProperty(fullName + ".TabText", control.TabText);
    control.ToolTipText = properties.GetProperty(fullName + ".Tooltip", control.ToolTipText);
  }

  public static void LocalizeContextMenu(ContextMenu menu, string rootName) {
    int index = 0;
    foreach (MenuItem item in menu.MenuItems) {
      // Keys use positions: the second item under rootName "Ctx" is "Ctx.1", and its text key is
      // "Ctx.1.Text".
      string thisName = rootName + "." + index;
      LocalizeMenuItem(item, thisName);
      index++;
    }
  }

  private static void LocalizeMenuItem(MenuItem item, string rootName) {
    // Unlike toolbar items, menu item text is looked up even when it is empty.
    item.Text = properties.GetProperty(rootName + ".Text", item.Text);
    for (int i = 0; i < item.MenuItems.Count; i++) {
      string thisName = rootName + "." + i;
      LocalizeMenuItem(item.MenuItems[i], thisName);
    }
  }

  public static void LocalizeContextMenuBarItem(string rootname, ContextMenuBarItem menu) {
    // Only the children are localized; the ContextMenuBarItem itself keeps its text.
    for (int i = 0; i < menu.Items.Count; i++) {
      string name = rootname + "." + i;
      ToolbarItemBase item = menu.Items[i];
      if (item is MenuBarItem) {
        LocalizeMenu((item as MenuBarItem), name);
      } else {
        LocalizeMenu(item, name);
      }
    }
  }

  public static void LocalizeMenuBar(MenuBar menu) {
    string fullName = menu.FindForm().Name + "." + menu.Name;
    for (int i = 0; i < menu.Items.Count; i++) {
      string thisName = fullName + "." + i;
      ToolbarItemBase item = menu.Items[i];
      if (item is MenuBarItem) {
        LocalizeMenu(item as MenuBarItem, thisName);
      } else {
        LocalizeMenu(item, thisName);
      }
    }
  }

  public static void LocalizeToolBar(TD.SandBar.ToolBar toolbar) {
    string fullName = toolbar.FindForm().Name + "." + toolbar.Name;
    for (int i = 0; i < toolbar.Items.Count; i++) {
      string thisName = fullName + "." + i;
      ToolbarItemBase item = toolbar.Items[i];
      LocalizeMenu(item, thisName);
    }
  }

  private static void LocalizeMenu(MenuBarItem item, string rootName) {
    // The cast selects the ToolbarItemBase overload for the item's own text. Without it, this call
    // would pick this same overload again and recurse forever.
    LocalizeMenu((ToolbarItemBase)item, rootName);
    for (int i = 0; i < item.Items.Count; i++) {
      string thisName = rootName + "." + i;
      ToolbarItemBase child = item.Items[i];
      if (child is MenuBarItem) {
        LocalizeMenu((child as MenuBarItem), thisName);
      } else {
        LocalizeMenu(child, thisName);
      }
    }
  }

  private static void LocalizeMenu(ToolbarItemBase item, string rootName) {
    // Empty text or tooltip is left alone, so no key is ever looked up for it.
    if (item.Text != "") {
      item.Text = properties.GetProperty(rootName + ".Text", item.Text);
    }
    if (item.ToolTipText != "") {
      item.ToolTipText = properties.GetProperty(rootName + ".Tooltip", item.ToolTipText);
    }
  }
}
