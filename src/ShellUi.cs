// Shell colours and fonts for the launcher's own windows (message box, menus, self-update progress).
using System;
using System.Drawing;
using System.Drawing.Text;

namespace K3Unified
{
    /// <summary>The shell's palette (Theme's colours) and font.</summary>
    internal static class ShellUi
    {
        public static readonly Color Back = Theme.Back;
        public static readonly Color Cream = Theme.Cream;
        public static readonly Color Gold = Theme.Gold;
        public static readonly Color Panel = Theme.Panel;
        // The default button's colour: the top of the primary K3Button's gradient.
        public static readonly Color RedBtn = Color.FromArgb(112, 52, 180);

        public static Font F(float size) { return K3.F(size); }
        public static Font F(float size, FontStyle style) { return K3.F(size, style); }
    }

    /// <summary>Picks, once, the UI font family that K3.F uses.</summary>
    internal static class ShellFonts
    {
        // Windows' Thai UI fonts first, then Linux Thai and generic families.
        static readonly string[] Wanted = { "Leelawadee UI", "Leelawadee", "Tahoma", "Loma", "Garuda", "Noto Sans Thai", "DejaVu Sans" };
        static readonly object gate = new object();

        /// <summary>The chosen family name; null until Startup ran.</summary>
        public static string Family;

        public static void Startup()
        {
            lock (gate)
            {
                if (Family != null) return;
                string pick = null;
                try
                {
                    using (InstalledFontCollection fc = new InstalledFontCollection())
                    {
                        FontFamily[] have = fc.Families;
                        foreach (string w in Wanted)
                        {
                            foreach (FontFamily f in have)
                                if (string.Equals(f.Name, w, StringComparison.OrdinalIgnoreCase)) { pick = f.Name; break; }
                            if (pick != null) break;
                        }
                    }
                }
                catch { }
                if (pick == null)
                {
                    try { pick = FontFamily.GenericSansSerif.Name; }
                    catch { pick = "Microsoft Sans Serif"; }
                }
                Family = pick;
            }
        }
    }
}
