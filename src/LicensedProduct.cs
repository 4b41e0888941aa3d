/*
 * The main window: program files in editor tabs, the file and media browser, the program's parts
 * found by the live check, the message and error panes, and the commands that check a program and
 * run it in the run window. Settings are loaded when it opens and saved when it closes.
 */
using System;
using System.CodeDom;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TD.SandBar;
using TD.SandDock;
using KidsProgramming;

[LicenseProvider(typeof(Xheo.Licensing.ExtendedLicenseProvider))]
internal class LicensedProduct : Form
{
	/// <summary>
	/// The instance handed to the licence validation. No key ships with the program.
	/// </summary>
	internal static object LicenseKey = null;

	/// <summary>
	/// Settings key of the last working directory, read in the constructor and written in
	/// OnClosing.
	/// </summary>
	private const string WorkingDirectoryKey = "WorkingDirectory";

	private MenuBar menuBar;
	private TD.SandBar.ToolBar toolBar;
	private TabControl documents;
	private DockControl browserPane;
	private DockControl partsPane;
	private DockControl messagesPane;
	private DockControl errorsPane;
	private TabControl bottomTabs;
	internal TreeView browserTree;
	internal TreeView partsTree;
	internal ListBox messageList;
	internal ListBox errorList;
	private SystemImageList fileIcons;

	public LicensedProduct()
	{
		InitializeComponent();
		// Falls back to the user programs folder, and a saved folder is used only while it still
		// exists.
		string workingDirectory = AppEnvironment.Settings.GetProperty(WorkingDirectoryKey, AppEnvironment.UserProgramsDirectory);
		if (Directory.Exists(workingDirectory))
		{
			AppEnvironment.WorkingDirectory = workingDirectory;
		}
		// A failure while localizing is ignored, so the window still opens with the English texts
		// set in InitializeComponent.
		try
		{
			Localizer.LocalizeMenuBar(this.menuBar);
			Localizer.LocalizeToolBar(this.toolBar);
			foreach (DockControl pane in new DockControl[] { browserPane, partsPane, messagesPane, errorsPane })
			{
				// The enclosing tab page was made with the English text, so the localized TabText
				// is copied up to it.
				Localizer.LocalizeDockControl(pane);
				((TabPage)pane.Parent).Text = pane.TabText;
			}
			Localizer.LocalizeControls(this);
		}
		catch (Exception)
		{
		}
		FillBrowser();
	}

