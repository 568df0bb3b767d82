/*
 * Replaces the launcher executable with a newer build at startup and counts launches so that a
 * build which never gets confirmed can be rolled back. AtStart first handles any launch mark left
 * by an earlier swap: it counts one more try, or restores the previous build once MAX_TRIES is
 * reached. With no mark, it asks the base URLs for the update description within a time budget and
 * checks the offer. It then downloads the file on a background thread, with a progress window if
 * the download is slow, checks size, hash and version resource, and swaps the files.
 * ConfirmStarted clears the mark after a good run, and Relaunch starts the executable again with
 * the same arguments. The settings keys su.base, su.notice, su.bad and su.skip carry state from
 * one start to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace K3Unified
{
    internal static class LegacySelfUpdate
    {
        /// <summary>
        /// Appended to each base URL to fetch the update description, and named in the log when no
        /// answer comes.
        /// </summary>
        public const string FILE = "launcher_legacy.json";

        // The answer waited for before the game starts, in ms.
        public const int CHECK_BUDGET_MS = 3000;
        /// <summary>
        /// Starts counted on a mark before rollback: the swap writes tries=0, the first two
        /// unconfirmed starts raise it to 1 and 2, and the third start finds 2 and rolls back.
        /// </summary>
        public const int MAX_TRIES = 2;
        /// <summary>
        /// Hours during which an offer refused for its content is not downloaded again.
        /// </summary>
        public const int SKIP_HOURS = 6;
        /// <summary>
        /// Accepted offer sizes in bytes: from 200 KiB up to 100 MiB.
        /// </summary>
        public const long MIN_SIZE = 200L * 1024;
        public const long MAX_SIZE = 100L * 1024 * 1024;

        // A notice taken from the update answer.
        public static string Notice = null;

        /// <summary>
        /// Set by AtStart before anything else; Fetch and Rollback read it, so they only work after
        /// AtStart has assigned it.
        /// </summary>
        private static ShellSettings cfg;

        // The revision of this executable's own assembly version.
        public static int OwnBuild
        {
            // Used as this build's number against marks and offers; 0 if the version can't be
            // read, so any positive offer counts as newer.
            get { try { return Assembly.GetExecutingAssembly().GetName().Version.Revision; } catch { return 0; } }
        }

        public static string OwnVersion
        {
            get { try { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } catch { return ""; } }
        }

        /// <summary>
        /// Appends a timestamped line to a log in Program.DataDir after passing the text through
        /// K3.Scrub; failures are swallowed so logging can't break an update.
        /// </summary>
        private static void Say(string s)
        {
            try { File.AppendAllText(Path.Combine(Program.DataDir, "launcher_legacy.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [selfupdate] " + K3.Scrub(s) + "\r\n", Encoding.UTF8); }
            catch { }
        }

        // ---------------- paths ----------------

        private static string Stem(string exe)
        {
            // Strips ".exe" in any case, so "launcher.EXE" gives "launcher" and the sibling names
            // become "launcher.new.exe", "launcher.prev.exe" and so on.
            return exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe.Substring(0, exe.Length - 4) : exe;
        }

        /// <summary>
        /// Sibling files of the executable: the downloaded build, the kept previous build, the
        /// set-aside failed build and the launch mark.
        /// </summary>
        public static string NewPath(string exe) { return Stem(exe) + ".new.exe"; }
        public static string PrevPath(string exe) { return Stem(exe) + ".prev.exe"; }
        public static string BadPath(string exe) { return Stem(exe) + ".bad.exe"; }
        public static string MarkPath(string exe) { return Stem(exe) + ".update"; }

        private static void DeleteQuiet(string f)
        {
            try
            {
                if (File.Exists(f))
                {
                    // A read-only attribute would make Delete fail. Errors are swallowed, so
                    // callers that depend on removal check File.Exists afterwards.
                    File.SetAttributes(f, FileAttributes.Normal);
                    File.Delete(f);
                }
            }
            catch { }
        }

        // ---------------- the launch mark ----------------
        // Three key=value lines, read in bounded form.

        private sealed class Mark
        {
            /// <summary>
            /// From is the build before the swap, To the build swapped in, and Tries the starts
            /// counted so far.
            /// </summary>
            public int From;
            public int To;
            public int Tries;
        }

        private static Mark ReadMark(string exe)
        {
            try
            {
                string p = MarkPath(exe);
                // A missing mark, or one over 4096 bytes, counts as no mark.
                if (!File.Exists(p) || new FileInfo(p).Length > 4096) return null;
                Mark m = new Mark();
                foreach (string ln in File.ReadAllLines(p))
                {
                    int eq = ln.IndexOf('=');
                    // Lines without '=' or starting with it are skipped, as are values that aren't
                    // integers; unknown keys are ignored and a repeated key keeps its last value.
                    if (eq <= 0) continue;
                    int v;
                    if (!int.TryParse(ln.Substring(eq + 1).Trim(), out v)) continue;
                    switch (ln.Substring(0, eq).Trim())
                    {
                        case "from": m.From = v; break;
                        case "to": m.To = v; break;
                        case "tries": m.Tries = v; break;
                    }
                }
                // A mark without a positive "to" counts as absent, and so does any read error.
                return m.To > 0 ? m : null;
            }
            catch { return null; }
        }

        private static void WriteMark(string exe, Mark m)
        {
            // Written as UTF-8 without a BOM. Errors propagate, which lets Swap stop before any
            // file moves; AtStart's try-count write swallows them.
            File.WriteAllText(MarkPath(exe),
                "from=" + m.From + "\r\nto=" + m.To + "\r\ntries=" + m.Tries + "\r\n",
                new UTF8Encoding(false));
        }

        // ---------------- one check ----------------

        private sealed class Info
        {
            /// <summary>
            /// Base is the index in the base list of the URL that answered; Download starts there.
            /// </summary>
            public int Version;
            public int NoticeId;
            public int Base;
            public long Size;
            public string Url = "";
            public string Sha = "";
            public string Notice = "";
        }

        // The revision of a launcher executable, or -1. It has to read as one of our launchers:
        // the assembly name and product name match this executable's, the version
        // resource agrees with the assembly version, and the revision is a real build.
        public static int BuildOf(string file)
        {
            try
            {
                // Missing files, or any failure while reading the assembly or version resource,
                // give -1.
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return -1;
                AssemblyName asm = AssemblyName.GetAssemblyName(file);
                if (!string.Equals(asm.Name, Assembly.GetExecutingAssembly().GetName().Name, StringComparison.Ordinal)) return -1;
                FileVersionInfo vi = FileVersionInfo.GetVersionInfo(file);
                // The product name is compared with this executable's own; if that one is empty,
                // every file is rejected.
                FileVersionInfo me = FileVersionInfo.GetVersionInfo(K3.SelfExe);
                string product = me.ProductName ?? "";
                if (product.Length == 0 || product != (vi.ProductName ?? "")) return -1;
                if (asm.Version == null || asm.Version.Revision <= 0 || vi.FilePrivatePart != asm.Version.Revision) return -1;
                return asm.Version.Revision;
            }
            catch { return -1; }
        }

        private static bool Hex64(string s)
        {
            // Exactly 64 hex digits in either case, the length of a SHA-256 digest in hex;
            // Download relies on this length when it takes substrings of the hash.
            if (s == null || s.Length != 64) return false;
            foreach (char c in s) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        private static Info Parse(string json)
        {
            // Surrounding whitespace and a leading BOM are removed first; an answer that isn't a
            // JSON object yields null.
            Dictionary<string, object> d = Json.Parse(json.Trim().TrimStart('\uFEFF')) as Dictionary<string, object>;
            if (d == null) return null;
            Info i = new Info();
            double v = Json.Num(d, "version");
            // Only whole numbers from 1 to 999999 are kept, so 57.5 or 0 become 0. That value
            // never passes the later "newer than OwnBuild" test.
            i.Version = (v >= 1 && v < 1000000 && v == Math.Floor(v)) ? (int)v : 0;
            double sz = Json.Num(d, "size");
            // Out-of-range sizes become 0, which fails the MIN_SIZE check; fractional sizes are
            // truncated.
            i.Size = (sz >= 0 && sz < 1e12) ? (long)sz : 0;
            double nid = Json.Num(d, "notice_id");
            i.NoticeId = (nid >= 0 && nid < 1e9) ? (int)nid : 0;
            i.Url = Json.Str(d, "url") ?? "";
            // Lowercased and trimmed so the comparison with the computed hash and the skip tag is
            // stable.
            i.Sha = (Json.Str(d, "sha256") ?? "").Trim().ToLowerInvariant();
            // K3.Clip limits the notice to 800 before it is stored for display.
            i.Notice = K3.Clip(Json.Str(d, "notice") ?? "", 800);
            return i;
        }

        private static HttpWebRequest Req(EngineCore core, string url, int timeout)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            // The same limit covers getting the response and each read of the body.
            r.Timeout = timeout;
            r.ReadWriteTimeout = timeout;
            r.UserAgent = core.UserAgent;
            // The no-cache policy keeps a cached copy of the description or the file from being
            // returned.
            r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return r;
        }

        // The preferred base first, then the others in order.
        // Any HTTP error answer means "nothing to offer", and stops the check.
        private static Info Fetch(EngineCore core, List<string> bases, Func<bool> stop)
        {
            int pref;
            // The base that answered last time is tried first; an unparseable or out-of-range
            // setting falls back to index 0.
            if (!int.TryParse(cfg.Get("su.base", "0"), out pref) || pref < 0 || pref >= bases.Count) pref = 0;
            List<int> order = new List<int>();
            order.Add(pref);
            // For example, with three bases and preference 2 the order is 2, 0, 1.
            for (int i = 0; i < bases.Count; i++) if (i != pref) order.Add(i);

            int tried = 0;
            foreach (int b in order)
            {
                // stop() becomes true once AtStart's budget has run out, so no further base is
                // tried after that.
                if (stop()) return null;
                // The first attempt gets 2000 ms and each later one 1200 ms.
                int timeout = (tried == 0 ? 2000 : 1200);
                tried++;
                try
                {
                    // The tick count makes every request URL distinct, so caches along the way
                    // can't answer it.
                    HttpWebRequest req = Req(core, bases[b] + FILE + "?t=" + DateTime.UtcNow.Ticks, timeout);
                    string json;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        json = K3.ReadText(resp, 16384);
                    Info info = Parse(json);
                    // An answer that doesn't parse is returned as null; the other bases are not
                    // asked.
                    if (info != null) info.Base = b;
                    return info;
                }
                catch (WebException wex)
                {
                    // A WebException without a response (timeout, name or connection failure)
                    // falls through to the next base.
                    if (wex.Response is HttpWebResponse)
                    {
                        // the server answered and said no. That is not a "no network" case.
                        try { wex.Response.Close(); } catch { }
                        return null;
                    }
                }
                catch { return null; }
            }
            // Reached only when every base failed at the network level.
            return null;
        }

        private static string Sha256(string file)
        {
            using (SHA256 h = SHA256.Create())
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                StringBuilder sb = new StringBuilder();
                // Lowercase hex, compared case-insensitively with the offered hash.
                foreach (byte x in h.ComputeHash(fs)) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Shared between the download thread and the thread that waits for it: the waiting side
        /// sets Cancel and aborts Live, and the download sets Done last.
        /// </summary>
        private sealed class Job
        {
            public volatile bool Cancel;
            public volatile bool Done;
            public long Got;
            public string Error;
            public volatile HttpWebRequest Live;
            /// <summary>
            /// Set when the file arrived but its size or hash is wrong; AtStart then records the
            /// offer as refused instead of retrying.
            /// </summary>
            public bool Rejected;   // the build at the server is not one we will take
        }

        private static void Download(EngineCore core, List<string> bases, Info info, string dest, Job job)
        {
            string part = dest + ".part";
            try
            {
                List<int> order = new List<int>();
                order.Add(info.Base);
                // The base that served the description is tried first, then the rest in list
                // order.
                for (int i = 0; i < bases.Count; i++) if (i != info.Base) order.Add(i);

                // One 240-second deadline covers every base and attempt together.
                DateTime deadline = DateTime.UtcNow.AddSeconds(240);
                foreach (int b in order)
                {
                    if (job.Cancel || DateTime.UtcNow > deadline) break;
                    try
                    {
                        // Each attempt starts over with an empty .part file and zero progress.
                        DeleteQuiet(part);
                        job.Got = 0;
                        // Backslashes become slashes; the first 12 hash digits go in the query so
                        // each build's file has its own URL.
                        HttpWebRequest req = Req(core, bases[b] + info.Url.Replace('\\', '/') + "?h=" + info.Sha.Substring(0, 12), 15000);
                        // Published so the progress window or AtStart can abort a blocked read.
                        job.Live = req;
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        using (Stream rs = resp.GetResponseStream())
                        using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                        {
                            byte[] buf = new byte[65536];
                            long total = 0;
                            int n;
                            while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                            {
                                // Cancelling mid-stream throws into the catch below, which records
                                // the error; the check at the top of the loop then ends it.
                                if (job.Cancel || DateTime.UtcNow > deadline) throw new IOException("cancelled");
                                total += n;
                                // Reading stops as soon as more bytes arrive than announced, and
                                // the chunk that crossed the limit is not written.
                                if (total > info.Size) break;
                                fs.Write(buf, 0, n);
                                job.Got = total;
                            }
                            // With size 300000, a stream of 300001 bytes is rejected and no other
                            // base is tried; a stream that ends at 299000 throws, and the next
                            // base gets a chance.
                            if (total != info.Size)
                            {
                                if (total > info.Size) { job.Rejected = true; job.Error = "size differs"; return; }
                                throw new IOException("incomplete (" + total + "/" + info.Size + ")");
                            }
                        }
                        job.Live = null;
                        // A hash mismatch is a rejection; the finally block deletes the .part file
                        // because Error is set.
                        if (!string.Equals(Sha256(part), info.Sha, StringComparison.OrdinalIgnoreCase))
                        { job.Rejected = true; job.Error = "sha256 differs"; return; }
                        // The finished file replaces any old one at dest only after size and hash
                        // match.
                        DeleteQuiet(dest);
                        File.Move(part, dest);
                        job.Error = null;
                        return;
                    }
                    catch (Exception ex)
                    {
                        job.Live = null;
                        // Network errors go through K3.Clean and others through K3.Scrub before
                        // they are stored and later logged.
                        job.Error = ex is WebException ? K3.Clean(ex) : ex.GetType().Name + ": " + K3.Scrub(ex.Message);
                    }
                }
                // If the loop ends without an attempt setting an error (cancelled before the first
                // one, or an empty base list), the job still reports one.
                if (job.Error == null) job.Error = "cancelled";
            }
            catch (Exception ex) { job.Error = ex.GetType().Name; }
            finally
            {
                job.Live = null;
                // A partial file is kept only on success, when it has already been moved to dest.
                if (job.Error != null) DeleteQuiet(part);
                // Set last, after Live is cleared, so a reader that sees Done also sees the final
                // Error and Rejected.
                job.Done = true;
            }
        }

        // ---------------- the progress window ----------------
        // Shell colours, drawn while the file is taken. Closing it cancels the transfer.

        private static void ShowProgress(Job job, Info info)
        {
            // Modal dialog that the timer polls every 100 ms; it returns when the download
            // finishes or the user closes it.
            using (Form f = new Form())
            using (System.Windows.Forms.Timer t = new System.Windows.Forms.Timer())
            {
                f.Text = "3K LEGACY";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.ClientSize = new Size(380, 86);
                f.ShowInTaskbar = true;
                f.BackColor = ShellUi.Back;
                f.ForeColor = ShellUi.Cream;
                try { Font sans = ShellUi.F(9f, FontStyle.Regular); if (sans != null) f.Font = sans; } catch { }
                try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

                Label l = new Label { Left = 14, Top = 12, Width = 352, Height = 22,
                    Text = "กำลังอัปเดตตัวเปิดเกม 3K LEGACY เป็นรุ่นใหม่ (รุ่น " + info.Version + ") ..." };
                ProgressBar pb = new ProgressBar { Left = 14, Top = 42, Width = 352, Height = 20, Minimum = 0, Maximum = 1000 };
                f.Controls.Add(l);
                f.Controls.Add(pb);
                t.Interval = 100;
                t.Tick += delegate
                {
                    // Progress in thousandths: 150000 of 300000 bytes gives 500. Max(1, Size)
                    // guards against division by zero.
                    try { pb.Value = (int)Math.Max(0, Math.Min(1000, job.Got * 1000 / Math.Max(1L, info.Size))); } catch { }
                    // Closing after Done skips the cancel in FormClosing.
                    if (job.Done) { t.Stop(); f.Close(); }
                };
                f.FormClosing += delegate
                {
                    // Closing before the download is done cancels the job and aborts the live
                    // request, so the thread doesn't sit in a read.
                    if (!job.Done) { job.Cancel = true; HttpWebRequest r = job.Live; if (r != null) { try { r.Abort(); } catch { } } }
                };
                t.Start();
                f.ShowDialog();
            }
        }

        // ---------------- the swap ----------------

        private static void Swap(string self, string fresh, int to)
        {
            // A previous build that can't be deleted stops the swap before anything has changed.
            string prev = PrevPath(self);
            DeleteQuiet(prev);
            if (File.Exists(prev))
                throw new IOException("the kept previous build can not be removed");

            // The mark goes down BEFORE the new file takes the name. A crash after the mark
            // is decided by the launch count; a crash below is reset once the old file is back.
            WriteMark(self, new Mark { From = OwnBuild, To = to });
            // If the running file can't be renamed, nothing has moved, so only the mark is
            // removed.
            try { File.Move(self, prev); }
            catch { DeleteQuiet(MarkPath(self)); throw; }
            // If the new file can't take the name, the old build is moved back, or copied back if
            // that fails and the name is empty. The mark goes and the error reaches AtStart, which
            // deletes the new file.
            try { File.Move(fresh, self); }
            catch
            {
                try { File.Move(prev, self); } catch { }
                if (!File.Exists(self)) { try { File.Copy(prev, self); } catch { } }
                DeleteQuiet(MarkPath(self));
                throw;
            }
        }

        // ---------------- crash accounting ----------------

        // The previous build is put back; the new file is set aside and its build
        // is not taken again.
        private static bool Rollback(string exe, Mark m)
        {
            string prev = PrevPath(exe);
            string bad = BadPath(exe);
            try
            {
                // The kept build must read as a launcher and must not be the build being rolled
                // back.
                int orig = BuildOf(prev);
                if (orig <= 0 || orig == m.To) { Say("roll-back: no usable previous build"); return false; }
                DeleteQuiet(bad);
                // The previous set-aside file is removed first; if it stays, the rename below
                // could not proceed.
                if (File.Exists(bad)) { Say("roll-back: the set-aside file is in use"); return false; }
                // The failing build is moved aside; if the old build can't take the name, it is
                // moved back so an executable stays in place.
                File.Move(exe, bad);
                try { File.Move(prev, exe); }
                catch
                {
                    try { File.Move(bad, exe); } catch { }
                    Say("roll-back: the previous build could not be put back");
                    return false;
                }
                // Recorded so AtStart refuses this build while the server keeps offering it.
                cfg.Set("su.bad", m.To.ToString());
                DeleteQuiet(MarkPath(exe));
                Say("ROLLED BACK build " + m.To + " -> build " + orig + "; build " + m.To + " will not be taken again");
                return true;
            }
            catch (Exception ex) { Say("roll-back failed: " + ex.GetType().Name); return false; }
        }

        // ---------------- entry ----------------

        public enum Result { Continue, Restart }

        public static Result AtStart(ShellSettings settings)
        {
            // Must come first: Fetch and Rollback read cfg.
            cfg = settings;
            Outcome = "";
            try
            {
                string self = K3.SelfExe;
                // Without a known own path there is nothing to swap, so the game simply starts.
                if (self.Length == 0 || !File.Exists(self)) return Result.Continue;

                // Leftovers from a rollback or an interrupted download; the set-aside build isn't
                // running now, so it can be deleted.
                DeleteQuiet(BadPath(self));
                DeleteQuiet(NewPath(self) + ".part");

                Mark m = ReadMark(self);
                // A mark for another build (for example, one left after a manual replacement) is
                // dropped rather than counted.
                if (m != null && m.To != OwnBuild)
                {
                    // an orphan mark from another build says nothing about this one
                    DeleteQuiet(MarkPath(self));
                    m = null;
                }
                if (m != null)
                {
                    if (m.Tries >= MAX_TRIES)
                    {
                        if (Rollback(self, m))
                        {
                            Outcome = "rolled-back";
                            return Result.Restart;
                        }
                        // If rollback fails, the mark is still removed so counting stops and this
                        // build keeps running.
                        DeleteQuiet(MarkPath(self));
                    }
                    else
                    {
                        // The count is written before the game runs; if this start never reaches
                        // ConfirmStarted, the next start sees the higher count.
                        m.Tries++;
                        try { WriteMark(self, m); } catch { }
                    }
                    // While a mark is being counted, no update check is made on this start.
                    return Result.Continue;
                }

                EngineCore core = new EngineCore(LegacyProfile.Legacy(), "");
                List<string> bases = core.BaseUrls();

                // The answer is waited for within CHECK_BUDGET_MS. A late answer is dropped.
                Info info = null;
                bool late = false;
                // info and late are shared with the checking thread; setting late after the budget
                // makes Fetch stop before its next base.
                Thread ck = new Thread(delegate ()
                {
                    try { info = Fetch(core, bases, delegate { return late; }); }
                    catch { }
                });
                ck.IsBackground = true;
                ck.Start();
                // The thread is a background thread, so one that is still running can't keep the
                // process alive.
                if (!ck.Join(CHECK_BUDGET_MS))
                {
                    late = true;
                    Say("no answer for " + FILE + " within " + CHECK_BUDGET_MS + " ms");
                    return Result.Continue;
                }
                // Null means no base answered, a server said no, or the answer didn't parse.
                if (info == null) return Result.Continue;

                // The base that answered is stored so the next check asks it first.
                if (info.Base.ToString() != cfg.Get("su.base", "0")) cfg.Set("su.base", info.Base.ToString());

                // Each notice id is shown once: it is stored on display, so the same id is not
                // shown on later starts.
                if (info.Notice.Length > 0 && info.NoticeId > 0 && cfg.Get("su.notice", "") != info.NoticeId.ToString())
                {
                    cfg.Set("su.notice", info.NoticeId.ToString());
                    Notice = info.Notice;
                }

                if (info.Version <= OwnBuild) return Result.Continue;

                // a build that once died at start is not taken again until the server names
                // a different build.
                if (cfg.Get("su.bad", "") == info.Version.ToString()) return Result.Continue;

                // The URL must pass K3.RelOk and contain no scheme, so it stays relative to a
                // base. The hash must be 64 hex digits and the size within bounds.
                if (!K3.RelOk(info.Url) || info.Url.IndexOf("://", StringComparison.Ordinal) >= 0
                    || !Hex64(info.Sha) || info.Size < MIN_SIZE || info.Size > MAX_SIZE)
                {
                    Say("build " + info.Version + " offered with unusable values: ignored");
                    return Result.Continue;
                }
                // For example, version 58 gives "58|" plus the first 16 hash digits, so a new file
                // for the same version gets a new tag.
                string tag = info.Version + "|" + info.Sha.Substring(0, 16);
                string[] skip = cfg.Get("su.skip", "").Split('|');
                long refused;
                // The setting holds "version|hash16|ticks". A refusal 2 hours old skips the offer
                // and one 7 hours old retries it; Abs also covers a clock set backwards.
                if (skip.Length == 3 && skip[0] + "|" + skip[1] == tag && long.TryParse(skip[2], out refused))
                {
                    if (Math.Abs((DateTime.UtcNow - new DateTime(refused, DateTimeKind.Utc)).TotalHours) < SKIP_HOURS)
                        return Result.Continue;
                }

                string fresh = NewPath(self);
                // A stale copy from an earlier run must not stand in for this download.
                DeleteQuiet(fresh);
                Job job = new Job();
                Thread th = new Thread(delegate () { Download(core, bases, info, fresh, job); });
                th.IsBackground = true;
                th.Start();
                // Downloads that finish within 700 ms never show a window.
                if (!th.Join(700)) ShowProgress(job, info);

                // Reached when the window was closed early: the job is cancelled, its request
                // aborted, and the thread given up to CHECK_BUDGET_MS to stop.
                if (!job.Done)
                {
                    job.Cancel = true;
                    HttpWebRequest r = job.Live;
                    if (r != null) { try { r.Abort(); } catch { } }
                    th.Join(CHECK_BUDGET_MS);
                }

                string refuse = null;
                // Network failures and cancels record no skip, so the next start tries again; only
                // size or hash rejections become refusals.
                if (job.Error != null)
                {
                    if (job.Rejected) refuse = job.Error;
                    else { Say("build " + info.Version + ": download failed (" + job.Error + ")"); DeleteQuiet(fresh); return Result.Continue; }
                }
                if (refuse == null)
                {
                    // The version resource must name a launcher build equal to the offer and newer
                    // than this one.
                    int rev = BuildOf(fresh);
                    if (rev < 0) refuse = "the file is not a LEGACY launcher";
                    else if (rev != info.Version) refuse = "the file is build " + rev + ", not build " + info.Version;
                    else if (rev <= OwnBuild) refuse = "the file is not newer than this build";
                }
                if (refuse != null)
                {
                    DeleteQuiet(fresh);
                    // a file the server mislabels can not be reached any quicker by asking again
                    cfg.Set("su.skip", tag + "|" + DateTime.UtcNow.Ticks);
                    Say("build " + info.Version + " REFUSED: " + refuse);
                    return Result.Continue;
                }
                // Any exception from Swap goes to the catch below, which deletes the downloaded
                // file.
                Swap(self, fresh, info.Version);
                // OwnBuild still reads the running, older assembly, so the log shows old -> new.
                Say("UPDATED build " + OwnBuild + " -> build " + info.Version);
                Outcome = "updated";
                return Result.Restart;
            }
            catch (Exception ex)
            {
                Say("check failed: " + ex.GetType().Name + ": " + ex.Message);
                // Removes a downloaded file that a failure left behind.
                try { DeleteQuiet(NewPath(K3.SelfExe)); } catch { }
                return Result.Continue;
            }
        }

        // The build started and the game went away normally. The mark is cleared.
        public static void ConfirmStarted()
        {
            try
            {
                string self = K3.SelfExe;
                // Any mark is removed, but only one for the running build is logged as confirmed.
                Mark m = ReadMark(self);
                if (m != null)
                {
                    DeleteQuiet(MarkPath(self));
                    if (m.To == OwnBuild) Say("build " + OwnBuild + " confirmed");
                }
            }
            catch { }
        }

        // ---------------- relaunch ----------------

        public static string Outcome = "";

        public static bool Relaunch(string[] args)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Each argument is quoted as needed and joined with single spaces.
                if (args != null) foreach (string a in args) { if (sb.Length > 0) sb.Append(' '); sb.Append(Quote(a)); }
                ProcessStartInfo psi = new ProcessStartInfo(K3.SelfExe, sb.ToString());
                psi.WorkingDirectory = Path.GetDirectoryName(K3.SelfExe);
                // Started directly, without the shell, in the executable's own folder.
                psi.UseShellExecute = false;
                // The process handle is released at once; nothing waits for the new instance.
                using (Process.Start(psi)) { }
                return true;
            }
            catch (Exception ex) { Say("restart failed: " + ex.GetType().Name); return false; }
        }

        // A quoted argument, for handing the parsed arguments to ourselves again.
        public static string Quote(string a)
        {
            if (a == null) a = "";
            // Non-empty arguments without space, tab or quote are passed as they are; an empty one
            // becomes "".
            if (a.Length > 0 && a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return a;
            StringBuilder sb = new StringBuilder("\"");
            int bs = 0;
            foreach (char c in a)
            {
                // Backslashes are counted and written once the next character is known: doubled
                // plus one before a quote, unchanged before other characters, and doubled before
                // the closing quote. So x y\ becomes "x y\\" and a"b becomes "a\"b".
                if (c == '\\') bs++;
                else if (c == '"') { sb.Append('\\', bs * 2 + 1).Append('"'); bs = 0; }
                else { sb.Append('\\', bs).Append(c); bs = 0; }
            }
            return sb.Append('\\', bs * 2).Append('"').ToString();
        }
    }
}
