// Stands in for the SyntaxEditor library's editor control, EditorView and Selection: a RichTextBox
// whose text is kept in a Document.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ActiproSoftware.SyntaxEditor {
	/// <summary>
	/// Typed edits go to Document (marking it Modified, which raises ModifiedChanged); setting Text
	/// or Document.Text replaces the text programmatically. TextChanged is raised after both.
	/// </summary>
	public class SyntaxEditor : UserControl {
		private RichTextBox textBox;
		private Document document;
		private EditorView view;
		private bool updating;

		public SyntaxEditor() {
			textBox = new RichTextBox();
			textBox.Dock = DockStyle.Fill;
			textBox.AcceptsTab = true;
			textBox.WordWrap = false;
			textBox.DetectUrls = false;
			textBox.HideSelection = false;
			textBox.Font = new Font(FontFamily.GenericMonospace, 10f);
			textBox.TextChanged += new EventHandler(textBox_TextChanged);
			Controls.Add(textBox);
			view = new EditorView(textBox);
			Document = new Document();
		}

		public Document Document {
			get { return document; }
			set {
				if (document != null) {
					document.TextChanged -= new EventHandler(document_TextChanged);
				}
				document = value;
				document.TextChanged += new EventHandler(document_TextChanged);
				document_TextChanged(document, EventArgs.Empty);
			}
		}

		public override string Text {
			get { return document.Text; }
			set { document.Text = value; }
		}

		public EditorView SelectedView { get { return view; } }

		/// <summary>
		/// Puts the caret at a 0-based line and column (clamped to the text) and scrolls to it.
		/// </summary>
		public void GoTo(int line, int column) {
			view.Selection.SelectRange(document.PositionToOffset(new Position(line, column)), 0);
			textBox.Focus();
		}

		private void textBox_TextChanged(object sender, EventArgs e) {
			if (!updating) {
				document.ReplaceText(textBox.Text);
			}
		}

		private void document_TextChanged(object sender, EventArgs e) {
			if (textBox.Text != document.Text) {
				updating = true;
				textBox.Text = document.Text;
				updating = false;
			}
			OnTextChanged(EventArgs.Empty);
		}
	}

	public class Selection {
		private RichTextBox textBox;

		internal Selection(RichTextBox textBox) {
			this.textBox = textBox;
		}

		public int StartOffset { get { return textBox.SelectionStart; } }
		public int Length { get { return textBox.SelectionLength; } }

		public void SelectRange(int offset, int length) {
			textBox.Select(offset, length);
			textBox.ScrollToCaret();
		}
	}

	/// <summary>
	/// The editing view; its edits go through the text box like typing.
	/// </summary>
	public class EditorView {
		private RichTextBox textBox;
		private Selection selection;

		internal EditorView(RichTextBox textBox) {
			this.textBox = textBox;
			selection = new Selection(textBox);
		}

		public Selection Selection { get { return selection; } }

		/// <summary>
		/// Deletes the selection, or the character after the caret when nothing is selected.
		/// </summary>
		public void Delete() {
			if (textBox.SelectionLength == 0 && textBox.SelectionStart < textBox.TextLength) {
				textBox.Select(textBox.SelectionStart, 1);
			}
			textBox.SelectedText = "";
		}

		public void InsertText(string text) {
			textBox.SelectedText = text;
		}
	}
}