	/// <summary>
	/// WinForms docks controls in reverse order of adding, so the menu bar added last takes the top
	/// edge first, then the toolbar, the bottom tabs and the side panes, and documents, added
	/// first, fills what is left.
	/// </summary>
	private void InitializeComponent()
	{
		this.Name = "LicensedProduct";
		this.Text = "Kids Programming";
		this.ClientSize = new Size(900, 640);
		this.StartPosition = FormStartPosition.CenterScreen;

		this.menuBar = new MenuBar();
		this.menuBar.Name = "menuBar";
		MenuBarItem file = AddMenu("&File");
		AddCommand(file, "&New", new EventHandler(this.New_Activate));
		AddCommand(file, "&Open...", new EventHandler(this.Open_Activate));
		AddCommand(file, "&Save", new EventHandler(this.Save_Activate));
		AddCommand(file, "Save &As...", new EventHandler(this.SaveAs_Activate));
		AddCommand(file, "&Close", new EventHandler(this.Close_Activate));
		AddCommand(file, "E&xit", new EventHandler(this.Exit_Activate));
		MenuBarItem edit = AddMenu("&Edit");
		AddCommand(edit, "Convert Indentation to &Tabs", new EventHandler(this.ConvertIndent_Activate));
		MenuBarItem program = AddMenu("&Program");
		AddCommand(program, "&Check", new EventHandler(this.Check_Activate));
		AddCommand(program, "&Run", new EventHandler(this.Run_Activate));
		MenuBarItem help = AddMenu("&Help");
		AddCommand(help, "&Tech Support...", new EventHandler(this.TechSupport_Activate));

		ImageList toolImages = new ImageList();
		toolImages.ImageSize = new Size(16, 16);
		this.toolBar = new TD.SandBar.ToolBar();
		this.toolBar.Name = "toolBar";
		this.toolBar.Dock = DockStyle.Top;
		this.toolBar.ImageList = toolImages;
		this.toolBar.Renderer = new WhidbeyRenderer();
		AddTool(toolImages, "Open", new EventHandler(this.Open_Activate));
		AddTool(toolImages, "Save", new EventHandler(this.Save_Activate));
		AddTool(toolImages, "Run", new EventHandler(this.Run_Activate));

		this.documents = new TabControl();
		this.documents.Name = "documents";
		this.documents.Dock = DockStyle.Fill;
		this.documents.SelectedIndexChanged += new EventHandler(this.Documents_SelectedIndexChanged);

		this.browserTree = NewTree("browserTree");
		this.browserTree.DoubleClick += new EventHandler(this.BrowserTree_DoubleClick);
		this.browserPane = NewPane("browserPane", "Files", this.browserTree, DockStyle.Left);
		this.partsTree = NewTree("partsTree");
		this.partsPane = NewPane("partsPane", "Program", this.partsTree, DockStyle.Right);

		this.messageList = new ListBox();
		this.messageList.Name = "messageList";
		this.messageList.Dock = DockStyle.Fill;
		this.messageList.IntegralHeight = false;
		this.errorList = new ListBox();
		this.errorList.Name = "errorList";
		this.errorList.Dock = DockStyle.Fill;
		this.errorList.IntegralHeight = false;
		this.errorList.DoubleClick += new EventHandler(this.ErrorList_DoubleClick);
		this.messagesPane = NewPane("messagesPane", "Messages", this.messageList, DockStyle.Fill);
		this.errorsPane = NewPane("errorsPane", "Errors", this.errorList, DockStyle.Fill);
		this.bottomTabs = new TabControl();
		this.bottomTabs.Name = "bottomTabs";
		this.bottomTabs.Dock = DockStyle.Bottom;
		this.bottomTabs.Height = 150;
		foreach (DockControl pane in new DockControl[] { this.messagesPane, this.errorsPane })
		{
			TabPage page = new TabPage(pane.TabText);
			page.Controls.Add(pane);
			this.bottomTabs.TabPages.Add(page);
		}
		// The two side panes sit in tabs of their own as well, so all four carry their TabText.
		TabControl leftTabs = SideTabs(this.browserPane, DockStyle.Left);
		TabControl rightTabs = SideTabs(this.partsPane, DockStyle.Right);

		this.Controls.Add(this.documents);
		this.Controls.Add(NewSplitter(DockStyle.Right));
		this.Controls.Add(rightTabs);
		this.Controls.Add(NewSplitter(DockStyle.Left));
		this.Controls.Add(leftTabs);
		this.Controls.Add(NewSplitter(DockStyle.Bottom));
		this.Controls.Add(this.bottomTabs);
		this.Controls.Add(this.toolBar);
		this.Controls.Add(this.menuBar);
	}

	private MenuBarItem AddMenu(string text)
	{
		MenuBarItem menu = new MenuBarItem();
		menu.Text = text;
		this.menuBar.Items.Add(menu);
		return menu;
	}

	private static void AddCommand(MenuBarItem menu, string text, EventHandler handler)
	{
		ButtonItem item = new ButtonItem();
		item.Text = text;
		item.Activate += handler;
		menu.Items.Add(item);
	}

	private void AddTool(ImageList images, string tip, EventHandler handler)
	{
		// Each tool gets a blank 16x16 bitmap, and ImageIndex is Count - 1, the bitmap just added.
		images.Images.Add(new Bitmap(16, 16));
		ButtonItem item = new ButtonItem();
		item.ImageIndex = images.Images.Count - 1;
		item.ToolTipText = tip;
		item.Activate += handler;
		this.toolBar.Items.Add(item);
	}

	private static TreeView NewTree(string name)
	{
		TreeView tree = new TreeView();
		tree.Name = name;
		tree.Dock = DockStyle.Fill;
		return tree;
	}

