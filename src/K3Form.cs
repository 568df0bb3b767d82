/*
 * Supplies a shared dark purple-and-gold palette and two owner-drawn WinForms controls, a push
 * button and a check box. Both controls paint everything themselves with double buffering. Each
 * first fills its client area with the parent's back color, so the rounded or boxed shape sits
 * cleanly on the parent, and runs all drawing inside Theme.Guard. The button keeps hover, press,
 * focus and default state in private flags that mouse and focus handlers set before invalidating,
 * and OnPaint reads those flags to pick its gradient and border. A button click copies its
 * DialogResult to the owning form, while the check box toggles Checked on click.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace K3Unified {
  internal static class Theme {
    public static readonly Color Back = Color.FromArgb(16, 10, 28);
    public static readonly Color Panel = Color.FromArgb(30, 18, 50);
    public static readonly Color Gold = Color.FromArgb(214, 168, 80);
    public static readonly Color GoldHi = Color.FromArgb(255, 226, 150);
    public static readonly Color Cream = Color.FromArgb(246, 236, 214);
    public static readonly Color Dim = Color.FromArgb(196, 186, 170);
    public static readonly Color TitleA = Color.FromArgb(92, 36, 150);
    public static readonly Color TitleB = Color.FromArgb(34, 10, 64);
    public static readonly Color Red = Color.FromArgb(255, 120, 95);
    public static readonly Color Warn = Color.FromArgb(255, 200, 90);
    /// <summary>
    /// NoPrefix keeps '&amp;' literal instead of turning it into a mnemonic underline, and
    /// NoPadding drops side padding; measuring with these keeps constructor sizes consistent with
    /// the flags used when drawing.
    /// </summary>
    public const TextFormatFlags TF = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

    /// <summary>
    /// Adds four corner arcs clockwise from the top-left, and CloseFigure fills in the straight
    /// edges; k is the arc diameter, so 10f gives a 5px corner radius.
    /// </summary>
    public static GraphicsPath Round(RectangleF r, float k) {
      GraphicsPath p = new GraphicsPath();
      p.AddArc(r.X, r.Y, k, k, 180, 90);
      p.AddArc(r.Right - k, r.Y, k, k, 270, 90);
      p.AddArc(r.Right - k, r.Bottom - k, k, k, 0, 90);
      p.AddArc(r.X, r.Bottom - k, k, k, 90, 90);
      p.CloseFigure();
      return p;
    }

    // A paint failure must never take the program down: log it, turn on
    // the font safe-mode switch when a font threw, and keep painting.
    public static void Guard(string part, Action a) {
      try { a(); } catch (Exception x) {
        if (K3.IsFontError(x)) K3.FontSafeMode = true;
        K3.CrashLog("paint-" + part, x);
      }
    }
  }

  public class K3Button : Control, IButtonControl {
    public bool Primary, Danger;
    bool hover, down;
    bool isDefault;
    public DialogResult DialogResult { get; set; }

    public K3Button(string text, DialogResult r, bool primary) {
      Text = text; DialogResult = r; Primary = primary;
      Cursor = Cursors.Hand;
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Font = K3.F(9.75f, FontStyle.Bold);
      int tw = TextRenderer.MeasureText(text, Font, Size.Empty, Theme.TF).Width;
      // Text width plus a 36px margin, never narrower than 110: a 60px caption gives 110, a 100px
      // caption gives 136.
      Size = new Size(Math.Max(110, tw + 36), 34);
      MouseEnter += delegate { hover = true; Invalidate(); };
      // Clearing down here stops a button that was pressed and then dragged off from staying drawn
      // as pressed.
      MouseLeave += delegate { hover = false; down = false; Invalidate(); };
      MouseDown += delegate(object o, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { down = true; Invalidate(); } };
      MouseUp += delegate { down = false; Invalidate(); };
      // The border shows focus, so it is redrawn when focus comes or goes.
      GotFocus += delegate { Invalidate(); };
      LostFocus += delegate { Invalidate(); };
    }

    /// <summary>
    /// The owning form calls this when the button becomes or stops being its default button, which
    /// brightens and thickens the border.
    /// </summary>
    public void NotifyDefault(bool value) { isDefault = value; Invalidate(); }
    /// <summary>
    /// Disabled buttons ignore both programmatic clicks and the Space key.
    /// </summary>
    public void PerformClick() { if (Enabled) OnClick(EventArgs.Empty); }

    protected override void OnClick(EventArgs e) {
      base.OnClick(e);
      Form f = FindForm();
      // None leaves the form alone; any other value is copied to the form, which closes it when
      // shown modally.
      if (f != null && DialogResult != DialogResult.None) f.DialogResult = DialogResult;
    }

    protected override void OnKeyDown(KeyEventArgs e) {
      base.OnKeyDown(e);
      if (e.KeyCode == Keys.Space) PerformClick();
    }

    protected override void OnEnabledChanged(EventArgs e) {
      base.OnEnabledChanged(e);
      Cursor = Enabled ? Cursors.Hand : Cursors.Default;
      Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
      Theme.Guard("button", delegate {
      Graphics g = e.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      using (SolidBrush bg = new SolidBrush(Parent != null ? Parent.BackColor : Theme.Back)) g.FillRectangle(bg, ClientRectangle);
      // Inset by one pixel, with width and height reduced by 3, so the border stroke stays inside
      // the control even after the pressed offset.
      RectangleF rr = new RectangleF(1, 1, Width - 3, Height - 3);
      if (down) rr.Offset(1, 1);
      Color t1, t2;
      // Disabled wins over every other state; Primary and Danger share one purple gradient, and
      // hover only lightens it.
      if (!Enabled) { t1 = Color.FromArgb(70, 62, 58); t2 = Color.FromArgb(40, 34, 32); }
      else if (Primary || Danger) {
        t1 = hover ? Color.FromArgb(150, 80, 220) : Color.FromArgb(112, 52, 180);
        t2 = hover ? Color.FromArgb(62, 20, 112) : Color.FromArgb(44, 12, 84);
      } else {
        t1 = hover ? Color.FromArgb(70, 48, 104) : Color.FromArgb(50, 34, 78);
        t2 = hover ? Color.FromArgb(36, 22, 58) : Color.FromArgb(24, 14, 40);
      }
      using (GraphicsPath p = Theme.Round(rr, 10f)) {
        using (LinearGradientBrush b = new LinearGradientBrush(rr, t1, t2, LinearGradientMode.Vertical)) g.FillPath(b, p);
        // Gold-hi marks hover, focus or default; only the default button gets the thicker 1.8
        // stroke.
        using (Pen pen = new Pen(!Enabled ? Color.FromArgb(110, 100, 90)
          : (hover || isDefault || Focused ? Theme.GoldHi : Theme.Gold), isDefault ? 1.8f : 1.2f)) g.DrawPath(pen, p);
      }
      // A 2px translucent highlight strip near the top edge, inset 6px on each side.
      using (SolidBrush sh = new SolidBrush(Color.FromArgb(Enabled ? 40 : 15, 255, 255, 255))) g.FillRectangle(sh, rr.X + 6, rr.Y + 2, rr.Width - 12, 2);
      Rectangle ir = Rectangle.Round(rr);
      TextRenderer.DrawText(g, Text, Font, ir, Enabled ? Theme.Cream : Color.FromArgb(150, 142, 136),
        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
        | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
      });
    }
  }

  public class K3Check : Control {
    bool on, hover;
    public event EventHandler CheckedChanged;
    /// <summary>
    /// The early return means CheckedChanged fires only on a real change, whether from a click or
    /// from code.
    /// </summary>
    public bool Checked { get { return on; } set { if (on == value) return; on = value; Invalidate();
        if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty); } }

    public K3Check(string text, bool value) {
      Text = text; on = value; Cursor = Cursors.Hand;
      Font = K3.F(9f);
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      // Adds 26px to the text width to leave room for the 13px box, its 1px offset and the 8px gap
      // before the text.
      Size = new Size(TextRenderer.MeasureText(text, Font, Size.Empty, Theme.TF).Width + 26, 22);
      MouseEnter += delegate { hover = true; Invalidate(); };
      MouseLeave += delegate { hover = false; Invalidate(); };
      Click += delegate { Checked = !Checked; };
    }

    protected override void OnPaint(PaintEventArgs e) {
      Theme.Guard("check", delegate {
      Graphics g = e.Graphics;
      using (SolidBrush bg = new SolidBrush(Parent != null ? Parent.BackColor : Theme.Back)) g.FillRectangle(bg, ClientRectangle);
      // Centered vertically by integer division: with the default height of 22, Y is (22-13)/2 =
      // 4.
      Rectangle box = new Rectangle(1, (Height - 13) / 2, 13, 13);
      using (SolidBrush b = new SolidBrush(Color.FromArgb(26, 16, 42))) g.FillRectangle(b, box);
      using (Pen pen = new Pen(hover ? Theme.GoldHi : Theme.Gold)) g.DrawRectangle(pen, box);
      if (on) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The tick runs from (3,6) down to (6,9) and then up to (11,2), measured from the box
        // corner.
        using (Pen ck = new Pen(Color.FromArgb(255, 210, 90), 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
          g.DrawLines(ck, new[] { new Point(box.X + 3, box.Y + 6), new Point(box.X + 6, box.Y + 9), new Point(box.X + 11, box.Y + 2) });
      }
      TextRenderer.DrawText(g, Text, Font, new Rectangle(box.Right + 8, 0, Width - box.Right - 8, Height),
        hover ? Theme.GoldHi : Theme.Cream, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
      });
    }
  }
}
