// The engine's jobs as the program joins them: LegacyProfile, an EngineSession hosted by
// LegacyForm on its own message loop, and the stand-in server on a loopback port.
using System;
using System.IO;
using Xunit;

namespace K3Unified.Tests
{
    public class EngineJobTests
    {
        const string PAK = "SOLData.pak";

        // Install through the engine into dir and wait until the files are ready.
        static void Install(Window w, string dir)
        {
            // Install is issued only after the engine stops being Busy, which is the fetch already
            // running when the Window opens; starting earlier would overlap the two.
            Assert.True(w.Until(e => !e.Busy, 20000), "the first fetch never ended");
            w.Do(delegate { w.E.Install(dir); });
            // Success needs both Installed and a "ready" bar. On a timeout the message is the
            // engine's StatusText, read on the window's thread through Get, so a failed run shows
            // where the install stopped.
            Assert.True(w.Until(e => e.Installed && e.BarState == "ready", 60000), w.Get(() => w.E.StatusText));
        }

        /// <summary>
        /// Reads manifest.json as it is on disk now, so it reflects the last Save and also any
        /// direct edit of the file, as the pending-update test makes.
        /// </summary>
        static Manifest Listed(Site site) { return Manifest.FromJson(File.ReadAllText(Path.Combine(site.Dir, "manifest.json"))); }

        /// <summary>
        /// Gives the same lowercase hex SHA-256 as Kit.Sha, so results compare directly with the
        /// sha256 values Site.Add writes into the manifest.
        /// </summary>
        static string ShaOf(string path) { return Kit.Sha(File.ReadAllBytes(path)); }

        /// <summary>
        /// Each folder's failure is swallowed on its own, so a folder still held open neither fails
        /// the test nor stops the other deletes.
        /// </summary>
        static void Drop(params string[] dirs) { foreach (string d in dirs) try { Directory.Delete(d, true); } catch { } }

        [Fact]
        public void Install_into_an_empty_folder_brings_every_file_marks_it_and_remembers_it()
        {
            Site site = new Site();
            // 33 << 20 is 34,603,008 bytes, one MiB over the 32 MiB line of 33,554,432 bytes. Seed
            // 1 keeps the pack's bytes the same on every run.
            site.AddGame(33 << 20, 1);                 // over Updater's 32 MiB line: segmented
            // Sits in a subfolder, so the install must also create data/ under dir.
            site.Add("data/readme.txt", Kit.Random(3000, 2));
            site.Save();
            string dir = Kit.TempDir("game");
            using (Server srv = new Server(site.Dir))
            using (Window w = new Window(srv.Base, null))
            {
                Install(w, dir);
                // Every listed entry, including the two AddGame adds, must hash to its manifest
                // value at its path under dir.
                foreach (FileEntry f in Listed(site).files)
                    Assert.Equal(f.sha256, ShaOf(Path.Combine(dir, f.path)));
                // The remembered install id must be 32 characters, and the mark file in the folder
                // must carry "id=" plus that same id, which ties the folder to this install.
                string id = w.Cfg("own_id");
                Assert.Equal(32, id.Length);
                Assert.Contains("id=" + id, File.ReadAllText(Path.Combine(dir, "k3legacy.mark")));
                // Kit.TempDir already gives a full path with no trailing separator, so the stored
                // folder must match it character for character.
                Assert.Equal(dir, w.Cfg("dir"));
            }
            Drop(dir, site.Dir);
        }