	private static DockControl NewPane(string name, string text, Control content, DockStyle dock)
	{
		DockControl pane = new DockControl();
		pane.Name = name;
		pane.Text = text;
		pane.TabText = text;
		pane.Dock = DockStyle.Fill;
		pane.Controls.Add(content);
		return pane;
	}

	private static TabControl SideTabs(DockControl pane, DockStyle dock)
	{
		TabControl tabs = new TabControl();
		tabs.Dock = dock;
		tabs.Width = 200;
		TabPage page = new TabPage(pane.TabText);
		page.Controls.Add(pane);
		tabs.TabPages.Add(page);
		return tabs;
	}

	private static Splitter NewSplitter(DockStyle dock)
	{
		Splitter splitter = new Splitter();
		splitter.Dock = dock;
		return splitter;
	}

	//------ What the run window calls ------------------------------------

	/// <summary>
	/// The tab in front, or null when no program is open.
	/// </summary>
	public DocumentTab ActiveTab()
	{
		if (this.documents.SelectedTab == null)
		{
			return null;
		}
		// Every document page holds one control, the DocumentTab that OpenDocument put there.
		return (DocumentTab)this.documents.SelectedTab.Controls[0];
	}

	public void ClearTrace()
	{
		this.messageList.Items.Clear();
	}

	public void BuildMessage(string message)
	{
		this.messageList.Items.Add(message);
		// Scrolls the newest message into view and brings the Messages tab, the first one added,
		// to the front.
		this.messageList.TopIndex = this.messageList.Items.Count - 1;
		this.bottomTabs.SelectedIndex = 0;
	}

	//------ Documents ------------------------------------

	internal DocumentTab OpenDocument(string fileName)
	{
		// A file already open is brought to the front instead of being opened twice, matching by
		// full path; a null name (a new program) never matches.
		foreach (TabPage page in this.documents.TabPages)
		{
			DocumentTab open = (DocumentTab)page.Controls[0];
			if (fileName != null && AppEnvironment.CompareValues(open.Filename, Path.GetFullPath(fileName)) == 0)
			{
				this.documents.SelectedTab = page;
				open.Editor.Focus();
				return open;
			}
		}
		DocumentTab tab = new DocumentTab(fileName);
		TabPage tabPage = new TabPage();
		tabPage.Controls.Add(tab);
		tab.DirtyChanged += new DirtyChangedHandler(this.Document_Changed);
		tab.FilenameChanged += new FilenameChangedHandler(this.Document_Changed);
		tab.Parser.AddParseCompletedHandler(new BasicSemanticParser.ParseCompletedHandler(this.Parser_ParseCompleted));
		this.documents.TabPages.Add(tabPage);
		this.documents.SelectedTab = tabPage;
		// Called directly because a tab opened from a file raised FilenameChanged in its
		// constructor, before this handler was attached.
		this.Document_Changed(tab, EventArgs.Empty);
		tab.Editor.Focus();
		return tab;
	}

	private void Document_Changed(object sender, EventArgs e)
	{
		DocumentTab tab = (DocumentTab)sender;
		// TabText is the untitled name or the full path, so the caption is only the file name, for
		// example "Untitled1.kpl *" while it has unsaved edits.
		tab.Parent.Text = Path.GetFileName(tab.TabText) + (tab.IsDirty ? " *" : "");
	}

	private void Documents_SelectedIndexChanged(object sender, EventArgs e)
	{
		ShowParseResults();
	}

	private static string ProgramFilter
	{
		get { return Localizer.GetString("FileFilter", "Programs (*.kpl)|*.kpl|All files (*.*)|*.*"); }
	}

	private void New_Activate(object sender, EventArgs e)
	{
		OpenDocument(null);
	}

	private void Open_Activate(object sender, EventArgs e)
	{
		using (OpenFileDialog dialog = new OpenFileDialog())
		{
			dialog.InitialDirectory = AppEnvironment.WorkingDirectory;
			dialog.Filter = ProgramFilter;
			if (dialog.ShowDialog(this) == DialogResult.OK)
			{
				AppEnvironment.WorkingDirectory = Path.GetDirectoryName(dialog.FileName);
				OpenDocument(dialog.FileName);
			}
		}
	}

