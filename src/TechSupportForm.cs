/*
 * Fixed help dialog with no title-bar buttons that explains where to find support. Its forums
 * button passes the forum address to Process.Start, which opens it with the system's default
 * handler and leaves the dialog open. The Close button is also the form's CancelButton, so
 * pressing Escape closes the dialog as well.
 */
using System;
using Microsoft.Win32;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

internal class TechSupportForm : System.Windows.Forms.Form
{
    private System.Windows.Forms.Label lblTitle;
    private System.Windows.Forms.Label lblDescription;
    private System.Windows.Forms.Label lblRegistrationInfo;
    private System.Windows.Forms.Button btnGoToForums;
    private System.Windows.Forms.Button btnCancel;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    public TechSupportForm()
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
        if( disposing && components != null )
        {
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
        this.lblTitle = new System.Windows.Forms.Label();
        this.lblDescription = new System.Windows.Forms.Label();
        this.lblRegistrationInfo = new System.Windows.Forms.Label();
        this.btnGoToForums = new System.Windows.Forms.Button();
        this.btnCancel = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // lblTitle
        // 
        this.lblTitle.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((Byte)(0)));
        this.lblTitle.Location = new System.Drawing.Point(0, 0);
        this.lblTitle.Name = "lblTitle";
        this.lblTitle.Size = new System.Drawing.Size(362, 38);
        this.lblTitle.TabIndex = 0;
        this.lblTitle.Text = "KPL Support Forums Online";
        this.lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // lblDescription
        // 
        this.lblDescription.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
        this.lblDescription.Location = new System.Drawing.Point(6, 46);
        this.lblDescription.Name = "lblDescription";
        this.lblDescription.Size = new System.Drawing.Size(350, 66);
        this.lblDescription.TabIndex = 1;
        this.lblDescription.Text = "Technical support for Kid\'s Programming Language is received through the Calriria" +
            " Ixtatec online Forums.  You may feel free to ask questions, leave comments, or" +
            " simply read the questions others have asked about KidsProgramming.";
        // 
        // lblRegistrationInfo
        // 
        this.lblRegistrationInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
        this.lblRegistrationInfo.Location = new System.Drawing.Point(6, 120);
        this.lblRegistrationInfo.Name = "lblRegistrationInfo";
        this.lblRegistrationInfo.Size = new System.Drawing.Size(350, 66);
        this.lblRegistrationInfo.TabIndex = 2;
        this.lblRegistrationInfo.Text = "You do not need to register for the Forums in order to read the information there" +
            ".  Registration is required to post your own questions or feedback.  Registratio" +
            "n is free, and we will not send you junk mail or ever give your email address to" +
            " anyone else.";
        // 
        // btnGoToForums
        // 
        this.btnGoToForums.BackColor = System.Drawing.SystemColors.Control;
        this.btnGoToForums.Location = new System.Drawing.Point(54, 198);
        this.btnGoToForums.Name = "btnGoToForums";
        this.btnGoToForums.Size = new System.Drawing.Size(166, 23);
        this.btnGoToForums.TabIndex = 3;
        this.btnGoToForums.Text = "Take me to the Forums";
        this.btnGoToForums.Click += new System.EventHandler(this.btnGoToForums_Click);
        // 
        // btnCancel
        // 
        this.btnCancel.BackColor = System.Drawing.SystemColors.Control;
        this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCancel.Location = new System.Drawing.Point(230, 198);
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new System.Drawing.Size(78, 23);
        this.btnCancel.TabIndex = 4;
        this.btnCancel.Text = "&Close";
        this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
        // 
        // TechSupport
        // 
        this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
        this.BackColor = System.Drawing.Color.White;
        this.CancelButton = this.btnCancel;
        this.ClientSize = new System.Drawing.Size(362, 240);
        this.ControlBox = false;
        this.Controls.Add(this.btnCancel);
        this.Controls.Add(this.btnGoToForums);
        this.Controls.Add(this.lblRegistrationInfo);
        this.Controls.Add(this.lblDescription);
        this.Controls.Add(this.lblTitle);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.Name = "TechSupport";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Getting Help for KPL";
        this.Load += new System.EventHandler(this.TechSupportForm_Load);
        this.ResumeLayout(false);

    }
    #endregion
    /// <summary>
    /// The button's DialogResult of Cancel already ends a modal dialog; Close also closes the form
    /// when it is shown modelessly.
    /// </summary>
    private void btnCancel_Click(object sender, System.EventArgs e)
    {
        this.Close();
    }
    private void btnGoToForums_Click(object sender, System.EventArgs e)
    {
        string url = "http://velrenor.example/forums/18/ShowForum.aspx";
        try
        {
            System.Diagnostics.Process.Start(url);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Mono on Linux opens no address itself; the desktop's opener takes it instead.
            System.Diagnostics.Process.Start("xdg-open", url);
        }
    }
    private void TechSupportForm_Load(object sender, EventArgs e)
    {
    }
}
