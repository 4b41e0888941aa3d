/// <summary>
/// Draws a fixed-height, button-shaped color chooser: a sunken box with a color swatch, the color's
/// caption and a drop-down arrow at the right. A click opens a WinUICore color picker popup under
/// the button, and the popup's selection comes back through the Color setter, which repaints and
/// raises ColorChanged.
/// </summary>
internal class ColorPickerButton : System.Windows.Forms.Button
{
    public event System.EventHandler ColorChanged;

    /// <summary>
    /// Created on first click and then reused.
    /// </summary>
    ActiproSoftware.WinUICore.StandardColorPickerPopup popup;
    System.Drawing.Color color = System.Drawing.Color.Red;

    public ColorPickerButton()
    {
        this.BackColor = System.Drawing.SystemColors.Window;
        this.Text = null;
        // Double buffering with all painting done in WM_PAINT keeps the custom OnPaint from
        // flickering.
        this.SetStyle(System.Windows.Forms.ControlStyles.AllPaintingInWmPaint, true);
        this.SetStyle(System.Windows.Forms.ControlStyles.DoubleBuffer, true);
    }

    private void OnPopupSelectedColorChanged(object sender, System.EventArgs e)
    {
        // Routed through the setter so a selection repaints and raises ColorChanged.
        this.Color = popup.SelectedColor;
    }

    public System.Drawing.Color Color
    {
        get { return color; }
        set
        {
            // Equal colors return early, so picking the current color again neither repaints nor
            // raises the event.
            if (color == value)
                return;
            color = value;
            this.Invalidate();
            this.OnColorChanged(System.EventArgs.Empty);
        }
    }

    protected override void OnClick(System.EventArgs e)
    {
        // The handler is attached only when the popup is created, so repeated clicks never
        // subscribe it twice.
        if (popup == null)
        {
            popup = new ActiproSoftware.WinUICore.StandardColorPickerPopup();
            popup.SelectedColorChanged += new System.EventHandler(this.OnPopupSelectedColorChanged);
        }
        ((System.Windows.Forms.Form)popup).DesktopLocation = this.PointToScreen(new System.Drawing.Point(this.ClientRectangle.Left, this.ClientRectangle.Bottom));
        ((ActiproSoftware.WinUICore.PopupControl)popup).ShowPopup(this, true);
        base.OnClick(e);
    }

    protected virtual void OnColorChanged(System.EventArgs e)
    {
        if (ColorChanged != null)
            ColorChanged(this, e);
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        base.OnPaint(e);
        System.Drawing.Graphics g = e.Graphics;
        g.FillRectangle(System.Drawing.SystemBrushes.Window, this.ClientRectangle);
        System.Windows.Forms.ControlPaint.DrawBorder3D(g, this.ClientRectangle, System.Windows.Forms.Border3DStyle.Sunken);
        // The drop-down area is 17 pixels wide and inset 2 pixels; at 100x21 it spans x 81 to 97
        // and y 2 to 18.
        System.Drawing.Rectangle rect = new System.Drawing.Rectangle((this.ClientRectangle.Right - 19), (this.ClientRectangle.Top + 2), 17, (this.ClientRectangle.Height - 4));
        int offset = 0;
        // With the left button held over the control, the drop-down is drawn flat with a dark
        // outline and its arrow shifted 1 pixel; otherwise it is raised.
        if (System.Windows.Forms.Control.MouseButtons == System.Windows.Forms.MouseButtons.Left)
        {
            if (this.RectangleToScreen(this.ClientRectangle).Contains(System.Windows.Forms.Control.MousePosition))
            {
                g.FillRectangle(System.Drawing.SystemBrushes.Control, rect);
                g.DrawRectangle(System.Drawing.SystemPens.ControlDark, rect.Left, rect.Top, (rect.Width - 1), (rect.Height - 1));
                offset = 1;
            }
            else
            {
                g.FillRectangle(System.Drawing.SystemBrushes.Control, rect);
                System.Windows.Forms.ControlPaint.DrawBorder3D(g, rect, System.Windows.Forms.Border3DStyle.Raised);
            }
        }
        else
        {
            g.FillRectangle(System.Drawing.SystemBrushes.Control, rect);
            System.Windows.Forms.ControlPaint.DrawBorder3D(g, rect, System.Windows.Forms.Border3DStyle.Raised);
        }
        int arrowX = (rect.Left + offset + 5);
        // At height 21 the inner height is 17, so arrowY is 2 + 13 / 2 = 8, plus any pressed
        // offset.
        int arrowY = (rect.Top + offset + (rect.Height - 4) / 2);
        // Rows of 7, 5 and 3 pixels narrow into a downward triangle; the last line adds the single
        // tip pixel below.
        g.DrawLine(System.Drawing.SystemPens.ControlText, new System.Drawing.Point(arrowX, arrowY), new System.Drawing.Point((arrowX + 6), arrowY));
        g.DrawLine(System.Drawing.SystemPens.ControlText, new System.Drawing.Point((arrowX + 1), (arrowY + 1)), new System.Drawing.Point((arrowX + 5), (arrowY + 1)));
        g.DrawLine(System.Drawing.SystemPens.ControlText, new System.Drawing.Point((arrowX + 2), (arrowY + 2)), new System.Drawing.Point((arrowX + 4), (arrowY + 2)));
        g.DrawLine(System.Drawing.SystemPens.ControlText, new System.Drawing.Point((arrowX + 3), (arrowY + 2)), new System.Drawing.Point((arrowX + 3), (arrowY + 3)));
        if (this.Focused)
        {
            System.Drawing.Rectangle focusRect = this.ClientRectangle;
            focusRect.Inflate(-3, -3);
            // The highlight ends 1 pixel left of the drop-down area.
            focusRect.Width = (rect.Left - focusRect.Left - 1);
            g.FillRectangle(System.Drawing.SystemBrushes.Highlight, focusRect);
        }

        rect = this.ClientRectangle;
        rect.Inflate(-4, -4);
        // The swatch is a square; at height 21 it is 13x13 at (4, 4).
        rect.Width = rect.Height;
        using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(color))
            g.FillRectangle(brush, rect);
        g.DrawRectangle(System.Drawing.SystemPens.ControlText, rect.Left, rect.Top, (rect.Width - 1), (rect.Height - 1));
        // Numeric R, G, B is the fallback; an empty color reads "Automatic", and a named color
        // shows its name.
        string caption = ("" + color.R + ", " + color.G + ", " + color.B);
        if (color == System.Drawing.Color.Empty)
            caption = "Automatic";
        else if (color.IsNamedColor)
            caption = color.Name;
        System.Drawing.StringFormat format = new System.Drawing.StringFormat(System.Drawing.StringFormat.GenericTypographic);
        format.LineAlignment = System.Drawing.StringAlignment.Center;
        // The caption starts 4 pixels right of the swatch; at width 100 it spans x 21 to 84.
        rect = new System.Drawing.Rectangle((rect.Right + 4), this.ClientRectangle.Top, (this.ClientRectangle.Width - rect.Right - 20), this.ClientRectangle.Height);
        g.DrawString(caption, this.Font, (this.Focused ? System.Drawing.SystemBrushes.HighlightText : System.Drawing.SystemBrushes.ControlText), rect, format);
        format.Dispose();

    }

    protected override void OnResize(System.EventArgs e)
    {
        // Setting Height raises resize again, so the base handler runs only once the height is 21.
        if (this.Height != 21)
            this.Height = 21;
        else
            base.OnResize(e);
    }
}
