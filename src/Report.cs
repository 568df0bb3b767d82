// "Report a problem": the facts a helper needs (versions, OS, game folder, log tails), to copy and send.
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace K3Unified
{
    internal static class Report
    {
        /// <summary>
        /// How many lines are kept from the end of each log.
        /// </summary>
        const int TAIL = 20;

        /// <summary>
        /// Builds the text once, before the dialog opens, so the box and the copy button share one
        /// snapshot that is not refreshed while the dialog stays open.
        /// </summary>
        public static void Show(IWin32Window owner, EngineCore core)
        {
            string text = Text(core);
            // Pressing Escape gives OK, the same result as the close button.
            using (K3Dialog d = new K3Dialog("รายงานปัญหา - " + core.Profile.Short, K3Icon.Info) { BodyWidth = 600, EscResult = DialogResult.OK })
            {
                d.AddText("กด คัดลอก แล้วส่งข้อความนี้ให้ทีมงาน เพื่อช่วยตรวจสอบปัญหา", null, Theme.Cream);
                d.AddControl(new TextBox { Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both,
                    Width = 600, Height = 320, Text = text, BackColor = Color.FromArgb(26, 16, 42), ForeColor = Theme.Cream,
                    BorderStyle = BorderStyle.FixedSingle, Font = K3.F(9f) });
                K3Button copy = d.AddButton("คัดลอก", DialogResult.None, true);
                copy.Click += delegate
                {
                    // If another process holds the clipboard, SetText throws and a warning
                    // suggests selecting and copying by hand. The caption changes only after a
                    // copy that succeeded.
                    try { Clipboard.SetText(text); copy.Text = "คัดลอกแล้ว"; copy.Invalidate(); }
                    catch (Exception e) { K3Dialog.Say(d, "คัดลอกไม่ได้ ลองเลือกข้อความแล้วกด Ctrl+C\n" + K3.Scrub(e.Message), "รายงานปัญหา", K3Icon.Warn); }
                };
                d.AddButton("ปิด", DialogResult.OK, false);
                d.ShowFor(owner);
            }
        }

        /// <summary>The report text, scrubbed of server addresses.</summary>
        internal static string Text(EngineCore core)
        {
            ServerProfile p = core.Profile;
            // A null GameDir becomes "", which the checks below treat as no folder chosen. The
            // folder facts and the game folder's own launcher.log are then left out.
            string dir = core.GameDir ?? "";
            StringBuilder sb = new StringBuilder();
            sb.Append("รายงาน: " + p.ReportTag + "\r\n");
            sb.Append("เกม: " + p.Title + "\r\n");
            sb.Append("ตัวเปิดเกม: " + K3.LauncherVersion + " (build " + K3.LauncherBuild + ")\r\n");
            sb.Append("ระบบ: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit") + "\r\n");
            if (dir.Length == 0) sb.Append("โฟลเดอร์เกม: (ยังไม่ได้เลือก)\r\n");
            else
            {
                sb.Append("โฟลเดอร์เกม: " + dir + "\r\n");
                sb.Append("  เป็นโฟลเดอร์เกมนี้: " + YesNo(core.OwnFolder()) + "\r\n");
                sb.Append("  SOLData.pak: " + YesNo(Has(dir, "SOLData.pak")) + "\r\n");
                sb.Append("  " + p.GameExe + ": " + YesNo(Has(dir, p.GameExe)) + "\r\n");
                string free = "ไม่ทราบ";
                // Free space is read from the drive root of the full path. Any failure, such as a
                // missing drive, leaves the "unknown" text in place.
                try { free = K3.Fmt(new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace); } catch { }
                sb.Append("  พื้นที่ว่างในไดรฟ์: " + free + "\r\n");
            }
            Tail(sb, "launcher_legacy.log", Path.Combine(Program.DataDir, "launcher_legacy.log"));
            Tail(sb, "launcher_crash.log", Path.Combine(K3.LogDir, "launcher_crash.log"));
            if (dir.Length > 0) Tail(sb, "launcher.log (โฟลเดอร์เกม)", Path.Combine(dir, "launcher.log"));
            // Scrub runs last, over the header and every log tail together, including the messages
            // of any read errors.
            return K3.Scrub(sb.ToString());
        }

        static string YesNo(bool b) { return b ? "ใช่" : "ไม่"; }

        static bool Has(string dir, string name)
        {
            // An empty name also gives false, as does any path error. A profile with no GameExe
            // therefore shows "no" rather than failing.
            try { return !string.IsNullOrEmpty(name) && File.Exists(Path.Combine(dir, name)); }
            catch { return false; }
        }

        // The last TAIL lines of a log, read while the launcher may still be writing it.
        static void Tail(StringBuilder sb, string name, string path)
        {
            // The section header is written before the file is checked, so each log gets its own
            // section, with a note instead of lines when it is missing or unreadable.
            sb.Append("\r\n--- " + name + " ---\r\n");
            try
            {
                if (!File.Exists(path)) { sb.Append("(ไม่มีไฟล์)\r\n"); return; }
                string all;
                // Sharing ReadWrite and Delete lets the open succeed while another handle still
                // has the log open for writing or deletion.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader r = new StreamReader(fs, Encoding.UTF8)) all = r.ReadToEnd();
                // Endings are unified and trailing newlines trimmed first, so a final newline does
                // not count as an empty last line. For example, 25 lines give indexes 5 to 24,
                // while 3 lines are all kept.
                string[] lines = all.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
                for (int i = Math.Max(0, lines.Length - TAIL); i < lines.Length; i++) sb.Append(lines[i] + "\r\n");
            }
            catch (Exception e) { sb.Append("(อ่านไม่ได้: " + e.Message + ")\r\n"); }
        }
    }
}
