/*
 * The "Program Trace Messages" window: a modeless, read-only view of the text a running program
 * sent with Trace. One window is kept for each run window, owned by it so that it comes in front
 * of it, and refilled on each ShowTrace.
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
		// A window kept from an earlier run window went off the screen with it under Mono.
		if (instance == null || instance.IsDisposed || instance.Owner != KidsProgramming.Shell.Instance)
		{
			if (instance != null)
			{
				instance.Dispose();
			}
			instance = new DebugMessagesForm();
			instance.Owner = KidsProgramming.Shell.Instance;
		}
		instance.txtMessages.Text = text;
		instance.Show();
		instance.Activate();
	}

}