	private void Save_Activate(object sender, EventArgs e)
	{
		DocumentTab tab = ActiveTab();
		if (tab == null)
		{
			return;
		}
		// An untitled tab has no file yet, so Save goes through Save As.
		if (tab.Filename == null)
		{
			SaveAs_Activate(sender, e);
		}
		else
		{
			tab.Save();
		}
	}

	private void SaveAs_Activate(object sender, EventArgs e)
	{
		DocumentTab tab = ActiveTab();
		if (tab == null)
		{
			return;
		}
		using (SaveFileDialog dialog = new SaveFileDialog())
		{
			dialog.InitialDirectory = AppEnvironment.WorkingDirectory;
			dialog.Filter = ProgramFilter;
			dialog.FileName = tab.Filename == null ? "" : Path.GetFileName(tab.Filename);
			if (dialog.ShowDialog(this) == DialogResult.OK)
			{
				AppEnvironment.WorkingDirectory = Path.GetDirectoryName(dialog.FileName);
				tab.SaveAs(dialog.FileName);
				// The browser is refilled so that a newly saved file shows up in it.
				FillBrowser();
			}
		}
	}

	private void Close_Activate(object sender, EventArgs e)
	{
		DocumentTab tab = ActiveTab();
		if (tab != null && ConfirmDiscard(tab))
		{
			TabPage page = this.documents.SelectedTab;
			// A neighbour is selected first: Mono's TabControl, losing its selected and focused
			// page, points at an index that no longer exists.
			if (this.documents.TabCount > 1)
			{
				// Example: closing index 0 of three tabs selects 1, and closing index 2 selects 1.
				this.documents.SelectedIndex = this.documents.SelectedIndex == 0 ? 1 : this.documents.SelectedIndex - 1;
			}
			this.documents.TabPages.Remove(page);
			// Disposing the page disposes the DocumentTab inside it, which also ends its file
			// watch.
			page.Dispose();
			// Shows the results of the tab now in front, or clears both lists when none is left.
			ShowParseResults();
		}
	}

	private bool ConfirmDiscard(DocumentTab tab)
	{
		if (!tab.IsDirty)
		{
			return true;
		}
		string message = string.Format(Localizer.GetString("Message.SaveChanges", "Save the changes to {0}?"), Path.GetFileName(tab.TabText));
		DialogResult answer = MessageBox.Show(this, message, this.Text, MessageBoxButtons.YesNoCancel);
		if (answer == DialogResult.Yes)
		{
			// Save_Activate acts on the tab in front, which is why OnClosing selects each page
			// first; the tab counts as saved only if it is no longer dirty, so a cancelled Save As
			// dialog cancels the close.
			Save_Activate(this, EventArgs.Empty);
			return !tab.IsDirty;
		}
		// No discards the changes; Cancel or closing the box keeps the tab.
		return answer == DialogResult.No;
	}

	private void Exit_Activate(object sender, EventArgs e)
	{
		Close();
	}

	protected override void OnClosing(CancelEventArgs e)
	{
		foreach (TabPage page in this.documents.TabPages)
		{
			// Selected first so that a Yes in ConfirmDiscard saves this page and not another.
			this.documents.SelectedTab = page;
			if (!ConfirmDiscard((DocumentTab)page.Controls[0]))
			{
				e.Cancel = true;
				return;
			}
		}
		// Reached only when every tab was saved or discarded, so a cancelled close saves no
		// settings.
		AppEnvironment.Settings.SetProperty(WorkingDirectoryKey, AppEnvironment.WorkingDirectory);
		AppEnvironment.SaveSettings();
		base.OnClosing(e);
	}

	private void ConvertIndent_Activate(object sender, EventArgs e)
	{
		DocumentTab tab = ActiveTab();
		if (tab != null)
		{
			BasicSemanticParser.ConvertIndentToTabs(tab.Editor.Document, tab.Editor.SelectedView);
		}
	}

	private void TechSupport_Activate(object sender, EventArgs e)
	{
		using (TechSupportForm form = new TechSupportForm())
		{
			Localizer.LocalizeControls(form);
			form.ShowDialog(this);
		}
	}

