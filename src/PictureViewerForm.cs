/*
 * Shows an image file in a modal dialog and lets the user step through its frames, such as those
 * of an animated GIF. ShowPicture builds the form, localizes it and calls LoadPicture before
 * showing it. LoadPicture reads the image and sets up the track bar, and every frame change goes
 * through ShowFrame. The track bar counts from 1 while frame indexes count from 0.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Imaging;

internal class PictureViewerForm : System.Windows.Forms.Form
{
    private System.Windows.Forms.Panel pnlPicture;
    private System.Windows.Forms.PictureBox picture;
    private System.Windows.Forms.TrackBar trackBar1;
    private System.Windows.Forms.Label lblPictureName;
    private System.Windows.Forms.Label lblFrameNumber;
    private System.Windows.Forms.Button cmdClose;
    /// <summary>
    /// Taken from the image's first listed dimension and used both to count the frames and to
    /// select one.
    /// </summary>
    private System.Drawing.Imaging.FrameDimension frameDimension;
    private System.Drawing.Image image;
    private int frameCount;
    private int currentFrame;

    private System.ComponentModel.Container components = null;

    public PictureViewerForm()
    {
        InitializeComponent();
    }

    protected override void Dispose( bool disposing )
    {
        if( disposing && components != null )
        {
            components.Dispose();
        }
        if( disposing && this.image != null )
        {
            this.image.Dispose();
        }
        base.Dispose( disposing );
    }

    #region Windows Form Designer generated code
    private void InitializeComponent()
    {
        this.pnlPicture = new System.Windows.Forms.Panel();
        this.picture = new System.Windows.Forms.PictureBox();
        this.trackBar1 = new System.Windows.Forms.TrackBar();
        this.lblPictureName = new System.Windows.Forms.Label();
        this.lblFrameNumber = new System.Windows.Forms.Label();
        this.cmdClose = new System.Windows.Forms.Button();
        this.pnlPicture.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.trackBar1)).BeginInit();
        this.SuspendLayout();
        // 
        // pnlPicture
        // 
        this.pnlPicture.AutoScroll = true;
        this.pnlPicture.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.pnlPicture.Controls.Add(this.picture);
        this.pnlPicture.Location = new System.Drawing.Point(8, 26);
        this.pnlPicture.Name = "pnlPicture";
        this.pnlPicture.Size = new System.Drawing.Size(474, 274);
        this.pnlPicture.TabIndex = 0;
        // 
        // Picture
        // 
        this.picture.Location = new System.Drawing.Point(0, 0);
        this.picture.Name = "Picture";
        this.picture.Size = new System.Drawing.Size(472, 272);
        this.picture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
        this.picture.TabIndex = 0;
        this.picture.TabStop = false;
        // 
        // trackBar1
        // 
        this.trackBar1.Location = new System.Drawing.Point(8, 326);
        this.trackBar1.Name = "trackBar1";
        this.trackBar1.Size = new System.Drawing.Size(474, 45);
        this.trackBar1.TabIndex = 1;
        this.trackBar1.Scroll += new System.EventHandler(this.trackBar1_Scroll);
        // 
        // lblPictureName
        // 
        this.lblPictureName.AutoSize = true;
        this.lblPictureName.Location = new System.Drawing.Point(8, 8);
        this.lblPictureName.Name = "lblPictureName";
        this.lblPictureName.Size = new System.Drawing.Size(73, 16);
        this.lblPictureName.TabIndex = 2;
        this.lblPictureName.Text = "Picture Name";
        // 
        // lblFrameNumber
        // 
        this.lblFrameNumber.AutoSize = true;
        this.lblFrameNumber.Location = new System.Drawing.Point(6, 308);
        this.lblFrameNumber.Name = "lblFrameNumber";
        this.lblFrameNumber.Size = new System.Drawing.Size(78, 16);
        this.lblFrameNumber.TabIndex = 3;
        this.lblFrameNumber.Text = "Frame x of xxx";
        // 
        // cmdClose
        // 
        this.cmdClose.Location = new System.Drawing.Point(408, 390);
        this.cmdClose.Name = "cmdClose";
        this.cmdClose.TabIndex = 4;
        this.cmdClose.Text = "&Close";
        this.cmdClose.Click += new System.EventHandler(this.cmdClose_Click);
        // 
        // PictureViewer
        // 
        this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
        this.ClientSize = new System.Drawing.Size(490, 424);
        this.Controls.Add(this.cmdClose);
        this.Controls.Add(this.lblFrameNumber);
        this.Controls.Add(this.lblPictureName);
        this.Controls.Add(this.trackBar1);
        this.Controls.Add(this.pnlPicture);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
        this.Name = "PictureViewer";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "KPL Picture Viewer";
        this.Load += new System.EventHandler(this.PictureViewerForm_Load);
        this.pnlPicture.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.trackBar1)).EndInit();
        this.ResumeLayout(false);

    }
    #endregion
    /// <summary>
    /// Any exception while building, loading or showing the dialog is caught and dropped, so the
    /// dialog simply does not appear.
    /// </summary>
    public static void ShowPicture(string fileName, IWin32Window owner)
    {
        try
        {
            using (PictureViewerForm viewer = new PictureViewerForm())
            {
                Localizer.LocalizeControls(viewer);
                viewer.LoadPicture(fileName);
                viewer.ShowDialog(owner);
            }
        }
        catch (Exception)
        {

        }
    }
    private void LoadPicture(string fileName)
    {
        this.lblPictureName.Text = string.Format(Localizer.GetString(this.Name + ".lblPictureName.Text", "Picture: {0}"), System.IO.Path.GetFileName(fileName));
        this.image = System.Drawing.Image.FromFile(fileName);

        this.frameDimension = new FrameDimension(this.image.FrameDimensionsList[0]);
        this.frameCount = this.image.GetFrameCount(this.frameDimension);
        this.currentFrame = 0;

        // An image smaller than the panel in both directions is centered in a box the panel's
        // size; otherwise the box grows to fit the image and the scrolling panel shows the rest.
        if ((this.image.Width < this.pnlPicture.Width) && (this.image.Height < this.pnlPicture.Height))
        {
            this.picture.Size = this.pnlPicture.Size;
            this.picture.SizeMode = PictureBoxSizeMode.CenterImage;
        }
        else
        {
            this.picture.SizeMode = PictureBoxSizeMode.AutoSize;
        }
        // A still image has one frame, so Minimum and Maximum are both 1.
        this.trackBar1.Minimum = 1;
        this.trackBar1.Maximum = this.frameCount;
        this.trackBar1.Value = 1;
        this.ShowFrame(0);

    }
    private void cmdClose_Click(object sender, EventArgs e)
    {
        this.Close();
    }

    private void PictureViewerForm_Load(object sender, EventArgs e)
    {

    }
    private void ShowFrame(int frame)
    {
        try
        {
            string format = Localizer.GetString(this.Name + ".lblFrameNumber.Text", "Frame {0} of {1}");
            this.lblFrameNumber.Text = String.Format(format, frame + 1, this.frameCount);
            this.currentFrame = frame;
            this.image.SelectActiveFrame(this.frameDimension, this.currentFrame);
            // The selected frame is copied into a new bitmap, so the box keeps showing that frame;
            // the copy of the frame shown before is released.
            Image shown = this.picture.Image;
            this.picture.Image = new Bitmap(this.image);
            if (shown != null)
                shown.Dispose();
        }
        catch (Exception)
        {

        }
    }
    private void trackBar1_Scroll(object sender, EventArgs e)
    {
        // Converts the slider value to a frame index: value 3 shows frame 2, labelled as frame 3
        // of the total.
        this.ShowFrame((this.trackBar1.Value - 1));
    }
}
