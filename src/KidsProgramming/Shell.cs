/*
 * Runs a pupil's compiled program inside a modal window and offers it drawing, sprite, console,
 * date, maths, string, sound and input calls, each tagged with ShellMethod. RunProgram allows one
 * instance at a time, stored in _Instance, and shows it as a dialog over the editor. On the first
 * activation Run is posted to the message queue. Run resets the canvas, console, trace buffer and
 * key queue, then builds an Interpreter2 over the program's first type and runs its main method on
 * the UI thread. Because the program and the window share that thread, most drawing calls end in
 * YieldProcessing, which pumps messages and redraws at most once per YieldTimeSpan. StopProgram
 * ends the interpreter, and an error that has a source location is stored as the pending error
 * before the window closes.
 */
using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using KidsProgramming.Interpreter;
using KidsProgramming.Graphics_Shell;
using System.CodeDom;
using System.CodeDom.Compiler;

namespace KidsProgramming
{
	/// <summary>
	/// Summary description for Shell.
	/// </summary>
	public class Shell : System.Windows.Forms.Form
	{
		/// <summary>
		/// Holds the five toolbar icons; the buttons pick them by ImageIndex 0 to 4, in the order
		/// run, stop, close, trace, print.
		/// </summary>
		private System.Windows.Forms.ImageList imageList1;
        /// <summary>
        /// Every graphics and sprite call goes through this control's Surface(). Its size is also
        /// copied to the console when a run starts, so that the console covers exactly the drawing
        /// area.
        /// </summary>
        private RulerCanvas canvas1;

		// Declares private data member 'IsProgramRunning'.  It tells us whether a program 
		// is currently running or not.
        private bool IsProgramRunning = false;


        /// <summary>
        /// Program tree handed in by RunProgram; Shell_Closing sets it back to null.
        /// </summary>
        private System.CodeDom.CodeCompileUnit UserProgram = null;
        /// <summary>
        /// First type of the first namespace of UserProgram. Run returns at once while this is
        /// null, and Shell_Closing clears it, so a closed window cannot start the program again.
        /// </summary>
        private System.CodeDom.CodeTypeDeclaration CompilationUnit = null;

        /// <summary>
        /// Makes Shell_Activated start the program only once per showing of the window;
        /// Shell_Closing resets it to false.
        /// </summary>
        private bool IsInitialized = false;


        /// <summary>
        /// Replaced at every Run by a generator seeded from the clock, so each run gives a
        /// different sequence.
        /// </summary>
        System.Random RandomGenerator = new System.Random();  // Declares given datatypes.


        /// <summary>
        /// Toolbar holding the five buttons; Run and StopProgram swap the enabled state of the run
        /// and stop buttons so only one of them can be pressed.
        /// </summary>
        TD.SandBar.ToolBar toolBar1;
        TD.SandBar.ButtonItem tbRun;
        TD.SandBar.ButtonItem tbStop;
        TD.SandBar.ButtonItem tbClose;
        TD.SandBar.ButtonItem tbViewTrace;
        TD.SandBar.ButtonItem tbPrint;
        /// <summary>
        /// Filled in Shell_Load from the editor's active tab text; only the file-name part of it is
        /// shown in the window title.
        /// </summary>
        private string OriginalProgramName = ""; // Path to the program we're running


        /// <summary>
        /// With 40 ms the screen is fully redrawn at most about 25 times a second while the program
        /// keeps drawing.
        /// </summary>
        private int YieldTimeSpan = 40;  // Number of milliseconds before we yield.
        /// <summary>
        /// Compared against Environment.TickCount by YieldProcessing. RefreshScreen moves it
        /// YieldTimeSpan ahead, and BeginFrame pushes it ten seconds ahead to hold off automatic
        /// redraws.
        /// </summary>
        private int NextYieldTime = 0;   // Time at which we next refresh the screen.


        /// <summary>
        /// Returns whether a particular keypress has occurred.
        /// </summary>
        /// <param name="Key">The key to check for</param>
        /// <returns>True if the key was pressed</returns>
        [DllImport("user32", EntryPoint = "GetAsyncKeyState")]
        private static extern short GetAsyncKeyState(System.Windows.Forms.Keys Key);

        /// <summary>
        /// Name of the program method to call for key presses; an empty string means no handler is
        /// registered. StopProgram clears it.
        /// </summary>
        private string KeyDownEvent = "";
        /// <summary>
        /// Name of the program method that OnMouseEvent calls for canvas mouse events;
        /// SetMouseEvent sets it and StopProgram clears it.
        /// </summary>
        private string MouseEventName = "";

        /// <summary>
        /// Exists only between Run and StopProgram or closing; null means no program is live, and
        /// OnMouseEvent relies on that to drop events.
        /// </summary>
        private Interpreter2 interp;


