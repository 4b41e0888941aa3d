/*
 * Runs KPL programs in the run window (Shell) opened from a main window and checks what reaches
 * the canvas, the console and the message list. Run writes the program to a temporary file, opens
 * it, compiles it and hands it to Shell.RunProgram. A WinForms timer calls the test's inWindow
 * callback every 100 ms, so each test steers the running window from that callback. The helpers
 * reach the Shell's private trace buffer, canvas, toolbar and back-buffer device context by
 * reflection. The collection below runs these tests one at a time.
 */
using System;
using System.CodeDom;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using KidsProgramming;
using Xunit;

/// <summary>
/// Run windows need the UI to themselves: this collection runs after the others, alone.
/// </summary>
[CollectionDefinition("RunWindow", DisableParallelization = true)]
public class RunWindowCollection {
}

/// <summary>
/// Joins the RunWindow collection, whose tests are not run in parallel with each other.
/// </summary>
[Collection("RunWindow")]
public class RunWindowTests {
	/// <summary>
	/// Reflection flags for the private instance members of Shell, the console and the panels.
	/// </summary>
	private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

	/// <summary>
	/// Looks the field up on the object's runtime type by name, so the field must be declared on
	/// that type.
	/// </summary>
	internal static object Field(object owner, string name) {
		return owner.GetType().GetField(name, Private).GetValue(owner);
	}

	/// <summary>
	/// True once the program's run has ended (Run sets up the trace before it starts).
	/// </summary>
	internal static bool Ended(Shell shell) {
		return Field(shell, "TraceMessages") != null && !shell.IsRunning;
	}

	internal static GraphicsPanel Surface(Shell shell) {
		// The canvas control wraps the GraphicsPanel that programs draw on.
		return ((RulerCanvas)Field(shell, "canvas1")).Surface;
	}

	/// <summary>
	/// Indexes the items of the ToolStrip that is the first child of the toolbar control; the tests
	/// use 0, 1, 2 and 3.
	/// </summary>
	internal static void Click(Shell shell, int button) {
		((ToolStrip)((Control)Field(shell, "toolBar1")).Controls[0]).Items[button].PerformClick();
	}

	/// <summary>
	/// ARGB of a pixel of the canvas as last rendered, sprites included.
	/// </summary>
	internal static int Pixel(Shell shell, int x, int y) {
		GraphicsPanel panel = Surface(shell);
		// Pending drawing and sprites are first rendered into the buffer, so the pixel read
		// reflects everything drawn so far.
		panel.RenderDirtyRegions();
		using (Bitmap pixels = new Bitmap(1, 1, PixelFormat.Format32bppPArgb)) {
			using (Graphics graphics = Graphics.FromImage(pixels)) {
				IntPtr hdc = graphics.GetHdc();
				// Copies the single pixel at (x, y) of the panel's buffer into the 1x1 bitmap.
				NativeMethods.BitBlt(hdc, 0, 0, 1, 1, (IntPtr)Field(panel, "grfxBuffHdc"), x, y, 0xCC0020);
				graphics.ReleaseHdc(hdc);
			}
			return pixels.GetPixel(0, 0).ToArgb();
		}
	}

