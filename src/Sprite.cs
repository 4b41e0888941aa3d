/*
 * Holds one picture placed on a GraphicsPanel and turns its position, zoom, mirroring and rotation
 * into a transform that is rebuilt only when UpdateAnimation or Draw finds transformChanged set.
 * The setters only record new values. UpdateTransform then recomputes Bounds and the three
 * DrawImage corner points, marks the collision mask stale and asks the panel to repaint the old
 * and new areas. Animation uses a timeline of per-frame durations: UpdateAnimation only requests a
 * repaint when a frame is due, and Draw is where the frame actually advances. Collision tests read
 * the alpha bytes that CollisionMask produces by redrawing the sprite, so they reflect the last
 * transform and frame.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

/// <summary>
/// Sorts by depth through CompareTo, and owns Picture and the mask, both of which are disposed in
/// Dispose.
/// </summary>
internal class Sprite: IDisposable, IComparable {
	public GraphicsPanel Sink;
	public Image Picture;
	public string Name;
	public Rectangle Bounds;
	private int positionX;
	private int positionY;
	/// <summary>
	/// Drawing order key: SpriteCollection.Sort puts lower values first.
	/// </summary>
	private int depth;
	private bool visible;
	private bool canCollide;
	/// <summary>
	/// Carries the color matrix set by Opacity and is passed to every DrawImage call.
	/// </summary>
	private ImageAttributes attributes;
	/// <summary>
	/// Upper-left, upper-right and lower-left corners after the transform, which are the three
	/// points DrawImage maps the picture onto.
	/// </summary>
	private PointF[] destinationPoints;
	private float opacity;
	private float scaleX;
	private float scaleY;
	private float rotation;
	private CollisionMask mask;
	/// <summary>
	/// Set by the position, scale, rotation and flip methods, and cleared only in UpdateTransform.
	/// </summary>
	private bool transformChanged;
	private System.Drawing.Imaging.FrameDimension frameDimension;
	private int frameCount;
	private int currentFrame;
	private bool loopAnimation;
	/// <summary>
	/// Entry i is how many milliseconds frame i stays on screen, compared against differences of
	/// Environment.TickCount.
	/// </summary>
	private int[] timeline;
	private bool animated;
	private int lastFrameTick;
	private RectangleF sourceRectangle;

	public Sprite(string name, string file) : this(name, ImageCache.LoadImageStream(file)) {}

	public Sprite(string name, int x, int y) : this(name, new Bitmap(1, 1)) { SetPosition(x, y); }

	private Sprite(string name, Image picture) {
		Name = name;
		Picture = picture;
		frameDimension = new FrameDimension(Picture.FrameDimensionsList[0]);
		frameCount = Picture.GetFrameCount(frameDimension);
		opacity = scaleX = scaleY = 1.0f;
		attributes = new ImageAttributes();
		destinationPoints = new PointF[3];
		sourceRectangle = new RectangleF(0, 0, Picture.Width, Picture.Height);
		mask = new CollisionMask(this);
		canCollide = true;
		Bounds = new Rectangle(0, 0, Picture.Width, Picture.Height);
		transformChanged = true;
		lastFrameTick = Environment.TickCount;
	}

	internal CollisionMask Mask {
		// Stale set to true means the mask is out of date. Generate rebuilds the alpha map from the
		// current drawing and resets the flag, so repeated reads reuse the same map until the next
		// change.
		get {
			//Retrieves the bitmap data of this sprite (should only be used internally)
			if(mask.Stale)mask.Generate();
			return mask;
		}
	}

	public float Opacity {
		get { return opacity; }
		set {
			if(opacity == value)return;
			opacity = value;
			// A fresh ImageAttributes drops any earlier matrix, so returning to 1.0 draws with no
			// color adjustment.
			attributes.Dispose();
			attributes = new ImageAttributes();
			if(value != 1.0f) {
				ColorMatrix matrix = new ColorMatrix();
				matrix.Matrix00 = matrix.Matrix11 = matrix.Matrix22 = matrix.Matrix44 = 1.0F;
				// Matrix33 multiplies the alpha channel while the diagonal keeps red, green and
				// blue unchanged, so a value of 0.5 draws the picture at half opacity.
				matrix.Matrix33 = value;
				attributes.SetColorMatrix(matrix);
			}
			this.Invalidate(new Rectangle[] {Bounds});
		}
	}

	public bool Animated { get { return animated; } set { animated = value; } }
	public int Depth { get { return depth; } set { depth = value; } }

	public bool CanCollide {
		get { return canCollide; }
		set {
			mask.Stale = value;  //Updates the bitmap data of this sprite (should only be used internally)
			canCollide = value;
		}
	}
	public int FrameCount { get { return frameCount; } }

	public int CurrentFrame {
		get { return currentFrame + 1; }
		set {
			//Changes the active frame of the sprite
			string message;
			if(value < 1 || value > frameCount) {
				message = Localizer.GetString("Error.InvalidFrameNumber", "Invalid frame number: Image {0} contains {1} frames.");
				throw new Exception(string.Format(message, Name, frameCount));
			}
			// The property is 1-based while the image frame index is 0-based, so setting 3
			// selects frame index 2, and reading gives 3 back.
			currentFrame = value - 1;
			Picture.SelectActiveFrame(frameDimension, currentFrame);
			mask.Stale = true;
			this.Invalidate(new Rectangle[1] {Bounds});
		}
	}

	public void Clear(Color color) {
		//Paints the sprite image with a specified color
		using(Graphics graphics = Graphics.FromImage(Picture))graphics.Clear(color);
		mask.Stale = true;
		this.Invalidate(new Rectangle[1] {Bounds});
	}

	public bool ContainsPoint(int pointX, int pointY) {
		//Determines whether a pixel in of the sprite is transparent.
		//Returns true if the pixel is opaque, falso if it is transparent
		if(!Bounds.Contains(pointX, pointY))return false;
		// Converts to coordinates inside Bounds, which match the mask layout because the mask is
		// sized from Bounds.
		pointX -= Bounds.X;
		pointY -= Bounds.Y;
		bool opaque = this.Mask.GetAlpha(pointX, pointY) > 0;
		return opaque;
	}
	
	public bool Intersects(Sprite other) {
		//Returns true if both images overlaps, false if they don't
		return Bounds.IntersectsWith(other.Bounds);
	}


	public void FlipHorizontal() {
		//Flips the sprite in the vertical axis (flips the x axis)
		scaleX = -scaleX;
		// Mirroring takes effect only on the next UpdateTransform.
		transformChanged = true;
	}

	public void FlipVertical() {
		//Flips the sprite in the horizontal axis (flips the y axis)
		scaleY = -scaleY;
		transformChanged = true;
	}
	
	public bool CollidesWith(Sprite other) {
		//Returns true if both images overlaps, false if they don't

		//Exit if they are not able to collide
		if (!canCollide || !other.CanCollide || !(this.Visible) || !other.Visible) return false;

		//Skip if they are the same object
		if (other == this) return false;

		//Skip if they do not interset
		Rectangle intersection = Rectangle.Intersect(Bounds, other.Bounds);
		if (intersection.IsEmpty) return false;

		// p and p2 are the overlap's top-left corner in each sprite's own mask coordinates. With
		// Bounds (10,10,20,20) and other at (25,15,20,20), the intersection is (25,15,5,15), so p
		// is (15,5) and p2 is (0,0).
		Point p = new Point(intersection.X - Bounds.X, intersection.Y - Bounds.Y);
		Point p2 = new Point(intersection.X - other.Bounds.X, intersection.Y - other.Bounds.Y);

		//Cycle only the pixels that overlap
		CollisionMask mask1 = this.Mask;
		CollisionMask mask2 = other.Mask;
		// Walks every overlapping pixel row by row, and the first pair where both alphas are
		// nonzero ends the search, so the cost is at most the intersection's width times its
		// height.
		for(int i = 0; i < intersection.Height; i++) {
			for(int j = 0; j < intersection.Width; j++) {
				byte alpha1 = mask1.GetAlpha(j + p.X, i + p.Y);
				byte alpha2 = mask2.GetAlpha(j + p2.X, i + p2.Y);
				
				//If both pixels are opaque, the sprites touch each other, so exit.
				if (alpha1 > 0 && alpha2 > 0) return true;
			}
		}

		//If this point is reached, they sprites don't collide
		return false;
	}
	
	public void Offset(int deltaX, int deltaY) {
		//For internal use. Relative movement, as seen from the sprites panel
		this.SetPosition(positionX + deltaX, positionY + deltaY);
	}
	
	public void SetPosition(int newX, int newY) {
		//Set the position of the sprite
		transformChanged |= newX == positionX && newY == positionY ? false : true;
		positionX = newX;
		positionY = newY;
	}
	public void SetScale(float newScaleX, float newScaleY) {
		//Set the zoom of the sprite
		transformChanged |= scaleX == newScaleX && scaleY == newScaleY ? false : true;
		scaleX = newScaleX;
		scaleY = newScaleY;
	}
	public void Rotate(float angle) {
		//Relative rotation, as seen from the sprites panel
		this.SetRotation(rotation + angle);
	}
	public void SetRotation(float angle) {
		//Set the rotation of the sprite 
		transformChanged |= rotation == angle ? false : true;
		// The remainder keeps the sign of the angle, so 370 becomes 10 and -30 stays -30.
		rotation = angle % 360.0f;
	}
	private void UpdateTransform() {
		// Clears the flag first. The corners below are listed upper-left, upper-right, lower-left,
		// lower-right, and the first three later become destinationPoints.
		transformChanged = false;
		//Determine the points of the sprite
		PointF[] src = new PointF[] {new PointF(0, 0), new PointF(Picture.Width, 0), new PointF(0, Picture.Height), new PointF(Picture.Width, Picture.Height)};
		
		//Determine center of rotation (of the scaled picture, as the rotation follows the scale)
		PointF center = new PointF(Picture.Width * scaleX / 2f, Picture.Height * scaleY / 2f);
		
		//Apply translate, rotate, and scale, respectively
		int x = positionX, y = positionY;
		float angle = rotation;
		// A negative scale mirrors the picture across its origin. The position is pushed by the
		// picture's width or height times the absolute scale, which at -1 is exactly one width.
		// The angle is reversed as well, so the mirrored picture turns the same visible way.
		if(scaleX < 0) { x += (int)(Picture.Width * Math.Abs(scaleX)); angle = -angle; }
		if(scaleY < 0) { y += (int)(Picture.Height * Math.Abs(scaleY)); angle = -angle; }

		Matrix matrix = new Matrix();
		if(scaleX != 1 || scaleY != 1)matrix.Scale(scaleX, scaleY, MatrixOrder.Append);				//Scale
		if(rotation != 0)matrix.RotateAt(angle, center, MatrixOrder.Append);				//Rotate
		// Appended, the translation acts on the points after the scale and rotation, so neither
		// moves the sprite's position.
		matrix.Translate(x, y, MatrixOrder.Append);								//Translate
		
		//Apply matrix to the points of the sprite
		matrix.TransformPoints(src);
		matrix.Dispose();
		
		//Determine the update rectangle
		Rectangle r = Bounds;
		// The old rectangle, grown by 3 pixels on each side, is repainted together with the new
		// one so that no trace of the previous position stays on screen.
		r.Inflate(3, 3);					//Old location
		Bounds = this.GetBoundingRectangle(src);						//New location

		//Update the bitmap bits
		mask.Stale = true;

		//Update the hotspot used in the DrawImage function
		Array.Copy(src, 0, destinationPoints, 0, 3);

		//Repaint
		this.Invalidate(new Rectangle[] {r, Bounds});
	}
	
	private Rectangle GetBoundingRectangle(PointF[] points) {
		//Determies the rectangle delimited by the sprite vertices
		double minX = points[0].X;
		double maxX = points[0].X;
		double minY = points[0].Y;
		double maxY = points[0].Y;
		for(int i = 0; i < points.Length; i++) {
			minX = Math.Min(minX, points[i].X);
			maxX = Math.Max(maxX, points[i].X);
			minY = Math.Min(minY, points[i].Y);
			maxY = Math.Max(maxY, points[i].Y);
		}
		// Bounds run from the floor of the least corner to the ceiling of the greatest: x values
		// from 10.4 to 30.7 give X 10 and Width 21, and 0 to 40 give Width 40.
		return Rectangle.FromLTRB((int)Math.Floor(minX), (int)Math.Floor(minY), (int)Math.Ceiling(maxX), (int)Math.Ceiling(maxY));
	}
	
	public bool Visible {
		get { return visible; }
		set {
			if(visible == value)return;
			visible = value;
			this.Invalidate(new Rectangle[1] {Bounds});
		}
	}
	
	public void SetAnimation(bool loop, int[] frames) {
		//Starts the sprite animation. 
		//loop: when true, the animation is repeated when it is completed
		//frames: an int array representing a timeline for the animation
		if(frames.Length > frameCount) {
			//Throw an error if this sprite has too many frames
			string message = Localizer.GetString("Error.SetAnimationTimeline", "You cannot send a timeline with {0} frames when the image only has {1} frames.");
			// This check runs before anything is assigned, so a refused timeline leaves the old
			// animation as it was.
			throw new System.Exception(string.Format(message, frames.Length, frameCount));
		}
		loopAnimation = loop;
		// An empty timeline turns animation off.
		animated = frames.Length > 0;
		timeline = frames;
		// Goes through the CurrentFrame setter, so the first image frame is selected and the mask
		// and area are refreshed.
		this.CurrentFrame = 1; //Select first frame
	}

	public int Width { get { return Picture.Width; } }
	public int Height { get { return Picture.Height; } }

	private void NextFrame() {
		//Cycle the sprite frames
		//Exit if there is not enough time to change frames.
		int elapsed = System.Environment.TickCount - this.lastFrameTick;
		// Nothing happens until the current frame has been shown for its timeline duration. A
		// frame past the end of the timeline is due at once.
		if(currentFrame < timeline.Length && elapsed < timeline[currentFrame])return;
		this.lastFrameTick = Environment.TickCount;

		//Change active frame
		if(currentFrame < timeline.Length - 1 && currentFrame < frameCount) {
			//Go to next frame
			currentFrame++;
			// Advancing is limited by the timeline length. With timeline {100, 200}, frame 0 moves
			// to frame 1 after 100 ms. After 200 ms more it goes back to 0 when looping, or stays
			// on 1 otherwise.
			Picture.SelectActiveFrame(frameDimension, currentFrame);
		}else if (loopAnimation) {
			//Since the timeline is over, restart it
			currentFrame = 0;
			Picture.SelectActiveFrame(frameDimension, currentFrame);
		}
		// The new frame may have different opaque pixels, so the collision mask is marked stale.
		mask.Stale = true;
	}

	public bool UpdateAnimation() {
		//Called from KPL's game engine to ensure the sprite is updated
		//Returns true if something was updated, false otherwise
		if(transformChanged)this.UpdateTransform(); //Update the location of the sprite (rotation, movement, etc)
		if(animated) {
			int elapsed = System.Environment.TickCount - this.lastFrameTick;
			// Only requests the repaint. The frame itself advances in Draw through NextFrame,
			// which repeats the same time check.
			if(currentFrame >= timeline.Length || elapsed >= timeline[currentFrame])
			{
				this.Invalidate(new Rectangle[1] {Bounds}); //Repaint self
				return true;
			}
		}

		//Nothing to update...
		return false;
	}
	public void Draw(Graphics graphics) {
		//Called from KPL's game engine to paint the sprite
		if(transformChanged)this.UpdateTransform();
		if(animated)this.NextFrame();
		// Draws the current frame onto the parallelogram given by destinationPoints, with the
		// alpha from Opacity applied through attributes. The points are mapped by the world
		// transform here (the collision mask draws translated), since libgdiplus ignores it for
		// drawing onto points.
		PointF[] points = (PointF[])destinationPoints.Clone();
		graphics.Transform.TransformPoints(points);
		GraphicsState state = graphics.Save();
		graphics.ResetTransform();
		graphics.DrawImage(Picture, points, sourceRectangle, GraphicsUnit.Pixel, attributes);
		graphics.Restore(state);
	}
	
	private void Invalidate(params Rectangle[] rectangles) {
		//Repaints the given rectangles of the sprites panel
		if(rectangles.Length == 1)Sink.InvalidateRegion(rectangles[0]);
		else {
			// Rectangles less than 10 pixels apart on either axis are merged into one union. For
			// example, old (0,0) and new (5,100) merge because X differs by 5. Otherwise each
			// rectangle is invalidated on its own, which avoids one large union over distant
			// spots.
			int distanceX = Math.Abs(rectangles[0].X - rectangles[1].X);
			int distanceY = Math.Abs(rectangles[0].Y - rectangles[1].Y);
			if(distanceX < 10 || distanceY < 10)
				Sink.InvalidateRegion(Rectangle.Union(rectangles[0], rectangles[1]));
			else
			{
				Sink.InvalidateRegion(rectangles[0]);
				Sink.InvalidateRegion(rectangles[1]);
			}
		}
	}

	/// <summary>
	/// After Dispose the sprite owns no image or mask and Sink is gone, so any later drawing or
	/// collision call fails.
	/// </summary>
	public void Dispose() {
		Sink = null;
		destinationPoints = null;
		frameDimension = null;
		timeline = null;
		if(mask != null) { mask.Dispose(); mask = null; }
		if(attributes != null) { attributes.Dispose(); attributes = null; }
		if(Picture != null){ Picture.Dispose(); Picture = null; }
		
	}
	public int CompareTo(object obj) {
		// Throws InvalidCastException if obj is not a Sprite.
		return depth.CompareTo(((Sprite)obj).depth);
	}
}
