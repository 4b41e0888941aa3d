/*
 * Tests sprite loading, transforms, frame timing, per-pixel collision and opacity. Some tests run
 * small scripts through RunWindowTests.Run and check the traced messages or the canvas pixels.
 * Others drive a Sprite directly with a GraphicsPanel as its Sink. The static constructor writes
 * the two image files that every test loads by name. The RunWindow collection keeps xUnit from
 * running these tests in parallel with other classes in that collection.
 */
using System;
using System.Drawing;
using System.IO;
using KidsProgramming;
using Xunit;

[Collection("RunWindow")]
public class SpriteTests {
	// Two 16x16 frames, red then lime.
	private const string TwoFrames = "R0lGODlhEAAQAPAAAP8AAAAAACH5BAAKAAAAIf8LTkVUU0NBUEUyLjADAQAAACwAAAAAEAAQAAACDoSPqcvtD6OctNqLsz4FACH5BAAKAAAALAAAAAAQABAAgAD/AAAAAAIOhI+py+0Po5y02ouzPgUAOw==";

	/// <summary>
	/// Puts ball.png (a 40x40 disc with transparent corners) and two.gif in Media/Images.
	/// </summary>
	static SpriteTests() {
		Directory.CreateDirectory(AppEnvironment.ImagesDirectory);
		using (Bitmap ball = new Bitmap(40, 40)) {
			using (Graphics graphics = Graphics.FromImage(ball)) {
				graphics.FillEllipse(Brushes.Blue, 0, 0, 40, 40);
			}
			ball.Save(Path.Combine(AppEnvironment.ImagesDirectory, "ball.png"));
		}
		File.WriteAllBytes(Path.Combine(AppEnvironment.ImagesDirectory, "two.gif"), Convert.FromBase64String(TwoFrames));
	}

	[Fact]
	public void FileLookupSearchesImagesBeforeSounds() {
		// A fresh name per run keeps files left by earlier runs from matching.
		string name = Guid.NewGuid().ToString("N") + ".png";
		Directory.CreateDirectory(AppEnvironment.SoundsDirectory);
		File.WriteAllText(Path.Combine(AppEnvironment.SoundsDirectory, name), "");
		File.WriteAllText(Path.Combine(AppEnvironment.ImagesDirectory, name), "");
		// Clearing the cache makes the lookup see the two files just written.
		AppEnvironment.ClearPathCache();
		Assert.Equal(Path.Combine(AppEnvironment.ImagesDirectory, name), AppEnvironment.ResolveFilePath(name));
		// A name found in neither folder comes back unchanged.
		Assert.Equal("x" + name, AppEnvironment.ResolveFilePath("x" + name));
	}

	[Fact]
	public void TransformsKeepTheSpriteInPlace() {
		// Ball 40x40 at 200% gives 80x80, and rotating and flipping leave left and top at 100,50.
		// The stretch then yields 20x40 (40×0.5 by 40×1.0), so it replaces the earlier 200% scale.
		// The two-frame gif reports 2 frames.
		string messages = RunWindowTests.Run("Method Show()\r\n  Trace(GetSpriteLeft(\"b\") + \",\" + GetSpriteTop(\"b\") + \" \" + GetSpriteWidth(\"b\") + \"x\" + GetSpriteHeight(\"b\"))\r\nEnd Method\r\nMethod Main()\r\n  LoadSprite(\"b\", \"ball.png\")\r\n  LoadSprite(\"g\", \"two.gif\")\r\n  MoveSpriteToPoint(\"b\", 100, 50)\r\n  ScaleSprite(\"b\", 200)\r\n  RotateSprite(\"b\", 270)\r\n  FlipSpriteHorizontally(\"b\")\r\n  Show()\r\n  RotateSprite(\"b\", 0)\r\n  StretchSprite(\"b\", 0.5, 1.0)\r\n  FlipSpriteHorizontally(\"b\")\r\n  Show()\r\n  Trace(GetSpriteFrameCount(\"g\"))\r\nEnd Method\r\n", RunWindowTests.Ended);
		Assert.Equal("P Line 3 - 100,50 80x80|P Line 3 - 100,50 20x40|P Line 17 - 2|", messages);
	}

	/// <summary>
	/// A pending change survives a call that changes nothing before the sprite is next updated.
	/// </summary>
	[Fact]
	public void UnchangedPositionKeepsAPendingScale() {
		using (GraphicsPanel panel = new GraphicsPanel()) {
			Sprite sprite = new Sprite("s", Path.Combine(AppEnvironment.ImagesDirectory, "ball.png"));
			sprite.Sink = panel;
			// Position 0,0 changes nothing here, yet the pending 2x scale must still apply: 40×2 =
			// 80.
			sprite.SetScale(2, 2);
			sprite.SetPosition(0, 0);
			sprite.UpdateAnimation();
			Assert.Equal(80, sprite.Bounds.Width);
		}
	}

