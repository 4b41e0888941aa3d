// Stand-in for the ActiproSoftware.WinUICore popup controls: a borderless popup form and a colour grid.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ActiproSoftware.WinUICore {
  public class PopupControl : Form {
    public PopupControl() {
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.Manual;
      KeyPreview = true;
    }

    // Shows the popup at its DesktopLocation, owned by the owner's form.
    public void ShowPopup(Control owner, bool focus) {
      Form form = owner.FindForm();
      if (form != null && form != this) {
        Owner = form;
      }
      Show();
      if (focus) {
        Activate();
      }
    }

    protected override void OnDeactivate(EventArgs e) {
      base.OnDeactivate(e);
      Hide();
    }

    protected override void OnKeyDown(KeyEventArgs e) {
      base.OnKeyDown(e);
      if (e.KeyCode == Keys.Escape) {
        Hide();
      }
    }

    // Closing only hides, so the popup can be shown again.
    protected override void OnFormClosing(FormClosingEventArgs e) {
      base.OnFormClosing(e);
      if (e.CloseReason == CloseReason.UserClosing) {
        e.Cancel = true;
        Hide();
      }
    }
  }

  public class StandardColorPickerPopup : PopupControl {
    private static readonly Color[] colors = {
      Color.Black, Color.DimGray, Color.Gray, Color.DarkGray, Color.Silver, Color.LightGray, Color.Gainsboro, Color.White,
      Color.DarkRed, Color.Red, Color.OrangeRed, Color.Orange, Color.Gold, Color.Yellow, Color.LightYellow, Color.Beige,
      Color.Brown, Color.Chocolate, Color.Olive, Color.YellowGreen, Color.Lime, Color.Green, Color.DarkGreen, Color.SeaGreen,
      Color.Teal, Color.Turquoise, Color.Aqua, Color.SkyBlue, Color.LightBlue, Color.Blue, Color.Navy, Color.DarkBlue,
      Color.Indigo, Color.Purple, Color.Violet, Color.Magenta, Color.Pink, Color.HotPink, Color.Plum, Color.Lavender };
    private const int Columns = 8;
    private const int Cell = 18;
    private Color selectedColor = Color.Empty;
    public event EventHandler SelectedColorChanged;

    public StandardColorPickerPopup() {
      BackColor = SystemColors.Control;
      ClientSize = new Size(Columns * Cell + 4, (colors.Length + Columns - 1) / Columns * Cell + 4);
      SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
    }

    public Color SelectedColor {
      get { return selectedColor; }
      set { selectedColor = value; Invalidate(); }
    }

    private Rectangle CellBounds(int index) {
      return new Rectangle(2 + index % Columns * Cell, 2 + index / Columns * Cell, Cell, Cell);
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      ControlPaint.DrawBorder3D(e.Graphics, ClientRectangle, Border3DStyle.Raised);
      for (int i = 0; i < colors.Length; i++) {
        Rectangle rect = CellBounds(i);
        rect.Inflate(-2, -2);
        using (SolidBrush brush = new SolidBrush(colors[i])) {
          e.Graphics.FillRectangle(brush, rect);
        }
        e.Graphics.DrawRectangle(colors[i] == selectedColor ? SystemPens.Highlight : SystemPens.ControlDark, rect.Left, rect.Top, rect.Width - 1, rect.Height - 1);
      }
    }

    protected override void OnMouseUp(MouseEventArgs e) {
      base.OnMouseUp(e);
      for (int i = 0; i < colors.Length; i++) {
        if (CellBounds(i).Contains(e.Location)) {
          SelectedColor = colors[i];
          Hide();
          OnSelectedColorChanged(EventArgs.Empty);
          return;
        }
      }
    }

    protected virtual void OnSelectedColorChanged(EventArgs e) {
      if (SelectedColorChanged != null) {
        SelectedColorChanged(this, e);
      }
    }
  }
}