	//------ The live check ------------------------------------

	/// <summary>
	/// The check finishes on a timer thread, so its results are shown from the window's thread.
	/// </summary>
	private void Parser_ParseCompleted(object sender, EventArgs e)
	{
		if (this.IsHandleCreated)
		{
			// Skipped while the window has no handle, since BeginInvoke needs one.
			this.BeginInvoke(new MethodInvoker(this.ShowParseResults));
		}
	}

	private void ShowParseResults()
	{
		// Both lists are emptied even when no tab is open, so results never outlive their
		// document.
		this.errorList.Items.Clear();
		this.partsTree.Nodes.Clear();
		DocumentTab tab = ActiveTab();
		if (tab == null)
		{
			return;
		}
		BasicSemanticParser parser = tab.Parser;
		foreach (TokenException error in parser.Errors)
		{
			// The editor's position is 0-based; adding 1 gives the 1-based place that ErrorItem
			// holds and GoTo turns back.
			ActiproSoftware.SyntaxEditor.Position place = tab.Editor.Document.OffsetToPosition(error.Token.StartOffset);
			this.errorList.Items.Add(new ErrorItem(error.Message, place.Line + 1, place.Character + 1));
		}
		// The root is left with empty text when no program name was found.
		TreeNode root = this.partsTree.Nodes.Add(parser.ProgramName == null ? "" : parser.ProgramName);
		AddParts(root, Localizer.GetString("Explorer.Structures", "Structures"), parser.Types);
		AddParts(root, Localizer.GetString("Explorer.Globals", "Globals"), parser.Globals);
		AddParts(root, Localizer.GetString("Explorer.Methods", "Methods"), parser.Methods);
		AddParts(root, Localizer.GetString("Explorer.Functions", "Functions"), parser.Functions);
		root.ExpandAll();
	}

	private static void AddParts(TreeNode root, string title, ArrayList parts)
	{
		TreeNode group = root.Nodes.Add(title);
		foreach (DocumentToken part in parts)
		{
			group.Nodes.Add(part.Text);
		}
	}

	private void ErrorList_DoubleClick(object sender, EventArgs e)
	{
		// The cast yields null when nothing is selected, and then the double click does nothing.
		ErrorItem item = this.errorList.SelectedItem as ErrorItem;
		if (item != null && ActiveTab() != null)
		{
			ActiveTab().GoTo(item.Line, item.Column);
		}
	}

	/// <summary>
	/// One line of the error list, with the 1-based place it points at.
	/// </summary>
	private class ErrorItem
	{
		public readonly string Message;
		public readonly int Line;
		public readonly int Column;

		public ErrorItem(string message, int line, int column)
		{
			Message = message;
			Line = line;
			Column = column;
		}

		public override string ToString()
		{
			return string.Format(Localizer.GetString("Message.ErrorAt", "Line {0}, column {1}: {2}"), Line, Column, Message);
		}
	}

	//------ Check and run ------------------------------------

