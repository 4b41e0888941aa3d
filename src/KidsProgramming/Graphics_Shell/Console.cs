/*
 * Shows a running program's text output in a read-only rich text box and collects user input
 * through a panel docked at the bottom. Write turns escaped tab and newline sequences into real
 * characters, applies the font, colour, indent and bullet settings stored by the Set methods, and
 * switches bold, italic and underline on or off for b, i and u tags found by the regex built in
 * Console_Load. ReadLine shows the input panel and polls with DoEvents until cmdEnter_Click stores
 * the typed text; ReadInt and ReadDecimal call ReadLine repeatedly until the text parses, while
 * txtInput_KeyPress filters keys through GetAllowedCharacters. ReadChar instead takes keys that
 * Console_KeyPress queued while the panel was hidden. Console_Load must run before Write,
 * SetFontStyle or SetFontSize, because they use the regex and font it sets.
 */
using System;
using System.Globalization;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.Threading;
using System.Text.RegularExpressions;

namespace KidsProgramming.Graphics_Shell
{
	public class Console : UserControl
	{
		public delegate void WriteHandler(object sender, string Message);

		/// <summary>
		/// Raised at the end of every Write call. The handler gets the message after escape
		/// sequences have been replaced, with any markup tags still in it.
		/// </summary>
		public event WriteHandler MessageWritten;