        [Fact]
        public void A_changed_file_stays_pending_with_auto_update_off_until_UpdateNow()
        {
            Site site = new Site();
            site.AddGame(1 << 20, 3);
            // Two 5000-byte contents from different seeds have different hashes but the same size,
            // so the manifest edit below only has to change a hash and a url folder, never a size.
            byte[] v1 = Kit.Random(5000, 4), v2 = Kit.Random(5000, 5);
            site.Add("data/cfg.bin", v1);
            site.Save();
            string dir = Kit.TempDir("game"), cfg = Path.Combine(dir, "data", "cfg.bin");
            using (Server srv = new Server(site.Dir))
            using (Window w = new Window(srv.Base, null))
            {
                Install(w, dir);
                // The site now lists v2 of cfg.bin under its new hash.
                string a = Kit.Sha(v1), b = Kit.Sha(v2), m = Path.Combine(site.Dir, "manifest.json");
                Directory.CreateDirectory(Path.Combine(site.Dir, "files", b.Substring(0, 12)));
                File.WriteAllBytes(Path.Combine(site.Dir, "files", b.Substring(0, 12), "cfg.bin"), v2);
                // The full hash a is replaced first, which changes only the sha256 field. The url
                // holds just a's first 12 hex, so the second Replace moves "files/<a12>/" to
                // "files/<b12>/", where v2 was written just above.
                File.WriteAllText(m, File.ReadAllText(m).Replace(a, b).Replace(a.Substring(0, 12) + "/", b.Substring(0, 12) + "/"));

                w.Click = new[] { "" };                // the update choice is closed unanswered
                w.Do(delegate { w.E.Check(true); });
                Assert.True(w.Until(e => e.HasPendingUpdate && !e.Busy, 30000), w.Get(() => w.E.StatusText));
                // SaidAll belongs to the Window rather than the engine, so it is polled with
                // Kit.Wait instead of Until.
                Assert.True(Kit.Wait(() => w.SaidAll.Contains("มีอัปเดตใหม่"), 10000), w.SaidAll);
                // Closing the choice unanswered must leave auto update off.
                Assert.False(w.Get(() => w.E.AutoUpdate));
                Assert.Equal(1, w.Get(() => w.E.PendingCount));
                // Exactly one file is pending, and while it waits, the copy on disk is still v1.
                Assert.Equal(v1, File.ReadAllBytes(cfg));

                w.Do(delegate { w.E.UpdateNow(); });
                // UpdateNow must clear the pending state and end ready before cfg.bin is checked
                // for v2.
                Assert.True(w.Until(e => !e.HasPendingUpdate && !e.Busy && e.BarState == "ready", 30000), w.Get(() => w.E.StatusText));
                Assert.Equal(v2, File.ReadAllBytes(cfg));
            }
            Drop(dir, site.Dir);
        }

