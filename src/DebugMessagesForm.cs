/*
 * The "Program Trace Messages" window: a modeless, read-only view of the text a running program
 * sent with Trace. One window is kept and refilled on each ShowTrace, which shows it owned by the
 * run window, so it comes in front of it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal class DebugMessagesForm : Form
{
	private static DebugMessagesForm instance;
	private TextBox txtMessages;

	private DebugMessagesForm()
	{
		this.txtMessages = new TextBox();
		this.txtMessages.Multiline = true;
		this.txtMessages.ReadOnly = true;
		this.txtMessages.ScrollBars = ScrollBars.Both;
		this.txtMessages.WordWrap = false;
		this.txtMessages.Dock = DockStyle.Fill;
		this.txtMessages.Font = new Font(FontFamily.GenericMonospace, 9);
		this.txtMessages.Name = "txtMessages";
		this.ClientSize = new Size(480, 320);
		this.Controls.Add(this.txtMessages);
		this.Name = "DebugMessagesForm";
		this.ShowInTaskbar = false;
		this.StartPosition = FormStartPosition.CenterScreen;
		this.Text = Localizer.GetString("DebugMessagesForm.Text", "Program Trace Messages");
	}

	public static void ShowTrace(string text)
	{
		if (instance == null || instance.IsDisposed)
		{
			instance = new DebugMessagesForm();
		}
		instance.txtMessages.Text = text;
		instance.Owner = KidsProgramming.Shell.Instance;
		instance.Show();
		instance.Activate();
	}

}
