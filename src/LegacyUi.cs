/*
 * A themed modal message dialog, a purple and gold menu color table with its renderer, a small
 * view-model of hover, toast and animation values, and the fixed pixel layout of a 1320x720
 * launcher. The dialog sizes itself from its measured title, message and buttons, then reports the
 * chosen button index through Answer. LegacyLayout computes rectangles from the engine's state:
 * link pills and the donate row appear only when LegacyLogic.Link returns a non-empty string, and
 * news rows depend on the maintenance flag and the news count. HitAt turns a point into a string
 * id by checking these areas in a fixed order, with "drag" as the fallback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace K3Unified
{
/// <summary>Modal themed yes/no/custom dialog.</summary>
internal class ShellMsgForm : Form
{
    /// <summary>
    /// Starts as cancelIndex, so closing the window without a button click (title-bar close)
    /// reports cancel; each button click overwrites it with that button's index.
    /// </summary>
    public int Answer;
    public ShellMsgForm(string title, string text, string[] buttons, int defaultIndex, int cancelIndex)
    {
        Answer = cancelIndex;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = ShellUi.Back; ForeColor = ShellUi.Cream;
        AutoScaleMode = AutoScaleMode.None;
        Font = ShellUi.F(9.75f);

        var ttl = new Label { Text = title, AutoSize = true, ForeColor = ShellUi.Gold, Font = ShellUi.F(11, FontStyle.Bold), Location = new Point(18, 14), UseMnemonic = false };
        var msg = new Label { Text = text, AutoSize = true, MaximumSize = new Size(470, 0), ForeColor = ShellUi.Cream, Location = new Point(18, 0), UseMnemonic = false };
        Controls.Add(ttl); Controls.Add(msg);
        // The title's bottom edge comes from AutoSize, so the message sits 10px below it and the
        // button row 18px below the message.
        msg.Top = ttl.Bottom + 10;
        int by = msg.Bottom + 18;
        // Buttons are at least 30px tall, or the font height plus 14px of padding if that is
        // larger.
        int bh = Math.Max(30, Font.Height + 14);
        int total = 0;
        var bs = new Button[buttons.Length];
        for (int i = 0; i < buttons.Length; i++)
        {
            // The loop variable is copied so that each Click lambda captures its own index rather
            // than the final value of i.
            int idx = i;
            var b = new Button { Text = buttons[i], FlatStyle = FlatStyle.Flat, ForeColor = ShellUi.Cream,
                BackColor = (i == defaultIndex) ? ShellUi.RedBtn : ShellUi.Panel, UseMnemonic = false,
                AutoSize = false, TabIndex = i };
            b.FlatAppearance.BorderColor = ShellUi.Gold; b.FlatAppearance.BorderSize = 1;
            // Width is the measured text plus 30px, with a floor of 96px: a 50px caption gives 96
            // and a 120px caption gives 150.
            b.Size = new Size(Math.Max(96, TextRenderer.MeasureText(buttons[i], Font).Width + 30), bh);
            b.Click += (o, e) => { Answer = idx; Close(); };
            // Each button adds its width plus a 10px gap, so total ends with one extra trailing
            // gap.
            bs[i] = b; Controls.Add(b); total += b.Width + 10;
        }
        // The form is wide enough for the text plus an 18px margin and for the buttons plus 26px,
        // and never narrower than 340px.
        int w = Math.Max(Math.Max(ttl.Right, msg.Right) + 18, total + 26);
        w = Math.Max(w, 340);
        // Right-aligns the buttons with an 18px margin, after dropping the trailing gap. Two 96px
        // buttons give total 212 and w 340, so bx is 120: the buttons sit at 120 and 226, and the
        // second ends at 322, which is 340 minus 18.
        int bx = w - 18 - (total - 10);
        foreach (var b in bs) { b.Location = new Point(bx, by); bx += b.Width + 10; }
        ClientSize = new Size(w, by + bh + 16);
        // An out-of-range defaultIndex such as -1 leaves no accept button and no initial focus.
        if (defaultIndex >= 0 && defaultIndex < bs.Length) { AcceptButton = bs[defaultIndex]; ActiveControl = bs[defaultIndex]; }
        // KeyPreview lets Escape reach the form even while a button has focus.
        KeyPreview = true;
        KeyDown += (o, e) => { if (e.KeyCode == Keys.Escape) { Answer = cancelIndex; Close(); } };
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The border is inset 4px. Width and height are reduced by 9 because DrawRectangle covers
        // one pixel beyond its size, which leaves a 4px margin on every side.
        using (var p = new Pen(ShellUi.Gold, 1)) e.Graphics.DrawRectangle(p, 4, 4, ClientSize.Width - 9, ClientSize.Height - 9);
    }
}

/// <summary>Purple/gold themed menu colors.</summary>
internal class ShellMenuColors : ProfessionalColorTable
{
    public override Color ToolStripDropDownBackground { get { return Color.FromArgb(20, 12, 36); } }
    public override Color MenuBorder { get { return Color.FromArgb(206, 164, 80); } }
    public override Color MenuItemBorder { get { return Color.FromArgb(214, 168, 80); } }
    public override Color MenuItemSelected { get { return Color.FromArgb(92, 40, 150); } }
    public override Color MenuItemSelectedGradientBegin { get { return Color.FromArgb(92, 40, 150); } }
    public override Color MenuItemSelectedGradientEnd { get { return Color.FromArgb(92, 40, 150); } }
    public override Color ImageMarginGradientBegin { get { return Color.FromArgb(30, 18, 50); } }
    public override Color ImageMarginGradientMiddle { get { return Color.FromArgb(30, 18, 50); } }
    public override Color ImageMarginGradientEnd { get { return Color.FromArgb(30, 18, 50); } }
    public override Color CheckBackground { get { return Color.FromArgb(150, 110, 40); } }
    public override Color CheckSelectedBackground { get { return Color.FromArgb(190, 140, 50); } }
    public override Color CheckPressedBackground { get { return Color.FromArgb(190, 140, 50); } }
    public override Color SeparatorDark { get { return Color.FromArgb(120, 90, 50); } }
    public override Color SeparatorLight { get { return Color.FromArgb(40, 26, 64); } }
}

internal class ShellMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// Square corners instead of the professional renderer's rounded ones.
    /// </summary>
    public ShellMenuRenderer() : base(new ShellMenuColors()) { RoundedEdges = false; }
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items are drawn in a muted grey, and enabled items in cream.
        e.TextColor = e.Item.Enabled ? ShellUi.Cream : Color.FromArgb(130, 120, 108);
        base.OnRenderItemText(e);
    }
}

/// <summary>Carries the legacy view-model (news/links/download/animation state).</summary>
internal class LegacyView
{
    public IServerEngine E;
    public string Version = "";
    public readonly Dictionary<string, float> HotAmt = new Dictionary<string, float>();
    public string Hot;
    public string Down;
    public float Shimmer = -1f, Pulse;
    public string Toast;
    public int ToastAlpha;
    public int OnlineSeed;

    public float HotOf(string id)
    {
        float v;
        // A stored animated amount takes priority. Without one, an id counts as fully hot (1) only
        // if it equals Hot, and otherwise as 0.
        return HotAmt.TryGetValue(id, out v) ? v : (Hot == id ? 1f : 0f);
    }
}

/// <summary>Coordinates of the legacy 1320x720 launcher.</summary>
internal static class LegacyLayout
{
    public const int W = 1320, H = 720, RADIUS = 20;
    public static readonly Rectangle Frame = new Rectangle(24, 32, 1040, 656);
    public const int CX = 48, CW = 816;
    public static readonly Rectangle Min = new Rectangle(888, 48, 32, 32);
    public static readonly Rectangle Close = new Rectangle(928, 48, 32, 32);
    public static readonly Rectangle Pill = new Rectangle(48, 272, 320, 32);
    public static readonly string[] LinkKeys = { "page", "group", "trade" };
    public static readonly string[] LinkLabels = { "แฟนเพจ", "กลุ่มผู้เล่น", "กลุ่มซื้อขาย" };
    public static readonly Rectangle News = new Rectangle(48, 320, 816, 200);
    public const int NEWS_ROWS = 5, NEWS_TOP = 368, NEWS_H = 30, TAG_W = 64;
    public static readonly Rectangle Status = new Rectangle(48, 532, 552, 28);
    public static readonly Rectangle Bar = new Rectangle(48, 568, 552, 6);
    public static readonly Rectangle Footer = new Rectangle(48, 580, 552, 28);
    public static readonly Rectangle DlCancel = new Rectangle(520, 532, 80, 28);
    public static readonly Rectangle DlPause = new Rectangle(400, 532, 112, 28);
    public static readonly Rectangle Start = new Rectangle(632, 536, 232, 128);
    public static readonly string[] RowIds = { "home", "reg", "manage", "donate" };
    public static readonly string[] RowLabels = { "หน้าแรก", "สมัครสมาชิก", "จัดการเกม", "เติมเงิน" };

    /// <summary>Visible pills: missing URLs are skipped and the rest align to the right.</summary>
    public static List<KeyValuePair<int, Rectangle>> Links(IServerEngine e)
    {
        var vis = new List<int>();
        for (int i = 0; i < LinkKeys.Length; i++)
            if (e != null && LegacyLogic.Link(e, LinkKeys[i]).Length > 0) vis.Add(i);
        var rs = new List<KeyValuePair<int, Rectangle>>();
        // Visible pills are right-aligned so the last one ends at x 864, the content's right edge
        // (CX + CW). With three pills x starts at 512, the pills sit at 512, 632 and 752, and the
        // last ends at 864.
        int x = 864 - vis.Count * 120 + 8;
        foreach (var i in vis) { rs.Add(new KeyValuePair<int, Rectangle>(i, new Rectangle(x, 272, 112, 32))); x += 120; }
        return rs;
    }

    /// <summary>News rows fill the box, capped at 5.</summary>
    public static Rectangle NewsRow(int i) { return NewsRow(i, NEWS_ROWS); }
    public static Rectangle NewsRow(int i, int n)
    {
        // Five or more rows, or a non-positive count, use 30px rows. Fewer rows stretch to min(37,
        // 150 / n), so one to four rows all get 37px. The height minus 2 leaves a gap between
        // rows.
        int rh = (n >= NEWS_ROWS || n <= 0) ? NEWS_H : Math.Min(37, 150 / n);
        return new Rectangle(News.X + 8, NEWS_TOP + i * rh, News.Width - 16, rh - 2);
    }

    /// <summary>Shown rows — maintenance preempts a news slot (5 slots).</summary>
    public static int NewsShown(IServerEngine e)
    {
        if (e == null) return 0;
        IList<NewsItem> news = null;
        // An exception while reading News is treated as having no news.
        try { news = e.News; } catch { }
        // The maintenance notice takes one slot, so maintenance plus 6 news items shows 5 rows.
        return Math.Min(NEWS_ROWS, (e.MaintOn ? 1 : 0) + (news == null ? 0 : news.Count));
    }

    public static List<KeyValuePair<int, Rectangle>> Rows(IServerEngine e)
    {
        var rs = new List<KeyValuePair<int, Rectangle>>();
        int x = CX;
        for (int i = 0; i < RowIds.Length; i++)
        {
            // The donate row exists only when a donate link is present. The remaining rows pack
            // left at 140px steps, which is 132px wide plus an 8px gap.
            if (RowIds[i] == "donate" && (e == null || LegacyLogic.Link(e, "donate").Length == 0)) continue;
            rs.Add(new KeyValuePair<int, Rectangle>(i, new Rectangle(x, 624, 132, 40)));
            x += 140;
        }
        return rs;
    }

    /// <summary>Hit order: frame-drag, controls, start, rows, pills, download buttons, news.</summary>
    public static string HitAt(Point p, LegacyView v)
    {
        // Any point outside the frame is draggable. The checks that follow run in order, and the
        // first match wins.
        if (!Frame.Contains(p)) return "drag";
        if (Close.Contains(p)) return "close";
        if (Min.Contains(p)) return "min";
        if (Start.Contains(p)) return "start";
        var e = v == null ? null : v.E;
        foreach (var it in Rows(e))
            if (it.Value.Contains(p)) return RowIds[it.Key];
        foreach (var it in Links(e))
            if (it.Value.Contains(p)) return "link_" + LinkKeys[it.Key];
        // The pause and cancel areas only respond while DlState is non-zero.
        if (e != null && LegacyLogic.DlState(e) != 0)
        {
            if (DlPause.Contains(p)) return "dl_pause";
            if (DlCancel.Contains(p)) return "dl_cancel";
        }
        if (e != null)
        {
            IList<NewsItem> news = null;
            try { news = e.News; } catch { }
            // With maintenance on, news item i is drawn in slot i + 1, so the loop stops once the
            // slot reaches 5.
            int shift = e.MaintOn ? 1 : 0;
            int rows = NewsShown(e);
            if (news != null)
                for (int i = 0; shift + i < NEWS_ROWS && i < news.Count; i++)
                    if (NewsRow(shift + i, rows).Contains(p) && news[i] != null && LegacyLogic.IsWebUrl(news[i].url))
                        return "news" + i;
        }
        // Any remaining point inside the frame also falls back to dragging.
        return "drag";
    }
}

}
