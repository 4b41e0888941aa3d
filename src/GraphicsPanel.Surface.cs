/*
 * The construction and per-run reset half of GraphicsPanel: it creates the sprite list, the dirty
 * region queue and the drawing tools, and puts pen, font, origin and clip back to their defaults.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

partial class GraphicsPanel
{
	public GraphicsPanel()
	{
		Sprites = new SpriteCollection();
		DirtyRegions = new RectangleSet();
		brush = new SolidBrush(Color.Black);
		pen = new Pen(brush, 1);
		font = new Font(FontFamily.GenericSansSerif, 10);
		SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
		InitializeComponent();
	}

	/// <summary>
	/// Black pen and brush of width 1, the default font, the pen at (0,0) and lifted, no clip and
	/// the origin at the top left; then the whole surface is queued for painting.
	/// </summary>
	private void InitializeSurface()
	{
		ResetSpriteEngine();
		SetOrigin(0, 0, false, false);
		MarkFullyDirty();
	}

	public void ResetSpriteEngine()
	{
		SetPenColor(Color.Black);
		SetPenWidth(1);
		SetFont(FontFamily.GenericSansSerif.Name, 10, false, false, false);
		PenPos = new Point(0, 0);
		penDown = false;
		clipRect = Rectangle.Empty;
	}

	public void SetClipRect(int x, int y, int width, int height)
	{
		clipRect = new Rectangle(x, y, width, height);
		MarkFullyDirty();
	}

	public void OnPaint()
	{
		MarkFullyDirty();
		RenderDirtyRegions();
	}

	public void SetOrigin(int x, int y)
	{
		SetOrigin(x, y, false, false);
	}
}