	/// <summary>
	/// CurrentFrame reads back the number it was set to, and a frame past the end of a shorter
	/// timeline is due at once, so a looping animation starts over.
	/// </summary>
	[Fact]
	public void FramesReadBackAndOutrunTheTimeline() {
		using (GraphicsPanel panel = new GraphicsPanel())
		using (Bitmap canvas = new Bitmap(16, 16))
		using (Graphics graphics = Graphics.FromImage(canvas)) {
			Sprite sprite = new Sprite("g", Path.Combine(AppEnvironment.ImagesDirectory, "two.gif"));
			sprite.Sink = panel;
			// Assigning the frame its own value must not shift it.
			sprite.CurrentFrame = 2;
			sprite.CurrentFrame = sprite.CurrentFrame;
			Assert.Equal(2, sprite.CurrentFrame);
			// With a one-entry timeline, frame 2 lies past the end, so the update reports it due.
			// Because the animation loops, drawing wraps it back to frame 1.
			sprite.SetAnimation(true, new int[] { 1000 });
			sprite.CurrentFrame = 2;
			Assert.True(sprite.UpdateAnimation());
			sprite.Draw(graphics);
			Assert.Equal(1, sprite.CurrentFrame);
		}
	}

	/// <summary>
	/// Clearing the picture after a hit test makes the next hit test see the new pixels.
	/// </summary>
	[Fact]
	public void ClearedPictureIsWhatCollides() {
		using (GraphicsPanel panel = new GraphicsPanel()) {
			Sprite sprite = new Sprite("b", Path.Combine(AppEnvironment.ImagesDirectory, "ball.png"));
			sprite.Sink = panel;
			// Point (1,1) is about 26.9 from the disc's centre (20,20), beyond radius 20, so it
			// lands on a transparent corner.
			sprite.UpdateAnimation();
			Assert.False(sprite.ContainsPoint(1, 1));
			// Clearing to opaque red fills the corners, so the same point now hits.
			sprite.Clear(Color.Red);
			Assert.True(sprite.ContainsPoint(1, 1));
		}
	}

	[Fact]
	public void CollisionsArePerPixel() {
		// At 36,36 only the transparent corners of the two bounding boxes overlap, so there is no
		// hit. At 20,20 the discs overlap, and hits[1] is b. Turning off b's collision removes the
		// hit.
		string messages = RunWindowTests.Run("Method Main()\r\n  Var hits As String[]\r\n  LoadSprite(\"a\", \"ball.png\")\r\n  LoadSprite(\"b\", \"ball.png\")\r\n  ShowSprite(\"a\")\r\n  ShowSprite(\"b\")\r\n  MoveSpriteToPoint(\"b\", 36, 36)\r\n  Trace(SpritesIntersect(\"a\", \"b\") + \" \" + SpriteContainsPoint(\"a\", 1, 1) + \" \" + SpriteContainsPoint(\"a\", 20, 20))\r\n  MoveSpriteToPoint(\"b\", 20, 20)\r\n  hits = GetSpritesThatIntersectWith(\"a\")\r\n  Trace(SpritesIntersect(\"a\", \"b\") + \" \" + hits[1])\r\n  SetSpriteCanCollide(\"b\", False)\r\n  Trace(SpritesIntersect(\"a\", \"b\"))\r\nEnd Method\r\n", RunWindowTests.Ended);
		// Only the tail is compared, since the first message's prefix isn't checked.
		Assert.EndsWith("- False False True|P Line 12 - True b|P Line 14 - False|", messages);
	}

	[Fact]
	public void TimelineAndOpacityShowInTheCanvas() {
		int[] pixels = null;
		// The callback is polled until the script ends. It samples the middle of each 16x16 copy
		// once, then returns true to stop.
		RunWindowTests.Run("Method Main()\r\n  Var times As Int[] = {30, 30}\r\n  LoadSprite(\"g\", \"two.gif\")\r\n  LoadSprite(\"faint\", \"two.gif\")\r\n  LoadSprite(\"solid\", \"two.gif\")\r\n  MoveSpriteToPoint(\"faint\", 100, 0)\r\n  MoveSpriteToPoint(\"solid\", 200, 0)\r\n  ShowSprite(\"g\")\r\n  ShowSprite(\"faint\")\r\n  ShowSprite(\"solid\")\r\n  SetSpriteOpacity(\"faint\", 5)\r\n  SetSpriteAnimationTimeline(\"g\", False, times)\r\n  Delay(200)\r\nEnd Method\r\n", delegate(Shell shell) {
			if (RunWindowTests.Ended(shell)) {
				pixels = new int[] { RunWindowTests.Pixel(shell, 8, 8), RunWindowTests.Pixel(shell, 108, 8), RunWindowTests.Pixel(shell, 208, 8) };
			}
			return pixels != null;
		});
		// The non-looping timeline of 30+30 ms ends within the 200 ms delay on lime. The faint
		// copy leaves the background white, and the untouched copy stays on red.
		Assert.Equal(new int[] { Color.Lime.ToArgb(), Color.White.ToArgb(), Color.Red.ToArgb() }, pixels);
	}
}