	/// <summary>
	/// Opens the program in a main window and runs it in the run window. inWindow is called every
	/// 100 ms while the run window is open and closes it by returning true; windows left open after
	/// 20 s are closed and fail the test. Returns the main window's messages, one "|" after each.
	/// </summary>
	internal static string Run(string program, Func<Shell, bool> inWindow) {
		// A fresh temporary file per run; its path and name are later replaced by "P" in the
		// returned messages.
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".kpl");
		File.WriteAllText(path, "Program P\r\n" + program + "End Program\r\n");
		using (LicensedProduct form = new LicensedProduct()) {
			form.Show();
			form.OpenDocument(path);
			CodeCompileUnit unit = ProgramCompiler.Compile(path, File.ReadAllText(path));
			// The deadline is checked only on ticks that find a run window open.
			DateTime end = DateTime.Now.AddSeconds(20);
			bool timedOut = false;
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate {
				// Instance is null before the run window appears, so those ticks do nothing.
				Shell shell = Shell.Instance;
				if (shell != null && DateTime.Now > end) {
					timedOut = true;
					// Closes every open form but the main window, including stray message boxes,
					// so RunProgram can return and the test fail on timedOut.
					foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) {
						open.Close();
					}
				} else if (shell != null && inWindow(shell)) {
					shell.Close();
				}
			};
			timer.Start();
			// Clears any error left pending by an earlier test, so each test sees only its own.
			Shell.SetPendingError(null);
			// The test expects this to return once the run window has closed, with the timer's
			// ticks handled while the program runs.
			Shell.RunProgram(unit, form);
			timer.Dispose();
			Assert.False(timedOut);
			return string.Concat(form.messageList.Items.Cast<object>().Select(m => m.ToString().Replace(path, "P").Replace(Path.GetFileName(path), "P") + "|"));
		}
	}

	[Fact]
	public void DrawingReachesTheCanvas() {
		int center = 0;
		// The filled 20x20 rectangle from (10,10) covers (20,20) but not (35,20). After
		// SetAlgebraCoordinates, point (0.0, 0.0) is drawn at the centre of the screen.
		Run("Method Main()\r\n  Color(Red)\r\n  MoveTo(10, 10)\r\n  Rectangle(20, 20, True)\r\n  SetAlgebraCoordinates()\r\n  Color(Blue)\r\n  PutPixel(0.0, 0.0)\r\nEnd Method\r\n", delegate(Shell shell) {
			if (!Ended(shell)) {
				return false;
			}
			Assert.Equal(Color.Red.ToArgb(), Pixel(shell, 20, 20));
			Assert.Equal(Color.White.ToArgb(), Pixel(shell, 35, 20));
			center = Pixel(shell, shell.ScreenWidth() / 2, shell.ScreenHeight() / 2);
			return true;
		});
		Assert.Equal(Color.Blue.ToArgb(), center);
	}

	/// <summary>
	/// The default screen and SetScreenSize give the size asked for, all of it on the canvas.
	/// </summary>
	[Fact]
	public void ScreenHasTheSizeAsked() {
		Size canvas = Size.Empty;
		string messages = Run("Method Main()\r\n  Trace(ScreenWidth() + \"x\" + ScreenHeight())\r\n  SetScreenSize(400, 300)\r\n  Trace(ScreenWidth() + \"x\" + ScreenHeight())\r\nEnd Method\r\n", delegate(Shell shell) {
			canvas = Surface(shell).ClientSize;
			return Ended(shell);
		});
		Assert.Equal("P Line 3 - 640x480|P Line 5 - 400x300|", messages);
		Assert.Equal(new Size(400, 300), canvas);
	}

	/// <summary>
	/// A 40-wide tile over 50 pixels fills them and stops there.
	/// </summary>
	[Fact]
	public void TilesStayInsideTheirArea() {
		using (Bitmap tile = new Bitmap(40, 40)) {
			using (Graphics graphics = Graphics.FromImage(tile)) {
				graphics.Clear(Color.Blue);
			}
			Directory.CreateDirectory(AppEnvironment.ImagesDirectory);
			tile.Save(Path.Combine(AppEnvironment.ImagesDirectory, "tile.png"), ImageFormat.Png);
		}
		int[] pixels = null;
		// The tile is placed at 0,0 with an area of 50x50. (45,45) lies in the second, cut-off
		// copy of the 40-wide tile and is blue. (55,10) and (10,55) lie outside the area and keep
		// the red fill.
		Run("Method Main()\r\n  Color(Red)\r\n  Rectangle(100, 100, True)\r\n  TileBitmap(\"tile.png\", 0, 0, 50, 50, 0, 0)\r\nEnd Method\r\n", delegate(Shell shell) {
			if (!Ended(shell)) {
				return false;
			}
			// Marks the whole surface for rendering, so the pixels read come from a full render.
			Surface(shell).MarkFullyDirty();
			pixels = new int[] { Pixel(shell, 45, 45), Pixel(shell, 55, 10), Pixel(shell, 10, 55) };
			return true;
		});
		Assert.Equal(new int[] { Color.Blue.ToArgb(), Color.Red.ToArgb(), Color.Red.ToArgb() }, pixels);
	}

	/// <summary>
	/// Shows a GraphicsPanel in a form for the drawing, then closes it.
	/// </summary>
	private static void Shown(Action<GraphicsPanel> drawing) {
		using (Form form = new Form()) {
			// Not docked, so the panel keeps its default size in the form.
			GraphicsPanel panel = new GraphicsPanel();
			form.Controls.Add(panel);
			form.Show();
			Application.DoEvents();
			drawing(panel);
		}
	}

	/// <summary>
	/// Rectangles queued from another thread while the panel renders neither break the render nor
	/// the queueing.
	/// </summary>
	[Fact]
	public void QueueingWhileRenderingIsSafe() {
		Shown(delegate(GraphicsPanel panel) {
			bool done = false;
			Exception error = null;
			System.Threading.Thread other = new System.Threading.Thread(delegate() {
				try {
					for (int i = 0; !done; i++) {
						// Queues 1x1 rectangles at x = 0, 2, ..., 598 in turn, as fast as
						// possible, until done is set.
						panel.InvalidateRegion(new Rectangle(i % 300 * 2, 0, 1, 1));
					}
				} catch (Exception e) {
					error = e;
				}
			});
			other.Start();
			try {
				for (DateTime end = DateTime.Now.AddSeconds(1); DateTime.Now < end; ) {
					// Renders repeatedly for one second on the test thread while the other thread
					// queues.
					panel.RenderDirtyRegions();
				}
			} finally {
				// Set in finally so the other thread stops and is joined even when a render
				// throws; an exception on that thread is kept and checked after.
				done = true;
				other.Join();
			}
			Assert.Null(error);
		});
	}

	[Fact]
	public void ConsoleEchoesTypedInputWithoutItsMarkup() {
		string text = null;
		Run("Method Main()\r\n  Var name As String\r\n  name = ConsoleReadLine(\"Name? \", True)\r\n  ConsoleWriteLine(\"Hi <b>\" + name + \"</b>!\")\r\nEnd Method\r\n", delegate(Shell shell) {
			Control console = (Control)Field(shell, "Console");
			TextBox input = (TextBox)Field(console, "txtInput");
			// Types "Ann" and presses Enter whenever the input box is shown and the program is
			// still running.
			if (input.Visible && !Ended(shell)) {
				input.Text = "Ann";
				((Button)Field(console, "cmdEnter")).PerformClick();
			}
			if (Ended(shell)) {
				text = ((RichTextBox)Field(console, "Messages")).Text;
				return true;
			}
			return false;
		});
		// The prompt and the typed name share one line, and the "<b>" markup does not appear in
		// the console's text.
		Assert.Equal("Name? Ann\nHi Ann!\n", text.Replace("\r\n", "\n"));
	}

	[Fact]
	public void ErrorWithAPlaceClosesTheWindowAndIsPending() {
		Run("Method Main()\r\n  Var x As Int = 0\r\n  x = 10 / x\r\nEnd Method\r\n", shell => false);
		Assert.Equal(4, Shell.GetPendingError().Line);
	}

	[Fact]
	public void ErrorWithoutAPlaceShowsAMessageBox() {
		string caption = null;
		// The failing division is in a global initialiser, outside any method. The callback closes
		// the message box that appears and records its caption.
		Run("Var Zero As Int = 0\r\nVar Bad As Int = 1 / Zero\r\nMethod Main()\r\nEnd Method\r\n", delegate(Shell shell) {
			Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is Shell) && !(f is LicensedProduct));
			if (box != null) {
				caption = box.Text;
				box.Close();
			}
			return false;
		});
		Assert.Equal("KPL Runtime Error", caption);
		Assert.Null(Shell.GetPendingError());
	}

	/// <summary>
	/// Stop, run again, the trace window and closing while the program runs.
	/// </summary>
	[Fact]
	public void ToolbarStopsRunsAgainShowsTraceAndCloses() {
		// Step 0 clicks button 1 until the program has ended. Step 1 clicks button 3, reads and
		// closes the trace window, then clicks button 0. Step 2 clicks button 2 once the program
		// runs again.
		int step = 0;
		string trace = null;
		string messages = Run("Method Main()\r\n  Trace(\"start\")\r\n  While True\r\n    RefreshScreen()\r\n  End While\r\nEnd Method\r\n", delegate(Shell shell) {
			if (step == 0 && shell.IsRunning) {
				Click(shell, 1);
				step = Ended(shell) ? 1 : 0;
			} else if (step == 1) {
				Click(shell, 3);
				Form traceWindow = Application.OpenForms.OfType<DebugMessagesForm>().Single();
				trace = traceWindow.Controls[0].Text;
				traceWindow.Close();
				Click(shell, 0);
				step = 2;
			} else if (step == 2 && shell.IsRunning) {
				Click(shell, 2);
				step = 3;
			}
			return false;
		});
		Assert.Equal("start\r\n", trace);
		Assert.Equal("Running program P|P Line 3 - start|", messages);
		Assert.Null(Shell.GetPendingError());
	}

	[Fact]
	public void KeysMouseAndSoundReachTheProgram() {
		int step = 0;
		string messages = Run("Var Clicked As String = \"\"\r\nMethod OnMouse(kind As String, x As Int, y As Int, button As Int)\r\n  Clicked = kind + \" \" + x + \",\" + y + \" \" + button\r\nEnd Method\r\nMethod Main()\r\n  Var key As String = \"\"\r\n  SetMouseEvent(\"OnMouse\")\r\n  PlaySound(\"none.wav\")\r\n  While key = \"\"\r\n    key = GetKey()\r\n  End While\r\n  While Clicked = \"\"\r\n    RefreshScreen()\r\n  End While\r\n  Trace(key + \" \" + Clicked)\r\nEnd Method\r\n", delegate(Shell shell) {
			if (shell.IsRunning && step == 0) {
				// The key and mouse handlers are called directly by reflection, as the form would
				// call them; the right button arrives in the program as 2 and the click as
				// "ButtonDown 30,40".
				typeof(Shell).GetMethod("Shell_KeyPress", Private).Invoke(shell, new object[] { shell, new KeyPressEventArgs('q') });
				typeof(Shell).GetMethod("canvas1_MouseDown", Private).Invoke(shell, new object[] { shell, new MouseEventArgs(MouseButtons.Right, 1, 30, 40, 0) });
				step = 1;
			}
			return Ended(shell);
		});
		Assert.EndsWith("- q ButtonDown 30,40 2|", messages);
	}

	[Fact]
	public void MouseArrivesInAlgebraCoordinates() {
		string messages = Run("Var At As String = \"\"\r\nMethod OnMouse(kind As String, x As Int, y As Int, button As Int)\r\n  At = x + \",\" + y\r\nEnd Method\r\nMethod Main()\r\n  SetAlgebraCoordinates()\r\n  Color(Red)\r\n  PutPixel(100.0, 100.0)\r\n  SetMouseEvent(\"OnMouse\")\r\n  While At = \"\"\r\n    RefreshScreen()\r\n  End While\r\n  Trace(At)\r\nEnd Method\r\n", delegate(Shell shell) {
			// With algebra coordinates the point (100,100) sits 100 pixels right of and 100 pixels
			// above the screen centre.
			int x = shell.ScreenWidth() / 2 + 100, y = shell.ScreenHeight() / 2 - 100;
			// Clicks only once the red pixel shows at that spot, so algebra coordinates are
			// already in force when the click arrives.
			if (shell.IsRunning && Pixel(shell, x, y) == Color.Red.ToArgb()) {
				typeof(Shell).GetMethod("canvas1_MouseDown", Private).Invoke(shell, new object[] { shell, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
			}
			return Ended(shell);
		});
		Assert.EndsWith("- 100,100|", messages);
	}
}
