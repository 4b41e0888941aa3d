/*
 * Implements the drawing surface as a user control backed by two memory bitmaps the size of the
 * primary screen. Drawing commands paint into the off-screen bitmap and report the touched
 * rectangle to InvalidateRegion, which maps it through the current origin into the DirtyRegions
 * queue. RenderDirtyRegions copies each queued rectangle from the off-screen bitmap to the buffer
 * bitmap, draws the overlapping visible sprites on top, and then blits the same rectangles to the
 * window, so shown sprites are not written into the drawing underneath them. Sprite commands look
 * sprites up by lowercased name and throw a localized error when none matches. The bitmaps and
 * device contexts are created in the Load handler, so drawing calls need that handler to have run
 * first.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Threading;
using System.Windows.Forms;

partial class GraphicsPanel: UserControl
{
	/// <summary>
	/// Raster operation for BitBlt and StretchBlt that copies source pixels to the destination
	/// unchanged.
	/// </summary>
	private const int SRCCOPY = 0xCC0020;

	private Container components = null;

	/// <summary>
	/// Sprites are found by lowercased name and re-sorted after every add or depth change;
	/// RenderDirtyRegions draws them in collection order, so later sprites paint over earlier ones.
	/// </summary>
	public SpriteCollection Sprites;

	/// <summary>
	/// Rectangles in device coordinates that still have to reach the window. It is also the lock
	/// object for MarkFullyDirty, HasDirtyRegions, InvalidateRegion and RenderDirtyRegions, and it
	/// is emptied after each render.
	/// </summary>
	public IRectangleCollection DirtyRegions;

	/// <summary>
	/// When true, RenderDirtyRegions outlines every rectangle it copied in black, drawn straight on
	/// the window after the blit.
	/// </summary>
	public bool ShowDirtyRects = false;
	
	/// <summary>
	/// Off-screen surface that every drawing command targets; it wraps a memory device context.
	/// </summary>
	private Graphics grfxOff;
	/// <summary>
	/// The DC, its selected bitmap and the bitmap it displaced are kept so Dispose can release
	/// them.
	/// </summary>
	private IntPtr grfxOffHdc, hbmpOffOld, hbmpOff;

	/// <summary>
	/// Composition surface where the off-screen content and the sprites are combined before the
	/// copy to the window.
	/// </summary>
	private Graphics grfxBuff;
	private IntPtr grfxBuffHdc, hbmpBuffOld, hbmpBuffOff;

	/// <summary>
	/// Window graphics created in Load; Dispose treats a non-null value as proof that the GDI
	/// objects exist.
	/// </summary>
	private Graphics grfxScreen;

	/// <summary>
	/// Set to Empty at load; RenderDirtyRegions applies it as a clip only when it is non-empty.
	/// </summary>
	private Rectangle clipRect;	
	private Pen pen;
	private Brush brush;
	/// <summary>
	/// Pen position in logical coordinates, before the origin mapping; lines, shapes and text start
	/// from it.
	/// </summary>
	private Point PenPos;
	private Font font;
	/// <summary>
	/// Pen-down flag: when it is false, DrawLineTo only moves the pen and draws nothing.
	/// </summary>
	private bool penDown = false;
	/// <summary>
	/// The origin and the flip flags are set by SetOrigin; InvalidateRegion and WriteText use them
	/// to convert logical positions to device pixels.
	/// </summary>
	private int originX;
	private int originY;
	private bool originFlipX = false;
	private bool originFlipY = false;

	private Thread updateThread;

	
	private void InitializeComponent()
	{
		// 
		// GraphicsPanel
		// 
		this.BackColor = Color.White;
		this.CausesValidation = false;
		this.Name = "GraphicsPanel";
		this.Size = new System.Drawing.Size(422, 390);
		this.Load += new System.EventHandler(this.GraphicsPanel_Load);
		this.SizeChanged += new System.EventHandler(this.GraphicsPanel_SizeChanged);

	}

	//------ Sprite Commands ------------------------------------

	public void DrawImageTiled( string fileName, int X, int Y, int W, int H, int sheetX, int sheetY )
	{
		// Repeats one tile of the cached image across the destination. The tile starts at sheetX,
		// sheetY and is clipped to the image and to the destination size. Example: a 100x80 image
		// with sheetX=60, sheetY=0, W=H=50 gives a 40x50 tile, so columns are blitted at X and
		// X+40, the second cut to the last 10 pixels of the destination.
		Bitmap image = ImageCache.LoadBitmap( fileName );
		if(image == null)
			return;

		Rectangle rectDest = new Rectangle( X, Y, W, H );
		Rectangle rectSource = new Rectangle( 0, 0, image.Width, image.Height );

		Rectangle srcRect = new Rectangle( sheetX, sheetY, W, H );
		srcRect.Intersect( rectSource );
		if(srcRect.Height > rectDest.Height)
			srcRect.Height = rectDest.Height;
		if(srcRect.Width > rectDest.Width)
			srcRect.Width = rectDest.Width;
	
		// A zero-size tile would advance the loops by zero and never finish, so nothing is drawn
		// in that case.
		if(srcRect.IsEmpty)
			return;

		// GetHbitmap creates a separate GDI bitmap, which is deleted after the blits.
		IntPtr ipHbitmap = image.GetHbitmap();

		// The image is selected into a memory DC compatible with the off-screen one so BitBlt can
		// read from it. The old selection is restored before the DC is deleted.
		IntPtr hdcMem = NativeMethods.CreateCompatibleDC( grfxOffHdc );
		IntPtr hOld = NativeMethods.SelectObject(hdcMem, ipHbitmap);

		for ( int y = Y; y < Y + H; y += srcRect.Height)
		{
			for ( int x = X; x < X + W; x += srcRect.Width)
			{
				NativeMethods.BitBlt(grfxOffHdc, x, y, Math.Min(srcRect.Width, X + W - x), Math.Min(srcRect.Height, Y + H - y), hdcMem, srcRect.X, srcRect.Y, SRCCOPY);
			}
		}
		NativeMethods.SelectObject(hdcMem, hOld);
		NativeMethods.DeleteObject(ipHbitmap);
		NativeMethods.DeleteDC(hdcMem);
		InvalidateRegion( rectDest );
	}
	public void TileSprite( string name, int X, int Y, int W, int H, int sheetX, int sheetY )
	{
		// Covers the destination with copies of a named sprite by moving it to each grid cell and
		// drawing it off-screen, with the clip trimming the partial cells. The sprite is left at
		// the last cell's position.
		Sprite sprite = this.FindSprite( name );
		if ( sprite == null )
			throw new Exception(string.Format(Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), name));

		Rectangle rectDest = new Rectangle( X, Y, W, H );

		grfxOff.SetClip( rectDest );

		// The grid starts sheetX, sheetY before X, Y, which shifts the pattern. Example: with a
		// 32-wide sprite, X=10 and sheetX=8, the columns fall at 2, 34, 66 and so on while x <
		// X+W.
		for ( int y = Y - sheetY; y < Y + H; y += sprite.Bounds.Height )
		{
			for ( int x = X - sheetX; x < X + W; x += sprite.Bounds.Width )
			{
				sprite.SetPosition( x, y );
				sprite.Draw( grfxOff );
			}
		}
		grfxOff.ResetClip();

		InvalidateRegion( rectDest );
	}

	public void MoveBufferRegion( int srcX, int srcY, int width, int height, int destX, int destY )
	{
		// Copies a block inside the off-screen bitmap. Only the destination is queued, because the
		// source pixels keep their values except where the two areas overlap.
		Rectangle rectDest = new Rectangle( destX, destY, width, height );

		NativeMethods.BitBlt( grfxOffHdc, destX, destY, width, height, 
					  grfxOffHdc, srcX, srcY, SRCCOPY);
		
		InvalidateRegion( rectDest );
	}
	
	public void ShiftBufferRegion( int x, int y, int width, int height, int dx, int dy )
	{
		// Scrolls a rectangle's contents by dx, dy within itself. A positive offset moves the
		// destination and a negative one moves the source, and the copied block shrinks by the
		// offset. Example: x=0, width=100, dx=-10 copies columns 10..100 onto 0..90, and the strip
		// 90..100 keeps its old pixels.
		int SrcX = x;
		int SrcY = y;
		int DestX = x;
		int DestY = y;

		if(dx > 0)
		{
			DestX += dx;
		}
		else
		{
			SrcX -= dx;
		}
		if(dy > 0)
		{
			DestY += dy;
		}
		else
		{
			SrcY -= dy;
		}
		

		NativeMethods.BitBlt( grfxOffHdc, DestX, DestY, width - Math.Abs(dx), height - Math.Abs(dy), 
					  grfxOffHdc, SrcX, SrcY, SRCCOPY);

		// The whole rectangle is queued, because both the shifted block and the uncovered strip
		// may differ on screen.
		InvalidateRegion( new Rectangle( x, y, width, height ) );
	}

	public void FillBufferRectangle( int x, int y, int width, int height, Color fillColor )
	{
		using( SolidBrush fill = new SolidBrush( fillColor ) )
			grfxOff.FillRectangle( fill, x, y, width, height );

		InvalidateRegion( new Rectangle( x, y, width, height ) );
	}

	public void InvalidatePenPosition()
	{
		NotifyPenMoved( PenPos.X, PenPos.Y );
	}

	public void NotifyPenMoved( int x, int y )
	{

	}

	public Sprite FindSprite( string sprite_name )
	{
		// Names are compared in lowercase, so "Ship" and "ship" find the same sprite. A null name
		// throws from ToLower.
		return Sprites[ sprite_name.ToLower() ];
	}
	public void AddSprite(string sprite_name, int xPos, int yPos)
	{
		// Duplicates are detected through FindSprite, so names that differ only in case count as
		// the same name.
		if(FindSprite(sprite_name) != null)
			throw new Exception(string.Format( Localizer.GetString("Error.SpriteAlreadyLoaded", "You have already loaded a sprite named '{0}'"), sprite_name ) );

		Sprite sprite = new Sprite( sprite_name, xPos, yPos );
		sprite.Sink = this;
		Sprites.Add( sprite );
		Sprites.Sort();
	}

	public void LoadSprite(string sprite_name, string png_file)
	{
		if(FindSprite(sprite_name) != null)
			throw new Exception(string.Format( Localizer.GetString("Error.SpriteAlreadyLoaded", "You have already loaded a sprite named '{0}'"), sprite_name ) );

		Sprite sprite = new Sprite( sprite_name, png_file );
		sprite.Sink = this;
		Sprites.Add( sprite );
		Sprites.Sort();
	}

	public void RemoveSprite(string sprite_name)
	{		
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		sprite.Visible = false;
		sprite.Dispose();
		Sprites.Remove( sprite );
	}

	public void SetSpriteOrder(string sprite_name, int z)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		// After the depth changes, the collection is re-sorted. A visible sprite's bounds are
		// queued so overlapping sprites are redrawn in the new order.
		sprite.Depth = z;
		Sprites.Sort();

		if ( sprite.Visible )
			InvalidateRegion( sprite.Bounds );
	}

	public void ShowSprite(string sprite_name)
	{
		// Sprites are allowed only at origin 0,0 with no flip. In that state the logical
		// rectangles InvalidateRegion receives are already device coordinates.
		if(GetOriginX() != 0 || GetOriginY() != 0 || originFlipX || originFlipY)
			throw new Exception(Localizer.GetString("Error.RequiresDeviceCoord", "You must be using device coordinates to use sprites.\r\nCall SetOrigin( 0, 0, false, false ) to switch to device coordinates"));	

		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		sprite.Visible = true;
	}

	public void FlipSpriteHorizontally(string sprite_name)
	{	
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		sprite.FlipHorizontal();
	}

	public void FlipSpriteVertically(string sprite_name)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		sprite.FlipVertical();
	}

	public void SetSpriteScale(string sprite_name, float scaleX, float scaleY)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		sprite.SetScale( scaleX, scaleY );
	}

	public void SetSpriteCanCollide(string sprite_name, bool desiredCollision)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		sprite.CanCollide = desiredCollision;		
	}

	public void SetSpriteFrames(string sprite_name, bool loop, int[] frames )
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		sprite.SetAnimation( loop, frames );
	}

	public void DrawSprite(string sprite_name)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));
		
		// Stamps the sprite into the off-screen drawing itself, so this copy stays after the
		// sprite moves or is hidden. Visible sprites are otherwise drawn only on the buffer.
		sprite.Draw(grfxOff);

		InvalidateRegion( sprite.Bounds );
	}

	public void SetSpriteRotation(string sprite_name, float angle)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		sprite.SetRotation( angle );
	}

	public void RotateSpriteBy(string sprite_name, float angle)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		sprite.Rotate( angle );
	}

	public int GetSpriteFrameCount(string sprite_name)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		return sprite.FrameCount;
	}

	public void SetSpriteActiveFrame(string sprite_name, int frame)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		sprite.CurrentFrame = frame;
	}

	public void StopSpriteAnimation(string sprite_name)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		sprite.Animated = false;
	}

	public void HideSprite(string sprite_name)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));
		sprite.Visible = false;
	}

	public int GetSpriteX(string sprite_name)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		return sprite.Bounds.Left;
	}

	public int GetSpriteY(string sprite_name)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		return sprite.Bounds.Top;
	}

	public int GetSpriteWidth(string sprite_name)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		return sprite.Bounds.Width;
	}

	public int GetSpriteHeight(string sprite_name)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		return sprite.Bounds.Height;
	}

	public void SetSpritePosition(string sprite_name, int xPos, int yPos)
	{	
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		sprite.SetPosition( xPos, yPos );
	}

	public void SetSpriteColor(string sprite_name, int r, int g, int b)
	{	
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		sprite.Clear( Color.FromArgb( r, g, b ) );
	}

	public void SetSpriteOpacity(string sprite_name, float opacity)
	{	
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		sprite.Opacity = opacity;
	}

	public void MoveSpriteBy(string sprite_name, int dx, int dy)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));

		sprite.Offset( dx, dy );
	}

	public Array GetCollidingSpriteNames( string sprite_name )
	{
		// The hits are gathered in collection order, skipping the sprite itself.
		ArrayList Collisions = new ArrayList();

		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));
		
		// A hidden sprite collides with nothing and gets an ordinary empty array.
		if(!sprite.Visible)
			return new string[] {};

		foreach(Sprite sp in Sprites)
		{
			if(sp == sprite)
				continue;
			
			if(sp.CollidesWith(sprite))
				Collisions.Add(sp.Name);
		}

		if(Collisions.Count == 0)
			return new string[] {};

		// The result array's lowest index is 1, not 0, so two hits sit at indices 1 and 2. The
		// empty case above uses a normal zero-based array.
		int[] lengths = new int[] {Collisions.Count};
		int[] lowers = new int[] {1}; 
		Array values = Array.CreateInstance(typeof(string), lengths, lowers);

		for(int i=0; i<Collisions.Count; i++)
			values.SetValue(Collisions[i],i+1);

		return values;
	}

	public bool IsPointInSprite(string sprite_name, int x, int y)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));
		
		return sprite.ContainsPoint(x, y);
	}

	public bool CollidesWithSprite(string sprite_name, string sprite_name2)
	{
		Sprite sprite = FindSprite(sprite_name);
		if(sprite == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name ));
		
		Sprite sprite2 = FindSprite(sprite_name2);
		if(sprite2 == null)
			throw new Exception(string.Format( Localizer.GetString("Error.NamedSpriteNotFound", "There is no loaded sprite named '{0}'"), sprite_name2 ));
		
		return sprite.CollidesWith(sprite2);
	}

	//--------------------------------------------
	//			Text commands
	//--------------------------------------------

	public void SetFont(string desiredFontFamily, int desiredFontSize, bool desiredFontBold, bool desiredFontItalics, bool desiredFontUnderline)
	{
		// The old font is released after the new one is built, so a font that cannot be built
		// leaves the old one in use.
		Font oldFont = this.font;

		// The style flags combine with OR; when none is requested the value stays Regular.
		FontStyle newfs = 0;

		if(desiredFontBold)
			newfs |= FontStyle.Bold;

		if(desiredFontItalics)
			newfs |= FontStyle.Italic;

		if(desiredFontUnderline)
			newfs |= FontStyle.Underline;

		this.font = new Font( desiredFontFamily, desiredFontSize, newfs );
		oldFont.Dispose();
	}

	public void DrawText(string text, int x, int y, int width, int height)
	{
		// Measures the text wrapped within width by height and draws it into that measured box at
		// x, y. The whole window is then queued rather than just the text area.
		Size textSize = grfxOff.MeasureString(text, font, new SizeF(width,height)).ToSize();

		RectangleF rectF = new RectangleF(x, y, textSize.Width, textSize.Height);
		grfxOff.DrawString(text, font, brush, rectF );
		MarkFullyDirty();
	}

	public void WriteText( string text, bool bVertical )
	{	
		// The transform is cleared so that a flipped axis does not mirror the glyphs; the origin
		// mapping is applied to the pen position by hand instead, and the saved transform is
		// restored at the end.
		Matrix prev = grfxOff.Transform;
		grfxOff.ResetTransform();

		int scrolledX = GetOriginX();
		int scrolledY = GetOriginY();

		if(originFlipX)
			scrolledX -= PenPos.X;
		else
			scrolledX += PenPos.X;

		if(originFlipY)
			scrolledY -= PenPos.Y;
		else
			scrolledY += PenPos.Y;

		// After drawing, the pen advances by the measured size. Example: text measuring 20x15
		// moves the pen 20 right, or 15 down when bVertical is set, and the offset is negated on a
		// flipped axis.
		Size textSize = grfxOff.MeasureString(text, font).ToSize();
		 
		grfxOff.DrawString(text, font, brush, scrolledX, scrolledY);

		if(bVertical)
		{
			PenPos.Offset( 0, originFlipY? -textSize.Height : textSize.Height );
		}
		else
		{
			PenPos.Offset( originFlipX ? -textSize.Width : textSize.Width, 0);
		}

		grfxOff.Transform = prev;

		MarkFullyDirty();
	}

	public void DrawPoint( int x, int y )
	{
		int scrolledX = GetOriginX(), scrolledY = GetOriginY();

		if(originFlipX)
			scrolledX -= x;
		else
			scrolledX += x;

		if(originFlipY)
			scrolledY -= y;
		else
			scrolledY += y;

		// SetPixel takes a COLORREF with red in the low byte and blue in bits 16 to 23, so the
		// channels are packed in reverse order. Example: pure red gives 0x0000FF.
		int RGB = (pen.Color.B << 16) | (pen.Color.G << 8) | (pen.Color.R << 0);
		
		NativeMethods.SetPixel(grfxOffHdc, scrolledX, scrolledY, RGB);

		// The update area is logical, as InvalidateRegion maps it; inflating by one turns the
		// single pixel into a 3x3 area around it.
		Rectangle rect = new Rectangle(x, y, 1, 1);
		rect.Inflate(1,1);

		InvalidateRegion( rect );
	}

	public void DrawSegment( int x1, int y1, int x2, int y2)
	{
		// The pen is lifted to move to the start without drawing, then lowered for the segment. It
		// stays down at x2, y2 afterwards.
		penDown = false;

		DrawLineTo( x1, y1 );

		penDown = true;

		DrawLineTo( x2, y2 );
	}
	
	public void DrawRectangle(int width, int height, bool bFilled)
	{
		// The rectangle's top-left corner is the pen position. The update area grows by the pen
		// width on every side: a 50x20 rectangle at 10,10 with pen 3 queues 7,7,56,26.
		Rectangle rectangle = new Rectangle(PenPos.X, PenPos.Y, width, height);

		if(bFilled)
			grfxOff.FillRectangle( brush, rectangle );
		else
			grfxOff.DrawRectangle( pen, rectangle );

		int penwidth = (int)this.pen.Width;

		Rectangle updateRect = new Rectangle( PenPos.X - penwidth, 
													 PenPos.Y - penwidth, 
													 width + penwidth*2, 
													 height + penwidth*2 );

		InvalidateRegion( updateRect );
	}

	public void DrawEllipse(int width, int height, bool bFilled)
	{
		// The ellipse is centred on the pen position. Example: 20 by 20 at 50,50 gives a box at
		// 39,39 of size 21x21; with pen width 1 the update area is 39,39,22,22.
		Rectangle rectangle = new Rectangle(PenPos.X - width/2 - 1, 
												  PenPos.Y - height/2 - 1 , 
												  width + 1, height + 1);

		if(bFilled)
			grfxOff.FillEllipse( brush, rectangle );
		else
			grfxOff.DrawEllipse( pen, rectangle );

		int penWidth = (int)this.pen.Width;

		Rectangle updateRect = new Rectangle( PenPos.X - penWidth - width/2, 
													 PenPos.Y - penWidth - height/2 , 
													 width + penWidth*2, 
													 height + penWidth*2 );

		InvalidateRegion( updateRect );
	}
	
	public void PenUp()
	{
		penDown = false;
	}
	public void PenDown()
	{
		penDown = true;
	}

	// Clear graphics window to a given color
	public void ClearCanvas(Color color)
	{
		grfxOff.Clear( color );
		MarkFullyDirty();
	}

	public void ClearSprites()
	{
		// Hide all our sprites
		foreach(Sprite sprite in Sprites)
			sprite.Visible = false;

		// Every sprite is hidden and the pending regions are flushed before the collection is
		// disposed and replaced.
		RenderDirtyRegions();

		Sprites.Dispose();
		Sprites = new SpriteCollection();
	}

	//
	// Gets the current pen position
	//
	public Point GetPenPosition()
	{
		return PenPos;
	}

	// 
	// The command PenWidth(width) sets the current pen width
	//
	public void SetPenWidth(int width)
	{
		this.pen.Width = width;
	}
	
	//
	// The command PenColor(color) sets the current pen & font color
	//
	public void SetPenColor(Color color)
	{
		// The brush also fills shapes and draws text, so one color applies to all three. The pen's
		// width carries over to the new pen, and the old pen and brush are released.
		this.brush.Dispose();
		this.brush = new SolidBrush( color );
		Pen oldPen = this.pen;
		this.pen = new Pen( brush, oldPen.Width );
		oldPen.Dispose();
	}
	
	//
	// The command MoveR(dx, dy) moves the pen position to dx, dy pixels to right and down
	// 
	public void DrawLineRelative(int dx, int dy)
	{
		DrawLineTo( PenPos.X + dx, PenPos.Y + dy);
	}

	//
	// The command MoveTo(x, y) moves the pen position to x (x coord), y (y coord).
	//
	public void DrawLineTo(int x, int y)
	{
		Point newPos = new Point(x, y);
		
		// A line is drawn only while the pen is down, but the pen always moves. The update box is
		// the line's bounding box widened by the pen width: 0,0 to 10,5 with width 2 queues
		// -2,-2,14,9.
		if(penDown)
		{
			grfxOff.DrawLine( this.pen, PenPos, newPos );
			int minX = Math.Min(PenPos.X, x);
			int minY = Math.Min(PenPos.Y, y);
			int maxX = Math.Max(PenPos.X, x);
			int maxY = Math.Max(PenPos.Y, y);
			int penWidth = (int)this.pen.Width;
			
			Rectangle rect = new Rectangle(minX - penWidth, minY - penWidth, maxX - minX + penWidth*2, 
													  maxY - minY + penWidth*2);

			InvalidateRegion( rect );
		}
		PenPos = newPos;
	}

	public int GetOriginX()
	{
		return originX;
	}
	
	public int GetOriginY()
	{
		return originY;
	}

	/// <summary>
	/// The logical point that the drawing calls map to the device pixel (x, y): the origin is
	/// taken off and a flipped axis mirrored.
	/// </summary>
	public Point GetLogicalPoint( int x, int y )
	{
		return new Point( originFlipX ? originX - x : x - originX, originFlipY ? originY - y : y - originY );
	}
	
	public void SetOrigin( int x, int y, bool flipx, bool flipy )
	{
		originX = x;
		originY = y;
		originFlipX = flipx;
		originFlipY = flipy;

		// Builds the logical-to-device transform as an optional mirror of one axis followed by a
		// shift by the origin. Example: flipy with y=400 puts logical y=0 on row 400 and y=100 on
		// row 300, so y grows upward.
		Matrix matrix = new Matrix();

		if(flipx)
		{
			if( flipy )
				throw new Exception(Localizer.GetString("Error.SetOrigin", "You may flip the X OR Y axis, but not both"));
		}

		if(flipx)
			matrix = new Matrix( -1, 0, 0, 1, 0, 0 );
		
		if(flipy)
			matrix = new Matrix( 1, 0, 0, -1, 0, 0 );
		
		matrix.Translate( x, y, MatrixOrder.Append );

		grfxOff.ResetTransform();
		grfxOff.Transform = matrix;
	}

	internal void ResetSprites()
	{	
		// Replaces the collection without hiding the sprites or rendering first.
		Sprites.Dispose();
		Sprites = new SpriteCollection();
	}

	public void PrintCanvas()
	{
		// Print raises PrintPage on the default printer, which pd_PrintPage handles. With no
		// printer Print itself throws, and the same message as pd_PrintPage's shows.
		PrintDocument pd = new PrintDocument();
		pd.PrintPage += new PrintPageEventHandler(pd_PrintPage);
		try
		{
			pd.Print();
		}
		catch(InvalidPrinterException)
		{
			ShowPrintError();
		}
	}

	private void GraphicsPanel_Load(object sender, System.EventArgs e)
	{
		HandleDestroyed += new EventHandler( OnHandleDestroyed );
		
		// The bitmaps cover the whole primary screen, so the control can grow up to that size
		// without reallocation; the SizeChanged handler does nothing.
		int screenWidth = Screen.PrimaryScreen.Bounds.Width;
		int screenHeight = Screen.PrimaryScreen.Bounds.Height;

		// Create a bitmap large enough to cover the screen
		Bitmap bmp = new Bitmap(screenWidth, screenHeight, PixelFormat.Format32bppPArgb);

		// Create ref graphics object
		grfxScreen = CreateGraphics();

		IntPtr hdcScreen;
		hdcScreen = grfxScreen.GetHdc();
	
		// Create Buffer bitmap and content
		hbmpBuffOff = bmp.GetHbitmap();
		// Each of the two GetHbitmap calls makes its own GDI copy, so the buffer and off-screen
		// bitmaps share no pixels. Each copy goes into a memory DC compatible with the window, and
		// the displaced bitmap is kept for Dispose.
		grfxBuffHdc = NativeMethods.CreateCompatibleDC(hdcScreen);
		hbmpBuffOld = NativeMethods.SelectObject(grfxBuffHdc, hbmpBuffOff );		
		grfxBuff = Graphics.FromHdc( grfxBuffHdc );

		// Create Offscreen bitmap and graphics
		grfxOffHdc = NativeMethods.CreateCompatibleDC(hdcScreen);
		hbmpOff = bmp.GetHbitmap();
		hbmpOffOld = NativeMethods.SelectObject(grfxOffHdc, hbmpOff );
		bmp.Dispose();
		grfxOff = Graphics.FromHdc( grfxOffHdc );
		
		// The drawing starts white.
		grfxOff.Clear( Color.White );
				
		// Release DC
		grfxScreen.ReleaseHdc( hdcScreen );

		// No clip region
		clipRect = Rectangle.Empty;

		// Create update thread
		updateThread = new Thread( new ThreadStart( UpdateThreadProc ) );
		// As a background thread, it does not keep the process alive after the forms close.
		updateThread.IsBackground = true;
		updateThread.Priority = ThreadPriority.Normal;
		updateThread.Start();

		// Initialize everything
		InitializeSurface();
	}

	private void OnHandleDestroyed( object sender, System.EventArgs e )
	{
		// Kill update thread
		try {
			// An exception from stopping the thread is ignored so that disposal still runs.
			updateThread.Abort();
		}
		catch( Exception ) { 
		}

		// Clean up everything here; Mono destroys the handle again inside Dispose, which must not
		// come back here.
		HandleDestroyed -= new EventHandler( OnHandleDestroyed );
		Dispose( true );
	}

	/// <summary>
	/// When grfxScreen is null, Load never ran and no GDI handles exist, so only the base disposal
	/// happens.
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		// Make sure we have been loaded
		if(this.grfxScreen != null)
		{
			// Dispose of our buffer device context
			NativeMethods.DeleteObject( hbmpBuffOld );
			NativeMethods.DeleteDC( grfxBuffHdc );

			// Dispose of our off screen device context
			NativeMethods.DeleteObject( hbmpOffOld );
			NativeMethods.DeleteDC( grfxOffHdc );

			// Dispose of our bitmaps
			NativeMethods.DeleteObject( hbmpOff );
			NativeMethods.DeleteObject( hbmpBuffOff );

			// Dispose of our buffer graphics
			grfxBuff.Dispose();
			grfxBuff = null;	

			// Dispose of our offscreen graphics
			grfxOff.Dispose();
			grfxOff = null;

			// Empty our update queue
			DirtyRegions.Clear();
			DirtyRegions = null;

			// Dispose of our Screen graphics
			grfxScreen.Dispose();
			grfxScreen = null;

			// Release our pen
			pen.Dispose();

			// Release our brush
			brush.Dispose();
			
			pen = null;
			brush = null;

			// Clear sprite list
			Sprites.Dispose();
			Sprites = null;

			// Perform basic Component disposal
			if (this.components != null) 
			{
				components.Dispose();
				components = null;
			}
		}

		// Continue disposing...
		base.Dispose( disposing );

		// Request a garbage collection to make sure the bitmaps are cleaned up
		GC.Collect();
	}

	// Marks the whole window for update
	internal void MarkFullyDirty()
	{
		// A single rectangle over the whole client area replaces the queue, since it covers
		// everything. It is added directly, so no origin mapping is applied.
		Monitor.Enter( DirtyRegions );
		try
		{
			DirtyRegions.Clear();
			DirtyRegions.Add( this.ClientRectangle );
		}
		finally
		{
			Monitor.Exit( DirtyRegions );
		}
	}

	// Checks to see if queue holds any rectangles
	public bool HasDirtyRegions()
	{
		bool result;

		Monitor.Enter( DirtyRegions );
		try
		{
			result = DirtyRegions.Count > 0;
		}
		finally
		{
			Monitor.Exit( DirtyRegions );
		}

		return result;
	}
	
	// Renders all queued rectangles on screen
	public void RenderDirtyRegions()
	{
		// Lock update queue thread
		Monitor.Enter( DirtyRegions );

		// The early return still passes through the finally block and releases the lock.
		try 
		{
			// Make sure we have an update rectangle
			if ( DirtyRegions.Count == 0 )
				return;

			// Prepare to render framebuffer rectangles onto the Buffer bitmap
			foreach ( Rectangle rect in DirtyRegions ) 
			{
				// Refreshing the buffer from the off-screen bitmap erases the sprites drawn there
				// by the previous render.
				NativeMethods.BitBlt(grfxBuffHdc, rect.X, rect.Y, rect.Width, rect.Height, 
								grfxOffHdc, rect.X, rect.Y, SRCCOPY);
			}

			// Set clip region on backbuffer
			if ( clipRect.IsEmpty == false )
				grfxBuff.SetClip( clipRect );

			// Draw all the sprites on this area
			foreach ( Sprite sprite in Sprites )
				if ( sprite.Visible && !(sprite.Opacity < 0.1f) && DirtyRegions.IntersectsWith( sprite.Bounds ) ) // This ignores all sprites below 0.1
					sprite.Draw( grfxBuff );

			// Reset clip region
			grfxBuff.ResetClip();

			// Prepare to blit Buffer bitmap to window Hdc, through a Graphics made for this render:
			// under Mono the one made in Load keeps the window's first size
			Graphics grfxWindow = CreateGraphics();
			IntPtr hdcWindow = grfxWindow.GetHdc();
			// Sprites are drawn whole on the buffer, but only the queued rectangles reach the
			// window, so sprite parts outside them stay off screen until their area is queued.
			try
			{
				// For each update rectangle...
				foreach ( Rectangle rect in DirtyRegions ) 
				{
					// Blit from buffer
					NativeMethods.BitBlt(hdcWindow, rect.X, rect.Y, rect.Width, rect.Height, 
						grfxBuffHdc, rect.X, rect.Y, SRCCOPY);
				}
			}
			finally 
			{
				grfxWindow.ReleaseHdc(hdcWindow);
			}
			
			// Render rectangles for "PaintUpdates" mode
			if (ShowDirtyRects) 
			{
				// Create pen for drawing update rectangles
				Pen updatepen = new Pen(Color.Black);
			
				// Draw update rectangle
				try
				{
					foreach ( Rectangle rect in DirtyRegions )
						grfxWindow.DrawRectangle(updatepen, rect);
				}
				finally 
				{
					updatepen.Dispose();
				}
			}
			grfxWindow.Dispose();

			// Clearing the queue only after the blits, while still holding the lock, means
			// rectangles added during the render are not lost half-way.
			DirtyRegions.Clear();
		}
		finally 
		{
			// Unlock update queue thread
			Monitor.Exit( DirtyRegions );
		}
	}

	//
	// Adds a new rect to the queue
	//
	internal void InvalidateRegion( Rectangle rcUpdate )
	{
		// Lock update queue thread
		Monitor.Enter( DirtyRegions );
		
		int x, y;
		
		try 
		{
			// Maps a logical rectangle to device pixels by adding the origin. On a flipped axis
			// the position is mirrored and the width subtracted: with originX=400 flipped, X=10
			// and W=30 give x=360, covering 360..390, which is where logical 10..40 lands.
			x = rcUpdate.X + originX; 
			y = rcUpdate.Y + originY;

			if(originFlipX)
				x = -rcUpdate.X + originX - rcUpdate.Width;

			if(originFlipY)
				y = -rcUpdate.Y + originY - rcUpdate.Height;
			
			Rectangle rect = new Rectangle(x, y, rcUpdate.Width, rcUpdate.Height);
			
			// Add rectangle to queue
			DirtyRegions.Add( rect );
		}
			// Unlock update queue thread
		finally 
		{
			Monitor.Exit( DirtyRegions );
		}
	}

	protected override void OnPaint( PaintEventArgs e )
	{
		// Lock update queue thread
		Monitor.Enter( this );

		// The paint rectangle is already in device pixels. It is queued both through
		// InvalidateRegion, which applies the origin mapping, and directly, so the raw area is
		// always copied.
		try 
		{
			// Force an update
			InvalidateRegion( e.ClipRectangle );

			// Add window clipping rectangle
			DirtyRegions.Add( e.ClipRectangle );

			// Perform a normal update
			RenderDirtyRegions();
		}
		finally 
		{
			// Unlock update queue thread
			Monitor.Exit( this );
		}
	}

	private void pd_PrintPage( object sender, PrintPageEventArgs e )
	{
		try
		{
			// The form is raised and repainted because the print copies pixels from the window's
			// screen DC, and anything covering the window would be copied too.
			FindForm().TopMost = true;
			Rectangle clientArea = this.ClientRectangle;
			Refresh();
			// The printer-to-screen DPI ratio keeps the physical size. Example: 600 over 96 is
			// 6.25, so a 400-pixel-wide canvas prints 2500 device units wide, starting at the
			// margin's top-left corner.
			float prnRatioX = e.Graphics.DpiX / grfxScreen.DpiX;
			float prnRatioY = e.Graphics.DpiY / grfxScreen.DpiY;
			
			IntPtr grfxPrintHdc = e.Graphics.GetHdc();
			IntPtr hSourceHdc = grfxScreen.GetHdc();
			int printWidth = (int)(clientArea.Width*prnRatioX);
			int printHeight = (int)(clientArea.Height*prnRatioY);

			try
			{
				NativeMethods.StretchBlt(
					grfxPrintHdc,			//Dest
					e.MarginBounds.X,
					e.MarginBounds.Y,
					printWidth,
					printHeight,
					hSourceHdc,				//Source
					clientArea.X,
					clientArea.Y,
					clientArea.Width,
					clientArea.Height,
					SRCCOPY
					);

			}
			finally
			{
				grfxScreen.ReleaseHdc( hSourceHdc );
				e.Graphics.ReleaseHdc( grfxPrintHdc );
			}

			// The canvas always fits on one page.
			e.HasMorePages = false;
		}
		catch(Exception)
		{
			ShowPrintError();
		}
		finally
		{
			// This always runs, clearing TopMost and returning focus to the form whether printing
			// succeeded or not.
			FindForm().TopMost = false;
			FindForm().Activate();
			FindForm().Focus();
		}
	}

	private static void ShowPrintError()
	{
		MessageBox.Show("There was an unexpected error during printing", 
			"Kid's Programming Language" );
	}

	public void UpdateAllSprites()
	{				
		foreach(Sprite sp in this.Sprites)
			sp.UpdateAnimation();
	}

	private void UpdateThreadProc()
	{
		// The loop runs while the control is visible, advancing sprite animations and sleeping 15
		// ms per pass. Any exception, including the abort from OnHandleDestroyed, ends the thread
		// quietly.
		try
		{
			while(this.Visible)
			{
				if(Monitor.Wait(this))
				{
					this.UpdateAllSprites();

					// Release the update
					Monitor.Exit(this);
				}

				// Help input
				Application.DoEvents();
	
				// Sleep for sometime
				Thread.Sleep(15);
			}
		}
		catch(Exception)
		{
		}
	}

	private void GraphicsPanel_SizeChanged(object sender, System.EventArgs e)
	{

	}
}
