/*
 * Drives the main editor window, LicensedProduct, through its browser tree, document tabs,
 * compiling, live checking and settings, and tests the file and directory watchers and include
 * parsing alone. Programs are written to fresh uniquely named files in the user programs folder.
 * Work that happens later, through watchers or live checks, is awaited with PumpUntil, which runs
 * Windows messages for up to ten seconds. Private event handlers are called by reflection through
 * Command, with the form as sender.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class MainWindowTests {
	/// <summary>
	/// The smallest program used: one Main that traces a message.
	/// </summary>
	private const string Program = "Program P\r\nMethod Main()\r\n  Trace(\"hi\")\r\nEnd Method\r\nEnd Program\r\n";

	private static string NewProgramFile(string text) {
		Directory.CreateDirectory(AppEnvironment.UserProgramsDirectory);
		// A "N" GUID has 32 hex digits and no hyphens, so each test writes a new file that cannot
		// clash with files from other tests or earlier runs.
		string path = Path.Combine(AppEnvironment.UserProgramsDirectory, Guid.NewGuid().ToString("N") + ".kpl");
		File.WriteAllText(path, text);
		return path;
	}

	/// <summary>
	/// Returns quietly when ten seconds pass, so callers assert the condition again afterwards.
	/// </summary>
	private static void PumpUntil(Func<bool> condition) {
		DateTime end = DateTime.Now.AddSeconds(10);
		while (!condition() && DateTime.Now < end) {
			// Lets timers and callbacks posted to the UI thread run while the test waits.
			Application.DoEvents();
			Thread.Sleep(50);
		}
	}

	[Fact]
	public void BrowserListsUserProgramsAndMedia() {
		// The file is written before the form is built, so the browser must list it when it first
		// fills the tree.
		string path = NewProgramFile(Program);
		Directory.CreateDirectory(AppEnvironment.ImagesDirectory);
		using (LicensedProduct form = new LicensedProduct()) {
			TreeNode programs = form.browserTree.Nodes[0];
			TreeNode media = form.browserTree.Nodes[1];
			Assert.Contains(programs.Nodes.Cast<TreeNode>(), n => n.Text == Path.GetFileName(path));
			Assert.Contains(media.Nodes.Cast<TreeNode>(), n => n.Text == "Images");
		}
	}

	[Fact]
	public void TabOpensEditsSavesAndRenames() {
		string path = NewProgramFile(Program);
		using (LicensedProduct form = new LicensedProduct()) {
			DocumentTab tab = form.OpenDocument(path);
			Assert.Same(tab, form.ActiveTab());
			// tab.Parent is the page holding the editor; its caption is the file name, with "*"
			// appended while there are unsaved edits.
			Assert.Equal(Path.GetFileName(path), tab.Parent.Text);
			tab.Editor.SelectedView.InsertText("// note\r\n");
			Assert.True(tab.IsDirty);
			Assert.EndsWith("*", tab.Parent.Text);
			tab.Save();
			Assert.False(tab.IsDirty);
			Assert.StartsWith("// note", File.ReadAllText(path));
			// For example abc.kpl becomes abc.2.kpl in the same folder.
			string renamed = Path.ChangeExtension(path, ".2.kpl");
			tab.SaveAs(renamed);
			Assert.Equal(Path.GetFileName(renamed), tab.Parent.Text);
			// Opening the renamed path returns the existing tab rather than a second one, so the
			// tab now goes by its new name.
			Assert.Same(tab, form.OpenDocument(renamed));
		}
	}

	private static void Command(LicensedProduct form, string handler) {
		typeof(LicensedProduct).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
	}

	[Fact]
	public void ClosingEitherOfTwoTabsLeavesTheOtherInFront() {
		using (LicensedProduct form = new LicensedProduct()) {
			form.Show();
			DocumentTab first = form.OpenDocument(NewProgramFile(Program));
			DocumentTab second = form.OpenDocument(NewProgramFile(Program));
			// Opening the first file again must bring its tab back to the front, so the close
			// below acts on first and not on the tab opened last.
			form.OpenDocument(first.Filename);
			Application.DoEvents();
			Command(form, "Close_Activate");
			Assert.Same(second, form.ActiveTab());
			Assert.True(second.Parent.Visible);
			DocumentTab third = form.OpenDocument(NewProgramFile(Program));
			Application.DoEvents();
			// Closing the third tab, opened and activated after second, must leave second in front
			// again.
			Command(form, "Close_Activate");
			Application.DoEvents();
			Assert.Same(second, form.ActiveTab());
			Assert.True(second.Parent.Visible);
		}
	}

	[Fact]
	public void ChangeOnDiskReloadsACleanTab() {
		string path = NewProgramFile(Program);
		using (LicensedProduct form = new LicensedProduct()) {
			form.Show();
			DocumentTab tab = form.OpenDocument(path);
			// The tab has no unsaved edits, so the change on disk must be loaded into the editor
			// by the watcher; this happens later, hence the pump.
			File.WriteAllText(path, "Program Q\r\n");
			PumpUntil(() => tab.Editor.Text.StartsWith("Program Q"));
			Assert.StartsWith("Program Q", tab.Editor.Text);
		}
	}

	[Fact]
	public void LiveCheckListsErrorsAndProgramParts() {
		using (LicensedProduct form = new LicensedProduct()) {
			form.Show();
			form.OpenDocument(NewProgramFile("Program P\r\nVar g As Int\r\nMethod Main()\r\n  y = 5\r\nEnd Method\r\nEnd Program\r\n"));
			PumpUntil(() => form.errorList.Items.Count > 0);
			Assert.StartsWith("Line 4, column 3:", form.errorList.Items[0].ToString());
			TreeNode parts = form.partsTree.Nodes[0];
			Assert.Equal("P", parts.Text);
			// In the parts tree the program node's second child holds the global g and its third
			// holds Main.
			Assert.Equal("g", parts.Nodes[1].Nodes[0].Text);
			Assert.Equal("Main", parts.Nodes[2].Nodes[0].Text);
		}
	}

	[Fact]
	public void CompileErrorIsListedAtItsLine() {
		using (LicensedProduct form = new LicensedProduct()) {
			DocumentTab tab = form.OpenDocument(NewProgramFile("Program P\r\nMethod Main()\r\n  Foo()\r\nEnd Method\r\nEnd Program\r\n"));
			// A failed compile returns null and adds its message as the last entry of the message
			// list.
			Assert.Null(form.CompileActive());
			Assert.Contains("Line 3, column 3", form.messageList.Items[form.messageList.Items.Count - 1].ToString());
			string library = NewProgramFile("Program L\r\nMethod Hello()\r\nEnd Method\r\nEnd Program\r\n");
			// The include names the library by file name only and uses bare line feeds; it
			// resolves once WorkingDirectory is the folder that holds the library.
			tab.Editor.Text = "// Include \"" + Path.GetFileName(library) + "\"\nProgram P\nMethod Main()\n  Hello()\nEnd Method\nEnd Program\n";
			AppEnvironment.WorkingDirectory = AppEnvironment.UserProgramsDirectory;
			Assert.NotNull(form.CompileActive());
		}
	}

	[Fact]
	public void ProgramOpenedFromTheBrowserFindsItsIncludesBesideIt() {
		string library = NewProgramFile("Program L\r\nMethod Hello()\r\nEnd Method\r\nEnd Program\r\n");
		string path = NewProgramFile("// Include \"" + Path.GetFileName(library) + "\"\r\nProgram P\r\nMethod Main()\r\n  Hello()\r\nEnd Method\r\nEnd Program\r\n");
		// The working folder is moved away, so the include must be found next to the program that
		// was opened.
		AppEnvironment.WorkingDirectory = Path.GetTempPath();
		using (LicensedProduct form = new LicensedProduct()) {
			TreeNode[] programs = form.browserTree.Nodes[0].Nodes.Cast<TreeNode>().ToArray();
			// The browser lists programs sorted by name, ignoring case.
			Assert.Equal(programs.Select(n => n.Text).OrderBy(n => n, StringComparer.OrdinalIgnoreCase), programs.Select(n => n.Text));
			form.browserTree.SelectedNode = programs.First(n => n.Text == Path.GetFileName(path));
			Command(form, "BrowserTree_DoubleClick");
			Assert.Equal(Path.GetFullPath(path), form.ActiveTab().Filename);
			Assert.NotNull(form.CompileActive());
		}
	}

	[Fact]
	public void WorkingFolderIsKeptAcrossStarts() {
		string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		using (LicensedProduct form = new LicensedProduct()) {
			form.Show();
			AppEnvironment.WorkingDirectory = folder;
			// Closing the form stores WorkingDirectory in KPLSettings.xml, which is checked next;
			// the value is then reset so the second form must restore the folder from the file.
			form.Close();
		}
		Assert.Equal(folder, new StoredPropertyBag("KPLSettings.xml").GetProperty("WorkingDirectory"));
		AppEnvironment.WorkingDirectory = AppEnvironment.UserProgramsDirectory;
		using (LicensedProduct form = new LicensedProduct()) {
			Assert.Equal(folder, AppEnvironment.WorkingDirectory);
		}
	}

	[Fact]
	public void SettingsReloadAnEnumValue() {
		PropertyBag bag = new PropertyBag();
		bag.SetProperty("Day", DayOfWeek.Friday);
		PropertyBag loaded = new PropertyBag();
		loaded.DeserializeFromString(bag.SerializeToString());
		// The enum must come back from its serialised text as Friday; Monday is returned only when
		// the key is missing.
		Assert.Equal(DayOfWeek.Friday, (DayOfWeek)loaded.GetProperty("Day", DayOfWeek.Monday));
	}

	[Fact]
	public void SettingsStreamKeepsNonAsciiText() {
		PropertyBag bag = new PropertyBag();
		// Text with an accented Latin letter and CJK characters must survive the stream round trip
		// unchanged.
		bag.SetProperty("Name", "Zo\u00eb \u65e5\u672c");
		PropertyBag loaded = new PropertyBag();
		loaded.DeserializeFromStream(bag.SerializeToStream());
		Assert.Equal("Zo\u00eb \u65e5\u672c", loaded.GetProperty("Name"));
	}

	[Fact]
	public void DisposedFileWatchNoLongerReports() {
		string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
		string a = Path.Combine(folder, "a.kpl"), b = Path.Combine(folder, "b.kpl");
		File.WriteAllText(a, "");
		File.WriteAllText(b, "");
		int disposedCalls = 0, calls = 0;
		// A watch on another file stays open throughout, and a new watch is opened on a file whose
		// previous watch was disposed. Only the newer handler may fire.
		FileWatch other = new FileWatch(b);
		FileWatch disposed = new FileWatch(a);
		// The handlers count with Interlocked because they may run on a thread other than the
		// test's.
		disposed.AddChanged(delegate { Interlocked.Increment(ref disposedCalls); });
		disposed.Dispose();
		FileWatch current = new FileWatch(a);
		current.AddChanged(delegate { Interlocked.Increment(ref calls); });
		File.WriteAllText(a, "changed");
		PumpUntil(() => calls > 0);
		current.Dispose();
		other.Dispose();
		Assert.True(calls > 0);
		Assert.Equal(0, disposedCalls);
	}

	[Fact]
	public void DisposedDirectoryWatchStopsItsTimer() {
		string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
		// The timer field stays null until a change is seen, so the test writes a file and waits
		// for it before disposing.
		DirectoryWatch watch = new DirectoryWatch(folder, 100);
		FieldInfo timer = typeof(DirectoryWatch).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance);
		File.WriteAllText(Path.Combine(folder, "a.kpl"), "x");
		PumpUntil(() => timer.GetValue(watch) != null);
		watch.Dispose();
		Assert.False(((System.Timers.Timer)timer.GetValue(watch)).Enabled);
	}

	[Fact]
	public void IncludesOnTheLastLineOrBeforeALineFeedAreFound() {
		// One include ends in a bare line feed and one is the last line with no line ending; both
		// are returned, in file order.
		ProjectItem item = new ProjectItem("p.kpl", "// Include \"a.kpl\"\nProgram P\nEnd Program\n// Include \"b.kpl\"");
		Assert.Equal(new object[] { "a.kpl", "b.kpl" }, item.Includes.ToArray());
	}
}