        /// <summary>
        /// Container that owns imageList1 so it is disposed together with the form.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Docked to fill the form and shown over the drawing by changing z-order, not by hiding or
        /// showing the control.
        /// </summary>
        private KidsProgramming.Graphics_Shell.Console Console;
        /// <summary>
        /// Builds only the controls. The program to run is attached by RunProgram before the dialog
        /// is shown, and all run state is reset by Run.
        /// </summary>
        public Shell()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit Dispose, not when called from a
			// finalizer.
			if( disposing )
			{
                if (components != null)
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
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Shell));
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.canvas1 = new RulerCanvas();
            this.toolBar1 = new TD.SandBar.ToolBar();
            this.tbRun = new TD.SandBar.ButtonItem();
            this.tbStop = new TD.SandBar.ButtonItem();
            this.tbClose = new TD.SandBar.ButtonItem();
            this.tbViewTrace = new TD.SandBar.ButtonItem();
            this.tbPrint = new TD.SandBar.ButtonItem();
            this.Console = new KidsProgramming.Graphics_Shell.Console();
            this.SuspendLayout();
            // 
            // imageList1
            // 
            this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // canvas1
            // 
            this.canvas1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right));
            this.canvas1.Location = new System.Drawing.Point(0, 24);
            this.canvas1.Name = "canvas1";
            this.canvas1.Size = new System.Drawing.Size(482, 368);
            this.canvas1.TabIndex = 1;
            this.canvas1.MouseUp += new System.Windows.Forms.MouseEventHandler(this.canvas1_MouseUp);
            this.canvas1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Shell_KeyDown);
            this.canvas1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.canvas1_MouseMove);
            this.canvas1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.canvas1_MouseDown);
            // 
            // toolBar1
            // 
            this.toolBar1.AddRemoveButtonsVisible = false;
            this.toolBar1.Closable = false;
            this.toolBar1.DockLine = 1;
            this.toolBar1.Guid = new System.Guid("e03782e3-bc8f-4e3e-bad7-4ba317e8d934");
            this.toolBar1.ImageList = this.imageList1;
            this.toolBar1.Items.AddRange(new TD.SandBar.ToolbarItemBase[] {
            this.tbRun,
            this.tbStop,
            this.tbClose,
            this.tbViewTrace,
            this.tbPrint});
            this.toolBar1.Location = new System.Drawing.Point(0, 0);
            this.toolBar1.Name = "tbMain";
            this.toolBar1.Renderer = new TD.SandBar.WhidbeyRenderer();
            this.toolBar1.Resizable = false;
            this.toolBar1.Size = new System.Drawing.Size(482, 24);
            this.toolBar1.TabIndex = 5;
            this.toolBar1.Text = "Editor";
            this.toolBar1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Shell_KeyDown);
            // 
            // tbRun
            // 
            this.tbRun.ImageIndex = 0;
            this.tbRun.ToolTipText = "Run the program";
            this.tbRun.Activate += new System.EventHandler(this.tbRun_ButtonClick);
            // 
            // tbStop
            // 
            this.tbStop.ImageIndex = 1;
            this.tbStop.ToolTipText = "Stop the program";
            this.tbStop.Activate += new System.EventHandler(this.tbStop_ButtonClick);
            // 
            // tbClose
            // 
            this.tbClose.ImageIndex = 2;
            this.tbClose.ToolTipText = "Close this window";
            this.tbClose.Activate += new System.EventHandler(this.tbCloseClick);
            // 
            // tbViewTrace
            // 
            this.tbViewTrace.ImageIndex = 3;
            this.tbViewTrace.ToolTipText = "View Trace Messages";
            this.tbViewTrace.Activate += new System.EventHandler(this.tbViewTrace_ButtonClick);
            // 
            // tbPrint
            // 
            this.tbPrint.ImageIndex = 4;
            this.tbPrint.ToolTipText = "Print";
            this.tbPrint.Activate += new System.EventHandler(this.tbPrint_ButtonClick);
            // 
            // Console
            // 
            this.Console.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Console.Font = new System.Drawing.Font("Courier New", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Console.Location = new System.Drawing.Point(0, 0);
            this.Console.Name = "Console";
            this.Console.Size = new System.Drawing.Size(482, 388);
            this.Console.TabIndex = 6;
            // 
            // Shell
            // 
            this.ClientSize = new System.Drawing.Size(482, 388);
            this.ControlBox = false;
            this.Controls.Add(this.toolBar1);
            this.Controls.Add(this.canvas1);
            this.Controls.Add(this.Console);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MinimizeBox = false;
            this.Name = "Shell";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Kids Programming - Running Program";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Shell_KeyDown);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Shell_Closing);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Shell_KeyPress);
            this.Load += new System.EventHandler(this.Shell_Load);
            this.Activated += new System.EventHandler(this.Shell_Activated);
            this.ResumeLayout(false);

        }
		#endregion

        /// <summary>
        /// The one runner window that is open, if any. RunProgram refuses to open a second one
        /// while this is set and clears it in a finally block once the dialog has closed.
        /// </summary>
        private static Shell _Instance = null;
        /// <summary>
        /// Null whenever no runner window is showing.
        /// </summary>
        public static Shell Instance
        {
            get
            {
                return _Instance;
            }
        }
        [ShellMethod("Causes the console window to take up the entire program window")]
        public void MaximizeConsole()
        {
            // Gives the console the canvas size again, which is also the size Run gives it at
            // start; this undoes a smaller height set by SetConsoleHeight.
            this.Console.Size = this.canvas1.Size;
        }

        [ShellMethod("Sets the distance between the left edge of the first line of text in the paragraph and the left edge of subsequent lines in the same paragraph.")]
        public void SetConsoleHangingIndent(int Indent)
        {
            Console.SetHangingIndent(Indent);
        }
        [ShellMethod("Sets the indent level, in pixels, for the text written to the console window")]
        public void SetConsoleIndent(int Indent)
        {
            Console.SetTextIndent( Indent );
        }
        [ShellMethod("When IsBulletModeOn is TRUE, the text that is displayed in the console window will be in bullet-list format")]
        public void SetConsoleBulletMode(bool IsBulletModeOn)
        {
            Console.SetBulletMode( IsBulletModeOn );
        }
        /// <summary>
        /// The name is matched case-insensitively, and "middle" is accepted as another word for
        /// center, so "RIGHT" or "Middle" both work. Any other word throws a localized error.
        /// </summary>
        [ShellMethod("Sets the text alignment mode of the console window.<br/>Valid values are <b>Left</b>, <b>Center</b>, and <b>Right</b>.")]
        public void SetConsoleTextAlignment(string Alignment)
        {
            switch (Alignment.ToLower())
            {
                case "left":
                    Console.SetTextAlignment(HorizontalAlignment.Left);
                    break;


                case "right":
                    Console.SetTextAlignment(HorizontalAlignment.Right);
                    break;

                case "middle":
                case "center":
                    Console.SetTextAlignment(HorizontalAlignment.Center);
                    break;
                default:
                    throw new Exception( Localizer.GetString( "Error.InvalidTextAlignment", "You must specify Left, Right, or Center" ) );

                
            }
        }
        /// <summary>
        /// The color is an index into the exported color table; FindColor throws when it is out of
        /// range.
        /// </summary>
        [ShellMethod("Sets the KPL console window's background color")]
        public void SetConsoleBackgroundColor(int Color)
        {
            Console.SetBackgroundColor( FindColor( Color ) );
        }
        [ShellMethod("Sets the KPL console window's font color")]
        public void SetConsoleFontColor( int Color )
        {
            Console.SetFontColor( FindColor( Color ) );
        }
        /// <summary>
        /// Static so that it outlives the window. Run stores an error that has a source location
        /// here just before closing, so the caller can still read it through GetPendingError after
        /// RunProgram returns; each Run starts by setting it back to null.
        /// </summary>
        private static NodeException InterpreterException = null;


        /// <summary>
        /// Returns null when the last run ended without an error that could be tied to a place in
        /// the program.
        /// </summary>
        internal static NodeException GetPendingError()
        {
            return InterpreterException;
        }
        internal static void SetPendingError( NodeException e)
        {
            InterpreterException = e;
        }
        [ShellMethod("Sets the KPL console window's font style")]
        public void SetConsoleFontStyle( bool Bold, bool Italic, bool Underline )
        {
            Console.SetFontStyle( Bold, Italic, Underline );
        }
        [ShellMethod("Sets the KPL console window's font size, in Points")]
        public void SetConsoleFontSize( double FontSize )
        {
            // The check is inclusive at both ends: 8 and 72 pass, while 7.5 or 72.5 throw.
            if( (FontSize < 8) || (FontSize > 72) )
                throw new System.Exception( Localizer.GetString( "Error.InvalidFontSize", "Please use a font size between 8 and 72" ) );

            Console.SetFontSize( FontSize );
        }
        [ShellMethod("Sets the KPL console window's font style")]
        public void SetConsoleFont( string FontName, double FontSize)
        {
            if( (FontSize < 8) || (FontSize > 72) )
                throw new System.Exception( Localizer.GetString( "Error.InvalidFontSize", "Please use a font size between 8 and 72" ) );


            // Set only when an installed family name matches FontName with case ignored, so
            // "courier new" finds "Courier New".
            bool FontIsInstalled = false;

            System.Drawing.Text.InstalledFontCollection ifc = new System.Drawing.Text.InstalledFontCollection();
            foreach( System.Drawing.FontFamily ff in ifc.Families )
            {
                if( ff.Name.ToLower() == FontName.ToLower() )
                {
                    FontIsInstalled = true;
                    break;
                }
            }
            // An unknown font is reported with its name in the message instead of letting the Font
            // constructor fall back to another family.
            if( FontIsInstalled == false )
                throw new System.Exception( string.Format( Localizer.GetString( "Error.FontNotFound", "Could not find the font '{0}'.  It does not appear to be installed."), FontName ) );




            // The Font constructor used here takes the size in points, the same unit the range
            // check above assumes.
            System.Drawing.Font f = new Font( FontName, (float)FontSize );
            Console.SetFont( f );

            // A console that is behind the graphics gets no repaint; it shows the new font the
            // next time it is brought forward.
            if( IsConsoleVisible == true )
                Console.Refresh();
            
        }
        /// <summary>
        /// Tracks whether the console is on top of the graphics. ShowConsole and HideConsole only
        /// act when this changes, so calling either one twice in a row does nothing the second
        /// time.
        /// </summary>
        private bool IsConsoleVisible = false;

        [ShellMethod("Displays the KPL console window")]
        public void ShowConsole()
        {
            if( IsConsoleVisible == false )
            {
                this.IsConsoleVisible = true;

                Console.BringToFront();          // Move it up so that it's on top of the graphics

                // Repaints at once, because the program keeps the UI thread busy and the change
                // would otherwise not appear until the next message pump.
                this.Refresh();
            }
        }

        [ShellMethod("Specifies the desired height of the console window")]
        public void SetConsoleHeight( int ConsoleHeight )
        {
            // Docking to the bottom turns the console into a strip under the graphics instead of
            // covering them. Heights below 50 are raised to 50, so 20 becomes 50. The console is
            // not brought forward here; ShowConsole does that.
            Console.Dock = System.Windows.Forms.DockStyle.Bottom;
            Console.Height = Math.Max( 50, ConsoleHeight );

            this.Refresh();

        }

        [ShellMethod("Switches the KPL program window back to graphics mode")]
        public void HideConsole()
        {
            if (IsConsoleVisible == true)
            {
                this.IsConsoleVisible = false;

                Console.SendToBack();           // Move it down so that the user can see the graphics


                // Gives focus back to the canvas so keystrokes reach the canvas key handler;
                // otherwise Shell_KeyDown would keep skipping keys while the console still had
                // focus.
                this.canvas1.Focus();

                this.Refresh();
            }
        }

        [ShellMethod("Clears all messages from the console window")]
        public void ClearConsole()
        {
            Console.Clear();
        }
        [ShellMethod("Writes the text in <b>Message</b> to the console window")]
        public void ConsoleWrite( string Message )
        {
            Console.Write( Message );
        }

        [ShellMethod("Writes the text in <b>Message</b> to the console window and moves the cursor to the next line")]
        public void ConsoleWriteLine( string Message )
        {
            Console.WriteLine( Message );
        }
        [ShellMethod("Waits for the user to press a key, and returns the key that was pressed")]
        public string ConsoleReadKey(bool EchoToConsole)
        {
            // The console is brought forward first so the pupil can see where to type. The call
            // then blocks inside the console until a key arrives.
            ShowConsole();

            return Console.ReadChar( EchoToConsole );
        }
        [ShellMethod("Waits for the user to enter a line of text, and returns the line of text that was entered.<br/>The user specifies that they are done by pressing the ENTER key")]
        public string ConsoleReadLine(string Prompt, bool EchoToConsole)
        {
            // Brings the console forward before blocking in the console's line reader, which
            // returns once ENTER is pressed.
            ShowConsole();

            return Console.ReadLine(Prompt, EchoToConsole);
        }

        [ShellMethod("Waits for the user to enter a decimal value, and returns the value that was entered.")]
        public double ConsoleReadDecimal(string Prompt, bool EchoToConsole)
        {
            // Shows the console before asking for a number; the reading and checking of the typed
            // value is left to the console.
            ShowConsole();

            return this.Console.ReadDecimal( Prompt, EchoToConsole );
        }
        [ShellMethod("Waits for the user to enter an integer value, and returns the value that was entered.")]
        public int ConsoleReadInt(string Prompt, bool EchoToConsole)
        {
            // Same pattern as ConsoleReadDecimal, but for whole numbers.
            ShowConsole();

            return this.Console.ReadInt( Prompt, EchoToConsole );
        }




        [ShellMethod("Converts <b>Value</b> to the equivalent BOOL value")]
        public bool ConvertToBool(object Value)
        {
            // Arrays are rejected with a message naming the target type; every other value is
            // handed to AppEnvironment.ConvertValue.
            CheckForError(Value, "BOOL");
            return (bool)AppEnvironment.ConvertValue(typeof(bool), Value);
        }


        [ShellMethod("Converts <b>Value</b> to the equivalent STRING value")]
        public string ConvertToString(object Value)
        {
            // Only arrays are refused here; any other value is turned into text with its own
            // ToString.
            CheckForError(Value, "STRING");

            return Value.ToString();
        }

        [ShellMethod("Converts <b>Value</b> to the equivalent INT value")]
        public int ConvertToInt(object Value)
        {
            CheckForError(Value, "INT");
            return (int)AppEnvironment.ConvertValue(typeof(int), Value);
        }

        [ShellMethod("Converts <b>Value</b> to the equivalent DECIMAL value")]
        public double ConvertToDecimal(object Value)
        {
            CheckForError(Value, "DECIMAL");
            return (double)AppEnvironment.ConvertValue(typeof(double), Value);
        }

        /// <summary>
        /// Every date and time helper below goes through this method. It parses with the current
        /// culture's rules and rethrows any failure as a localized message that quotes the bad
        /// string, so the pupil sees exactly which text could not be read.
        /// </summary>
        private System.DateTime GetDateTime(string DateString)
        {
            try
            {
                return System.DateTime.Parse(DateString);
            }
            catch 
            {
                throw new System.Exception( string.Format( Localizer.GetString( "InvalidDateTime", "'{0}' was not recognized as a valid date or time"), DateString) );
            }

        }


        [ShellMethod("XXX")]
        public string FormatDate(int Year, int Month, int Day, bool UseLongFormat)
        {
            // The date is built at midnight. Values such as month 13 or day 0 make the DateTime
            // constructor throw before any formatting happens.
            if (UseLongFormat == true)
                return new DateTime(Year, Month, Day, 0, 0, 0, 0).ToLongDateString();
            else
                return new DateTime(Year, Month, Day, 0, 0, 0, 0).ToShortDateString();
        }

        [ShellMethod("XXX")]
        public string FormatTime(int Hour, int Minute, int Second, bool UseLongFormat)
        {
            // Today's date is used only to carry the time; Hour must be 0 to 23, and Minute and
            // Second 0 to 59, or the constructor throws.
            System.DateTime Now = System.DateTime.Today;

            if (UseLongFormat == true)
                return new DateTime( Now.Year, Now.Month, Now.Day, Hour, Minute, Second ).ToLongTimeString();
            else
                return new DateTime(Now.Year, Now.Month, Now.Day, Hour, Minute, Second).ToShortTimeString();
        }
        [ShellMethod("XXX")]
        public string Today()
        {
            return DateTime.Today.ToShortDateString();
        }

        [ShellMethod("XXX")]
        public string TimeNow()
        {
            return DateTime.Now.ToLongTimeString();
        }

        [ShellMethod("XXX")]
        public int DateDifference( string Date1, string Date2 )
        {
            // Date1 minus Date2 in whole days. TimeSpan.Days cuts toward zero, so a gap of 36
            // hours gives 1, and a gap of minus 36 hours gives -1.
            System.TimeSpan ts = this.GetDateTime( Date1 ).Subtract( this.GetDateTime( Date2 ));

            return ts.Days;
        }
        [ShellMethod("XXX")]
        public string TimeDifference( string Time1, string Time2 )
        {
            // The result is TimeSpan text such as "01:30:00" for 90 minutes, with a leading minus
            // sign when Time1 is earlier than Time2.
            System.TimeSpan ts = this.GetDateTime( Time1 ).Subtract( this.GetDateTime( Time2 ));
            
            return ts.ToString();
        }
        [ShellMethod("XXX")]
        public string AddMonths( string Date, int NumberOfMonths )
        {
            System.DateTime dt = this.GetDateTime( Date );

            // AddMonths clamps the day to the length of the target month, so the 31st plus one
            // month lands on the 30th of a 30-day month. The time of day is dropped from the short
            // date string that is returned.
            dt = dt.AddMonths(NumberOfMonths);
            
            return dt.ToShortDateString();
        }
        [ShellMethod("XXX")]
        public string AddHours( string Time, int NumberOfHours )
        {
			System.DateTime dt = this.GetDateTime( Time );
			
            // Only the time is returned, so crossing midnight is not visible: 23:00 plus 2 hours
            // reads as 1:00.
            dt = dt.AddHours(NumberOfHours);

            return dt.ToLongTimeString();
        }
        [ShellMethod("XXX")]
        public string AddMinutes( string Time, int NumberOfMinutes )
        {
			System.DateTime dt = this.GetDateTime( Time );
			
            // As with AddHours, the date part is lost, so any day rollover does not show in the
            // result.
            dt = dt.AddMinutes(NumberOfMinutes);

            return dt.ToLongTimeString();
        }
        [ShellMethod("XXX")]
        public string AddSeconds( string Time, int NumberOfSeconds )
        {
			System.DateTime dt = this.GetDateTime( Time );
			
            // Carries into minutes and hours as needed, but only the time text is returned.
            dt = dt.AddSeconds(NumberOfSeconds);

            return dt.ToLongTimeString();
        }
        [ShellMethod("XXX")]
        public string AddDays( string Date, int NumberOfDays )
        {
            System.DateTime dt = this.GetDateTime( Date );

            // Negative NumberOfDays moves backwards; the result is the short date with no time.
            dt = dt.AddDays(NumberOfDays);
            
            return dt.ToShortDateString();
        }
        [ShellMethod("XXX")]
        public string AddYears( string Date, int NumberOfYears )
        {
            System.DateTime dt = this.GetDateTime( Date );

            // AddYears moves a leap day onto the 28th when the target year has no leap day.
            dt = dt.AddYears(NumberOfYears);
            
            return dt.ToShortDateString();
        }


        [ShellMethod("XXX")]
        public int Hour( string Time )
        {
            // Returns 0 to 23, read from the parsed time.
            return this.GetDateTime( Time ).Hour;
        }
        [ShellMethod("XXX")]
        public int Minute( string Time )
        {
            return this.GetDateTime( Time ).Minute;
        }
        [ShellMethod("XXX")]
        public int Second( string Time )
        {
            return this.GetDateTime( Time ).Second;
        }
        

        [ShellMethod("XXX")]
        public int Year( string Date )
        {
            return this.GetDateTime( Date ).Year;
        }
        [ShellMethod("XXX")]
        public int Month( string Date )
        {
            return this.GetDateTime( Date ).Month;
        }
        [ShellMethod("XXX")]
        public int DaysInMonth( int Year, int Month )
        {
            // Throws for a Month outside 1 to 12.
            return System.DateTime.DaysInMonth( Year, Month );
        }
        [ShellMethod("XXX")]
        public int FirstDayOfWeek()
        {
            // Gives the culture's first day as the System.DayOfWeek number, with Sunday as 0. This
            // counts from 0, while DayOfWeek below counts from 1.
            return (int)System.Globalization.DateTimeFormatInfo.CurrentInfo.FirstDayOfWeek;
        }
        [ShellMethod("XXX")]
        public int DayOfWeek( string Date )
        {
            // Turns the 0-based System.DayOfWeek into 1 to 7, with Sunday as 1 and Saturday as 7.
            // DayName takes numbers in the same form.
            return (int)( this.GetDateTime( Date ).DayOfWeek ) + 1;
        }
        [ShellMethod("XXX")]
        public int Day( string Date )
        {
            return this.GetDateTime( Date ).Day;
        }
        [ShellMethod("XXX")]
        public int DayOfYear( string Date )
        {
            return this.GetDateTime( Date ).DayOfYear;
        }
        [ShellMethod("XXX")]
        public int WeekOfYear( string Date )
        {
            DateTime tm = this.GetDateTime( Date );
            // Uses the current culture's week rule and first day of the week, so the same date can
            // give different week numbers on machines with different culture settings.
            return (int)System.Globalization.DateTimeFormatInfo.CurrentInfo.Calendar.GetWeekOfYear( tm, System.Globalization.DateTimeFormatInfo.CurrentInfo.CalendarWeekRule, System.Globalization.DateTimeFormatInfo.CurrentInfo.FirstDayOfWeek );
        }
        [ShellMethod("XXX")]
        public bool IsLeapYear(string Date)
        {
            // Asks the current culture's calendar, using only the year of the parsed date.
            return System.Globalization.DateTimeFormatInfo.CurrentInfo.Calendar.IsLeapYear( this.GetDateTime( Date ).Year );
        }
        [ShellMethod("XXX")]
        public bool IsLeapMonth(string Date)
        {
            DateTime tm = this.GetDateTime( Date );
            return System.Globalization.DateTimeFormatInfo.CurrentInfo.Calendar.IsLeapMonth( tm.Year, tm.Month );
        }
        [ShellMethod("XXX")]
        public bool IsLeapDay(string Date)
        {
            DateTime tm = this.GetDateTime( Date );
            return System.Globalization.DateTimeFormatInfo.CurrentInfo.Calendar.IsLeapDay( tm.Year, tm.Month, tm.Day );
        }
        [ShellMethod("XXX")]
        public string DayName( int DayOfTheWeek, bool Abbreviated )
        {
            // Undoes the +1 that DayOfWeek adds, so 1 names Sunday. Values outside 1 to 7 become
            // out-of-range enum values that the culture's name lookup rejects.
            DayOfTheWeek--;

            if( Abbreviated == false )
                return System.Globalization.DateTimeFormatInfo.CurrentInfo.GetDayName( (System.DayOfWeek)DayOfTheWeek );
            else
                return System.Globalization.DateTimeFormatInfo.CurrentInfo.GetAbbreviatedDayName( (System.DayOfWeek)DayOfTheWeek );
        }
        [ShellMethod("XXX")]
        public string MonthName( int Month, bool Abbreviated )
        {
            // Month is 1-based, so 1 gives the first month of the current culture's calendar.
            if( Abbreviated == false )
                return System.Globalization.DateTimeFormatInfo.CurrentInfo.GetMonthName( Month );
            else
                return System.Globalization.DateTimeFormatInfo.CurrentInfo.GetAbbreviatedMonthName( Month );
        }



        [ShellMethod("If the condition supplied as the <b>Condition</b> parameter is FALSE, an error will be thrown")]
        public void Assert( bool Condition, string ErrorMessage )
		{
			// A false condition throws the pupil's own message, which ends the run through Run's
			// error handling.
			if( Condition == false )
				throw new Exception( ErrorMessage );
		}
		[ShellMethod("Stops the execution of the program")]
		public void Stop()
		{
			// Ends the interpreter from inside the running program. The rest of the main method
			// does not continue, because StopProgram tells the interpreter to end its execution.
			this.StopProgram();
		}
		[ShellMethod("Pops up a window that can be used to notify the user of something important")]
		public void Alert( string Message, string Title )
		{
			// Draws everything up to now first, so the picture behind the message box is current.
			// The box is modal and owned by this window.
			this.RefreshScreen();
			MessageBox.Show( this, Message, Title, MessageBoxButtons.OK );
		}

		[ShellMethod("Pops up a window that displays a message and allows the user to select YES or NO.<br/>Returns TRUE if the user presses YES, and FALSE if the user presses NO.")]
		public bool Confirm( string Message, string Title )
		{
			// Same redraw-then-ask pattern as Alert; only a Yes click returns true.
			this.RefreshScreen();
			return ( MessageBox.Show( this, Message, Title, MessageBoxButtons.YesNo ) == DialogResult.Yes );
		}

		/**
		 * Causes KPL to not refresh the screen automatically until you manually call RefreshScreen().
		 */
		[ShellMethod("Causes KPL to not refresh the screen until RefreshScreen() is called")]
		public void BeginFrame()
		{
			// Sets the next automatic redraw ten seconds ahead, so YieldProcessing only updates
			// sprites until RefreshScreen is called. For example, at tick 5000 the redraw moves to
			// 15000; if RefreshScreen never comes, automatic redraws start again after those ten
			// seconds.
			this.NextYieldTime = System.Environment.TickCount + (int)System.TimeSpan.FromSeconds( 10 ).TotalMilliseconds;
		}
		/**
		 * Cause KPL to yield it's processing time out to Windows so that any events
		 * that have arrived may be processed, and also refresh the screen.
		 */
		[ShellMethod("Causes KPL to refresh all sprites and graphics on the screen")]
		public void RefreshScreen()
		{
			// Sprites are brought up to date first, so the dirty regions drawn next include their
			// latest positions.
			this.canvas1.Surface.UpdateAllSprites();
            this.canvas1.Surface.RenderDirtyRegions();


            // Pumps the message queue, which lets toolbar buttons, key presses and mouse handlers
            // run in the middle of the program. Those handlers can call back into the interpreter
            // or stop it.
            Application.DoEvents();


            // Sleep at the very end of the loop so we are not using 100% CPU time.
            if ( (++TotalNumberOfTimesRefreshIsCalled) >= 10)
            {
                // Sleeps once every tenth refresh; the counter is static, so it is shared by every
                // runner window.
                System.Threading.Thread.Sleep(1);
                TotalNumberOfTimesRefreshIsCalled = 0;
            }


            // Starts a new YieldTimeSpan window, so the next automatic redraw comes 40 ms after
            // this one.
            this.ScheduleNextRefresh();
		}
        [ShellMethod("Displays the <b>Program Trace Messages</b> window")]
        public void ShowTrace()
        {
            // Shows the text gathered by Trace since the run started or since the last ClearTrace.
            DebugMessagesForm.ShowTrace( this.TraceMessages.ToString() );
        }
		[ShellMethod("Makes the running KPL program take up the whole screen")]
		public void Maximize()
		{
			this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			// The algebra origin sits at the centre of the viewport, so it has to be worked out
			// again after the size changes.
			if( this.IsAlgebraicCoordinates == true )
				this.SetAlgebraCoordinates();
		}
		[ShellMethod("Allows you to set the <b>Width</b> and <b>Height</b> of the program screen")]
		public void SetScreenSize(int Width, int Height)
		{
			this.WindowState = System.Windows.Forms.FormWindowState.Normal;
			// Adds a 10-pixel margin each way, plus the status bar and toolbar heights less 4, so
			// that the drawing viewport itself ends up exactly Width by Height. For the default
			// 640 by 480 the client area becomes 650 wide.
			this.ClientSize = new System.Drawing.Size(Width+10, Height+10+canvas1.StatusBarHeight()+toolBar1.Height-4);


			// Centres the window on the screen that holds the owner window. This needs Owner to be
			// set, which RunProgram does before Shell_Load calls this method.
			System.Windows.Forms.Screen s = System.Windows.Forms.Screen.FromPoint(this.Owner.Location);
			this.Location = new Point( s.Bounds.X + (s.WorkingArea.Width - this.Width)/2, s.Bounds.Y + (s.WorkingArea.Height - this.Height)/2);

			if( this.IsAlgebraicCoordinates == true )
				this.SetAlgebraCoordinates();

			// Form.Refresh repaints the controls at their new size, and RefreshScreen then redraws
			// the surface contents and pumps messages.
			this.Refresh();
			this.RefreshScreen();
		}
        [ShellMethod("Returns the number of milliseconds since KPL started running")]
        public double TickCount()
        {
            return PerformanceTimer.Elapsed * 1000.0;
        }
		[ShellMethod("")]
		public string FormatString(string FormatString, object Value)
		{
			// Numbers use .NET numeric format strings, so ("0.00", 3.14159) gives "3.14". Any
			// other value goes through String.Format, where FormatString needs placeholders such
			// as "{0}".
			if (Value is int)
				return ((int)Value).ToString(FormatString);
			else
				if (Value is double)
				return ((double)Value).ToString(FormatString);
			else
				if (Value is decimal)
				return ((decimal)Value).ToString(FormatString);
			else
				return String.Format(FormatString, Value);
		}
		[ShellMethod("Returns the width of the KPL screen, in pixels")]
		public int ScreenWidth()
		{
			// Measures the drawing viewport, not the whole window.
			return this.canvas1.ViewportWidth();
		}
		[ShellMethod("Returns the height of the KPL screen, in pixels")]
		public int ScreenHeight()
		{
			return this.canvas1.ViewportHeight();
		}

		/**
		 * Set the screen offset for [0,0].
		 */
		[ShellMethod("This method is deprecated.  Use <b>SetDeviceCoordinates()</b> instead.")]
		public void SetOrigin( int XOffset, int YOffset, bool FlipXAxis, bool FlipYAxis )
		{
			this.canvas1.Surface.SetOrigin( XOffset, YOffset, FlipXAxis, FlipYAxis );
		}
		[ShellMethod("Causes KPL to use computer device coordinates instead of standard Algebraic coordinates")]
		public void SetDeviceCoordinates()
		{
            // Clears the flag so that Maximize and SetScreenSize stop re-centring the origin. The
            // origin then sits at the top-left corner with Y growing downwards.
            this.IsAlgebraicCoordinates = false;
			this.canvas1.Surface.SetOrigin( 0, 0, false, false );
		}
		[ShellMethod("XXX")]
		public void SetAlgebraCoordinates()
		{
            // Puts the origin at the viewport centre and flips Y so that up is positive. On a 640
            // by 480 viewport the origin lands at pixel (320,240). The flag makes later resizes
            // re-centre it.
            this.IsAlgebraicCoordinates = true;
			this.canvas1.Surface.SetOrigin( this.canvas1.ViewportWidth() / 2, this.canvas1.ViewportHeight() / 2, false, true );
		}
		[ShellMethod("Plays the WAV sound file specified by <b>Filename</b>")]
		public void PlaySound(string Filename)
		{
			// If they didn't supply an extension, add the .wav extension
			if ( System.IO.Path.GetExtension( Filename ) == "" )
			{
				// Only a name with no extension gets ".wav", so "boom" becomes "boom.wav" while
				// "boom.mp3" is left alone.
				Filename = Filename + ".wav";
			}
			// The name is resolved through AppEnvironment after the extension is added, so the
			// added extension is part of the lookup.
			Filename = AppEnvironment.ResolveFilePath( Filename );

							
			SoundEffects.PlayFile( Filename );
		}
		[ShellMethod("This method is deprecated and should not be used")]
		public void SetMouseEvent( string MethodName )
		{
			// From now on canvas mouse moves and button presses call the named program method
			// through OnMouseEvent.
			this.MouseEventName = MethodName;
			this.YieldProcessing();
		}
		[ShellMethod("Puts a pixel on the screen at the coordinates (x,y), in the current color")]
		public void PutPixel(double X, double Y)
		{
			// The coordinates are truncated toward zero, so 2.9 draws at 2 and -2.9 at -2.
			this.canvas1.Surface.DrawPoint((int)X, (int)Y);
            this.YieldProcessing();
        }
		[ShellMethod("Draws a line on the screen from (StartX,Start) to (EndX,EndY), in the current color")]
		public void DrawLine(int StartX, int StartY, int EndX, int EndY)
		{
			// Like most drawing calls here, this ends in YieldProcessing, which keeps the window
			// responsive and redraws once the 40 ms window has passed.
			this.canvas1.Surface.DrawSegment(StartX, StartY, EndX, EndY);
            this.YieldProcessing();
        }
		[ShellMethod("This method is deprecated and should not be used")]
		public void CopyRect(int SourceX, int SourceY, int Width, int Height, int TargetX, int TargetY)
		{
			this.canvas1.Surface.MoveBufferRegion( SourceX, SourceY, Width, Height, TargetX, TargetY);
            this.YieldProcessing();
        }
		[ShellMethod("")]
		public void ScrollBackground(int X, int Y, int Width, int Height, int ScrollX, int ScrollY)
		{
			// Shifts the given region of the background buffer by ScrollX and ScrollY through the
			// surface.
			this.canvas1.Surface.ShiftBufferRegion( X, Y, Width, Height, ScrollX, ScrollY );
            this.YieldProcessing();
        }
		[ShellMethod("")]
		public void TileBitmap(string Filename, int X, int Y, int Width, int Height, int SourceX, int SourceY)
		{
			// The name is looked up like a sprite's picture, so a bare name is found in the media
			// folders.
			this.canvas1.Surface.DrawImageTiled(AppEnvironment.ResolveFilePath( Filename ), X, Y, Width, Height, SourceX, SourceY);

            this.YieldProcessing();
		}
		[ShellMethod("")]
		public void TileSprite(string SpriteName, int X, int Y, int Width, int Height, int OffsetX, int OffsetY)
		{
			this.canvas1.Surface.TileSprite(SpriteName, X, Y, Width, Height, OffsetX, OffsetY );

            this.YieldProcessing();
		}

			
			
		/**
		 * Clear a given rectangle.
		 */
		[ShellMethod("This method is deprecated and should not be used")]
		public void ClearRect(int x, int y, int width, int height, int color)
		{
			// Uses a color index like the other color calls; an index out of range throws before
			// anything is drawn.
			Color c = this.FindColor( color );
			this.canvas1.Surface.FillBufferRectangle( x, y, width, height, c );
			this.YieldProcessing();
		}

		[ShellMethod("This method is deprecated and should not be used")]
		public void ClearRectRGB(int x, int y, int width, int height, int Red, int Green, int Blue)
		{
			// Unlike ColorRGB, the components are not clamped here, so Color.FromArgb throws for
			// any value outside 0 to 255.
			Color c = System.Drawing.Color.FromArgb( Red, Green, Blue );
			this.canvas1.Surface.FillBufferRectangle( x, y, width, height, c );
			this.YieldProcessing();
		}
		[ShellMethod("Splits the string stored in <b>Text</b> into an array of strings.  Splits <b>Text</b> at each occurrance of <b>Delimiter</b>.")]
		public System.Array Split(string Text, string Delimiter)
		{
			ArrayList al = new ArrayList();
			// Matching ignores case: both the delimiter and a copy of the text are lowercased and
			// searched, while the pieces are cut from the original Text, so their case is kept.
			Delimiter = Delimiter.ToLower();

			
			string s = Text.ToLower();
			// Text and s are always cut at the same offsets. For ("a,B,,c", ",") the pieces are
			// "a", "B", "", "c". A trailing delimiter leaves s empty and ends the loop with no
			// empty last piece, an empty Text gives an empty array, and an empty Delimiter gives
			// the whole Text as one piece.
			while ( s.Length > 0 )
			{
				int x = s.IndexOf( Delimiter );
				if ( x == -1 || Delimiter.Length == 0 )
				{
					al.Add( Text );
					break;
				}
				al.Add( Text.Substring( 0, x ) );

				Text = Text.Substring( x + Delimiter.Length );
				s = s.Substring( x + Delimiter.Length );
			}


			// The array is built with a lower bound of 1, so the program indexes the pieces from
			// 1; CopyTo therefore starts at index 1.
			Array a = Array.CreateInstance( typeof( string ), new int[] { al.Count }, new int[] { 1 } );
			al.CopyTo( a, 1 );
			return a;
		}

		[ShellMethod("Returns the length of the array stored in <b>List</b>")]
		public int ArrayLength(System.Array List)
		{
			// Length counts the elements whatever the lower bound, so a 1-based array of three
			// pieces gives 3.
			return List.Length;
		}
		
		[ShellMethod("Replaces any occurrence of the string in <b>Pattern</b> with the string in <b>NewPattern</b>")]
		public string StringReplace(string Text, string Pattern, string NewPattern)
		{
			return Text.Replace( Pattern, NewPattern );
		}


		[ShellMethod("Returns the part of <b>Text</b> starting at <b>StartPos</b>, to a maximum of <b>Length</b> letters")]
		public string Substring(string Text, int StartPos, int Length)
		{
			// The substring function is one indexed
			if ((StartPos <= 0) || (StartPos > Text.Length ) )
				return "";
			// Converts the 1-based StartPos to the 0-based index that String.Substring expects.
			StartPos--;


			// Clamps Length to what is left. For ("Hello", 2, 10), StartPos becomes 1 and Length
			// becomes min(4, 10) = 4, giving "ello". A StartPos of 0, or one past the end, returns
			// "" above.
			Length = Math.Min( Text.Length - StartPos, Length );


			return Text.Substring( StartPos, Length );
		}
		[ShellMethod("Returns the length of the string stored in <b>Text</b>")]
		public int StringLength(string Text)
		{
			return Text.Length;
		}
		[ShellMethod("<b>This method is deprecated and should not be used.</b>")]
		[Obsolete("The ParseInt method should not be used, as it has been marked for deletion")]
		public int ParseInt(string Value)
		{
			return int.Parse( Value );
		}
		[ShellMethod("Returns the angle whose cosine is specified in <b>d</b>")]
		public double Acos(double d)
		{
			
			// Angles here and in the other trigonometry calls are in radians.
			return Math.Acos( d );
		}
		[ShellMethod("Returns the angle whose tangent is specified in <b>d</b>")]
		public double ArcTan(double d)
		{
			return Math.Atan(d);
		}
		[ShellMethod("Returns the angle whose sine is specified in <b>d</b>")]
		public double Asin(double d)
		{

			return Math.Asin( d );
		}
		[ShellMethod("Returns the angle whose tangent is the quotient of two specified numbers.")]
		public double ArcTan2(double y, double x)
		{
			return Math.Atan2( y, x );
		}
		[ShellMethod("Returns the smallest whole number greater than or equal to the specified number.")]
		public double Ceiling(double a)
		{
			return Math.Ceiling( a );
		}
		[ShellMethod("Returns the hyperbolic cosine of the specified angle.")]
		public double Cosh(double value)
		{
			return Math.Cosh( value );
		}
		[ShellMethod("Returns the largest whole number less than or equal to the specified number.")]
		public double Floor(double d)
		{
			return Math.Floor( d );
		}
		[ShellMethod("Returns the natural (base e ) logarithm of a specified number.")]
		public double Log(double d)
		{
			return Math.Log( d );
		}
		[ShellMethod("Returns the logarithm of a specified number in a specified base.")]
		public double LogBase(double a, double NewBase)
		{
			return Math.Log( a, NewBase );
		}
		[ShellMethod("Returns the base 10 logarithm of a specified number.")]
		public double Log10(double d)
		{
			return Math.Log10( d );
		}
		[ShellMethod("Returns the larger of the two numbers")]
		public object Max(object Value1, Object Value2)
		{
			try
			{
				// When both values are int, or both are double, the result keeps that type. Mixed
				// inputs such as int 3 and double 2.5 are both converted to double below, so the
				// result is 3.0.
				if ( ( Value1 is int ) && ( Value2 is int ) )
					return Math.Max( (int)Value1, (int)Value2 );

				if ( ( Value1 is double ) && ( Value2 is double ) )
					return Math.Max( (double)Value1, (double)Value2 );

				
				// Any conversion failure is caught below and replaced by the localized "not a
				// number" error.
				Value1 = AppEnvironment.ConvertValue( typeof( double ), Value1 );
				Value2 = AppEnvironment.ConvertValue( typeof( double ), Value2 );
			
				if ( ( Value1 is decimal ) )
					return Math.Max( (decimal)Value1, (decimal)Value2 );
				if ( ( Value1 is double ) )
					return Math.Max( (double)Value1, (double)Value2 );
				if ( ( Value1 is int ) )
					return Math.Max( (int)Value1, (int)Value2 );
			}
			catch (Exception)
			{ }
			// Reached when a conversion threw or when no branch above returned a value.
			throw new Exception( Localizer.GetString("Error.NumericTypeMismatch", "Value does not appear to be a number" ) );

		}
		[ShellMethod("Returns the smaller of the two numbers")]
		public object Min(object Value1, Object Value2)
		{
			try
			{
				// Same type rules as Max: matching int or double pairs keep their type, and mixed
				// pairs are compared as doubles.
				if ( ( Value1 is int ) && ( Value2 is int ) )
					return Math.Min( (int)Value1, (int)Value2 );

				if ( ( Value1 is double ) && ( Value2 is double ) )
					return Math.Min( (double)Value1, (double)Value2 );

				
				Value1 = AppEnvironment.ConvertValue( typeof( double ), Value1 );
				Value2 = AppEnvironment.ConvertValue( typeof( double ), Value2 );
			
				if ( ( Value1 is decimal ) )
					return Math.Min( (decimal)Value1, (decimal)Value2 );
				if ( ( Value1 is double ) )
					return Math.Min( (double)Value1, (double)Value2 );
				if ( ( Value1 is int ) )
					return Math.Min( (int)Value1, (int)Value2 );
			}
			catch(Exception)
			{ }
			// Reached when a conversion threw or when no branch above returned a value.
			throw new Exception( Localizer.GetString("Error.NumericTypeMismatch", "Value does not appear to be a number" ) );
		}
		[ShellMethod("Returns a specified number raised to the specified power")]
		public double Power(double Value, double Power)
		{
			return Math.Pow( Value, Power );
		}
		[ShellMethod("Returns the whole number nearest the specified value")]
		public double Round(double d)
		{
			// Math.Round rounds halves to the nearest even number, so 2.5 gives 2 and 3.5 gives 4.
			return Math.Round( d );
		}
		[ShellMethod("Returns the number with the specified precision nearest the specified value.")]
		public double RoundToPlace(double Value, int DecimalPlaces)
		{
			// Uses the same to-even rule, so RoundToPlace(0.125, 2) gives 0.12. DecimalPlaces must
			// be 0 to 15 or Math.Round throws.
			return Math.Round( Value, DecimalPlaces );
		}
		[ShellMethod("Returns the square root of <b>d</b>")]
		public double Sqrt(double d)
		{
			return Math.Sqrt(d);
		}
		[ShellMethod("Returns the cosine of the angle specified in <b>d</b>")]
		public double Cos(double d)
		{
			return Math.Cos(d);
		}
		[ShellMethod("Returns the sine of the angle specified in <b>d</b>")]
		public double Sin(double a)
		{
			return Math.Sin(a);
		}
		[ShellMethod("Returns the tangent of the specified angle")]
		public double Tan(double a)
		{
			return Math.Tan( a );
		}
		[ShellMethod("Returns the hyperbolic tangent of the specified angle")]
		public double TanH(double value)
		{
			return Math.Tanh( value );
		}
		[ShellMethod("Returns <b>e</b> raised to the power specified in <b>d</b>")]
		public double Exp(double d)
		{
			return Math.Exp(d);
		}
		[ShellMethod("Draws a rectangle in the current color, starting at the current position, <b>Width</b> pixels wide and <b>Height</b> pixels high.<br/>If <b>Filled</b> is <i>True</i>, the rectangle will be filled")]
		public void Rectangle(int Width, int Height, bool Filled)
		{
			// The rectangle starts at the surface's current drawing position, not at a point
			// passed in.
			this.canvas1.Surface.DrawRectangle( Width, Height, Filled );
            this.YieldProcessing();
        }
		
		[ShellMethod("Returns the absolute (positive) value of the number stored in <b>Value</b>")]
		public object Abs(object Value)
		{
			// Keeps the numeric type that was passed in. Math.Abs throws OverflowException for
			// int.MinValue, and any non-number, strings included, gets the localized type-mismatch
			// error.
			if (Value is decimal)
				return Math.Abs((decimal)Value);
			else
				if (Value is double)
				return Math.Abs((double)Value);
			else
				if (Value is int)
				return Math.Abs((int)Value);
			else
				throw new Exception( Localizer.GetString("Error.NumericTypeMismatch", "Value does not appear to be a number" ) );
			
		}
		[ShellMethod("Converts the string stored in <b>Value</b> to all uppercase letters")]
		public string ToUpper(string Value)
		{
			return Value.ToUpper();
		}
		[ShellMethod("Converts the string stored in <b>Value</b> to all lowercase letters")]
		public string ToLower(string Value)
		{
			return Value.ToLower();
		}
		[ShellMethod("Returns the position in <b>Value</b> of the first occurrence of the string stored in <b>Pattern</b>")]
		public int IndexOf(string Value, string Pattern)
		{
			// The search ignores case and returns a 1-based position, with 0 for not found.
			// ("Hello", "LL") gives 2 + 1 = 3, and a missing pattern gives -1 + 1 = 0.
			return Value.ToLower().IndexOf( Pattern.ToLower() ) + 1;
		}
		private void CheckForError(object Value, string Type)
		{
			// Only arrays are caught here. The type name goes into the message, so ConvertToInt on
			// an array reports INT.
			if( Value is System.Array )
			{
				string err = Localizer.GetString( "Error.CannotConvertArrayToType", "Cannot convert an array to type {0}" );
				err = String.Format( err, Type );

				
				throw new System.Exception( err );
			}
		}

        /// <summary>
        /// Created anew at every Run and every ClearTrace, read by ShowTrace and the trace button,
        /// and set to null when the window closes.
        /// </summary>
        private System.Text.StringBuilder TraceMessages;


        
        [ShellMethod("Clears all messages from the 'Program Trace' window.")]
        public void ClearTrace()
        {
            TraceMessages = new System.Text.StringBuilder();


            // When the owner is the editor, its own trace list is cleared too, so both views stay
            // in step.
            if( (this.Owner != null) && (this.Owner is LicensedProduct) )
                ((LicensedProduct)this.Owner).ClearTrace();
        }
        [ShellMethod("Sends the string stored in <b>Text</b> to the 'Program Trace' window.<br/>Use <b>ShowTrace()</b> or press the 'Trace Messages' button to view the trace window.")]
        public void Trace( string Text )
        {
            // Every message is kept locally with a CRLF ending, whether or not the editor is the
            // owner.
            TraceMessages.Append( Text + "\r\n" );

            if( (this.Owner != null) && (this.Owner is LicensedProduct) )
            {



                // Asks the interpreter where the program is executing, so the editor line can
                // point at the statement that produced the trace.
                SourceNode CurrentNode = this.interp.CurrentParseNode;

                LicensedProduct Develop = (LicensedProduct)this.Owner;


                int LineNumber = CurrentNode.Position.Line + 1;

                 
                string s = "";
                s += Develop.ActiveTab().TabText + " ";
                s += "Line " + LineNumber.ToString();
                s += " - " + Text;
              
              
                Develop.BuildMessage( s );
            }

        }
		[ShellMethod("Returns <i>True</i> if the point specified by (<b>X</b>,<b>Y</b>) is occupied by the sprite named by <b>SpriteName</b>")]
		public bool SpriteContainsPoint(string SpriteName, int X, int Y)
		{
            return this.canvas1.Surface.IsPointInSprite(SpriteName, X, Y);
		}
        [ShellMethod("Returns <i>True</i> if the sprites named by <b>SpriteName1</b> and <b>SpriteName2</b> are touching each other (intersecting)")]
        public bool SpritesIntersect( string SpriteName1, string SpriteName2 )
		{
            return this.canvas1.Surface.CollidesWithSprite( SpriteName1, SpriteName2 );
		}
        [ShellMethod("Returns a string array with the names of all sprites that are touching (intersecting) with the sprite named by <b>SpriteName</b>")]
        public Array GetSpritesThatIntersectWith(string SpriteName)
		{
			// Names of every sprite that the surface reports as colliding with SpriteName.
			return this.canvas1.Surface.GetCollidingSpriteNames( SpriteName );
		}
		[ShellMethod("Creates a new sprite whose name is specified by <b>SpriteName</b>.<br/>The sprite's picture will be loaded from <b>Filename</b>")]
		public void LoadSprite(string SpriteName, string Filename)
		{
            // The file path is resolved through AppEnvironment before the sprite is created, the
            // same way PlaySound resolves sound files.
            this.canvas1.Surface.LoadSprite(SpriteName, AppEnvironment.ResolveFilePath( Filename ));
		}
		[ShellMethod("Unloads the sprite whose name is specified by <b>SpriteName</b>")]
		public void UnloadSprite(string SpriteName)
		{
            this.canvas1.Surface.RemoveSprite(SpriteName);
			// Collects right after removal so that the memory held by the removed sprite's images
			// can be reclaimed at once.
			System.GC.Collect();
            this.YieldProcessing();
		}
		[ShellMethod("Clears all sprites from the screen")]
		public void ClearSprites()
		{
			// Removes every sprite; Run also does this at the start of each run.
			this.canvas1.Surface.ClearSprites();
            this.YieldProcessing();
		}
		[ShellMethod("Makes the sprite whose name is specified by <b>SpriteName</b> visible")]
		public void ShowSprite(string SpriteName)
		{
			this.canvas1.Surface.ShowSprite( SpriteName );
            this.YieldProcessing();
		}
		[ShellMethod("Returns the number of frames that can be shown for the sprite")]
		public int GetSpriteFrameCount(string SpriteName)
		{
            return this.canvas1.Surface.GetSpriteFrameCount( SpriteName );
		}
		[ShellMethod("Sets the active frame for the sprite.<br/><b>FrameNumber</b> must be less than or equal to the number of available frames.")]
		public void SetSpriteActiveFrame(string SpriteName, int FrameNumber)
		{
			this.canvas1.Surface.SetSpriteActiveFrame( SpriteName, FrameNumber );
            this.YieldProcessing();
        }
		/**
		 * Set the sprite size to the indicated scale percent.
		 */
		[ShellMethod("Sets the named sprite's size by scaling it to the indicated ScaleFactor (in percent)")]
		public void ScaleSprite(string SpriteName, Single ScaleFactor)
		{
            // The percent becomes the same factor on both axes (50 gives 0.5); StretchSprite below
            // passes separate X and Y factors to the same surface call.
            this.canvas1.Surface.SetSpriteScale(SpriteName, ScaleFactor / 100.0f, ScaleFactor / 100.0f);
            this.YieldProcessing();
        }
		[ShellMethod("XXX")]
		public void FlipSpriteHorizontally(string SpriteName)
		{
            this.canvas1.Surface.FlipSpriteHorizontally(SpriteName);
            this.YieldProcessing();
        }
		[ShellMethod("XXX")]
		public void FlipSpriteVertically(string SpriteName)
		{
            this.canvas1.Surface.FlipSpriteVertically(SpriteName);
            this.YieldProcessing();
        }
		[ShellMethod("XXX")]
		public void StretchSprite(string SpriteName, float ScaleFactorX, float ScaleFactorY)
		{
            this.canvas1.Surface.SetSpriteScale(SpriteName, ScaleFactorX, ScaleFactorY);
            this.YieldProcessing();
        }

		[ShellMethod("Sets the names sprite's Z-Index, which is the order in which a sprite is drawn.<br/>A sprite with a higher Z-Index will always be drawn on top of sprites with a lower Z-Index")]
		public void SetSpriteZIndex(string SpriteName, int ZIndex)
		{
            // Sprites with a higher order are drawn over those with a lower one.
            this.canvas1.Surface.SetSpriteOrder(SpriteName, ZIndex);
            this.YieldProcessing();
        }

        [ShellMethod("Sets whether the named sprite can collide (intersect) with other sprites.<br/>This is useful for background sprites where collision information is not needed.")]
        public void SetSpriteCanCollide( string SpriteName, bool CanCollide )
        {
            // Passing false leaves the sprite visible but lets the surface leave it out of
            // collision checks.
            this.canvas1.Surface.SetSpriteCanCollide( SpriteName, CanCollide );
        }
        [ShellMethod("Stops the named sprite from being automatically animated.  Used to stop animation after a call to <b>SetSpriteAnimationTimeline()</b>")]
        public void StopSpriteAnimation( string SpriteName )
        {
            this.canvas1.Surface.StopSpriteAnimation( SpriteName );
            this.YieldProcessing();
        }
        [ShellMethod("Begins automatic animation of the named sprite by setting an <b>Int[]</b> array, where each<br/>element of the array specifies how long to show the frame with the same index as the element.")]
        public void SetSpriteAnimationTimeline( string SpriteName, bool AutoRewind, Array Timeline )
        {
            // The first pass only counts the elements, because the program's arrays may start at
            // index 1, and foreach walks any lower bound. The second pass copies them into a
            // 0-based int array, so {100, 200} becomes Times[0] = 100 and Times[1] = 200. An
            // element that is not an int makes the foreach cast throw.
            int size = 0;
            foreach( int i in Timeline )
                size++;

            int[] Times = new int[ size ];
            size = 0;

            foreach( int i in Timeline )
                Times[ size++ ] = i;



            this.canvas1.Surface.SetSpriteFrames( SpriteName, AutoRewind, Times );
            this.YieldProcessing();
        }


        [ShellMethod("Causes the named sprite to be drawn permanently on the background canvas")]
        public void StampSprite( string SpriteName )
		{
			// Draws the sprite into the background buffer, so the picture stays after the sprite
			// moves or is removed.
			this.canvas1.Surface.DrawSprite( SpriteName );
            this.YieldProcessing();
        }

		[ShellMethod("Rotates the named sprite.  <b>RotationAmount</b> is the angle (in degrees) to rotate the sprite")]
		public void RotateSprite(string SpriteName, float RotationAmount)
		{
			// Sets an absolute angle in degrees, whatever the sprite's earlier rotation.
			this.canvas1.Surface.SetSpriteRotation( SpriteName, RotationAmount );
            this.YieldProcessing();
        }
		[ShellMethod("Rotates the named sprite by changing it's current rotation by the amount specified in <b>AmountOfChange</b>, which is in degrees")]
		public void RotateSpriteBy(string SpriteName, float AmountOfChange)
		{
            this.canvas1.Surface.RotateSpriteBy(SpriteName, AmountOfChange);
            this.YieldProcessing();
        }

		[ShellMethod("Causes the named sprite to no longer be visible")]
		public void HideSprite(string SpriteName)
		{
			this.canvas1.Surface.HideSprite( SpriteName );
            this.YieldProcessing();
        }
		[ShellMethod("Returns the X position of the named sprite's upper-left corner")]
		public int GetSpriteLeft(string SpriteName)
		{
			// The position is taken from the surface as it stands, which is not necessarily the
			// last position that has been drawn.
			return this.canvas1.Surface.GetSpriteX( SpriteName );
		}
		[ShellMethod("Returns the Y position of the named sprite's upper-left corner")]
		public int GetSpriteTop(string SpriteName)
		{
			return this.canvas1.Surface.GetSpriteY( SpriteName );
		}
		[ShellMethod("Returns the current width of the named sprite's bounding box")]
		public int GetSpriteWidth(string SpriteName)
		{
			return this.canvas1.Surface.GetSpriteWidth( SpriteName );
		}
		[ShellMethod("Returns the current height of the named sprite's bounding box")]
		public int GetSpriteHeight(string SpriteName)
		{
			return this.canvas1.Surface.GetSpriteHeight( SpriteName );
		}
		[ShellMethod("Moves the named sprite by adding <b>AmountX</b> to the sprite's current <b>X</b> value, and adding <b>AmountY</b> to the sprite's current <b>Y</b> value.")]
		public void MoveSpriteByAmount(string SpriteName, int AmountX, int AmountY)
		{
			this.canvas1.Surface.MoveSpriteBy( SpriteName, AmountX, AmountY );
            this.YieldProcessing();
        }

        // This method is obsolete, and should be deleted
        [ShellMethod("Moves the named sprite by adding <b>DeltaX</b> to the sprite's current <b>X</b> value, and adding <b>DeltaY</b> to the sprite's current <b>Y</b> value.")]
        [Obsolete( "The MoveSpriteBy method is obsolete, and should be replaced by MoveSpriteByAmount()", false )]
        public void MoveSpriteBy(string SpriteName, int DeltaX, int DeltaY)
        {
            this.canvas1.Surface.MoveSpriteBy(SpriteName, DeltaX, DeltaY);
            this.YieldProcessing();
        }
		[ShellMethod("Moves the named sprite so that it's upper-left corner will be at <b>(x,y)</b>")]
		public void MoveSpriteToPoint(string SpriteName, int X, int Y)
		{
			// Moves the sprite to an absolute position. MoveSpriteByAmount moves it relative to
			// where it already is.
			this.canvas1.Surface.SetSpritePosition( SpriteName, X, Y );
            this.YieldProcessing();
        }


        // This method is obsolete, and should be deleted
        [Obsolete( "The MoveSpriteTo method is obsolete, and should be replaced by MoveSpriteToPoint()", false )]
        [ShellMethod("Moves the named sprite so that it's upper-left corner will be at <b>(x,y)</b>")]
        public void MoveSpriteTo(string SpriteName, int x, int y)
		{
			this.canvas1.Surface.SetSpritePosition( SpriteName, x, y );

            this.YieldProcessing();
		}
		[ShellMethod("Sets how transparent the named sprite is.  An <b>OpacityPercent</b> of 100 means that the sprite is fully visible, and a value of 0 means that it is completely invisible")]
		public void SetSpriteOpacity(string SpriteName, int OpacityPercent)
		{
			// The range is inclusive, so 0 and 100 are accepted and 101 throws.
			if( (OpacityPercent < 0) || (OpacityPercent > 100) )
				throw new Exception( Localizer.GetString( "Error.SetSpriteOpacity", "Opacity must be a whole number between 0 and 100 (percent)" ) );


			// The percent is turned into a fraction between 0 and 1 before it goes to the surface,
			// so 50 becomes 0.5.
			this.canvas1.Surface.SetSpriteOpacity(SpriteName, OpacityPercent / 100.0f);

            this.YieldProcessing();
        }
		[ShellMethod("Causes the running KPL program to wait for <b>Milliseconds</b> milliseconds.")]
		public void Delay(int Milliseconds)
		{
			// Draws first so that everything done before the pause is on screen while the program
			// waits.
			this.RefreshScreen();

			// Create the stopping time
			int StopTime = System.Environment.TickCount + Milliseconds;
				
			// If we surpass the time, give up.
			while (System.Environment.TickCount < StopTime)
			{
				// Errors raised by handlers that run during the pumping are swallowed, so the wait
				// always lasts its full length. Keys typed during the delay are thrown away, so
				// GetKey afterwards does not see them.
				try
				{
					// This is critical, as it lets the foreign window process commands.
					// This can cause all sorts of trickiness with recursive calls (Delay,
					// and then the delay function gets called again by the button)
					// but if we don't yield we won't be able to shut the window down
					// without the whole thing crashing.
					Application.DoEvents();

					// And clear the message queues since we may have dispatched new ones.
					KeysPressed.Clear();
				}
				catch (System.Exception)
				{
				}
			}
		}

		[ShellMethod("Returns <b>True</b> if the named key is currently being pressed by the user.<br/>For example, <b>IsKeyDown( \"Right\" )</b> will return <b>True</b> if the user is pressing the right arrow key")]
		public bool IsKeyDown( string Key )
		{
            // Key states are reported only while this window or the editor is in front, so keys
            // pressed in other programs give false.
            IntPtr handle = NativeMethods.GetForegroundWindow();
            if ( (handle != this.Handle) && 
                (handle != this.Owner.Handle) )
            {
                return false;
            }

            System.Windows.Forms.Keys k = Keys.Enter;  // Forces it to be defined
			try
			{
				// The name is matched case-insensitively against the Keys enum, so "right" means
				// the right arrow and "a" means the A key. An unknown name throws a localized
				// error that quotes it.
				k = (System.Windows.Forms.Keys)System.Enum.Parse( typeof(Keys), Key, true );
			}
			catch (System.Exception)
			{
                string message = Localizer.GetString( "Error.KeyNotDefined", "{0} is not a recognized name for a key" );
				throw new System.Exception( String.Format( message, Key ) );
			}

            // GetAsyncKeyState sets the high bit while the key is held down, which makes the short
            // negative; that is what State < 0 tests.
            short State = GetAsyncKeyState( k );
            this.YieldProcessing();
			
			return (State < 0);
		}
		/// <summary>
		/// Holds characters queued by Shell_KeyPress and arrow-key names queued by Shell_KeyDown,
		/// oldest first. GetKey returns either kind through ToString. A new queue is created at
		/// every Run, and closing sets it to null.
		/// </summary>
		private Queue KeysPressed;
        [ShellMethod("Returns the last key that the user pressed, or an empty string (\"\") if no key has been pressed.")]
        public string GetKey()
        {
            // Pumps messages first so that keys already waiting in the message queue reach
            // KeysPressed before it is read.
            Application.DoEvents();

            this.YieldProcessing();


            // Each call takes one key, so keys typed faster than the program asks for them wait
            // their turn in order.
            if ( KeysPressed.Count == 0 )
                return "";
            else
                return KeysPressed.Dequeue().ToString();
        }


        [ShellMethod("Displays the string value stored in <b>Text</b> in the status bar at the bottom of the running program's window")]
        public void Status( string Text )
        {
            // The text is shown in the canvas's status bar, not on the drawing surface itself.
            this.canvas1.SetStatusText( Text );
            this.YieldProcessing();
        }
        [ShellMethod("")]
        public void SetFont(string FontName, int Size, bool Bold, bool Italic, bool Underline)
		{
			this.canvas1.Surface.SetFont( FontName, Size, Bold, Italic, Underline );
		}

		[ShellMethod("")]
		public void SetSpriteClip(int X, int Y, int Width, int Height)
		{
            this.canvas1.Surface.SetClipRect(X, Y, Width, Height);
		}

		[ShellMethod("")]
		public void Print(string Text)
		{
            // The only difference from PrintLine is the false passed here in place of true.
            this.canvas1.Surface.WriteText(Text, false);
            this.YieldProcessing();
        }
		[ShellMethod("")]
		public void PrintInRect(string Text, int X, int Y, int Width, int Height)
		{
			this.canvas1.Surface.DrawText( Text, X, Y, Width, Height );
            this.YieldProcessing();
        }
		[ShellMethod("")]
		public void PrintLine(string Text)
		{
            this.canvas1.Surface.WriteText(Text.ToString(), true);
            this.YieldProcessing();
        }
        [ShellMethod("")]
        public void Pen(bool IsPenDown)
        {
            if (IsPenDown == true)
                this.canvas1.Surface.PenDown();
            else
                this.canvas1.Surface.PenUp();
        }
		[ShellMethod("Returns a random Integer (whole) number in the range from <b>MinValue</b> to <b>MaxValue</b>, inclusive.<br/>For example: <b>Random( 1, 10 )</b> returns a random number between 1 and 10.")]
		public int Random(int MinValue, int MaxValue)
		{
			// Random.Next excludes its upper bound, so 1 is added to make MaxValue reachable:
			// Random(1, 10) calls Next(1, 11) and can return 10.
			return this.RandomGenerator.Next( MinValue, MaxValue + 1 );
        }
		[ShellMethod("")]
		public void ColorRGB(int Red, int Green, int Blue)
		{
            // Each component is clamped into 0 to 255 before the color is built, so 300 becomes
            // 255 and -5 becomes 0. ClearRectRGB throws on the same values.
            Color c = System.Drawing.Color.FromArgb( Math.Max( 0, Math.Min(Red, 255) ),
                Math.Max( 0, Math.Min(Green, 255) ),
                Math.Max( 0, Math.Min(Blue, 255) ) );	// Alpha channel is always full coverage
			this.canvas1.Surface.SetPenColor( c );
		}
		[ShellMethod("")]
		public void MoveBy(int x, int y)
		{
			// Hands the offset to the surface's relative line call, which works from its current
			// position.
			this.canvas1.Surface.DrawLineRelative( x, y );
            this.YieldProcessing();
        }
		[ShellMethod("")]
		public void MoveTo(int x, int y)
		{
			// Hands the target point to the surface's line-to call, which starts from its current
			// position.
			this.canvas1.Surface.DrawLineTo( x, y );
            this.YieldProcessing();
        }

		private Color FindColor( int ColorIndex )
		{
			// Valid indexes run from 0 to Count - 1, and the error message quotes that range. Each
			// entry in the table is cast to a Color.
			int MaxColorValue = ConstantExporter.ConstantValues.Count;
			if( (ColorIndex < 0) || (ColorIndex >= MaxColorValue) )
				throw new Exception( string.Format( Localizer.GetString( "Error.InvalidColorIndex", "The color value must be between {0} and {1}" ), 0, MaxColorValue-1 ) );

			return (System.Drawing.Color)ConstantExporter.ConstantValues[ColorIndex];
		}

		[ShellMethod("")]
		public void Color(int Color)
		{
			Color c = this.FindColor( Color );
			
			this.canvas1.Surface.SetPenColor( c );
		}
		[ShellMethod("")]
		public void Circle(int Size, bool Filled)
		{
			// A circle is an ellipse with equal width and height, so Size works as a diameter.
			this.Ellipse( Size, Size, Filled );
            this.YieldProcessing();
        }
		[ShellMethod("")]
		public void Ellipse(int Width, int Height, bool Filled)
		{
			// The ellipse is placed by the surface's current position, like Rectangle.
			this.canvas1.Surface.DrawEllipse( Width, Height, Filled );
            this.YieldProcessing();
        }
		[ShellMethod("")]
		public void PenWidth(int PenWidth)
		{
			this.canvas1.Surface.SetPenWidth( PenWidth );
		}

		[ShellMethod("")]
		public void Clear(int Color)
		{
            Color c = this.FindColor(Color);
            // Fills the whole canvas with the color from the table. Run uses the same surface call
            // with white at the start of every run.
            this.canvas1.Surface.ClearCanvas(c);
            
            this.YieldProcessing();
        }

        /// <summary>
        /// Counts refreshes across all instances; RefreshScreen sleeps for 1 ms on every tenth call
        /// and then sets this back to zero.
        /// </summary>
        private static int TotalNumberOfTimesRefreshIsCalled = 0;

        /// <summary>
        /// Yeild processing back to the operating system.
        /// </summary>
        private void YieldProcessing()
        {
            int Ticks = System.Environment.TickCount;
            IntPtr ActiveWindow = NativeMethods.GetForegroundWindow();
            
            
            // Yield system cycles so that the window may process
            // other activities on the message queue. We do not want
            // our foreign window to deadlock and hang.
            if ( ( ActiveWindow != this.Handle) &&
                 ( ActiveWindow != this.Owner.Handle) )
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(1);
            }

            // Update the screen when it is time.
            bool RedrawNow = false;
            
            // A full redraw happens only once the tick has reached NextYieldTime. For example,
            // after a refresh at tick 1000 the next one is due at 1040: a call at 1030 only
            // updates sprite state, while a call at 1045 redraws and moves the due time to about
            // 1085.
            if( Ticks >= NextYieldTime )
                RedrawNow = true;


            if (RedrawNow == true)
                this.RefreshScreen();
            else
                this.canvas1.Surface.UpdateAllSprites();
        }


        private void ScheduleNextRefresh()
        {
            // Called at the end of every RefreshScreen, so the 40 ms window is measured from the
            // last real redraw.
            NextYieldTime = System.Environment.TickCount + YieldTimeSpan;
        }



        /// <summary>
        /// Runs a program that has been plugged into the form.
        /// </summary>
        public static void RunProgram( System.CodeDom.CodeCompileUnit UserProgram, System.Windows.Forms.Form Parent )
        {
            // A second request while a runner window is open is ignored without any message.
            if (Shell._Instance != null)
                return;
            
            try
            {
                
                // The program's class is taken to be the first type in the first namespace of the
                // compiled unit.
                System.CodeDom.CodeTypeDeclaration CompilationUnit = UserProgram.Namespaces[0].Types[0];
                
                Shell sh = new Shell();
                Shell._Instance = sh;


                sh.UserProgram = UserProgram;
                sh.CompilationUnit = CompilationUnit;


                sh.Owner = Parent;
                // ShowDialog blocks until the window closes. The program itself starts from
                // Shell_Activated and runs inside this modal loop. A closed modal window is not
                // disposed by closing, so it is disposed here.
                sh.ShowDialog( Parent );
                sh.Dispose();

            }
            finally
            {
                // Cleared even when showing the window throws, so a later run can open a new
                // window.
                Shell._Instance = null;
            }
        }



        private object LoadUserProgram()
        {
            string[] RequiredAssemblies = new string[] { "System.Windows.Forms.Dll" };

            // Compiles the program tree and creates its class by its namespace and type name,
            // checked against IUserProgram. The shell is passed to the constructor and
            // System.Windows.Forms is referenced.
            object InstanceOfProgram = ScriptCompiler.CompileAndCreate( 
				this.UserProgram, typeof( KidsProgramming.Interpreter.IUserProgram ), this.UserProgram.Namespaces[0].Name + "." + this.UserProgram.Namespaces[0].Types[0].Name, 
				new object[] { this }, RequiredAssemblies );

            return InstanceOfProgram;
        }


        
        private void	Run()
        {
            // A run that is still going is stopped first, so restarting never leaves two
            // interpreters alive.
            if (IsProgramRunning == true)
                StopProgram();

            if (CompilationUnit == null)
                return;


            this.Refresh();

            // Clears the error left by the previous run, so a clean run reports none.
            SetPendingError( null );


            try
            {
                IsProgramRunning = true;
                PerformanceTimer.Reset();



                // The console is emptied, sized to cover the canvas, and sent behind the graphics,
                // so each run starts in graphics mode.
                this.Console.Reset();
                // Force it to the same size as the canvas
                this.Console.Size = this.canvas1.Size;
                this.HideConsole();




                // Ensure that we can get randomized values.
                this.RandomGenerator = new Random( (int)System.DateTime.Now.Ticks );


                // Resets the sprite engine, clears to white, removes every sprite and returns to
                // device coordinates, so nothing carries over from the previous run.
                this.canvas1.Surface.ResetSpriteEngine();
                // Fill the scene with background color
                this.canvas1.Surface.ClearCanvas( System.Drawing.Color.White );
                this.canvas1.Surface.ClearSprites();
                // Put us in standard KPL mode.
                this.SetDeviceCoordinates();


                // Fresh trace and key buffers for this run; the queue starts with room for 5
                // entries and grows as needed.
                this.TraceMessages = new System.Text.StringBuilder();


                this.KeysPressed = new Queue(5);

                // The stop button is enabled and the run button disabled while the program runs;
                // StopProgram swaps them back.
                this.tbStop.Enabled = true;
                this.tbRun.Enabled = false;

                this.Text = String.Format( Localizer.GetString( "Shell", "Kids Programming - Running Program {0}" ), System.IO.Path.GetFileName( this.OriginalProgramName ) );


                // RunMain blocks until the program finishes or is stopped. While it runs, window
                // events are handled only through the DoEvents calls inside RefreshScreen,
                // YieldProcessing, Delay and GetKey.
                this.interp = new Interpreter2( CompilationUnit, this );
                interp.RunMain();

                // A final redraw, so the last frame stays on screen, also after a Stop; a window
                // closed under the program has dropped its program and disposed its surface.
                if ( CompilationUnit != null )
                    RefreshScreen();
            }
            catch( System.Exception e )
            {
                string msg = e.Message;

                // If we're able to get location information, then jump to the
                // error location.
                SourceNode UserProgram = null;
                // Getting the location can itself fail, for example when StopProgram has already
                // set interp to null, so any failure here just leaves UserProgram null.
                try
                {
                    UserProgram = this.interp.CurrentParseNode;
                }
                catch (System.Exception)
                {}

                // With a known location the error is stored for the editor to show at that place,
                // and the window closes without a message box. The finally block below still runs
                // after this return.
                if( UserProgram != null)
				{
					SetPendingError( new NodeException( e.Message, UserProgram ) );
					Close();
					return;
				}

                // With no location the run is stopped and the message is shown in a box before the
                // window closes.
                this.StopProgram();


                System.Windows.Forms.MessageBox.Show( msg, Localizer.GetString( "RuntimeErrorCaption", "KPL Runtime Error" ) );
				Close();
				
            }
            finally
            {
                // Runs whichever way the program ended; StopProgram does nothing if the run has
                // already been stopped.
                this.StopProgram();
				ImageCache.ClearCache();
                System.GC.Collect();
            }



            // Reached only when the catch did not return early, and repaints the form in its
            // stopped state.
            this.Refresh();
		}

        /// <summary>
        /// True if a program is currently running
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return this.IsProgramRunning;
            }
        }
        
        public void	StopProgram()
        {

            // The lock stops this method and OnMouseEvent from interleaving. It does not block a
            // nested call on the UI thread, because a thread can enter a lock it already holds.
            lock (this)
            {
                // A window that is not running returns at once, so repeated stops do nothing.
                if (this.IsProgramRunning == false)
                    return;

                // The title changes to the stopped form, and the run button becomes pressable
                // again.
                this.Text = String.Format( Localizer.GetString( "Shell.ProgramStopped", "Stopped - {0}"), System.IO.Path.GetFileName( this.OriginalProgramName ) );

                this.tbStop.Enabled = false;
                this.tbRun.Enabled = true;

                if( interp != null )
                {
                    // Hide any modal input panel windows
                    if( this.IsConsoleVisible == true )
                        Console.HideInputPanel();


                    // The flag is cleared before the message pumps below, so any Run or stop
                    // reached through a pumped message sees the program as already stopped.
                    this.IsProgramRunning = false;
                    
                    
                    this.KeyDownEvent = "";
                    this.MouseEventName = "";

                    // Shut down dialog boxes that are running.  This must be done 
                    // before shutting down the interpreter below.
                    Application.DoEvents();

                    // Execution is ended before the interpreter is disposed; setting interp to
                    // null then makes mouse events ignored from here on.
                    this.interp.EndExecution();
                    this.interp.Dispose();
                    interp = null;
                    
                    // Must do this so that waiting dialog boxes can shut down
                    Application.DoEvents();
                }
            }
        }

        private	void	Shell_Load(object sender, System.EventArgs e)
		{
            // Sets the default 640 by 480 viewport before anything else; SetScreenSize relies on
            // Owner, which RunProgram has set by now.
            this.SetScreenSize( Shell.DEFAULT_WIDTH, Shell.DEFAULT_HEIGHT );

			try
            {
				// Localize the toolbar and the form's controls
                Localizer.LocalizeToolBar( this.toolBar1 );
                // Localization failures are ignored, so the window opens with its built-in texts
                // instead of failing.
                Localizer.LocalizeControls( this );
            }
            catch (System.Exception)
            {
            }

			// Find the name of the program running in my parent, so that I can
			// use it for later.
			DocumentTab ti = ((LicensedProduct)this.Owner).ActiveTab();
			// With no active tab the default title stays, and the console message handler is not
			// attached.
			if( ti == null )
				return;

			
            // The tab text becomes the program name used in this title and in the running and
            // stopped titles set later.
            OriginalProgramName = ti.TabText;
            this.Text = String.Format( Localizer.GetString( "Shell", "Kids Programming - Running Program {0}" ), System.IO.Path.GetFileName( this.OriginalProgramName ) );            

			// Attaches a console message handler, which does nothing with the message.
			this.Console.MessageWritten += new KidsProgramming.Graphics_Shell.Console.WriteHandler( Console_MessageWritten );
        }

		private void Shell_Activated(object sender, EventArgs e)
		{
			// Only start the program the first time the window is activated.
			if( IsInitialized == true )
				return;


			// Set before Run is posted, so further activations, such as returning from a message
			// box, do not start the program again.
			IsInitialized = true;

			toolBar1.Focus();
			
			// Posting Run lets this event return first, so the window finishes showing before the
			// program starts to keep the UI thread busy.
			this.BeginInvoke( new System.Windows.Forms.MethodInvoker( this.Run ) );
		}
        
        private	void	ButtonClickCore(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			switch ( e.Button.Tag.ToString() )
			{
				case "tbRun":
					this.Run();
					break;
				case "tbStop":
					this.StopProgram();
					break;
				case "tbClose":
					this.StopProgram();
					this.Close();
					break;
				case "tbViewTrace":
                    DebugMessagesForm.ShowTrace( this.TraceMessages.ToString() );
					break;
				case "tbPrint":
                    this.canvas1.Surface.PrintCanvas();
					break;
			}


		}


        private void	Shell_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Cleared so that a window shown again would start its program on the next activation.
			this.IsInitialized = false;

			if (CompilationUnit != null)
			{
				// Stops the program and drops the program tree, so a stray Run after this returns
				// at once.
				StopProgram();
                
                this.UserProgram = null;
				this.CompilationUnit = null;
            }

            // Disposes an interpreter that StopProgram did not release, for example when the flag
            // had already been cleared.
            if ( interp != null )
            {
                interp.Dispose();
                interp = null;
            }
				
			// Clean up.
            if ( TraceMessages != null )
            {
                TraceMessages = null;
            }
            // The queue is set to null, so key handlers must not run after closing; the drawing
            // surface is disposed last.
            if ( KeysPressed != null )
            {
                KeysPressed.Clear();
                KeysPressed = null;
            }
            this.canvas1.Surface.Dispose();
		}

        private void Shell_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            // A registered key handler gets the typed character and three false flags. These match
            // the key, Alt, Ctrl and Shift shape that Shell_KeyDown sends for special keys.
            if ( KeyDownEvent != "" )
            {
                ArrayList AdditionalKeysPressed = new ArrayList();
                AdditionalKeysPressed.Add( e.KeyChar.ToString() );
                AdditionalKeysPressed.Add( false );
                AdditionalKeysPressed.Add( false );
                AdditionalKeysPressed.Add( false );

                this.interp.CallMethod( this.KeyDownEvent, AdditionalKeysPressed );
            }

			// Every typed character is also queued for GetKey, as a char rather than a string.
			this.KeysPressed.Enqueue( e.KeyChar );
		}

        
        private void Shell_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Keys that arrive before the window is shown, or after it is hidden, are ignored.
            if( this.Visible == false)
                return;


			if( this.IsConsoleVisible == true )
			{
				// While the console is on top and has focus, its own typing handling gets the keys
				// and nothing here reacts to them.
				if( Console.Focused == true )
					return;
			}

			if ( this.KeyDownEvent != "" )
            {
                // Key names longer than one letter, such as "Left", "F1", "Enter" or "D1", are
                // sent as special keys with their modifier flags. Single letters like "A" are left
                // for Shell_KeyPress, which sends the typed character instead.
                if (e.KeyCode.ToString().Length > 1)
                {
                    // This is a special key, not a typical alphanumeric key
                    ArrayList AdditionalKeysPressed = new ArrayList();
                    AdditionalKeysPressed.Add(e.KeyCode.ToString());
                    AdditionalKeysPressed.Add(e.Alt);
                    AdditionalKeysPressed.Add(e.Control);
                    AdditionalKeysPressed.Add(e.Shift);

                    this.interp.CallMethod(this.KeyDownEvent, AdditionalKeysPressed);
                }
            }



            // Add arrow keys to the keyboard queue
            Keys[] ValidKeys = new Keys[] { Keys.Up, Keys.Down, Keys.Left, Keys.Right };
            // Arrow keys produce no KeyPress event, so their names are queued here for GetKey;
            // other keys reach the queue through Shell_KeyPress.
            foreach( Keys k in ValidKeys)
            {
                if (e.KeyCode == k)
                {
                    this.KeysPressed.Enqueue(e.KeyCode.ToString());
                }
            }

            
            // Marking every key as handled keeps the form and toolbar from acting on the keys
            // meant for the program.
            e.Handled = true;
        }
        private void OnMouseEvent( string EventName, System.Windows.Forms.MouseEventArgs e)
        {
            try
            {
                // The lock keeps a mouse handler from starting while StopProgram is tearing the
                // interpreter down.
                lock (this)
                {
                    // If there is no interpreter, then don't send any events.
                    if (this.interp == null)
                        return;



					// If the user has not specified a response function, we do not need to make
					// the recursive call.
                    if (this.MouseEventName == "")
                        return;


                    // The left button is reported as 1, the right as 2, and any other button, or
                    // none during a move, as 0.
                    int mb = 0;
                    if (e.Button == MouseButtons.Left)
                        mb = 1;
                    else
                        if (e.Button == MouseButtons.Right)
                        mb = 2;

                    ArrayList AdditionalParameters = new ArrayList();
                    AdditionalParameters.Add(EventName);
                    // Coordinates are made relative to the surface origin, a flipped axis mirrored
                    // as the drawing calls do. With the algebra origin at (320,240), a click at
                    // pixel (330,200) is reported as (10,40).
                    Point p = this.canvas1.Surface.GetLogicalPoint(e.X, e.Y);
                    AdditionalParameters.Add(p.X);
					AdditionalParameters.Add(p.Y);
                    AdditionalParameters.Add(mb);

                    // The handler receives the event name, x, y and button, in that order.
                    this.interp.CallMethod( this.MouseEventName, AdditionalParameters );
                }
            }
            catch (ExecutionStoppedException)
            { }
        }
        private void canvas1_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Mouse moves are reported with the event name "Move", with no check on whether a
            // button is held.
            this.OnMouseEvent( "Move", e );
        }

        private void canvas1_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            this.OnMouseEvent( "ButtonDown", e );
        }
        private void canvas1_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
			this.OnMouseEvent( "ButtonUp", e );
		}
        private void	tbRun_ButtonClick(object sender, System.EventArgs e)
		{
            ((LicensedProduct)this.Owner).ClearTrace();
            ((LicensedProduct)this.Owner).BuildMessage( String.Format( Localizer.GetString( "Message.RunningProgram", "Running program {0}"), System.IO.Path.GetFileName(OriginalProgramName) ) );
			// The editor's trace is cleared and a running message is posted there; Run is then
			// posted so this click handler returns before the program starts.
			this.BeginInvoke( new System.Windows.Forms.MethodInvoker( this.Run ) );
		}

		private void	tbStop_ButtonClick(object sender, System.EventArgs e)
		{
            // Stops the program but keeps the window open, so the run button can start it again.
            this.StopProgram();
		}

		private void	tbCloseClick(object sender, System.EventArgs e)
		{
			if ( IsProgramRunning == true )
            {

				// When a program is running, a second Close is posted to the message queue, so the
				// window also closes once the running program's call stack has returned after the
				// stop. It is posted after the stop, whose message pumping would otherwise run it
				// before the interpreter is ended.
				StopProgram();
				
				this.BeginInvoke( new System.Windows.Forms.MethodInvoker( this.Close ) );
			}
			
			Close();
		}

		private void	tbViewTrace_ButtonClick(object sender, System.EventArgs e)
		{
            // Shows only this run's trace text.
            DebugMessagesForm.ShowTrace( this.TraceMessages.ToString() );
		}

		private void	tbPrint_ButtonClick(object sender, System.EventArgs e)
		{
            // Prints whichever view is on top: the graphics canvas, or the console text when the
            // console covers it.
            if( IsConsoleVisible == false )                 // Print Graphics
            {
                this.canvas1.Surface.PrintCanvas();
            }
            else
                this.Console.Print();                       // Or text
        }

        private void Console_MessageWritten(object sender, string Message)
        {
        }

        /// <summary>
        /// Set by SetAlgebraCoordinates and cleared by SetDeviceCoordinates; Maximize and
        /// SetScreenSize read it to decide whether to re-centre the origin after a resize.
        /// </summary>
        private bool IsAlgebraicCoordinates = false;

        /// <summary>
        /// The default height of the program screen
        /// </summary>
        private const int DEFAULT_HEIGHT = 480;

        /// <summary>
        /// The default width of the program screen
        /// </summary>
        private const int DEFAULT_WIDTH = 640;
    }
}
