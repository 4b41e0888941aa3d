/*
 * Hosts a drawing panel framed by a horizontal ruler, a vertical ruler and a status bar, and
 * passes drawing, pen, text and sprite commands straight to that panel. When the control loads,
 * the rulers are resized to the primary screen and their tick images are drawn. The panel is then
 * fitted into the space the rulers and status bar leave, and repainted. Mouse movement over the
 * rulers and the panel goes to listeners registered with AddPositionListener, and the panel's own
 * mouse events are raised again as this control's events. The forwarding methods keep no state and
 * pass their arguments through unchanged, except SetSpriteRotation, which casts its int to float.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

internal class RulerCanvas : System.Windows.Forms.UserControl
{
	private System.Windows.Forms.PictureBox HRuler;
	private System.Windows.Forms.PictureBox VRuler;
	private System.Windows.Forms.StatusBar Statusbar;
	private GraphicsPanel Picture;
	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.Container components = null;

	public RulerCanvas()
	{
		// This call is required by the Windows.Forms Designer.
		InitializeComponent();

		// Paints this control through an off-screen buffer; the style is set on this control only,
		// not on the child panel.
		this.SetStyle(ControlStyles.DoubleBuffer,true);
	}

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		if( disposing )
		{
			if(components != null)
			{
				components.Dispose();
			}
		}
		base.Dispose( disposing );
	}

	#region Component Designer generated code
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.HRuler = new System.Windows.Forms.PictureBox();
		this.VRuler = new System.Windows.Forms.PictureBox();
		this.Statusbar = new System.Windows.Forms.StatusBar();
		this.Picture = new GraphicsPanel();
		this.SuspendLayout();
		// 
		// HRuler
		// 
		this.HRuler.Location = new System.Drawing.Point(40, 2);
		this.HRuler.Name = "HRuler";
		this.HRuler.Size = new System.Drawing.Size(775, 19);
		this.HRuler.TabIndex = 1;
		this.HRuler.TabStop = false;
		this.HRuler.MouseMove += new System.Windows.Forms.MouseEventHandler(this.HRuler_MouseMove);
		// 
		// Vruler
		// 
		this.VRuler.Location = new System.Drawing.Point(5, 20);
		this.VRuler.Name = "VRuler";
		this.VRuler.Size = new System.Drawing.Size(25, 555);
		this.VRuler.TabIndex = 2;
		this.VRuler.TabStop = false;
		this.VRuler.MouseMove += new System.Windows.Forms.MouseEventHandler(this.VRuler_MouseMove);
		// 
		// Statusbar
		// 
		this.Statusbar.Location = new System.Drawing.Point(0, 562);
		this.Statusbar.Name = "Statusbar";
		this.Statusbar.Size = new System.Drawing.Size(830, 23);
		this.Statusbar.SizingGrip = false;
		this.Statusbar.TabIndex = 3;
		// 
		// Picture
		// 
		this.Picture.BackColor = System.Drawing.Color.White;
		this.Picture.CausesValidation = false;
		this.Picture.Location = new System.Drawing.Point(34, 30);
		this.Picture.Name = "Picture";
		this.Picture.Size = new System.Drawing.Size(788, 528);
		this.Picture.TabIndex = 4;
		this.Picture.MouseDown+=new MouseEventHandler(Picture_MouseDown);
		this.Picture.MouseUp+=new MouseEventHandler(Picture_MouseUp);
		this.Picture.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Picture_MouseMove);
		// 
		// Canvas
		// 
		this.Controls.Add(this.Picture);
		this.Controls.Add(this.Statusbar);
		this.Controls.Add(this.VRuler);
		this.Controls.Add(this.HRuler);
		this.Name = "Canvas";
		this.Size = new System.Drawing.Size(830, 585);
		this.Load += new System.EventHandler(this.Canvas_Load);
		this.ResumeLayout(false);

	}
	#endregion

	#region pen_position_handling
	/// <summary>
	/// Ruler moves fill the unused axis with 0, so listeners receive (x, 0) or (0, y).
	/// </summary>
	public delegate void PositionHandler(int x,int y);

	/// <summary>
	/// Multicast delegate holding every listener; it stays null until the first handler is added,
	/// which is why each raise checks for null first.
	/// </summary>
	private PositionHandler CoordinateChanged;

	/// <summary>
	/// Synchronized locks on this instance, so concurrent adds and removes are serialized and none
	/// is lost.
	/// </summary>
	[MethodImpl(MethodImplOptions.Synchronized)]
	public void AddPositionListener(PositionHandler _handler)
	{
		CoordinateChanged += _handler;
	}

	[MethodImpl(MethodImplOptions.Synchronized)]
	public void RemovePositionListener(PositionHandler _handler)
	{
		// Removing a handler that was never added changes nothing; removing the last one sets the
		// field back to null.
		CoordinateChanged -= _handler;
	}

	/// <summary>
	/// Sizes the rulers to the whole primary screen rather than to this control, so their ticks
	/// still cover the area after the control grows; both rulers become 10 pixels thick and replace
	/// the designer sizes.
	/// </summary>
	private void ResizeRulers()
	{
		int width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
		int height = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
		HRuler.Location = new System.Drawing.Point( 10, 0 );
		HRuler.Size = new System.Drawing.Size( width, 10 );
		HRuler.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;

		// The bitmap is built from the ruler's current size, so it must be drawn after the resize
		// above.
		SetRulerImage();

		VRuler.Location = new System.Drawing.Point( 0, 10 );
		VRuler.Size = new System.Drawing.Size( 10, height );
		VRuler.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
		SetVRulerImage();
	}

	private void ResizePictureBox()
	{
		//resize the picturebox
		Picture.Location = new System.Drawing.Point(VRuler.Width, HRuler.Height);
		// For example, a control of 830x585 with 10-pixel rulers and a 23-pixel status bar puts
		// the panel at (10,10) with size 820x552.
		Picture.Size = new System.Drawing.Size(this.Width-VRuler.Width, this.Height-Statusbar.Bounds.Height-HRuler.Height);
		// Anchoring all four sides keeps the panel following later resizes, while the rulers stay
		// top-left at screen size.
		Picture.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Bottom;
	}

	public void RepaintSurface()
	{
		Picture.OnPaint();
	}

	private void Canvas_Load(object sender, System.EventArgs e)
	{
		// The rulers must be sized first, because ResizePictureBox reads their width and height.
		ResizeRulers();
		ResizePictureBox();
		RepaintSurface();
	}
	
	private void SetRulerImage()
	{

		//set the image of the ruler-picturebox
		HRuler.Image = new Bitmap(HRuler.Width,HRuler.Height);
		Graphics g = Graphics.FromImage(HRuler.Image);
		//first make the whole picture white
		SolidBrush b = new SolidBrush(Color.Black);
		Pen p = new Pen(b,1);
		g.Clear(Color.FromArgb(250,250,250));
		//then draw the tics
		for(int i=0; i<HRuler.Width; i++)
			if(i%100 == 0)
				g.DrawLine(p, i, 0, i, HRuler.Height);
			else if(i%10 == 0)
				g.DrawLine(p, i, HRuler.Height-2, i, HRuler.Height/2-1);
		p.Dispose();
		b.Dispose();
		g.Dispose();
	}

	/// <summary>
	/// This function sets the image for the vertical ruler
	/// </summary>
	private void SetVRulerImage()
	{
		//set the image of the ruler-picturebox
		VRuler.Image = new Bitmap(VRuler.Width,VRuler.Height);
		Graphics g = Graphics.FromImage(VRuler.Image);
		//first make the whole picture white
		SolidBrush b = new SolidBrush(Color.Black);
		Pen p = new Pen(b,1);
		g.Clear(Color.FromArgb(250,250,250));
		//then draw the tics
		for(int i=0; i<VRuler.Height; i++)
			if(i%100 == 0)
				g.DrawLine(p, 0, i, VRuler.Width, i);
			else if(i%10 == 0)
				g.DrawLine(p, VRuler.Width-2, i, VRuler.Width/2-1, i);
		p.Dispose();
		b.Dispose();
		g.Dispose();
	}
	#endregion
	#region "Function Calls"
	public bool CollidesWithSprite(string _strSpriteName, string _strOtherSpriteName)
	{
		return Picture.CollidesWithSprite(_strSpriteName, _strOtherSpriteName);
	}

	public Array GetCollidingSpriteNames(string _strSpriteName)
	{
		return(Picture.GetCollidingSpriteNames(_strSpriteName));
	}
	public void LoadSprite(
		string _strSpriteName,
		string _strFileName)
	{
		Picture.LoadSprite(
			_strSpriteName,
			_strFileName);
	}
	public void RemoveSprite(string _strSpriteName)
	{
		Picture.RemoveSprite(_strSpriteName);
	}
	public void ShowSprite(string _strSpriteName)
	{
		Picture.ShowSprite(_strSpriteName);
	}

	public void SetSpriteRotation(string _strSpriteName, int _nValue)
	{
		// The int is cast to float before it is passed on as a rotation.
		Picture.SetSpriteRotation(_strSpriteName, (float)_nValue);
	}
	public void HideSprite(string _strSpriteName)
	{
		Picture.HideSprite(_strSpriteName);
	}
	public void MoveSpriteBy(string _strSpriteName,
		int _nLeft,
		int _nTop)
	{
		Picture.MoveSpriteBy(_strSpriteName, _nLeft, _nTop);
	}
	public void SetSpritePosition(string _strSpriteName,
		int _nLeft,
		int _nTop)
	{
		Picture.SetSpritePosition(_strSpriteName, _nLeft, _nTop);
	}

	public GraphicsPanel Surface
	{
		// Exposes the panel itself, so callers can use it directly instead of going through these
		// methods.
		get { return this.Picture; }
	}

	public int StatusBarHeight()
	{
		//get the height of the statusbar
		return this.Statusbar.Height;
	}

	public int ViewportWidth()
	{
		//get the width of the picture
		return (this.ClientRectangle.Width-VRuler.Width);
	}

	public int ViewportHeight()
	{
		//get the height of the picture
		return (this.ClientRectangle.Height-HRuler.Height-Statusbar.Height);
	}

	public int OriginX
	{
		get { return Picture.GetOriginX(); }
	}

	public int OriginY
	{
		get { return Picture.GetOriginY(); }
	}

	public void SetOrigin(int _nStartX, int _nStartY,
		bool _bFlipX, bool _bFlipY)
	{
		Picture.SetOrigin(_nStartX,_nStartY,
			_bFlipX,_bFlipY);
	}

	public void FillBufferRectangle(int _nLeft, int _nTop,
		int _nWidth, int _nHeight,
		System.Drawing.Color _newColor)
	{
		Picture.FillBufferRectangle(_nLeft, _nTop,
			_nWidth, _nHeight,
			_newColor);
	}

	public void MoveBufferRegion(int _nLeft, int _nTop,
		int _nWidth, int _nHeight,
		int _nToLeft, int _nToTop)
	{
		Picture.MoveBufferRegion(_nLeft, _nTop,
			_nWidth, _nHeight,
			_nToLeft, _nToTop);
	}

	public void SetStatusText(string _strMessage)
	{
		Statusbar.Text = _strMessage;
	}

	public void WriteText(string _strText,
		bool _bFlag)
	{
		Picture.WriteText(_strText, _bFlag);
	}

	public void DrawTextAt(string _strText,
		int _nLeft, int _nTop,
		int _nWidth, int _nHeight)
	{
		Picture.DrawText(_strText,
			_nLeft,_nTop,
			_nWidth,_nHeight);
	}

	public void SetOrigin(int _nX, int _nY)
	{
		Picture.SetOrigin(_nX, _nY);
	}

	public void DrawRectangle(int _nWidth, int _nHeight, bool _bFilled)
	{
		Picture.DrawRectangle(_nWidth, _nHeight, _bFilled);
	}

	public void DrawEllipse(int _nWidth, int _nHeight,
		bool _bFilled)
	{
		Picture.DrawEllipse(_nWidth, _nHeight,
			_bFilled);
	}

	public void PenUp()
	{
		Picture.PenUp();
	}

	public void PenDown()
	{
		Picture.PenDown();
	}

	public System.Drawing.Point PenPosition
	{
		get { return Picture.GetPenPosition(); }
	}

	public void SetPenWidth(int _nWidth)
	{
		Picture.SetPenWidth(_nWidth);
	}

	public void InvalidatePenPosition()
	{
		Picture.InvalidatePenPosition();
	}

	public void NotifyPenMoved(int _nX, int _nY)
	{
		Picture.NotifyPenMoved(_nX, _nY);
	}

	public void ClearCanvas(System.Drawing.Color _backColor)
	{
		Picture.ClearCanvas(_backColor);
	}

	public void SetPenColor(System.Drawing.Color _penColor)
	{
		Picture.SetPenColor(_penColor);
	}

	public void DrawLineRelative(int _nX, int _nY)
	{
		Picture.DrawLineRelative(_nX, _nY);
	}

	public void CenterOn(int _nX, int _nY)
	{
		// Makes the same call as SetOrigin.
		Picture.SetOrigin(_nX, _nY);
	}

	#endregion

	/// <summary>
	/// Ruler moves are not filtered for repeats and are not raised again as this control's
	/// MouseMove.
	/// </summary>
	private void HRuler_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
	{
		if(CoordinateChanged!=null)
			CoordinateChanged(e.X, 0);
	}

	private void VRuler_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
	{
		if(CoordinateChanged!=null)
			CoordinateChanged(0, e.Y);
	}

	/// <summary>
	/// Both start at 0, so a first move that lands exactly on (0,0) is dropped.
	/// </summary>
	int lastXPos=0, lastYPos=0;
	private void Picture_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
	{
		//no need to update every pixel moved
		if((e.X == lastXPos) && (e.Y == lastYPos)) 
			return;
		lastXPos = e.X;
		lastYPos = e.Y;
		if(CoordinateChanged!=null)
			CoordinateChanged(e.X, e.Y);
		// The event arguments keep coordinates relative to the panel, not to this control, and the
		// event is raised only when the position has changed.
		this.OnMouseMove(e);
	}

	private void Picture_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
	{
		// Clicks on the drawing area are raised again so that code subscribed to this control
		// receives them.
		this.OnMouseDown(e);
	}

	private void Picture_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
	{
		this.OnMouseUp(e);
	}

} //end of class
