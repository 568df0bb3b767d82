// Themed modal dialog: title with an icon, texts, checks, caller controls and a row of K3Buttons.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace K3Unified
{
    public class K3Dialog : Form
    {
        const int M = 18, GAP = 8;

        /// <summary>Texts wrap at this width (pixels).</summary>
        public int BodyWidth { get; set; }
        /// <summary>The answer for Escape and the close box.</summary>
        public DialogResult EscResult { get; set; }
        /// <summary>The button Enter presses, counted in the order the buttons were added.</summary>
        public int DefaultIndex { get; set; }

        readonly K3Icon icon;
        readonly Label title;
        readonly List<Control> parts = new List<Control>();
        readonly List<K3Button> buttons = new List<K3Button>();
        bool byButton;

        public K3Dialog(string title, K3Icon icon)
        {
            this.icon = icon;
            BodyWidth = 420;
            EscResult = DialogResult.Cancel;
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowIcon = false; ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Back; ForeColor = Theme.Cream;
            Font = K3.F(9.75f);
            this.title = new Label { Text = title, AutoSize = true, UseMnemonic = false, ForeColor = Theme.Gold, BackColor = Theme.Back, Font = K3.F(11f, FontStyle.Bold) };
            Controls.Add(this.title);
        }

        public void AddText(string text, Font font, Color color)
        {
            Label l = new Label { Text = text, AutoSize = false, UseMnemonic = false, ForeColor = color, BackColor = Theme.Back };
            if (font != null) l.Font = font;
            Add(l);
        }

        public K3Check AddCheck(string text, bool value) { return Add(new K3Check(text, value)); }

        public K3Button AddButton(string text, DialogResult result, bool primary)
        {
            K3Button b = new K3Button(text, result, primary);
            // K3Button raises Click before it hands its result to the form, so a closing
            // button is known here; every other way out gives EscResult.
            b.Click += delegate { if (b.DialogResult != DialogResult.None) byButton = true; };
            buttons.Add(b);
            Controls.Add(b);
            return b;
        }

        public T AddControl<T>(T control) where T : Control { return Add(control); }

        T Add<T>(T c) where T : Control
        {
            parts.Add(c);
            Controls.Add(c);
            return c;
        }

        void Arrange()
        {
            int x0 = M + (icon == K3Icon.None ? 0 : 34);
            title.Location = new Point(x0, M - 2);
            int y = Math.Max(title.Bottom, M + 26) + 12;
            int w = title.Right;
            int tab = 0;
            foreach (Control c in parts)
            {
                Label l = c as Label;
                if (l != null)
                {
                    // Measured here rather than auto-sized, so every wrapped line fits.
                    Size sz = TextRenderer.MeasureText(l.Text, l.Font, new Size(BodyWidth, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                    l.Size = new Size(Math.Min(BodyWidth, sz.Width + 4), sz.Height + 2);
                }
                c.Location = new Point(M, y);
                c.TabIndex = tab++;
                y = c.Bottom + GAP;
                w = Math.Max(w, c.Right);
            }
            w = Math.Max(w, M + BodyWidth);
            y += 10;
            int row = 0, bh = 0;
            foreach (K3Button b in buttons) { row += b.Width + 10; bh = Math.Max(bh, b.Height); }
            if (row > 0) row -= 10;
            w = Math.Max(w, M + row) + M;
            int bx = w - M - row;
            foreach (K3Button b in buttons)
            {
                b.Location = new Point(bx, y);
                b.TabIndex = tab++;
                bx += b.Width + 10;
            }
            ClientSize = new Size(Math.Max(w, 300), y + bh + 16);
            if (DefaultIndex >= 0 && DefaultIndex < buttons.Count)
            {
                AcceptButton = buttons[DefaultIndex];
                ActiveControl = buttons[DefaultIndex];
            }
        }

        /// <summary>Shows the dialog modally, centred on owner (a hidden or missing owner: the screen).</summary>
        public DialogResult ShowFor(IWin32Window owner)
        {
            Arrange();
            byButton = false;
            Form of = owner as Form;
            if (of == null && owner is Control) of = ((Control)owner).FindForm();
            if (of != null && of.Visible && of.WindowState != FormWindowState.Minimized)
            {
                Rectangle wa = Screen.FromControl(of).WorkingArea, ob = of.Bounds;
                int x = ob.X + (ob.Width - Width) / 2, y = ob.Y + (ob.Height - Height) / 2;
                x = Math.Max(wa.X, Math.Min(x, wa.Right - Width));
                y = Math.Max(wa.Y, Math.Min(y, wa.Bottom - Height));
                StartPosition = FormStartPosition.Manual;
                Location = new Point(x, y);
                return ShowDialog(of);
            }
            if (owner != null && !(owner is Control))
            {
                StartPosition = FormStartPosition.CenterParent;
                return ShowDialog(owner);
            }
            // No owner on screen: stand alone, and findable on the taskbar.
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            return ShowDialog();
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessDialogKey(keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!byButton) DialogResult = EscResult;
            base.OnFormClosing(e);
            if (e.Cancel) byButton = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Theme.Guard("dialog", delegate
            {
                Graphics g = e.Graphics;
                using (Pen p = new Pen(Theme.Gold, 1)) g.DrawRectangle(p, 4, 4, ClientSize.Width - 9, ClientSize.Height - 9);
                if (icon == K3Icon.None) return;
                Color c = icon == K3Icon.Error ? Theme.Red : icon == K3Icon.Warn ? Theme.Warn : icon == K3Icon.Question ? Theme.TitleA : Theme.Gold;
                string glyph = icon == K3Icon.Error ? "×" : icon == K3Icon.Warn ? "!" : icon == K3Icon.Question ? "?" : "i";
                Rectangle r = new Rectangle(M, M - 2, 26, 26);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, r);
                using (Pen p = new Pen(Theme.GoldHi, 1.2f)) g.DrawEllipse(p, r);
                TextRenderer.DrawText(g, glyph, title.Font, r, icon == K3Icon.Question ? Theme.Cream : Theme.Back,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | Theme.TF);
            });
        }

        /// <summary>One message with an OK button.</summary>
        public static DialogResult Say(IWin32Window owner, string text, string title, K3Icon icon)
        {
            return Ask(owner, text, title, icon, new[] { "ตกลง" }, new[] { DialogResult.OK }, 0);
        }

        /// <summary>A message with a button per label; Escape and the close box give the last result.</summary>
        public static DialogResult Ask(IWin32Window owner, string text, string title, K3Icon icon, string[] labels, DialogResult[] results, int defaultIndex)
        {
            using (K3Dialog d = new K3Dialog(title, icon))
            {
                d.EscResult = results[results.Length - 1];
                d.DefaultIndex = defaultIndex;
                d.AddText(text, null, Theme.Cream);
                for (int i = 0; i < labels.Length; i++) d.AddButton(labels[i], results[i], i == defaultIndex);
                return d.ShowFor(owner);
            }
        }
    }
}