		/// <summary>
		/// Used only by Write, which sends window messages straight to the Messages box around its
		/// text updates.
		/// </summary>
		[DllImport("user32.dll" ,CharSet=CharSet.Auto)]
		private static extern int SendMessage(	IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

		private System.ComponentModel.Container components = null;

		private PrintDialog prnDialog;
		private PrintDocument prnDoc;

		/// <summary>
		/// Holds characters typed into the Messages box while the input panel is hidden. ReadChar
		/// removes them in first-in, first-out order, and Clear empties the queue.
		/// </summary>
		private Queue inputQueue = new Queue();

		private System.Windows.Forms.Panel pnlMain;
        private System.Windows.Forms.Panel pnlInput;
		private RichTextPrinter Messages;
        private System.Windows.Forms.Label lblPrompt;
		private int currentCharIndex;
        private System.Windows.Forms.Button cmdEnter;
        private System.Windows.Forms.TextBox txtInput;
        /// <summary>
        /// Null means ReadLine is still waiting. cmdEnter_Click sets it to the submitted text,
        /// which may be an empty string.
        /// </summary>
        private string sUserInput = null;

		public Console()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		private bool bFocus = false;
		/// <summary>
		/// Reports bFocus, which Console_Enter and Console_Leave keep in step with pnlMain, instead
		/// of the base control's own focus state.
		/// </summary>
		public override bool Focused
		{
			get{return bFocus;}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only the designer container is disposed here. The fonts created by the Set methods
			// are replaced without being disposed.
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.prnDialog = new System.Windows.Forms.PrintDialog();
            this.prnDoc = new System.Drawing.Printing.PrintDocument();
            this.pnlMain = new System.Windows.Forms.Panel();
            this.pnlInput = new System.Windows.Forms.Panel();
            this.lblPrompt = new System.Windows.Forms.Label();
            this.cmdEnter = new System.Windows.Forms.Button();
            this.txtInput = new System.Windows.Forms.TextBox();
            this.Messages = new RichTextPrinter();
            this.pnlMain.SuspendLayout();
            this.pnlInput.SuspendLayout();
            this.SuspendLayout();
            // 
            // prnDialog
            // 
            this.prnDialog.Document = this.prnDoc;
            // 
            // prnDoc
            // 
            this.prnDoc.BeginPrint += new System.Drawing.Printing.PrintEventHandler(this.prnDoc_BeginPrint);
            this.prnDoc.EndPrint += new System.Drawing.Printing.PrintEventHandler(this.prnDoc_EndPrint);
            this.prnDoc.QueryPageSettings += new System.Drawing.Printing.QueryPageSettingsEventHandler(this.prnDoc_QueryPageSettings);
            this.prnDoc.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.prnDoc_PrintPage);
            // 
            // pnlMain
            // 
            this.pnlMain.Controls.Add(this.pnlInput);
            this.pnlMain.Controls.Add(this.Messages);
            this.pnlMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlMain.Location = new System.Drawing.Point(0, 0);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new System.Drawing.Size(426, 380);
            this.pnlMain.TabIndex = 2;
            this.pnlMain.Enter += new System.EventHandler(this.Console_Enter);
            this.pnlMain.Leave += new System.EventHandler(this.Console_Leave);
            // 
            // pnlInput
            // 
            this.pnlInput.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlInput.Controls.Add(this.lblPrompt);
            this.pnlInput.Controls.Add(this.cmdEnter);
            this.pnlInput.Controls.Add(this.txtInput);
            this.pnlInput.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlInput.Location = new System.Drawing.Point(0, 332);
            this.pnlInput.Name = "pnlInput";
            this.pnlInput.Size = new System.Drawing.Size(426, 48);
            this.pnlInput.TabIndex = 2;
            this.pnlInput.Visible = false;
            // 
            // lblPrompt
            // 
            this.lblPrompt.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblPrompt.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblPrompt.Location = new System.Drawing.Point(4, 0);
            this.lblPrompt.Name = "lblPrompt";
            this.lblPrompt.Size = new System.Drawing.Size(418, 22);
            this.lblPrompt.TabIndex = 2;
            this.lblPrompt.Text = "The program is waiting for you to enter a string";
            // 
            // cmdEnter
            // 
            this.cmdEnter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdEnter.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmdEnter.Location = new System.Drawing.Point(330, 22);
            this.cmdEnter.Name = "cmdEnter";
            this.cmdEnter.Size = new System.Drawing.Size(92, 23);
            this.cmdEnter.TabIndex = 1;
            this.cmdEnter.Text = "Submit";
            this.cmdEnter.Click += new System.EventHandler(this.cmdEnter_Click);
            // 
            // txtInput
            // 
            this.txtInput.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtInput.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtInput.Location = new System.Drawing.Point(2, 22);
            this.txtInput.Name = "txtInput";
            this.txtInput.Size = new System.Drawing.Size(326, 22);
            this.txtInput.TabIndex = 0;
            this.txtInput.Text = "";
            this.txtInput.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtInput_KeyDown);
            this.txtInput.KeyUp += new System.Windows.Forms.KeyEventHandler(this.txtInput_KeyUp);
            this.txtInput.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtInput_KeyPress);
            // 
            // Messages
            // 
            this.Messages.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.Messages.Location = new System.Drawing.Point(0, 0);
            this.Messages.Name = "Messages";
            this.Messages.ReadOnly = true;
            this.Messages.Size = new System.Drawing.Size(424, 384);
            this.Messages.TabIndex = 1;
            this.Messages.Text = "";
            this.Messages.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Console_KeyPress);
            // 
            // Console
            // 
            this.Controls.Add(this.pnlMain);
            this.Name = "Console";
            this.Size = new System.Drawing.Size(426, 380);
            this.Load += new System.EventHandler(this.Console_Load);
            this.pnlMain.ResumeLayout(false);
            this.pnlInput.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

        /// <summary>
        /// Returns every display and paragraph setting to its starting value and empties the screen
        /// and the key queue. The font style chosen by SetFontStyle is kept, because SetFont reuses
        /// m_eCurrentFontStyle.
        /// </summary>
        public void Reset()
        {
            this.Clear();
            this.pnlInput.Visible = false;
            this.SetFont(new Font("Courier New", 10.0F));
            this.SetFontColor(Color.Black);
            this.SetBackgroundColor(Color.White);
            this.m_eTextAlignment = HorizontalAlignment.Left;
            this.m_iTextIndent = 0;
            this.m_bBulletMode = false;
            this.m_iHangingIndent = 0;
        }

        public void SetHangingIndent(int Indent)
        {
            this.m_iHangingIndent = Indent;
        }

        public void SetBulletMode(bool IsBulletModeOn)
        {
            this.m_bBulletMode = IsBulletModeOn;
        }

        FontStyle m_eCurrentFontStyle = FontStyle.Regular;
        /// <summary>
        /// Builds the style from scratch, so any flag passed as false is cleared. For example,
        /// (true, false, true) gives Bold|Underline. The style is also stored so that later SetFont
        /// and SetFontSize calls keep it.
        /// </summary>
        public void SetFontStyle(bool Bold, bool Italic, bool Underline)
        {
            FontStyle eStyle = FontStyle.Regular;
            if (Bold)
            {
                eStyle = eStyle | FontStyle.Bold;
            }
            if (Italic)
            {
                eStyle = eStyle | FontStyle.Italic;
            }
            if (Underline)
            {
                eStyle = eStyle | FontStyle.Underline;
            }
            this.m_eCurrentFontStyle = eStyle;

            // Reads m_fntFont, so this call needs Console_Load or SetFont to have set a font
            // first.
            m_fntFont = new Font(m_fntFont.FontFamily, m_fntFont.SizeInPoints, eStyle);
        }

        public void SetTextIndent(int IndentAmount)
        {
            this.m_iTextIndent = IndentAmount;
        }

        public void SetTextAlignment(HorizontalAlignment Alignment)
        {
            this.m_eTextAlignment = Alignment;
        }
		public void SetBackgroundColor(System.Drawing.Color BackColor)
		{
			// Changes the box colour straight away, unlike the text colour, which only affects
			// later Write calls.
			this.Messages.BackColor = BackColor;
		}
        public void SetFontColor(Color TextColor)
        {
            this.m_colTextColor = TextColor;
        }
        public void SetFontSize(double FontSize)
        {
            // The double size is narrowed to a float point size, and the current style is kept.
            m_fntFont = new Font(m_fntFont.FontFamily, (float)FontSize, this.m_eCurrentFontStyle);
        }
        public void SetFont(Font font)
        {
            m_fntFont = new Font(font.FontFamily, font.SizeInPoints, this.m_eCurrentFontStyle);
        }

		/// <summary>
		/// Clears the screen and the input queue.
		/// </summary>
		public void Clear()
		{
            Messages.Text = "";
			// Emptying the queue stops a later ReadChar from returning keys pressed before the
			// clear.
			inputQueue.Clear();
		}

		/// <summary>
		/// Prints the contents of the console.
		/// </summary>
		public void Print()
		{
			// Start by showing the dialog box to allow the user to select a printer.
			if (prnDialog.ShowDialog(this) == DialogResult.OK)
			{
				// Print.
				prnDoc.Print();
			}
		}

        /// <summary>
        /// Switches one style flag and keeps the others. For example, Bold|Italic with fs = Bold
        /// and on = false gives Italic.
        /// </summary>
        private Font AdjustFontStyle(Font font, FontStyle fs, bool on)
        {
            FontStyle style = font.Style;
            if (!on)
            {
                style &= ~fs;
            }
            else
            {
                style |= fs;
            }
            return new Font(font.FontFamily, font.SizeInPoints, style);
        }

		/// <summary>
		/// Writes a console message to the Messages textbox.
		/// </summary>
		/// <param name="Message">Message to print to the text box.</param>
		public void Write(string Message)
		{
			
			try
			{
				// Suspend painting to prevent flickering.
                Messages.SuspendLayout();
				// Paired with the matching call in the finally block, so the box always gets the
				// restoring message even if an exception is thrown during the write.
				SendMessage(Messages.Handle, 11, new IntPtr(0), IntPtr.Zero);
				// Turns the two-character text "\t", "\r" or "\n" (a backslash followed by a
				// letter) into a real tab, carriage return or newline. The three replacements run
				// in that order.
				Message = Message.Replace("\\t", "\t");
				Message = Message.Replace("\\r", "\r");
				Message = Message.Replace("\\n", "\n");
                // Puts the caret at the end of the text so that the paragraph settings below apply
                // to the text about to be added.
                Messages.Select(Messages.Text.Length + 1, 0);

                Messages.SelectionAlignment = m_eTextAlignment;
                Messages.SelectionIndent = m_iTextIndent;
                Messages.SelectionBullet = this.m_bBulletMode;
                Messages.SelectionHangingIndent = this.m_iHangingIndent;

                Font fntCurrentFont = m_fntFont;
                // The colour is read once, so markup changes only the style and never the colour
                // inside one message.
                Color colCurrentColor = this.m_colTextColor;

                // The pieces are the text around each tag (Regex.Split would also return the
                // groups the tag pattern captures), and Matches gives each tag's start position
                // within Message. The loop below lines the two up by keeping a running character
                // offset.
                string[] strTextParts = m_oRegEx.Replace(Message, "\0").Split('\0');
                MatchCollection matches = m_oRegEx.Matches(Message);

                // Offset into Message of the next piece. It moves forward past each matched tag
                // and each written piece.
                int iCurrentCharacterIndex = 0;
                foreach (string strPart in strTextParts)
                {
                    foreach (Match oMatch in matches)
                    {
                        // A tag starting exactly at the current offset comes before the next
                        // piece, so its style change applies to that piece.
                        if (oMatch.Index == iCurrentCharacterIndex)
                        {
                            // Group 3 is tagName, because .NET numbers the pattern's one unnamed
                            // group first and the named groups after it. A tag written as <?b> has
                            // the name "?b", which matches no case and leaves the font unchanged.
                            switch (oMatch.Groups[3].Value.ToLower())
                            {
                                case "b":
                                    // A value beginning with "</" turns the style off, so "<b>"
                                    // turns bold on and "</b>" turns it off.
                                    fntCurrentFont = AdjustFontStyle(fntCurrentFont, FontStyle.Bold, !oMatch.Value.StartsWith("</"));
                                    break;
                                case "i":
                                    fntCurrentFont = AdjustFontStyle(fntCurrentFont, FontStyle.Italic, !oMatch.Value.StartsWith("</"));
                                    break;
                                case "u":
                                    fntCurrentFont = AdjustFontStyle(fntCurrentFont, FontStyle.Underline, !oMatch.Value.StartsWith("</"));
                                    break;
                            }
                            // Skips the offset past the tag. The break applies at most one tag per
                            // piece.
                            iCurrentCharacterIndex += oMatch.Length;
                            break;
                        }
                    }
                    Messages.SelectionFont = fntCurrentFont;
                    Messages.SelectionColor = colCurrentColor;

                    // Replacing the empty selection at the end of the text adds the piece with the
                    // font and colour set just above.
                    Messages.SelectedText = strPart;
                    Messages.Select(Messages.Text.Length + 1, 0);
                    iCurrentCharacterIndex += strPart.Length;
                }

			}
			finally
			{
                Messages.ResumeLayout();
				SendMessage(Messages.Handle, 11, new IntPtr(1), IntPtr.Zero);
				// Paint the text box with it's contents.
                Messages.Invalidate();
				
			}

			// Focus the cursor on the Messages box.
			Messages.Focus();
			// Scroll the messages box to the bottom.
            Messages.ScrollToCaret();
			// This resumes the messages textbox so it will scroll.
			SendMessage(Messages.Handle, 277, new IntPtr(3), IntPtr.Zero);
			// Notify the owner that a message was printed to the console.
			if(MessageWritten != null)
			{
				// Called after the text has been drawn and scrolled to the bottom, so handlers see
				// the console already updated.
				MessageWritten(this, Message);
			}

			// Refresh the screen.
			Application.DoEvents();
		}

		/// <summary>
		/// Writes a line to the console window, then prints a carriage return.
		/// </summary>
		/// <param name="Message">Message to be printed to the text box.</param>
		public void WriteLine(string Message)
		{
			// Adds CR-LF after the message; it is not run through the escape replacement a second
			// time.
			Write(Message + "\r\n");
		}

		/// <summary>
		/// Prompts the console for a decimal.
		/// </summary>
		/// <param name="Prompt">A string to show the user telling them what to enter.</param>
		public double ReadDecimal(string Prompt, bool EchoToConsole)
		{

            try
            {
                // While this flag is set, txtInput_KeyPress accepts only a sign, digits and one
                // decimal separator. The finally block clears it on every way out of the method.
                m_bIsReadingDecimal = true;
                // Loops until a parse succeeds or the shell stops. If the shell stops, 0 is
                // returned.
                while (Shell.Instance != null && Shell.Instance.IsRunning)
                {

                    // After the shell stops, ReadLine returns null. null is not "", so
                    // double.Parse throws, the catch skips its message box, and the loop ends.
                    string strResponse = this.ReadLine(Prompt, EchoToConsole);

                    try
                    {
                        if (strResponse == "")
                        {
                            // An empty submission shows the prompt again in a message box, then
                            // asks for input again.
                            System.Windows.Forms.MessageBox.Show(Prompt, Localizer.GetString("ConsoleWindow", "Console Window"));
                        }
                        else
                        {
                            // Parses with invariant number rules, so "." is the only decimal
                            // separator accepted, matching the separator allowed by
                            // GetAllowedCharacters.
                            return double.Parse(strResponse, System.Globalization.NumberFormatInfo.InvariantInfo);
                        }

                    }
                    catch (System.Exception)
                    {
                        if (Shell.Instance != null && Shell.Instance.IsRunning)
                        {
                            System.Windows.Forms.MessageBox.Show(string.Format(Localizer.GetString("Error.InvalidFormatDECIMAL", "{0} does not appear to be a valid DECIMAL"), strResponse), Localizer.GetString("ConsoleWindow", "Console Window"));
                        }
                        Application.DoEvents();
                    }
                }
                return 0;
            }
            finally
            {
                m_bIsReadingDecimal = false;
            }
		}

		/// <summary>
		/// Prompts the console for an integer.
		/// </summary>
		/// <param name="Prompt">A string to show the user telling them what to enter.</param>
		public int ReadInt(string Prompt, bool EchoToConsole)
		{
            try
            {
                // Turns on integer filtering in txtInput_KeyPress: a sign at the start, digits,
                // and no new characters once the text is longer than 10.
                m_bIsReadingInt = true;
                while (Shell.Instance != null && Shell.Instance.IsRunning)
                {

                    string strResponse = this.ReadLine(Prompt, EchoToConsole);

                    try
                    {
                        if (strResponse == "")
                        {
                            System.Windows.Forms.MessageBox.Show(Prompt, Localizer.GetString("ConsoleWindow", "Console Window"));
                        }
                        else
                        {
                            // Values outside the int range, such as "99999999999", throw here and
                            // lead to the invalid INT message before input is asked for again.
                            return int.Parse(strResponse, System.Globalization.NumberFormatInfo.InvariantInfo);
                        }

                    }
                    catch (System.Exception)
                    {
                        if (Shell.Instance != null && Shell.Instance.IsRunning)
                        {
                            System.Windows.Forms.MessageBox.Show(string.Format(Localizer.GetString("Error.InvalidFormatINT", "{0} does not appear to be a valid INT"), strResponse), Localizer.GetString("ConsoleWindow", "Console Window"));
                        }
                        Application.DoEvents();
                    }
                }
                return 0;
            }
            finally
            {
                m_bIsReadingInt = false;
            }
		}

		/// <summary>
		/// Prompts the console for a string.
		/// </summary>
		/// <param name="Prompt">A string to show the user telling them what to enter.</param>
        public string ReadLine(string Prompt, bool EchoToConsole)
        {
            // The prompt is written with Write, so it does not end the line; the echoed answer
            // below ends the line instead.
            if (EchoToConsole)
            {
                Write(Prompt);
            }
            this.lblPrompt.Text = Prompt;
            this.pnlInput.Visible = true;
            // Shrinks the message box so the now-visible input panel does not cover its last
            // lines.
            Messages.Size = new Size(ClientSize.Width, ClientSize.Height - pnlInput.Height);
            Refresh();

            Messages.Focus();
            Messages.Select(Messages.Text.Length + 1, 0);
            Messages.ScrollToCaret();

            this.txtInput.Focus();
            sUserInput = null;
            System.Drawing.Color backColor = this.pnlInput.BackColor;
            System.Drawing.Color foreColor = this.pnlInput.ForeColor;
            int i;
            // Runs once: the panel flashes in caption colours for 150 ms, then its old colours
            // come back for 250 ms.
            for (i = 0; i < 1; i++)
            {
                this.pnlInput.BackColor = System.Drawing.SystemColors.ActiveCaption;
                this.pnlInput.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
                this.pnlInput.Refresh();
                System.Threading.Thread.Sleep(150);
                System.Windows.Forms.Application.DoEvents();
                this.pnlInput.BackColor = backColor;
                this.pnlInput.ForeColor = foreColor;
                this.pnlInput.Refresh();
                System.Threading.Thread.Sleep(250);
                System.Windows.Forms.Application.DoEvents();
            }
            // Polls every 100 ms while DoEvents pumps messages. cmdEnter_Click, reached through
            // the Submit button or Enter in txtInput, sets sUserInput and ends the wait.
            while (Shell.Instance != null && Shell.Instance.IsRunning && sUserInput == null)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(100);
            }

            // When the shell has stopped, nothing is echoed and the null input is returned
            // unchanged.
            if (Shell.Instance != null && Shell.Instance.IsRunning)
            {
                if (EchoToConsole)
                {
                    WriteLine(sUserInput);
                }
            }

            this.HideInputPanel();

            return sUserInput;
        }

        public void HideInputPanel()
        {
            try
            {
                // Gives the message box the whole client area again. Any exception during resizing
                // or hiding is ignored.
                Messages.Size = this.ClientSize;
                this.pnlInput.Visible = false;
            }
            catch (System.Exception)
            {
            }
        }

		/// <summary>
		/// Prompts the console for a single character.
		/// </summary>
		public string ReadChar(bool EchoToConsole)
		{
			// This is where we hold the character entered by the user.
			bool bKeyRead = false;
			// Stays empty when Enter is pressed, so the caller gets "" rather than a carriage
			// return.
			string sReturn = "";

			// Loop through this code until a key is found.
			while (bKeyRead == false && Shell.Instance.IsRunning)
			{

				// Allow windows to process any events that it needs to.
				Application.DoEvents();
				// Waste some more time.
				System.Threading.Thread.Sleep(100);

                // make sure we have characters
                if (this.inputQueue.Count > 0)
                {
                    // get a character off the stack
                    char cKey = (char)inputQueue.Dequeue();

                    // see if it made it onto the stack (we want alphanumerics).
                    if (cKey == ' ' || cKey == '\r' || Char.IsLetterOrDigit(cKey) || Char.IsPunctuation(cKey) || Char.IsSymbol(cKey))
                    {
                       // Enter ends the wait like any accepted key, but returns no character and
                       // is not echoed. Keys that are none of the listed kinds, such as tab, are
                       // dropped and the wait goes on.
                       if(cKey != '\r')
                       {
                            //convert to a string
                            sReturn = cKey.ToString();
                            // Echo the character if nessessary.
                            if (EchoToConsole)
                            {
                                Write(sReturn);
                            }
                       }
                        bKeyRead = true;
                    }
                }
			}
			// Send the result back to the user.
			return sReturn;
		}

		/// <summary>
		/// Suppresses keys pressed in the Messages box and queues them for ReadChar
		/// while the input panel is hidden.
		/// </summary>
		/// <param name="sender">The control that triggered the event.</param>
		/// <param name="e">Holds the key that was pressed.</param>
		private void Console_KeyPress(
			object sender,
			System.Windows.Forms.KeyPressEventArgs e)
		{
			// Suppress the key pressed.
			e.Handled = true;
			// Put the character on the stack for getting later.
            if (!this.pnlInput.Visible)
            {
                // Keys are queued only while no ReadLine prompt is showing. Every key is marked
                // handled, so the read-only box never acts on it.
                inputQueue.Enqueue(e.KeyChar);
            }
		}


		private void Console_Load(object sender, System.EventArgs e)
		{
            // Matches a tag made of "<", any number of "/", an optional "?" before b, i or u,
            // optional name=value attributes, and a closing ">", "/>" or "?>". Write reads the tag
            // name from group 3.
            string sPattern = @"(?'openingTag'<)[/]*\s*?(?'tagName'\??[bui])(\s*?(?>(?!=[\/\?]?>)(?'attribName'\w+)(?:\s*(?'attribSign'=)\s*)(?'attribValue'(?:\'[^\']*\'|\""[^\""]*\""|\w+))))*\s*?(?'closeTag'[\/\?]?>)";
            // IgnoreCase lets "<B>" match. Write also lowercases the name before its switch.
            m_oRegEx = new Regex(sPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace);
			// Reset the console
            this.Reset();

            this.m_fntFont = this.Font;

            this.Messages.Size = this.ClientSize;
            this.pnlInput.Visible = false;
		}

		#region Print Functions
		private void LinkClicked(object sender, LinkClickedEventArgs e)
		{
			if(e.LinkText.ToLower().StartsWith("http://"))
			{
				System.Diagnostics.Process.Start(e.LinkText);
			}
		}

		private void cmdEnter_Click(object sender, System.EventArgs e)
		{
			// Enter the text.
			sUserInput = this.txtInput.Text;
			// Reset the textbox.
			this.txtInput.Text = "";
			// Hide the control.
            this.pnlInput.Visible = false;
		}
		#endregion

        #region Printing Stuff
        private void prnDoc_BeginPrint(object sender, PrintEventArgs e)
		{
			currentCharIndex = 0;
		}

		private void prnDoc_EndPrint(object sender, PrintEventArgs e)
		{
			
		}

		/// <summary>
		/// This event occurs when a new page has to be printed.
		/// </summary>
		/// <param name="sender">Not used.</param>
		/// <param name="e">Page settings and graphics of the page being printed.</param>
		private void prnDoc_PrintPage(object sender, PrintPageEventArgs e)
		{
			// Print the message to the printer. CharFrom is the last displayed character, incremented by one.
			this.currentCharIndex = Messages.PrintRange(this.currentCharIndex, this.Messages.TextLength, e);
        
			// if Messages is still bigger than 0 and there are still more characters to print, print the next page.
			if (this.currentCharIndex < this.Messages.TextLength)
			{
				// In the event of no more pages being printed, change this value to false.
				e.HasMorePages = true;
			}
			// Else, if we aren't printing anymore.
			else
			{
				// This prevents a new page from printing.
				e.HasMorePages = false;
			}
		}

		private void prnDoc_QueryPageSettings(object sender, QueryPageSettingsEventArgs e)
		{
			
		}

		#endregion

		private void Console_Enter(object sender, System.EventArgs e)
		{
			bFocus = true;
		}

		private void Console_Leave(object sender, System.EventArgs e)
		{
			bFocus = false;
		}

		#region EChar Events
		private void txtInput_KeyDown(object sender, KeyEventArgs e)
		{
		
		}

		private void txtInput_KeyUp(object sender, KeyEventArgs e)
		{
		
		}
        #endregion

        #region Private methods

        private bool m_bIsReadingDecimal = false;
        private bool m_bIsReadingInt = false;
        private bool m_bBulletMode = false;
        private int m_iHangingIndent = 0;
        private int m_iTextIndent = 0;
        private HorizontalAlignment m_eTextAlignment;
        private Regex m_oRegEx;
        private Font m_fntFont;
        private Color m_colTextColor = Color.Black;

        /// <summary>
        /// Lists the characters a numeric prompt will accept at the current caret position. For
        /// example, with the caret at 0 and the text "12", the list is '-', '+' and the digits 0 to
        /// 9; with the text "-12", the signs are left out.
        /// </summary>
        private ArrayList GetAllowedCharacters()
        {
            ArrayList arrReturn = new ArrayList();
            if (this.txtInput.SelectionStart == 0)
            {
                if (!this.txtInput.Text.StartsWith("-") && !this.txtInput.Text.StartsWith("+"))
                {
                    arrReturn.Add('-');
                    arrReturn.Add('+');
                }
            }

            for (Int32 i = '0'; i <= '9'; i++)
				{
                arrReturn.Add((Char)i);
				}
            if (m_bIsReadingDecimal)
            {
                string Sep = CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator;
                // The invariant separator is ".", so a decimal may have only one ".". A second one
                // is refused.
                if (this.txtInput.Text.IndexOf(Sep) == -1)
				{
                    arrReturn.Add(Sep[0]);
				}
            }
            else if (this.txtInput.Text.Length > 10)
            {
                // For integers, once the text is longer than 10 characters, every printable key is
                // refused; control keys such as Backspace are let through earlier, in
                // txtInput_KeyPress.
                arrReturn.Clear();
		}
            return arrReturn;

        }



        private void txtInput_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r' && this.pnlInput.Visible == true)
		{
                e.Handled = true;
                // Enter is suppressed, and the click is posted to the message loop so it runs
                // after this handler returns, where ReadLine's DoEvents polling picks it up.
                this.cmdEnter.BeginInvoke(new MethodInvoker(this.cmdEnter.PerformClick));
                return;
            }

            // Anything else that is a control character, we don't want to filter.
            if (Char.IsControl(e.KeyChar))
		{
                return;
            }
            else if (m_bIsReadingDecimal || m_bIsReadingInt)
            {
                // Declare a new ArrayList to hold valid characters.
                ArrayList arrAllowed = this.GetAllowedCharacters();

                // If an invalid character is detected.
                if (!arrAllowed.Contains(e.KeyChar))
                {
                    // Turn on KeyHandled to IGNORE the key pressed.
                    e.Handled = true;
			}
            }
        }

        #endregion



    }
}