	/// <summary>
	/// Compiles the program in front. A failure is listed with its place, the editor goes there,
	/// and null is returned.
	/// </summary>
	internal CodeCompileUnit CompileActive()
	{
		DocumentTab tab = ActiveTab();
		if (tab == null)
		{
			return null;
		}
		this.ClearTrace();
		// Example of the line-end rewrite: "a\r\nb\nc" first becomes "a\nb\nc", then
		// "a\r\nb\r\nc", so existing CR LF pairs are not doubled.
		try
		{
			// The text box keeps bare line feeds; the Include lines are found by their line ends in
			// the text the editor hands on, which on Windows are CR LF.
			CodeCompileUnit unit = ProgramCompiler.Compile(tab.TabText, tab.Editor.Text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
			BuildMessage(string.Format(Localizer.GetString("Message.CompileSucceeded", "{0} compiled without errors"), Path.GetFileName(tab.TabText)));
			return unit;
		}
		catch (NodeException ex)
		{
			// The exception's line and column are shown and used as 1-based, the same way
			// ErrorItem uses them.
			ShowError(tab, ex.Message, ex.Line, ex.Column);
		}
		return null;
	}

	private void ShowError(DocumentTab tab, string message, int line, int column)
	{
		ErrorItem item = new ErrorItem(message, line, column);
		BuildMessage(Path.GetFileName(tab.TabText) + " " + item.ToString());
		tab.GoTo(line, column);
	}

	private void Check_Activate(object sender, EventArgs e)
	{
		CompileActive();
	}

	private void Run_Activate(object sender, EventArgs e)
	{
		CodeCompileUnit unit = CompileActive();
		if (unit == null)
		{
			return;
		}
		// The path cache is cleared and any pending error left from an earlier run is dropped, so
		// only an error raised by this run is read back after RunProgram returns.
		AppEnvironment.ClearPathCache();
		Shell.SetPendingError(null);
		Shell.RunProgram(unit, this);
		NodeException error = Shell.GetPendingError();
		if (error != null)
		{
			MessageBox.Show(this, error.Message, Localizer.GetString("RuntimeErrorCaption", "KPL Runtime Error"));
			ShowError(ActiveTab(), error.Message, error.Line, error.Column);
		}
	}

	//------ File and media browser ------------------------------------

	/// <summary>
	/// Lists the user programs folder and the media folder with its images and sounds; each file
	/// node carries its full path.
	/// </summary>
	internal void FillBrowser()
	{
		// The icon list is made once; if that fails, fileIcons stays null and the nodes are listed
		// without icons.
		if (this.fileIcons == null)
		{
			try
			{
				this.fileIcons = new SystemImageList(ImageListSize.Small);
				TreeViewImages.SetImageList(this.browserTree, this.fileIcons, false);
			}
			catch (Exception)
			{
			}
		}
		this.browserTree.Nodes.Clear();
		AddFolder(this.browserTree.Nodes, Localizer.GetString("Browser.UserPrograms", "User Programs"), AppEnvironment.UserProgramsDirectory);
		AddFolder(this.browserTree.Nodes, Localizer.GetString("Browser.Media", "Media"), AppEnvironment.MediaDirectory);
		this.browserTree.ExpandAll();
	}

	/// <summary>
	/// The title node is added even when the folder does not exist, so both top-level entries
	/// always appear; subfolders come before files, each sorted ignoring case.
	/// </summary>
	private void AddFolder(TreeNodeCollection nodes, string title, string path)
	{
		TreeNode folder = nodes.Add(title);
		if (!Directory.Exists(path))
		{
			return;
		}
		string[] directories = Directory.GetDirectories(path);
		string[] files = Directory.GetFiles(path);
		Array.Sort(directories, StringComparer.OrdinalIgnoreCase);
		Array.Sort(files, StringComparer.OrdinalIgnoreCase);
		foreach (string directory in directories)
		{
			AddFolder(folder.Nodes, Path.GetFileName(directory), directory);
		}
		foreach (string file in files)
		{
			TreeNode node = folder.Nodes.Add(Path.GetFileName(file));
			// Only file nodes carry a path in Tag, so a double click on a folder is ignored.
			node.Tag = file;
			if (this.fileIcons != null)
			{
				node.ImageIndex = node.SelectedImageIndex = this.fileIcons.GetFileIconIndex(file);
			}
		}
	}

	private void BrowserTree_DoubleClick(object sender, EventArgs e)
	{
		TreeNode node = this.browserTree.SelectedNode;
		if (node == null || node.Tag == null)
		{
			return;
		}
		string path = (string)node.Tag;
		// Lowercased so that ".PNG" also opens as a picture; any other extension does nothing.
		string extension = Path.GetExtension(path).ToLower();
		if (extension == ".png" || extension == ".gif" || extension == ".jpg" || extension == ".jpeg" || extension == ".bmp")
		{
			PictureViewerForm.ShowPicture(path, this);
		}
		else if (extension == ".kpl")
		{
			// Opening a program from the browser also makes its folder the working directory for
			// the file dialogs.
			AppEnvironment.WorkingDirectory = Path.GetDirectoryName(path);
			OpenDocument(path);
		}
	}
}
