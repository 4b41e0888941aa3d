using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class NativeTests {
	private static readonly int Red = Color.Red.ToArgb(), Blue = Color.Blue.ToArgb(), White = Color.White.ToArgb();

	/// <summary>
	/// Shows a GraphicsPanel in a form, draws on it and returns the top-left 100x100 pixels of its
	/// background buffer; closing the form then frees the panel's device contexts.
	/// </summary>
	private static Bitmap Draw(Action<GraphicsPanel> drawing) {
		using (Form form = new Form()) {
			GraphicsPanel panel = new GraphicsPanel();
			panel.Dock = DockStyle.Fill;
			form.Controls.Add(panel);
			form.Show();
			Application.DoEvents();
			drawing(panel);
			panel.RenderDirtyRegions();
			IntPtr buffer = (IntPtr)typeof(GraphicsPanel).GetField("grfxOffHdc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
			Bitmap pixels = new Bitmap(100, 100, PixelFormat.Format32bppPArgb);
			using (Graphics graphics = Graphics.FromImage(pixels)) {
				IntPtr hdc = graphics.GetHdc();
				NativeMethods.BitBlt(hdc, 0, 0, 100, 100, buffer, 0, 0, 0xCC0020);
				graphics.ReleaseHdc(hdc);
			}
			return pixels;
		}
	}

	[Fact]
	public void PenDrawingReachesTheBuffer() {
		using (Bitmap pixels = Draw(delegate(GraphicsPanel panel) {
			panel.SetPenColor(Color.Red);
			panel.DrawSegment(0, 5, 50, 5);
			panel.PenUp();
			panel.DrawLineTo(20, 20);
			panel.DrawRectangle(30, 30, true);
			panel.SetPenColor(Color.Blue);
			panel.DrawPoint(70, 70);
		})) {
			Assert.Equal(Red, pixels.GetPixel(25, 5).ToArgb());
			Assert.Equal(Red, pixels.GetPixel(35, 35).ToArgb());
			Assert.Equal(White, pixels.GetPixel(60, 35).ToArgb());
			Assert.Equal(Blue, pixels.GetPixel(70, 70).ToArgb());
			Assert.Equal(White, pixels.GetPixel(71, 70).ToArgb());
		}
	}

	/// <summary>
	/// Copies onto an overlapping area must carry the old pixels, not the ones just written: the
	/// right and downward moves are the ones a plain in-place copy smears.
	/// </summary>
	[Fact]
	public void CopyRectAndScrollMoveOverlappingAreas() {
		using (Bitmap pixels = Draw(delegate(GraphicsPanel panel) {
			panel.FillBufferRectangle(10, 10, 10, 10, Color.Red);
			panel.MoveBufferRegion(10, 10, 30, 10, 15, 10);
			panel.FillBufferRectangle(60, 50, 10, 10, Color.Blue);
			panel.ShiftBufferRegion(50, 40, 30, 40, 0, 5);
		})) {
			Assert.Equal(Red, pixels.GetPixel(12, 15).ToArgb());
			Assert.Equal(Red, pixels.GetPixel(22, 15).ToArgb());
			Assert.Equal(White, pixels.GetPixel(30, 15).ToArgb());
			Assert.Equal(White, pixels.GetPixel(65, 52).ToArgb());
			Assert.Equal(Blue, pixels.GetPixel(65, 62).ToArgb());
			Assert.Equal(White, pixels.GetPixel(65, 70).ToArgb());
		}
	}

	[Fact]
	public void PerformanceTimerCountsSeconds() {
		PerformanceTimer.Reset();
		Thread.Sleep(100);
		Assert.InRange(PerformanceTimer.Elapsed, 0.09, 1.0);
	}

	[Fact]
	public void ProtectedTextComesBackOnlyWithItsEntropy() {
		DataProtector protector = new DataProtector(DataProtector.Store.UserStore);
		string stored = protector.EncryptWithEntropy("WorkingDirectory=/home/pupil", "settings");
		Assert.Equal("WorkingDirectory=/home/pupil", protector.DecryptWithEntropy(stored, "settings"));
		Assert.ThrowsAny<Exception>(() => protector.DecryptWithEntropy(stored, "other"));
	}

	/// <summary>
	/// The console's print loop asks for pages until the answer reaches the end of the text.
	/// </summary>
	[Fact]
	public void PrintingAPageAnswersTheEndOfItsRange() {
		using (RichTextPrinter printer = new RichTextPrinter())
		using (Bitmap page = new Bitmap(10, 10))
		using (Graphics graphics = Graphics.FromImage(page)) {
			printer.Text = "Hello";
			Assert.Equal(5, printer.PrintAll(new PrintPageEventArgs(graphics, new Rectangle(0, 0, 5, 5), new Rectangle(0, 0, 10, 10), null)));
		}
	}
}
