/*
 * Builds a per-pixel alpha map for one sprite by redrawing it into a private 32-bit premultiplied
 * ARGB bitmap, translated so its Bounds start at (0,0). It then copies each pixel's alpha byte
 * into a row-major array. Sprite.Mask calls Generate whenever Stale is true and then reads pixels
 * through GetAlpha for collision and hit tests.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

internal class CollisionMask: IDisposable {
	private Bitmap bitmap;
	private Graphics graphics; 
	private Sprite sprite;
	private byte[] alphaMap;
	private int width;
	private int height;
	/// <summary>
	/// True marks the map stale, and it starts true so the first read generates it.
	/// </summary>
	private bool stale = true;

	public CollisionMask(Sprite sprite) {
		this.sprite = sprite;
	}
	
	public int Width { get { return width; } }
	public int Height { get { return height; } }
	
	public bool Stale { get { return stale; } set { stale = value; } }
	
	public unsafe void Generate() {
		//Determines the collision map of this sprite. 
		//The collision map is an abstracted bitmap of the sprite used for testing collisions.
		
		stale = false;
		
		//Graphics coordinates must relative only to this sprite
		width = sprite.Bounds.Width;
		height = sprite.Bounds.Height;
		
		//Make sure the collision map array is big enough
		int size = height * width;
		// The buffers only grow: a larger map or bitmap from an earlier size is reused and cleared
		// instead of being reallocated.
		if(alphaMap == null || alphaMap.Length < size)alphaMap = new byte[size];

		Rectangle area = new Rectangle(0, 0, sprite.Bounds.Width, sprite.Bounds.Height);
		if(bitmap == null || bitmap.Width < width || bitmap.Height < height) {
			if(bitmap != null) { graphics.Dispose(); bitmap.Dispose(); }
			bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
			graphics = Graphics.FromImage(bitmap);
		}else graphics.Clear(Color.Transparent);
		
		Matrix m = new Matrix();
		m.Translate(-sprite.Bounds.X, -sprite.Bounds.Y);
		graphics.Transform = m;
		m.Dispose();

		//Paint sprite
		sprite.Draw(graphics);

		//Retrieve bits
		System.Drawing.Imaging.BitmapData data = bitmap.LockBits(area, ImageLockMode.ReadOnly, bitmap.PixelFormat);
		Pixel* scan = (Pixel*)data.Scan0.ToPointer();
		// Stride is in bytes, so dividing by 4 gives the row step in Pixel units.
		int stride = (int)(data.Stride /4);
		fixed(byte* start = &alphaMap[0]) {
			byte* target = start;
			for(int i = 0; i < height; i++) {
				Pixel* source = (scan + i * stride);
				for(int j = 0; j < width; j++) {
					*target = (byte)source->Alpha;
					target++;
					source++;
				}
			}
		}
		bitmap.UnlockBits(data);
	}
	
	/// <summary>
	/// There is no range check, so x must be below Width and y below Height. With width 20, (3,2)
	/// reads entry 43.
	/// </summary>
	public byte GetAlpha(int x, int y) {
		//Returns wether the pixel at (x,y) is opaque or not
		return alphaMap[y * width + x];
	}

	public void Dispose() {
		sprite = null;
		alphaMap = null;
		if(bitmap != null) { bitmap.Dispose(); bitmap = null; graphics.Dispose(); graphics = null; }
	}

	/// <summary>
	/// Field order matches the blue, green, red, alpha byte order of 32-bit ARGB pixels in memory.
	/// </summary>
	private struct Pixel {
		//Structure that represents the pixel data
		public byte Blue;
		public byte Green;
		public byte Red;
		public byte Alpha;
	}
}
