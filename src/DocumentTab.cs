/*
 * One open program file in the main window: an editor whose document is checked by its own
 * BasicSemanticParser, the file's name and dirty state, and a watch on the file so that a change
 * made on disk is noticed. A tab without a file is untitled until Save As names it.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ActiproSoftware.SyntaxEditor;
using TD.SandDock;

internal class DocumentTab : DockControl, IEditableDocument
{
	private static int untitledCount = 0;

	public event DirtyChangedHandler DirtyChanged;
	public event FilenameChangedHandler FilenameChanged;

	private SyntaxEditor editor;
	private BasicSemanticParser parser;
	private string filename;
	private FileWatch watch;

	public DocumentTab(string filename)
	{
		this.Dock = DockStyle.Fill;
		this.editor = new SyntaxEditor();
		this.editor.Dock = DockStyle.Fill;
		this.Controls.Add(this.editor);
		this.parser = new BasicSemanticParser();
		this.parser.CollapsesOnReplace = true;
		this.editor.Document.SemanticParser = this.parser;
		this.editor.Document.ModifiedChanged += new EventHandler(this.Document_ModifiedChanged);
		if (filename == null)
		{
			this.TabText = string.Format(Localizer.GetString("DocumentTab.Untitled", "Untitled{0}.kpl"), ++untitledCount);
		}
		else
		{
			LoadFile(filename);
			SetFilename(filename);
		}
	}

	public SyntaxEditor Editor
	{
		get { return this.editor; }
	}

	public BasicSemanticParser Parser
	{
		get { return this.parser; }
	}

	public string Filename
	{
		get { return this.filename; }
	}

	public bool IsDirty
	{
		get { return this.editor.Document.Modified; }
	}

	public void Save()
	{
		File.WriteAllText(this.filename, this.editor.Text);
		this.editor.Document.Modified = false;
	}

	public void SaveAs(string Filename)
	{
		SetFilename(Filename);
		Save();
	}

	/// <summary>
	/// Puts the caret at a 1-based line and column.
	/// </summary>
	public void GoTo(int line, int column)
	{
		this.editor.GoTo(line - 1, column - 1);
	}

	private void LoadFile(string path)
	{
		this.editor.Document.Text = File.ReadAllText(path);
		this.editor.Document.Modified = false;
	}

	private void SetFilename(string path)
	{
		if (this.watch != null)
		{
			this.watch.Dispose();
		}
		this.filename = Path.GetFullPath(path);
		this.TabText = this.filename;
		this.watch = new FileWatch(this.filename);
		this.watch.AddChanged(new FileSystemEventHandler(this.File_Changed));
		if (FilenameChanged != null)
		{
			FilenameChanged(this, EventArgs.Empty);
		}
	}

	private void Document_ModifiedChanged(object sender, EventArgs e)
	{
		if (DirtyChanged != null)
		{
			DirtyChanged(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// The watch reports from a timer thread, so the reload happens on the window's thread. A tab
	/// with no unsaved edits takes the new text; one with edits asks first.
	/// </summary>
	private void File_Changed(object sender, FileSystemEventArgs e)
	{
		if (this.IsHandleCreated)
		{
			this.BeginInvoke(new MethodInvoker(this.ReloadChangedFile));
		}
	}

	private void ReloadChangedFile()
	{
		if (!File.Exists(this.filename) || File.ReadAllText(this.filename).Replace("\r\n", "\n") == this.editor.Text.Replace("\r\n", "\n"))
		{
			return;
		}
		if (this.IsDirty)
		{
			string message = string.Format(Localizer.GetString("Message.FileChangedOnDisk", "{0} was changed outside the editor. Reload it and lose your changes?"), Path.GetFileName(this.filename));
			if (MessageBox.Show(this, message, Path.GetFileName(this.filename), MessageBoxButtons.YesNo) != DialogResult.Yes)
			{
				return;
			}
		}
		LoadFile(this.filename);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && this.watch != null)
		{
			this.watch.Dispose();
			this.watch = null;
		}
		base.Dispose(disposing);
	}
}
