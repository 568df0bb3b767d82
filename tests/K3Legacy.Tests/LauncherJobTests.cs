// The launcher's own jobs: moving home with a shortcut, updating itself with rollback, the problem
// report and which links open where.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace K3Unified.Tests
{
    /// <summary>
    /// Two of these tests start the built exe under mono in a temporary HOME and follow it through
    /// /proc and the files it writes; the other two call the report and link code in this process
    /// against a local Server.
    /// </summary>
    public class LauncherJobTests
    {
        // Starts "mono exe args" as a user would, with HOME at home so Mono puts LocalApplicationData
        // and Desktop under it; DISPLAY is inherited from xvfb-run.
        static void Mono(string exe, string home, string args)
        {
            // The exe path is quoted so that a temporary path with spaces stays one argument; args
            // is appended as given.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            // The child's environment can only be changed when UseShellExecute is off.
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["HOME"] = home;
            // If these were inherited, Mono could place the data folders outside home, and the
            // .local/share paths the tests build would not match.
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            // The handle is dropped at once, and the child keeps running; later checks find it
            // through /proc with Under, and KillUnder stops it.
            Process.Start(psi).Dispose();
        }

        // Processes whose command line names something under dir.
        static List<int> Under(string dir)
        {
            List<int> pids = new List<int>();
            // This reads /proc, so it works only on Linux; entries with non-numeric names fail
            // TryParse and are skipped.
            foreach (string p in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(p), out pid)) continue;
                // cmdline holds the NUL-separated arguments, and a plain substring match means
                // that a process naming any file below dir counts. A process that exits between
                // the listing and the read throws, and it is skipped.
                try { if (File.ReadAllText(Path.Combine(p, "cmdline")).Contains(dir)) pids.Add(pid); } catch { }
            }
            return pids;
        }

        // Kills them until none is left: one may be starting another as it is killed.
        static void KillUnder(string dir)
        {
            // Kit.Wait retries the pass with a 15000 limit; if a process still shows up at the
            // end, the test fails with this message.
            Assert.True(Kit.Wait(delegate
            {
                List<int> pids = Under(dir);
                foreach (int pid in pids)
                    try { using (Process p = Process.GetProcessById(pid)) p.Kill(); } catch { }
                // This is true only when the scan found nothing, so every pass that kills
                // something is followed by at least one more scan.
                return pids.Count == 0;
            }, 15000), "a started process is still running");
        }

        // The start count in a launch mark; -1 when there is no mark, -2 while it is being written.
        static int Tries(string mark)
        {
            // The -2 result covers a mark with no tries= line (empty or half written) and also any
            // read or parse error.
            try
            {
                if (!File.Exists(mark)) return -1;
                foreach (string ln in File.ReadAllLines(mark))
                    if (ln.StartsWith("tries=")) return int.Parse(ln.Substring(6));
            }
            catch { }
            return -2;
        }

        [Fact]
        public void Start_moves_into_the_data_folder_and_makes_the_desktop_shortcut()
        {
            // All paths are under t, so KillUnder(t) in finally stops both the downloaded copy and
            // the home copy.
            string t = Kit.TempDir("start"), home = Path.Combine(t, "home"), dl = Path.Combine(t, "downloads");
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            Directory.CreateDirectory(dl);
            // The copy already has the home name, so it differs from the home exe only in its
            // folder.
            string copy = Path.Combine(dl, Program.HOME_EXE);
            File.Copy(Path.Combine(Kit.Bin, "K3Legacy.exe"), copy);
            // With HOME set and the XDG variables removed, Mono's LocalApplicationData is
            // home/.local/share, so this is where the copy is expected.
            string homeExe = Path.Combine(home, ".local", "share", Program.HOME_FOLDER, Program.HOME_EXE);
            try
            {
                // This is a plain start with no arguments, as from a downloads folder.
                Mono(copy, home, "");
                // A process whose command line names homeExe shows that the launcher relaunched
                // itself from the data folder.
                Assert.True(Kit.Wait(delegate { return Under(homeExe).Count > 0; }, 30000), "the home copy was not started");
                // Equal bytes show that the file moved home is the same build that was started.
                Assert.Equal(File.ReadAllBytes(copy), File.ReadAllBytes(homeExe));
                Assert.Equal(homeExe, ShellLink.ReadTarget(Path.Combine(home, "Desktop", Program.SHORTCUT)));
            }
            finally { KillUnder(t); }
        }

        [Fact]
        public void Self_update_swaps_in_the_newer_build_and_rolls_back_one_that_never_confirms()
        {
            string t = Kit.TempDir("selfupdate"), home = Path.Combine(t, "home"), app = Path.Combine(t, "app");
            string data = Path.Combine(home, ".local", "share", Program.HOME_FOLDER);
            Directory.CreateDirectory(data);
            Directory.CreateDirectory(app);
            string exe = Path.Combine(app, Program.HOME_EXE), mark = LegacySelfUpdate.MarkPath(exe);
            string ini = Path.Combine(data, LegacyProfile.INI);
            File.Copy(Path.Combine(Kit.Bin, "K3Legacy.exe"), exe);
            // Build 2, padded with zeros to the smallest size taken.
            byte[] newer = File.ReadAllBytes(Path.Combine(Kit.Bin, "newer", "K3Legacy.exe"));
            // The padding comes before the size and hash are computed, so both match the bytes
            // that are served.
            Array.Resize(ref newer, (int)LegacySelfUpdate.MIN_SIZE + 1024);
            Site site = new Site();
            Directory.CreateDirectory(Path.Combine(site.Dir, "launcher"));
            // The file is placed at the url given in the JSON, relative to the site folder.
            File.WriteAllBytes(Path.Combine(site.Dir, "launcher", "K3Legacy.exe"), newer);
            File.WriteAllText(Path.Combine(site.Dir, LegacySelfUpdate.FILE), "{\"version\":2,\"size\":" + newer.Length
                + ",\"sha256\":\"" + Kit.Sha(newer) + "\",\"url\":\"launcher/K3Legacy.exe\"}");
            using (Server srv = new Server(site.Dir))
            {
                try
                {
                    // The server line is written inside the using, because srv.Base is only known
                    // once the server exists.
                    File.WriteAllText(ini, "server=" + srv.Base + "\n");
                    Mono(exe, home, "--here");
                    // Swapped, relaunched, and build 2 has counted its first start.
                    Assert.True(Kit.Wait(delegate { return Tries(mark) == 1; }, 40000), "no swap to build 2");
                    // BuildOf reads the build number from the exe at a path: the swapped-in file
                    // is build 2, and PrevPath keeps build 1 beside it.
                    Assert.Equal(2, LegacySelfUpdate.BuildOf(exe));
                    Assert.Equal(1, LegacySelfUpdate.BuildOf(LegacySelfUpdate.PrevPath(exe)));
                    // The first start of build 2 is stopped unconfirmed, so every start in the
                    // loop begins from a fresh process.
                    KillUnder(t);
                    // Build 2 is never confirmed: each start raises the count, the last one rolls back.
                    for (int i = 0; i < LegacySelfUpdate.MAX_TRIES && File.Exists(mark); i++)
                    {
                        int before = Tries(mark);
                        Mono(exe, home, "--here");
                        // The wait ends when the count rises past its value before the start or
                        // when the mark disappears (-1). A half-written mark (-2) satisfies
                        // neither.
                        Assert.True(Kit.Wait(delegate { int n = Tries(mark); return n == -1 || n > before; }, 30000));
                        KillUnder(t);
                    }
                    Assert.False(File.Exists(mark));
                    Assert.Equal(1, LegacySelfUpdate.BuildOf(exe));
                    // su.bad keeps the refused build number as text, here "2".
                    Assert.Equal("2", new ShellSettings(ini).Get("su.bad", ""));
                }
                finally { KillUnder(t); }
            }
        }

        [Fact]
        public void Report_text_holds_the_facts_and_no_server_host()
        {
            using (Server srv = new Server(new Site().Dir))
            {
                // The data folder is pointed at this server, so its host appears in what the
                // launcher logs.
                Kit.UseDataDir(srv.Base);
                // The note holds the server's real host, and the report must show it with the host
                // replaced.
                Program.Note("[test] asked " + srv.Base + "manifest.json");
                string game = Kit.TempDir("game");
                // Only SOLData.pak exists and DEFAULT_GAME does not, so the report gives each of
                // them a different answer word.
                File.WriteAllBytes(Path.Combine(game, "SOLData.pak"), new byte[16]);
                K3.LauncherVersion = "1.0.0.1";
                K3.LauncherBuild = 1;
                string text = Report.Text(new EngineCore(LegacyProfile.Legacy(), game));
                // The expected log line keeps the port but shows <server> in place of the host.
                foreach (string fact in new[] { "LEGACY", "BRABENIA LEGACY", "1.0.0.1 (build 1)", game,
                    "SOLData.pak: ใช่", EngineSession.DEFAULT_GAME + ": ไม่", "[test] asked http://<server>:" + srv.Port + "/manifest.json" })
                    Assert.Contains(fact, text);
                // The loopback address must not appear anywhere, so the host is replaced in every
                // place it occurs, not only in the line checked above.
                Assert.DoesNotContain("127.0.0.1", text);
            }
        }

        [Fact]
        public void Only_web_links_open_and_main_host_links_move_to_the_web_root()
        {
            Site site = new Site();
            site.Add("readme.txt", Kit.Random(64, 1));
            // Three news items are given: one javascript url, one file url and one https url. The
            // page link is a placeholder until the server's base is known.
            site.Extra = ",\"news\":[{\"title\":\"a\",\"url\":\"javascript:alert(1)\"},{\"title\":\"b\",\"url\":\"file:///etc/passwd\"},"
                + "{\"title\":\"c\",\"url\":\"https://localhost/n.html\"}],\"links\":{\"page\":\"PAGE\"}";
            using (Server srv = new Server(site.Dir))
            {
                // The placeholder becomes a link on the main host that carries a query and a
                // fragment, and Save writes the manifest.
                site.Extra = site.Extra.Replace("PAGE", srv.Base + "page.html?x=1#top");
                site.Save();
                string data = Kit.UseDataDir(srv.Base), web = "https://127.0.0.1:" + Kit.FreePort() + "/";
                // mirrors= gives the web root that main-host links are moved to.
                File.AppendAllText(Path.Combine(data, LegacyProfile.INI), "mirrors=" + web + "\n");
                IServerEngine eng = null;
                using (LegacyForm f = new LegacyForm(LegacyProfile.Legacy(),
                    delegate (ServerProfile p, IEngineHost h) { eng = new EngineSession(p, h, ""); return eng; },
                    LegacyProfile.Settings(), ""))
                {
                    f.Show();
                    // The form lives on this thread, so the wait pumps messages with DoEvents
                    // while the three news items load.
                    Assert.True(Kit.Wait(delegate { Application.DoEvents(); return eng.News != null && eng.News.Count == 3; }, 20000));
                    // Only the row with a web url can be clicked.
                    LegacyView v = new LegacyView { E = eng };
                    int rows = LegacyLayout.NewsShown(eng);
                    for (int i = 0; i < 3; i++)
                    {
                        Rectangle r = LegacyLayout.NewsRow(i, rows);
                        // Each row is hit at its centre; only index 2, the https item, answers
                        // with its news name.
                        Assert.Equal(i == 2 ? "news2" : "drag", LegacyLayout.HitAt(new Point(r.X + r.Width / 2, r.Y + r.Height / 2), v));
                    }
                    // A manifest link to the main host opens at the web root; other hosts stay.
                    EngineCore core = new EngineCore(eng.Profile, "");
                    // Only the main-host part is replaced: the path, query and fragment are kept
                    // after the web root.
                    Assert.Equal(web + "page.html?x=1#top", core.WebLink(LegacyLogic.Link(eng, "page")));
                    Assert.Equal("https://localhost/n.html", core.WebLink(eng.News[2].url));
                    // A missing manifest link gives an empty string, not null.
                    Assert.Equal("", LegacyLogic.Link(eng, "donate"));
                }
                Assert.False(LegacyLogic.IsWebUrl("javascript:alert(1)"));
                Assert.False(LegacyLogic.IsWebUrl("file:///etc/passwd"));
                // A relative url also counts as not a web url.
                Assert.False(LegacyLogic.IsWebUrl("page.html"));
                Assert.True(LegacyLogic.IsWebUrl("https://localhost/n.html"));
            }
        }
    }
}