        [Fact]
        public void A_running_download_pauses_resumes_from_its_partial_file_and_cancels()
        {
            Site site = new Site();
            // 96 << 20 is 100,663,296 bytes, three times the 32 MiB line, so the pack is fetched
            // in segments with a .seg sidecar.
            site.AddGame(96 << 20, 6);
            site.Save();
            FileEntry pak = Listed(site).files.Find(f => f.path == PAK);
            // The partial download is PAK.part, and its sidecar is PAK.part.seg, which is read
            // below.
            string dir = Kit.TempDir("game"), part = Path.Combine(dir, PAK + ".part");
            using (Server srv = new Server(site.Dir))
            using (Window w = new Window(srv.Base, null))
            {
                Assert.True(w.Until(e => !e.Busy, 20000));
                w.Do(delegate { w.E.Install(dir); });
                // The predicate runs on the engine's thread at each poll. Once DownloadControl
                // reads 1 (downloading) and Progress passes 0.1, it calls PauseDownload, and it
                // succeeds when DownloadControl reads 3 (paused).
                Assert.True(w.Until(delegate (EngineSession e) { if (e.DownloadControl == 1 && e.Progress > 0.1) e.PauseDownload(); return e.DownloadControl == 3; }, 30000),
                    w.Get(() => w.E.StatusText));
                Assert.Equal("ดาวน์โหลดต่อ", w.Get(() => w.E.PlayText));

                // The sidecar lists what is left; the pack's first 64 KiB are done. Spoil them on
                // the site: only a download that resumes from the partial file still ends whole.
                long left = long.MaxValue;
                foreach (string ln in File.ReadAllLines(part + ".seg"))
                {
                    string[] p = ln.Split(' ');
                    // Every line but the K3SEG1 header is split on spaces, and its second field is
                    // taken as an offset still to fetch, with the smallest one kept. Example:
                    // lines with 131072 and 40000000 give left = 131072, which is at least 65536,
                    // so the first 64 KiB are already in the partial file. With no such lines,
                    // left stays long.MaxValue.
                    if (p[0] != "K3SEG1") left = Math.Min(left, long.Parse(p[1]));
                }
                Assert.True(left >= 65536, "nothing kept at the start of the partial file");
                // Zeroes the first 64 KiB of the site's copy while the manifest keeps the old
                // hash. FileShare.ReadWrite lets this write go through while the server may hold
                // the file open.
                using (FileStream fs = new FileStream(Path.Combine(site.Dir, pak.url), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                    fs.Write(new byte[65536], 0, 65536);

                w.Do(delegate { w.E.ResumeDownload(); });
                // After the resume, the predicate cancels as soon as DownloadControl is 1 again,
                // then waits for 0 together with the cancel status text.
                Assert.True(w.Until(delegate (EngineSession e) { if (e.DownloadControl == 1) e.CancelDownload(); return e.DownloadControl == 0 && e.StatusText.Contains("ยกเลิกการดาวน์โหลดแล้ว"); }, 30000),
                    w.Get(() => w.E.StatusText));
                Assert.Equal("ดาวน์โหลด", w.Get(() => w.E.PlayText));
                // Cancelling leaves the partial file in place for the next resume.
                Assert.True(File.Exists(part));

                w.Do(delegate { w.E.ResumeDownload(); });
                // The wait ends on either "ready" or "error", so an error returns at once, and the
                // next line then fails with its StatusText.
                Assert.True(w.Until(e => e.DownloadControl == 0 && (e.BarState == "ready" || e.BarState == "error"), 60000));
                Assert.True(w.Get(() => w.E.BarState == "ready"), w.Get(() => w.E.StatusText));
                // The pack hashes right only if its first 64 KiB came from the kept partial file,
                // since the site's copy of those bytes is now zeros.
                Assert.Equal(pak.sha256, ShaOf(Path.Combine(dir, PAK)));
            }
            Drop(dir, site.Dir);
        }

        [Fact]
        public void Play_starts_the_game_in_its_folder_unless_maintenance_and_GM_mode_lets_it_through()
        {
            Site site = new Site();
            // The port is free but released again, so the Server process can bind its login
            // listener there.
            int login = Kit.FreePort();
            site.AddGame(1 << 20, 7);
            // Extra is spliced into manifest.json just before its closing brace, so Save writes
            // loginPort as a top-level field.
            site.Extra = ",\"loginPort\":" + login;
            site.Save();
            // Maint writes api/maint.php after Save, switching maintenance on with a message and
            // eta.
            site.Maint(true, "ปิดปรับปรุงระบบ", "18:00");
            string dir = Kit.TempDir("game"), started = Path.Combine(dir, "game_started.txt");
            using (Server srv = new Server(site.Dir, login, 0))
            using (Window w = new Window(srv.Base, null))
            {
                Install(w, dir);
                Assert.True(w.Until(e => e.MaintOn && e.ServerOnline == true, 20000));
                w.Do(delegate { w.E.Play(); });
                Assert.True(Kit.Wait(() => w.SaidAll.Contains("เซิร์ฟเวอร์ปิดปรับปรุงอยู่"), 20000), w.SaidAll);
                // The refused Play must not start the game, which would create game_started.txt.
                Assert.False(File.Exists(started));

                w.Fill = new[] { "gm", "gm1234" };
                // Fill answers the GM prompt with the gm:gm1234 pair that the Site constructor
                // writes to gm_accounts.txt. Click answers the two dialogs that follow, in this
                // order.
                w.Click = new[] { "ยืนยัน", "ตกลง" };
                w.Do(delegate { w.E.GmUnlock(); });
                Assert.True(Kit.Wait(() => w.SaidAll.Contains("เปิดโหมด GM แล้ว"), 20000), w.SaidAll);
                Assert.True(w.Get(() => w.E.GmUnlocked && w.E.CanPlay));
                w.Do(delegate { w.E.Play(); });
                Assert.True(Kit.Wait(() => File.Exists(started), 30000), w.Get(() => w.E.StatusText) + "\n" + w.SaidAll);
                // The file can appear before its text is written, hence the second wait. The
                // trailing "\r\n" makes the match end exactly at dir, so a working folder below
                // dir would not pass.
                Assert.True(Kit.Wait(() => File.ReadAllText(started).Contains("cwd=" + dir + "\r\n"), 5000), File.ReadAllText(started));
                // Only the allowed Play counts as a start; the refused one does not.
                Assert.Equal(1, w.Get(() => w.E.GameStarts));
            }
            Drop(dir, site.Dir);
        }

        [Fact]
        public void Server_status_reads_online_with_players_via_web_and_offline()
        {
            Site site = new Site();
            // Nothing listens on closed, so later it serves as a dead login port.
            int login = Kit.FreePort(), closed = Kit.FreePort();
            site.AddGame(1 << 20, 8);
            site.Extra = ",\"loginPort\":" + login + ",\"onlineAdd\":5";
            site.Save();
            using (Server srv = new Server(site.Dir, login, 0))
            using (Window w = new Window(srv.Base, "mirrors=" + srv.Base))
            {
                // Players must read the 42 that status.php reports, while OnlineAdd is kept apart
                // as 5.
                Assert.True(w.Until(e => e.ServerOnline == true && e.Players == 42, 20000));
                Assert.Equal(5, w.Get(() => w.E.OnlineAdd));
                // The login port answered directly, so the web path is not used.
                Assert.False(w.Get(() => w.E.ViaWeb));

                // status.php says offline (the stand-in then closes its login port too): offline.
                site.Status(false, 0);
                w.Do(delegate { w.E.Check(true); });
                // Offline also resets Players to -1.
                Assert.True(w.Until(e => e.ServerOnline == false && e.Players == -1 && !e.Busy, 30000));
                // Puts status.php back to online, so the tunnel check below has an online answer
                // to read.
                site.Status(true, 42);

                // The login port is closed, but the tunnel on port 80 of the mirror's host answers.
                site.Extra = ",\"loginPort\":" + closed;
                site.Save();
                // A second Server process on the same site opens only the tunnel on port 80, and
                // it is killed when this block ends.
                using (new Server(site.Dir, 0, 80))
                {
                    w.Do(delegate { w.E.Check(true); });
                    Assert.True(w.Until(e => e.ViaWeb && e.ServerOnline == true, 30000));
                }
            }
            // No game folder was created in this test, so only the site is dropped.
            Drop(site.Dir);
        }

        [Fact]
        public void Uninstall_removes_an_own_install_whole_and_only_the_listed_files_of_an_adopted_one()
        {
            Site site = new Site();
            site.AddGame(1 << 20, 9);
            site.Save();
            string own = Kit.TempDir("game"), adopted = Kit.TempDir("game");
            using (Server srv = new Server(site.Dir))
            using (Window w = new Window(srv.Base, null))
            {
                w.Click = new[] { "ถอนการติดตั้ง", "ตกลง" };
                Install(w, own);
                // A file the launcher never wrote. A "whole" uninstall must still take it, since
                // the test then waits for the folder itself to go.
                File.WriteAllText(Path.Combine(own, "screenshot.png"), "mine");
                Assert.Equal("whole", w.Get(() => w.E.UninstallMode()));
                w.Do(delegate { w.E.Uninstall(); });
                Assert.True(Kit.Wait(() => !Directory.Exists(own), 10000), w.SaidAll);

                // A folder that already held the game: no install id of this launcher.
                foreach (FileEntry f in Listed(site).files)
                    File.Copy(Path.Combine(site.Dir, f.url), Path.Combine(adopted, f.path));
                File.WriteAllText(Path.Combine(adopted, "save.dat"), "mine");
                Install(w, adopted);
                Assert.Equal("list:adopted", w.Get(() => w.E.UninstallMode()));
                w.Do(delegate { w.E.Uninstall(); });
                Assert.True(Kit.Wait(() => !File.Exists(Path.Combine(adopted, PAK)), 10000), w.SaidAll);
                // Once the pack is gone, only save.dat may remain, so every listed file is gone
                // and no mark file is left behind.
                Assert.Equal(new[] { Path.Combine(adopted, "save.dat") }, Directory.GetFileSystemEntries(adopted));
            }
            // own was already removed by the first uninstall.
            Drop(adopted, site.Dir);
        }
    }
}
