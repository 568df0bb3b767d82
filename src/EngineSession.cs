using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace K3Unified
{
    // One custom-launcher engine. It owns FOLDER, ALL of that folder's files and
    // that SERVER'S PROTOCOL: the updater, the health probe, the maintenance
    // board, the moderator unlock and the play rules are this server's business.
    //
    // Touches EVERY piece of UI: texts, progress, transfer rate, button states.
    // Does NOT touch the window controller: it does not know what width it is, hide
    // anything, or switch pages. Everything like that goes through IEngineHost.
    public class EngineSession : IServerEngine, IDisposable
    {
        const int ST_NORMAL = 0, ST_ERROR = 1, ST_OK = 2;

        // A pending fetch older than this is re-checked before it writes anything.
        const int PENDING_FRESH_SEC = 60;

        // How long a verified file set is trusted when the pre-play fetch times out.
        public const int TRUST_MINUTES = 10;

        public const string T_PLAY_CANCELLED = "ยกเลิกการเข้าเกม (เปลี่ยนไปดูเซิร์ฟอื่นระหว่างตรวจสอบ)  กดเริ่มเกมอีกครั้งเมื่อพร้อม";
        public const int PREPLAY_BUDGET_MS = 8000;
        public const int START_GUARD_MS = 10000;
        const string T_DL_PAUSED = "หยุดดาวน์โหลดชั่วคราว กดดาวน์โหลดต่อเพื่อโหลดต่อจากเดิม";
        const string T_DL_CANCELLED = "ยกเลิกการดาวน์โหลดแล้ว (โหลดต่อจากเดิมได้เมื่อกดอีกครั้ง)";
        const string T_DL_PAUSING = "กำลังหยุดดาวน์โหลดชั่วคราว...";
        const string T_DL_CANCELLING = "กำลังยกเลิกการดาวน์โหลด...";
        public const string DEFAULT_GAME = "3KGame.exe";

        readonly EngineCore core;             // what gets updated
        readonly IEngineHost host;            // who owns the window
        readonly ServerProfile profile;       // who this server is
        bool filesOk;
        bool installing;
        bool? serverOn;                       // null = not asked yet
        bool viaWeb;
        bool updateFailed;
        bool autoUpd;
        bool skipped;
        Updater pendingUp;                    // the fetch that is waiting for a yes
        DateTime pendingAt;
        MaintState maint;
        bool gmUnlocked;
        bool gmChecking;
        bool maintReading;
        bool playEnabled;

        BarMode barMode = BarMode.Idle;
        int players = -1;
        int statusKind = ST_NORMAL;
        string label = "";
        double progress;
        volatile int onlineAdd = -1;              // display-only inflation for this startup instance
        string statusText = "";
        string speedText = "";                    // shown BELOW the bar, never with the status
        readonly Queue<KeyValuePair<DateTime, long>> speedWin = new Queue<KeyValuePair<DateTime, long>>();
        Updater up;                               // the real download
        Updater fetchUp;                          // the look (no download)
        bool fetching;
        bool installAfterFetch;
        List<NewsItem> news = new List<NewsItem>();
        string game = DEFAULT_GAME;
        string website;
        string registerUrl;
        int loginPort;
        Manifest lastManifest;
        bool active;                              // is this page in view
        bool disposed;
        volatile Dictionary<string, string> links;  // named URLs from the manifest
        bool changeQueued;
        bool serverChecking;
        bool polling;
        bool checkedOnce;
        bool hereCache;                           // is THIS folder a game of this kind?
        int hereTick;
        bool hereValid;
        int epoch;                       // switching folders cancels older callbacks
        string shownMaintLine = "\x1";   // last line this engine showed while maintenance was on

        // --- play pre-check: look at the site before trusting the files ----------------
        // Three things stand between a tap of ▶ and the game opening:
        //   - `probed`  : a reachability probe has ANSWERED (a real yes/no, not the
        //                 null a fresh engine holds)
        //   - `maintKnown`: the maintenance board has been read at least once
        //   - `gating`  : those two have not arrived yet and playAfter is waiting
        // If maintenance is ON at the answer and no update is pending, nothing is
        // downloaded and the game is not opened.
        bool maintKnown;
        bool probed;
        bool gating;
        System.Windows.Forms.Timer gateTimer;     // caps how long play waits for the look
        System.Windows.Forms.Timer fetchCapTimer; // caps the pre-play fetch on the current file list
        Updater cappedUp;
        bool startedOnce;
        int startedTick;
        string startNote;
        Action gateThen;                          // what to do once the look is in
        Updater playUp;                           // the LATEST fetch - only it gets a verdict
        Updater abortedPlay;                      // latest fetch that timed out OR moved to another host
        bool holdStatus;                          // keep a message set as game opened/stopped
        static bool warnedLauncherInside;
        int launcherSkips;
        string launcherSkipSample = "";
        DateTime lastOkCheck = DateTime.MinValue;
        bool lastReadMaintOn;

        // pause / resume / cancel of the download
        bool stopped;
        bool paused;
        Updater stopUp;
        bool stopPause;

        public int GameStarts;
        public bool ShowChoiceDialog = true;
        System.Windows.Forms.Timer serverTimer;
        System.Windows.Forms.Timer maintTimer;

        public EngineSession(ServerProfile profile, IEngineHost host, string gameDir)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            if (host == null) throw new ArgumentNullException("host");

            // A profile with a null starter cannot start anything.
            if (profile.Starter == null) throw new ArgumentException("profile.Starter is not set: " + profile.Id);

            this.profile = profile;
            this.host = host;
            core = new EngineCore(profile, gameDir);

            // This keeps the shared engine server-agnostic while still allowing foreign
            // protection on server-specific marks.
            core.ForeignDirs = delegate
            {
                try { return host.ForeignDirs(this); }
                catch { return null; }
            };

            loginPort = profile.LoginPort;
            try { website = core.DefaultWebsite(); registerUrl = core.DefaultRegister(); }
            catch { website = ""; registerUrl = ""; }

            // No install here and no saved preference means the new-install default.
            autoUpd = core.AutoUpdate();
        }

        /// <summary>Async: always hop back to the UI thread first. Tolerant: never throws.</summary>
        void UI(Action a)
        {
            if (disposed) return;
            // A queued action can land after Dispose, so disposed is checked again when it
            // actually runs.
            Action wrapped = delegate
            {
                if (disposed) return;
                try { a(); }
                catch (Exception e) { core.CrashLog("ui-action", e); }
            };
            try { host.Post(wrapped); }
            catch (Exception) { /* host not open yet */ }
        }

        /// <summary>The host repaints once: rapid UI updates are coalesced.</summary>
        void Touch()
        {
            if (disposed || changeQueued) return;
            changeQueued = true;
            // Only one repaint is queued at a time. Updates that arrive before it runs fold into
            // it.
            try { host.Post(delegate { changeQueued = false; if (!disposed && cf != null) Redraw(); }); }
            catch (Exception) { changeQueued = false; }
        }
        void Redraw()
        {
            Action e = cf;
            if (e == null) return;
            try { e(); }
            catch (Exception ex) { core.CrashLog("changed", ex); }
        }

        /// <summary>Work runs off the UI thread; its outcome comes back on it.</summary>
        void Run(Action work, Action ok, Action<Exception> fail)
        {
            K3.Worker(profile.Id + ":run", delegate
            {
                try { work(); }
                catch (Exception e) { UI(delegate { fail(e); }); return; }
                UI(ok);
            });
        }

        Action cf;
        /// <summary>A property the host shows has changed: it repaints once a frame.</summary>
        public event Action Changed
        {
            add
            {
                Action seen = cf, old;
                // A lock-free add: it retries until no other thread has swapped the delegate in
                // between.
                do { old = seen; seen = Interlocked.CompareExchange(ref cf, (Action)Delegate.Combine(old, value), old); }
                while (seen != old);
            }
            remove
            {
                Action seen = cf, old;
                do { old = seen; seen = Interlocked.CompareExchange(ref cf, (Action)Delegate.Remove(old, value), old); }
                while (seen != old);
            }
        }

        public ServerProfile Profile { get { return profile; } }
        public EngineCore Core { get { return core; } }

        /// <summary>Where the files live. Settable so the UI can point at a new folder.</summary>
        public string GameDir
        {
            get { return core.GameDir; }
            set
            {
                string d = EngineCore.NormDir(value);
                // The comparison ignores case to match Windows paths, so re-pointing at the same
                // folder written differently does nothing.
                if (string.Equals(core.GameDir, d, StringComparison.OrdinalIgnoreCase)) return;
                // A running update holds the old folder's paths, so the folder cannot change under
                // it.
                if (up != null) throw new InvalidOperationException("engine is busy");

                SwitchFolder(d);
                if (active) Begin(false);
            }
        }

        public bool Installed { get { return HereCached(); } }
        public string StatusText { get { return statusText; } }

        void SwitchFolder(string dir)
        {
            // Bumping epoch makes fetch callbacks started for the old folder drop their results.
            epoch++;
            hereValid = false;
            checkedOnce = false;
            core.GameDir = dir;
            // Updater references are dropped, not cancelled. Their callbacks check up/fetchUp
            // identity and fall silent.
            up = null; pendingUp = null; fetchUp = null; fetching = false;
            installAfterFetch = false;
            stopped = false; paused = false; stopUp = null;
            filesOk = false; installing = false;
            updateFailed = false; skipped = false; playEnabled = false;
            barMode = BarMode.Idle; progress = 0;
            speedText = ""; label = ""; speedWin.Clear();
            statusText = ""; statusKind = ST_NORMAL;
            // Restore this folder's own preference, or the new-install default when it
            // has never been chosen here.
            autoUpd = core.AutoUpdate();
            Touch();
        }

        /// <summary>Sets the mode and repaints.</summary>
        void SetBar(BarMode m) { barMode = m; Touch(); }
        /// <summary>0..1 while working; 1 when ready, -1 when idle.</summary>
        public double Progress
        {
            get
            {
                // With nothing running, Ready reads as a full bar and every other mode as -1,
                // which is idle.
                if (up == null && !fetching && !paused) return barMode == BarMode.Ready ? 1.0 : -1.0;
                return Math.Max(0, Math.Min(1, progress));
            }
        }
        /// <summary>The bar's own mode, so it does not depend on the number alone.</summary>
        public string BarState { get { return barMode.ToString().ToLowerInvariant(); } }
        public string SpeedText { get { return speedText; } }
        public bool CanPlay
        {
            get
            {
                if (disposed || up != null || fetching || gating) return false;
                // A stopped download or a missing game keeps the button live, because then it
                // means resume or install, not open.
                if (stopped || !HereCached()) return true;
                // Before the first check the button follows maintenance alone. After it, it
                // follows the verdict UpdatePlay last stored.
                return checkedOnce ? playEnabled : !MaintBlocked();
            }
        }
        /// <summary>Work is going on: buttons that load other pages rest, heavier than CanPlay.</summary>
        public bool Busy { get { return up != null || fetching || gating; } }
        /// <summary>A file is transferring right now, as opposed to checking one.</summary>
        public bool Downloading { get { return up != null && up.Downloading; } }
        public bool? ServerOnline { get { return serverOn; } }
        public bool ViaWeb { get { return viaWeb; } }
        public int Players { get { return players; } }
        /// <summary>Is maintenance in progress right now.</summary>
        public bool MaintOn { get { return IsMaintOn(); } }
        public string MaintMessage { get { return maint != null ? maint.message : ""; } }
        public string MaintEta { get { return maint != null ? maint.eta : ""; } }
        /// <summary>This session has been unlocked with a moderator account.</summary>
        public bool GmUnlocked { get { return gmUnlocked; } }
        public IList<NewsItem> News { get { return news; } }
        public string WebsiteUrl { get { return website; } }
        public string RegisterUrl { get { return registerUrl; } }
        /// <summary>One URL the manifest carried under this key; empty when it did not.</summary>
        public string LinkUrl(string key)
        {
            Dictionary<string, string> l = links;
            string u;
            return l != null && key != null && l.TryGetValue(key, out u) ? (u ?? "") : "";
        }
        /// <summary>Visible online count after the configured inflation is applied.</summary>
        public int OnlineAdd { get { return onlineAdd; } }

        // ---- the download button: pause / resume / cancel -----------------------
        // One of the DownloadCtl states: none, running, stopping or paused.
        public int DownloadControl
        {
            get
            {
                if (disposed) return DownloadCtl.DL_NONE;
                // While a stop is winding down (stopUp == up) the state is stopping whatever the
                // transfer flag says. A run that is only checking files reports none, so it offers
                // no pause.
                if (up != null) return stopUp != up ? (up.Downloading ? DownloadCtl.DL_RUNNING : DownloadCtl.DL_NONE) : DownloadCtl.DL_STOPPING;
                if (paused && !fetching && !gating) return DownloadCtl.DL_PAUSED;
                return DownloadCtl.DL_NONE;
            }
        }
        /// <summary>Pause mid-download - same as Stop, but the page reads
        /// "หยุดดาวน์โหลดชั่วคราว" while it winds down.</summary>
        public void PauseDownload()
        {
            StopDownload(true);
        }
        /// <summary>"ยกเลิกการดาวน์โหลด" - the same graceful stop,
        /// but the page is left showing that the download was cancelled.
        /// After a pause this reads as a plain cancel: there is nothing
        /// in flight left to stop.</summary>
        public void CancelDownload()
        {
            if (disposed) return;
            if (up == null && paused)
            {
                paused = false; stopped = true;
                SetStatus(T_DL_CANCELLED, ST_NORMAL); holdStatus = true;
                SetBar(BarMode.Idle);
                UpdatePlay(); Touch();
                return;
            }
            StopDownload(false);
        }
        /// <summary>Stop the download CLEANLY: Cancel() only sets a flag the worker polls,
        /// so the partial file is closed first and resumes correctly later.
        /// The page shows a short state instead of an error.</summary>
        void StopDownload(bool pause)
        {
            if (disposed) return;
            Updater u = up;
            if (u == null) return;
            // A second request on the same run only narrows it: once a cancel is asked for it
            // stays a cancel, while pause then cancel ends as a cancel.
            if (stopUp == u) { stopPause = stopPause && pause; return; }
            // Only a real transfer is stopped. A run that is still checking or fetching has no
            // partial file to keep.
            if (!u.Downloading) return;
            stopUp = u; stopPause = pause;
            SetStatus(pause ? T_DL_PAUSING : T_DL_CANCELLING, ST_NORMAL);
            try { u.Cancel(); } catch { }
            Touch();
        }
        /// <summary>
        /// Returns true when the run that ended was one the user stopped. With finished set it only
        /// clears the stop marker and lets the normal completion go on. Otherwise it moves the page
        /// into the paused or cancelled state in place of an error.
        /// </summary>
        bool StoppedRunEnded(Updater u, bool finished)
        {
            if (u == null || stopUp != u) return false;
            stopUp = null;
            if (finished) return true;

            up = null; speedText = ""; speedWin.Clear();
            if (abortedPlay == u) abortedPlay = null;
            if (playUp == u) playUp = null;
            lastOkCheck = DateTime.MinValue;
            // A stop can leave a half-written set. Files count as ok only when both the data pack
            // and the game exe exist.
            filesOk = File.Exists(core.PathIn("SOLData.pak")) && File.Exists(core.PathIn(game));
            updateFailed = false; skipped = false; pendingUp = null;
            // The only place paused is set from a run. stopPause records which of pause or cancel
            // won.
            stopped = true; paused = stopPause;
            SetStatus(paused ? T_DL_PAUSED : T_DL_CANCELLED, ST_NORMAL); holdStatus = true;
            SetBar(paused ? BarMode.Progress : BarMode.Idle);
            UpdatePlay(); Touch(); CheckServer();
            return true;
        }
        // resume: clear the stopped flag and start a forced update over the partial files
        public void ResumeDownload()
        {
            if (disposed || up != null || fetching || gating || !stopped) return;
            stopped = false; paused = false; holdStatus = false;
            // The folder may have been emptied while paused. Begin then fetches the manifest again
            // instead of updating into a folder that is not there.
            if (!GameHere()) { hereValid = false; Begin(false); return; }
            SetPlay(false); updateFailed = false; skipped = false; pendingUp = null;
            barMode = BarMode.Busy; SetProgress(0);
            // forceDownload makes the resumed run download even with auto-update off, instead of
            // stopping at a pending choice.
            StartUpdate(false, true);
        }

        // ---- auto-update preference ----
        public bool AutoUpdate { get { return autoUpd; } set { SetAuto(value); } }

        public bool HasPendingUpdate { get { return pendingUp != null && pendingUp.Pending != null; } }
        public int PendingCount { get { return HasPendingUpdate ? pendingUp.Pending.Count : 0; } }
        public long PendingBytes { get { return HasPendingUpdate ? pendingUp.PendingBytes : 0; } }
        public long InstallBytes { get { return lastManifest != null ? lastManifest.TotalSize() : 0; } }
        public string ManifestVersion { get { return lastManifest != null ? (lastManifest.version ?? "") : ""; } }
        public bool UpdateFailedFlag { get { return updateFailed; } }

        public bool UpdateIncomplete { get { return launcherSkips > 0; } }
        string IncompleteLine()
        {
            return "อัปเดตไม่ครบ: ไฟล์เกม " + launcherSkips + " ไฟล์ (" + launcherSkipSample
                + ") ยังเป็นรุ่นเก่า เพราะตัวเปิดเกมอยู่ในโฟลเดอร์เกม"
                + "  ย้ายรันเชอร์ไปไว้นอกโฟลเดอร์เกม แล้วเปิดใหม่";
        }

        bool HostPrompts { get { try { return host.OwnsPrompts; } catch { return false; } } }
        bool ChoiceByEngine { get { return ShowChoiceDialog && !HostPrompts; } }

        // ---- health + maintenance ----
        bool IsMaintOn()
        {
            return maint != null && maint.on;
        }
        bool MaintBlocked()
        {
            return IsMaintOn() && !gmUnlocked;
        }
        public string PlayText
        {
            get
            {
                // Progress is clamped for the label, so a done/total overshoot never shows as more
                // than 100%.
                double pct = 100.0 * Math.Max(0, Math.Min(1, progress));
                string ns = pct.ToString("0") + "%";

                if (up != null)
                {
                    if (stopUp == up) return "กำลังหยุด...";
                    if (up.Downloading) return (installing ? "ดาวน์โหลด " : "อัปเดต ") + ns;
                    return (progress > 0 && progress < 1) ? "ตรวจไฟล์ " + ns : "ตรวจสอบ...";
                }
                if (fetching || gating) return "ตรวจสอบ...";
                if (paused) return "ดาวน์โหลดต่อ";
                if (stopped) return installing ? "ดาวน์โหลด" : "อัปเดต";
                if (!HereCached()) return "ดาวน์โหลด";
                // Before the first check the label only knows about maintenance. Server and file
                // states are not known yet.
                if (!checkedOnce) return MaintBlocked() ? "ปิดปรับปรุง" : "เริ่มเกม";
                if (pendingUp != null) return "มีอัปเดต";
                if (barMode == BarMode.Busy) return "ตรวจสอบ...";
                if (!filesOk) return barMode == BarMode.Error ? "ลองใหม่ F5" : "ยังไม่มีเกม";
                if (MaintBlocked()) return "ปิดปรับปรุง";
                if (updateFailed) return "เริ่มเกม";
                if (serverOn == false) return "เซิฟปิด";
                if (serverOn == null) return "ตรวจเซิฟ...";
                return "เริ่มเกม";
            }
        }

        IWin32Window Owner { get { try { return host.Owner; } catch { return null; } } }

        // Game exe the manifest asked for; only a safe exe name, otherwise the default.
        string SafeGame(Manifest m)
        {
            try
            {
                string g = m == null ? null : m.game;
                if (string.IsNullOrEmpty(g) ||
                    string.Equals(g, DEFAULT_GAME, StringComparison.OrdinalIgnoreCase)) return DEFAULT_GAME;

                // A plain file name only: no padding, separators or drive colon, and it must end
                // in .exe.
                bool ok = g.Trim() == g
                    && g.IndexOfAny(new[] { '\\', '/', ':' }) < 0
                    && K3.RelOk(g)
                    && g.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                // Only a game file this very same manifest lists is accepted: the manifest can
                // never name the launcher or a system file as the game it opens.
                if (ok)
                {
                    ok = false;
                    if (m.files != null) foreach (FileEntry f in m.files)
                        if (f != null && string.Equals(f.path, g, StringComparison.OrdinalIgnoreCase)) { ok = true; break; }
                }
                // The open folder and next to the launcher must not be a protected file.
                if (ok && K3.ProtectedReason(Path.Combine(core.GameDir.Length > 0 ? core.GameDir : K3.LogDir, g)) != null) ok = false;
                if (ok && K3.ProtectedReason(Path.Combine(Path.GetDirectoryName(K3.SelfExe) ?? K3.LogDir, g)) == "reserved-name") ok = false;

                if (!ok)
                {
                    K3.Note(profile.Id + ":manifest", "ช่อง game ของ manifest ใช้ไม่ได้ จึงใช้ " + DEFAULT_GAME + " แทน: " + K3.Clip(g, 60));
                    return DEFAULT_GAME;
                }
                return g;
            }
            catch { return DEFAULT_GAME; }
        }

        void ApplyManifest(Manifest m)
        {
            lastManifest = m;
            // A manifest with no news list but with a notice gets that notice as a single item, so
            // a bare notice is still shown.
            if (m.news != null) news = m.news;
            else if (!string.IsNullOrEmpty(m.notice)) news = new List<NewsItem> { new NewsItem { title = m.notice } };
            if (!string.IsNullOrEmpty(m.website)) website = m.website;
            if (!string.IsNullOrEmpty(m.register)) registerUrl = m.register;
            links = m.links;
            // The manifest value is clamped before it is shown.
            onlineAdd = OnlineAddRule.Clamp(m.onlineAdd);
            game = SafeGame(m);
            // The profile is shared, so the exe the manifest chose becomes visible to the starter
            // too.
            profile.GameExe = game;
            // A zero or negative port in the manifest keeps the profile's port.
            if (m.loginPort > 0) loginPort = m.loginPort;
            Touch();
        }

        public bool StatusIsError { get { return statusKind == ST_ERROR; } }
        public bool StatusIsOk { get { return statusKind == ST_OK; } }

        void SetStatus(string t, int kind)
        {
            statusText = t; statusKind = kind;
            // The speed line is cleared unless bytes are actually moving, so a status message
            // never sits beside a stale rate.
            if (up == null || !up.Downloading) speedText = "";
            Touch();
        }

        void SetProgress(double p)
        {
            progress = p;
            if (barMode != BarMode.Ready && barMode != BarMode.Error)
                barMode = (p > 0 && p < 1) ? BarMode.Progress : BarMode.Busy;
            Touch();
        }

        // ---- play button ----------------------------------------------------

        void UpdatePlay()
        {
            bool on;
            // A pending update always leaves the button live, because pressing it opens the choice
            // rather than the game.
            if (pendingUp != null) on = true;
            else if (MaintBlocked() || !filesOk) on = false;
            else on = (serverOn == true) || updateFailed || skipped;
            SetPlay(on);
        }

        void SetPlay(bool on) { playEnabled = on; Touch(); }
        DialogResult Say(string text, string title, K3Icon icon) { return K3Dialog.Say(Owner, text, title, icon); }

        // The folder HOLDS this server's files = we may touch this one.
        // After an uninstall we look at files, not names.
        bool GameHere()
        {
            try
            {
                return core.GameDir.Length > 0 && core.OwnFolder()
                    && (File.Exists(core.PathIn("SOLData.pak")) || File.Exists(core.PathIn(profile.InstallMark)));
            }
            catch { return false; }
        }

        // GameHere stats the disk and is asked often: cache it for a second.
        bool HereCached()
        {
            int now = Environment.TickCount;
            // Checking now - hereTick < 0 also handles TickCount wrapping about every 24.9 days.
            if (!hereValid || now - hereTick > 1000 || now - hereTick < 0)
            { hereCache = GameHere(); hereTick = now; hereValid = true; }
            return hereCache;
        }

        public void Activate()
        {
            if (disposed) return;
            active = true;
            if (serverTimer == null)
            {
                serverTimer = new System.Windows.Forms.Timer { Interval = 15000 };
                // The probe is skipped while an update runs, and that run calls CheckServer itself
                // when it ends.
                serverTimer.Tick += delegate { if (active && up == null) CheckServer(); };
                maintTimer = new System.Windows.Forms.Timer { Interval = 60000 };
                maintTimer.Tick += delegate { if (active) CheckMaint(); };
            }
            serverTimer.Start();
            maintTimer.Start();
            // A stopped engine keeps its paused or cancelled page instead of starting a fresh
            // check.
            if (up == null && !fetching && !gating && !stopped) Begin(false);
            CheckMaint();
        }

        public void Deactivate()
        {
            active = false;
            if (serverTimer != null) { serverTimer.Stop(); maintTimer.Stop(); }

            // Leaving the page stops the gate; the download keeps to its own thread and the
            // play result is dropped if it lands off screen.
            if (disposed) return;
            if (gating)
            {
                // Dropping gateThen means a late GateStep has nothing left to run.
                gating = false; gateThen = null;
                if (gateTimer != null) gateTimer.Stop();
                SetStatus(T_PLAY_CANCELLED, ST_NORMAL); holdStatus = true;
                UpdatePlay(); Touch();
            }
            if (up != null && playUp == up)
            {
                // Marking the run as aborted makes UpdateDone skip opening the game off screen and
                // show the cancelled line instead.
                abortedPlay = up;
                playUp = null;
            }
        }

        public void Poll()
        {
            if (disposed || polling || !core.NetAllowed) return;
            polling = true;
            new System.Threading.Thread(delegate()
            {
                MaintState m = null;
                int n = -1;
                bool? said = null;
                try { m = core.ReadMaint(); } catch { }
                try { n = core.PlayersOnline(out said); } catch { }
                UI(delegate()
                {
                    polling = false;
                    // On this page the 15-second probe owns serverOn, so the poll only refreshes
                    // the player count and never overrides a real probe answer.
                    if (active) { if (n >= 0) { players = n; Touch(); } }
                    else
                    {
                        // Off this page, the poll also answers for the server probe: an explicit
                        // "no" wins, and before any probe a count of zero or more stands for "up".
                        players = n;
                        if (said == false) { serverOn = false; viaWeb = false; }
                        else if (!probed) { serverOn = n >= 0 ? true : (bool?)null; viaWeb = false; }
                        else if (n >= 0 && serverOn == false) serverOn = true;
                    }
                    ApplyMaint(m, false);
                    // Any completed read counts, even a failed one that returned null, so a play
                    // gate waiting on maintKnown cannot stall on an unreadable board.
                    maintKnown = true;
                    ReadyStatus();
                    UpdatePlay(); Touch();
                    GateStep();
                });
            }) { IsBackground = true }.Start();
        }

        public void Check(bool force) { if (!disposed && up == null && !fetching && !gating) Begin(force); }
        public void UpdateNow() { if (!disposed) DoUpdate(false); }
        public void SkipUpdate()
        {
            if (disposed || gating) return;
            // Skipping opens the game, so it waits for the same maintenance and server look that
            // Play does.
            if (pendingUp != null && up == null && core.NetAllowed && (!maintKnown || !probed))
            { BeginGate(DoSkip); return; }
            DoSkip();
        }
        public void Report() { if (!disposed) K3Unified.Report.Show(Owner, core); }
        public void GmUnlock() { if (!disposed) AskGmUnlock(); }
        public void OpenPatchPage() { core.Open(core.PatchPage()); }
        public void OpenWebsite() { core.Open(website); }
        public void OpenRegister() { core.Open(registerUrl); }
        public void OpenNews(NewsItem n) { if (n != null && !string.IsNullOrEmpty(n.url)) core.Open(n.url); }

        /// <summary>The install the host's memory names, or null when there is none.</summary>
        public string FindExisting()
        {
            try
            {
                string dir = profile.Starter.DefaultTarget();
                return core.OwnFolder(dir) ? dir : null;
            }
            catch { return null; }
        }

        public void Dispose()
        {
            // epoch is bumped and gating cleared so callbacks already queued go inert.
            disposed = true; active = false; epoch++; gating = false;
            try { if (up != null) up.Cancel(); } catch { }
            try { if (fetchUp != null) fetchUp.Cancel(); } catch { }
            try { if (pendingUp != null) pendingUp.Cancel(); } catch { }
            if (gateTimer != null) { gateTimer.Stop(); gateTimer.Dispose(); gateTimer = null; }
            if (fetchCapTimer != null) { fetchCapTimer.Stop(); fetchCapTimer.Dispose(); fetchCapTimer = null; }
            if (serverTimer != null) { serverTimer.Stop(); serverTimer.Dispose(); maintTimer.Stop(); maintTimer.Dispose(); serverTimer = null; maintTimer = null; }
        }

        // No second start until the last successful launch is ten seconds old: one tap,
        // one launch; it self-expires, so an early crash displaces no later launch.
        public void Play()
        {
            if (disposed || up != null || fetching || gating) return;
            // ▶ เริ่มเกม on a stopped engine RESUMES the cancelled/paused
            // download - it must never open the old files.
            if (stopped) { ResumeDownload(); return; }
            // While the guard is active a tap does nothing. Taps within 10 000 ms of a successful
            // launch are ignored.
            if (StartGuard()) return;
            if (!GameHere())
            {
                // A manifest already in hand gives the size at once. Without one, Begin fetches it
                // and FetchOnly asks afterwards.
                if (lastManifest != null) { AskInstall(lastManifest.TotalSize()); return; }
                installAfterFetch = true;                          // game opens once installed
                Begin(false);                                      // fetch the manifest first, ask right after
                return;
            }

            // The look at the site comes BEFORE any trust decision: trusted files are not
            // "maintenance is off", so a maintenance that began between polls could
            // otherwise open a closed game.
            if (core.NetAllowed && (!maintKnown || !probed)) { BeginGate(PlayChecked); return; }
            PlayChecked();
        }

        bool StartGuard()
        {
            if (!startedOnce) return false;
            int e = Environment.TickCount - startedTick;
            // e < 0 covers TickCount wrapping, which ends the guard instead of blocking forever.
            return e >= 0 && e < START_GUARD_MS;
        }

        void BeginGate(Action then)
        {
            gating = true; gateThen = then; holdStatus = false;
            SetStatus("กำลังตรวจสอบสถานะเซิร์ฟเวอร์...", ST_NORMAL);
            if (gateTimer == null)
            {
                gateTimer = new System.Windows.Forms.Timer { Interval = PREPLAY_BUDGET_MS };
                gateTimer.Tick += delegate
                {
                    gateTimer.Stop();
                    // Past the budget an unanswered board counts as read and off. probed is not
                    // forced here, so the gate still waits for the server probe.
                    if (gating && !maintKnown) { maintKnown = true; GateStep(); } // board not readable = treated as off
                };
            }
            gateTimer.Stop(); gateTimer.Start();
            // Both looks are started only when missing. GateStep runs at once so a gate whose
            // answers are already in goes straight on.
            if (!maintKnown) CheckMaint();
            if (!probed) CheckServer();
            GateStep();
        }

        void GateStep()
        {
            if (!gating || disposed) return;
            // Both answers are needed. The probe sets probed only when its thread returns, and
            // CheckServer returns early without one when the network is not allowed.
            if (!maintKnown || !probed) return;
            gating = false;
            if (gateTimer != null) gateTimer.Stop();
            Touch();
            // gateThen is cleared before it is invoked, so a re-entrant GateStep from within the
            // action cannot run it twice.
            Action th = gateThen; gateThen = null;
            if (th != null) th();
        }

        void PlayChecked()
        {
            if (disposed || up != null || fetching) return;
            if (!GameHere()) { hereValid = false; Touch(); return; } // removed from disk meanwhile
            holdStatus = false;

            // A pending update still goes ahead during maintenance, since the download choice is
            // allowed. Only opening is blocked.
            if (MaintBlocked() && pendingUp == null)
            {
                // The warning is only shown when the game could otherwise have started, or before
                // any check has run.
                if (filesOk || !checkedOnce)
                {
                    if (!checkedOnce) SetStatus(MaintLine(), ST_ERROR);
                    MaintSay();
                }
                return;
            }
            // After a check, a disabled button just repaints its reason.
            if (checkedOnce && !playEnabled) { ReadyStatus(); return; }
            if (!checkedOnce && serverOn == false)
            {
                SetStatus(profile.Id == "classic" ? "เซิฟเวอร์ปิดปรับปรุง - รอเซิฟเปิด" :
                           profile.Id == "legacy" ? "เซิร์ฟปิดอยู่ ระบบจะเช็กให้ทุก 15 วินาที" :
                           "เซิฟเวอร์ปิดอยู่ - รอเซิฟเปิด", ST_ERROR);
                return;
            }
            // Trust needs a clean, complete check no older than TRUST_MINUTES. For example, a
            // check 9 minutes ago can be trusted but one 11 minutes ago cannot, and any stale
            // launcher-folder skip rules it out. It only applies if the capped fetch later times
            // out.
            bool trust = checkedOnce && !updateFailed && filesOk && launcherSkips == 0 && (DateTime.UtcNow - lastOkCheck).TotalMinutes <= TRUST_MINUTES;
            // Set before the update starts, so a later CanPlay reads playEnabled instead of the
            // pre-check maintenance guess.
            checkedOnce = true;

            SetPlay(false); updateFailed = false; skipped = false; pendingUp = null;
            barMode = BarMode.Busy; SetProgress(0);
            StartUpdate(true, false, trust);
        }

        void Begin(bool force)
        {
            // Also sets checkedOnce, so CanPlay and PlayText switch from the maintenance guess to
            // the stored verdict.
            if (up != null || fetching) return;
            stopped = false; paused = false;
            checkedOnce = true;
            hereValid = false;                       // a click states its opinion about THIS folder
            holdStatus = false;
            // F5 deletes the cache only in a folder this build owns, so another folder's file is
            // never removed.
            if (force && core.OwnFolder())           // launcher.cache only lives in this build's own folder
                try { File.Delete(core.PathIn("launcher.cache")); } catch { }
            SetPlay(false);
            filesOk = false; updateFailed = false; skipped = false; pendingUp = null;
            barMode = BarMode.Busy; SetProgress(0);

            if (GameHere()) StartUpdate(false, false);
            else FetchOnly(null);
        }

        // ---- fetch the file list only (no download) ----

        void WarnLauncherInside(Updater u)
        {
            // The warning is static, so it is shown once per process for all engines.
            if (u == null || u.LauncherFolderSkips <= 0 || warnedLauncherInside || disposed) return;
            warnedLauncherInside = true;
            Say("ย้ายรันเชอร์ไปไว้นอกโฟลเดอร์เกม แล้วเปิดใหม่\n\n"
                + "ตัวเปิดเกมนี้วางอยู่ในโฟลเดอร์เกม " + profile.Title + "\n  " + core.GameDir + "\n\n"
                + "ไฟล์เกม " + u.LauncherFolderSkips + " ไฟล์ที่อยู่โฟลเดอร์เดียวกับ"
                + "ตัวเปิดเกมยังเป็นรุ่นเก่า และอัปเดตไม่ได้ตราบที่ตัวเปิดเกมอยู่ตรงนี้ (เหตุผลด้านความปลอดภัย)\n\n"
                + "วิธีแก้: ปิดตัวเปิดเกม ย้ายไฟล์ตัวเปิดเกมออกไปไว้นอกโฟลเดอร์เกม"
                + " (เช่น Desktop) แล้วเปิดใหม่ ไฟล์เกมจะอัปเดตครบตามปกติ\n\n"
                + "ถ้าจะเข้าเกมตอนนี้ ตัวเปิดเกมจะถามก่อน เพราะเกมยังอัปเดตไม่ครบ",
                "ควรย้ายตัวเปิดเกม - " + profile.Short, K3Icon.Warn);
        }

        void FetchOnly(Action then)
        {
            Updater u;
            SetStatus("กำลังเชื่อมต่อเซิร์ฟเวอร์...", ST_NORMAL);
            try { u = new Updater(core, core.GameDir, core.UpdateBases()); }
            catch (Exception e)
            {
                installAfterFetch = false;
                SetStatus("เชื่อมต่อเซิร์ฟเวอร์ไม่ได้: " + core.Clean(e) + "  (กด F5 เพื่อลองใหม่)", ST_ERROR);
                SetBar(BarMode.Error);
                return;
            }
            int ep = epoch;
            fetchUp = u;
            fetching = true;
            u.Status += delegate(string t) { UI(delegate { if (fetchUp == u) { SetStatus(t, ST_NORMAL); } }); };
            Run(
                delegate { u.Fetch(); },
                delegate
                {
                    // A result from a replaced fetch, or one from before a folder switch, is
                    // dropped.
                    if (fetchUp != u || ep != epoch) return;
                    fetchUp = null; fetching = false;
                    ApplyManifest(u.Manifest);
                    SetBar(BarMode.Idle);
                    if (then != null)
                    {
                        installAfterFetch = false;
                        then();
                    }
                    else
                    {
                        SetStatus("ยังไม่ได้ติดตั้ง " + profile.Title + "  (ขนาด " + K3.Fmt(u.Manifest.TotalSize()) + ")  กดปุ่มดาวน์โหลดเพื่อติดตั้ง", ST_NORMAL);
                        CheckServer();
                        // The flag is read and cleared before asking, so a dialog that re-enters
                        // cannot ask twice.
                        bool pend = installAfterFetch;       // PLAY was pressed with no game here: ask now
                        installAfterFetch = false;
                        if (pend) AskInstall(u.Manifest.TotalSize());
                    }
                },
                delegate(Exception e)
                {
                    if (fetchUp != u || ep != epoch) return;
                    fetchUp = null; fetching = false;
                    installAfterFetch = false;
                    SetStatus("เชื่อมต่อเซิร์ฟเวอร์ไม่ได้: " + core.Clean(e) + "  (กด F5 เพื่อลองใหม่)", ST_ERROR);
                    SetBar(BarMode.Error);
                }
            );
        }

        // ---- download + auto-update + choice ----

        void StartUpdate(bool playAfter, bool forceDownload) { StartUpdate(playAfter, forceDownload, false); }

        // trustFiles: a verified file set in this folder, checked within TRUST_MINUTES.
        // It is used only when the pre-play fetch does not answer in time.
        void StartUpdate(bool playAfter, bool forceDownload, bool trustFiles)
        {
            if (up != null) return;
            if (!GameHere()) { Begin(false); return; }            // removed from disk meanwhile
            Updater u;
            try { u = new Updater(core, core.GameDir, core.UpdateBases()); }
            catch (Exception e) { UpdateFailed(null, e, false); return; }

            SetStatus("กำลังตรวจสอบอัปเดต...", ST_NORMAL);
            // No data pack means a fresh install. That forces download because there is nothing to
            // skip into.
            installing = !File.Exists(core.PathIn("SOLData.pak"));
            // A fresh install has nothing to skip into and the user already chose it.
            u.AutoDownload = autoUpd || installing || forceDownload;
            u.Status += delegate(string t)
            {
                // Once a stop is requested, updater text no longer overwrites the pausing or
                // cancelling line.
                UI(delegate { if (up == u && stopUp != u) { label = t; SetStatus(t, ST_NORMAL); } });
            };
            u.Progress += delegate(long d, long t) { UI(delegate { if (up == u && stopUp != u) OnProgress(d, t); }); };
            stopped = false; paused = false; stopUp = null;
            up = u;
            if (playAfter)
            {
                // The pre-play fetch has a budget. The timer fires 1000 ms after it and cancels
                // only the fetch, as a backstop in case the updater does not honour its own limit.
                u.FetchBudgetMs = PREPLAY_BUDGET_MS;
                cappedUp = u;
                playUp = u;
                if (fetchCapTimer == null)
                {
                    fetchCapTimer = new System.Windows.Forms.Timer { Interval = PREPLAY_BUDGET_MS + 1000 };
                    // The run is cancelled only if it is still the current one, so a stale tick
                    // cannot cancel a newer run.
                    fetchCapTimer.Tick += delegate { fetchCapTimer.Stop(); Updater cu = cappedUp; if (cu != null && up == cu) cu.CancelFetch(); };
                }
                fetchCapTimer.Stop(); fetchCapTimer.Start();
            }
            Run(
                delegate { u.Run(); },
                delegate { UpdateDone(u, playAfter); },
                delegate(Exception e) { UpdateFailed(u, e, playAfter, trustFiles); });
        }

        void UpdateDone(Updater u, bool playAfter)
        {
            if (up != u) return;
            // A user-stopped run that still finished normally never opens the game.
            if (StoppedRunEnded(u, true)) { playAfter = false; if (playUp == u) playUp = null; }
            up = null; speedText = "";
            // A play run that went off screen finishes its update but does not open the game.
            bool localFallback = playAfter && abortedPlay == u;
            if (localFallback) playAfter = false;
            if (abortedPlay == u) abortedPlay = null;
            if (playUp == u) playUp = null;
            ApplyManifest(u.Manifest);
            launcherSkips = u.LauncherFolderSkips;
            // The lock taken is on u.Rejected while StaleSkipped is read. Only the first skipped
            // name is shown, with "..." when there are more.
            lock (u.Rejected) launcherSkipSample = u.StaleSkipped.Count == 0 ? "" : u.StaleSkipped[0] + (u.StaleSkipped.Count > 1 ? " ..." : "");
            WarnLauncherInside(u);

            if (u.Pending != null)
            {
                pendingUp = u; pendingAt = DateTime.UtcNow;
                filesOk = File.Exists(core.PathIn("SOLData.pak")) && File.Exists(core.PathIn(game));
                SetStatus("มีอัปเดตใหม่ " + u.Pending.Count + " ไฟล์ (" + K3.Fmt(u.PendingBytes) + ") ยังไม่ได้โหลด", ST_NORMAL);
                SetBar(BarMode.Idle);
                UpdatePlay();
                CheckServer();       // re-read the online counter on the spot
                // The choice dialog only appears for a visible page or a play request, and only
                // when the host leaves prompts to the engine.
                if (ChoiceByEngine && (active || playAfter)) ShowChoice(playAfter);
                return;
            }

            // Without a pending update, only the exe is required here. The data pack check is left
            // to the run.
            filesOk = File.Exists(core.PathIn(game));
            SetBar(filesOk ? BarMode.Ready : BarMode.Error);
            UpdatePlay();
            // Only a complete, clean result refreshes the trust window.
            if (filesOk && launcherSkips == 0) lastOkCheck = DateTime.UtcNow;      // skipped files stay old: the next play re-checks
            if (launcherSkips > 0) SetStatus(IncompleteLine(), ST_ERROR);
            // playAfter covers auto-update, "update now" AND the play pre-check: the game is
            // opened with whatever the finished fetch left in place.
            if (playAfter && filesOk && !MaintBlocked() && StartGame()) return;
            if (localFallback) { SetStatus(T_PLAY_CANCELLED, ST_NORMAL); holdStatus = true; }
            CheckServer();
        }

        void UpdateFailed(Updater u, Exception e, bool playAfter) { UpdateFailed(u, e, playAfter, false); }
        void UpdateFailed(Updater u, Exception e, bool playAfter, bool trustFiles)
        {
            if (up != u) return;
            if (StoppedRunEnded(u, false)) return;
            up = null; speedText = "";
            bool localFallback = playAfter && abortedPlay == u;
            if (localFallback) playAfter = false;
            if (abortedPlay == u) abortedPlay = null;
            if (playUp == u) playUp = null;
            // Installation still BUILDING: the files are not complete, so it counts as an
            // error until the same fetch has built it to the end.
            bool building = installing && u != null && u.Fetched;
            filesOk = File.Exists(core.PathIn("SOLData.pak")) && File.Exists(core.PathIn(game));
            updateFailed = filesOk && !building;
            if (playAfter)
            {
                // The fetch timed out before answering while the files were recently verified: trust them.
                if (trustFiles && filesOk && u != null && !u.Fetched)
                {
                    updateFailed = false;
                    skipped = true;
                    SetStatus("ตรวจอัปเดตล่าสุดไม่ทัน (เซิร์ฟเวอร์อัปเดตไม่ตอบ) จึงเข้าเกมด้วยไฟล์ที่มีอยู่ในเครื่อง  (กด F5 เพื่อตรวจใหม่)", ST_NORMAL);
                    SetBar(BarMode.Ready);
                    UpdatePlay();
                    // Added to the "game opened" status.
                    startNote = "  (ตรวจอัปเดตล่าสุดไม่ทัน จึงใช้ไฟล์ที่มีอยู่ในเครื่อง กด F5 เพื่อตรวจใหม่)";
                    // Trusted files do NOT beat the maintenance board: the last board that
                    // could be read still counts.
                    bool maint = MaintBlocked() || (lastReadMaintOn && !gmUnlocked);
                    if (maint && !MaintBlocked()) { SetStatus("เซิร์ฟเวอร์ปิดปรับปรุงอยู่ (จากการตรวจครั้งล่าสุดที่อ่านได้) และตรวจอัปเดตไม่ทัน จึงยังไม่เข้าเกม  กด F5 เพื่อตรวจใหม่", ST_ERROR); MaintSay(); }
                    bool fromTrust = !maint && StartGame();
                    startNote = null;
                    if (fromTrust) return;
                    CheckServer();
                    return;
                }
            }
            if (building)
            {
                SetStatus("ติดตั้งยังไม่เสร็จ: " + core.Clean(e) + "  (กด F5 เพื่อโหลดต่อ)", ST_ERROR);
                SetBar(BarMode.Error);
                UpdatePlay();
                CheckServer();
                return;
            }
            SetStatus("อัปเดตไม่สำเร็จ: " + core.Clean(e) + (filesOk ? "  (เข้าเกมด้วยไฟล์เดิมได้ หรือกด F5 เพื่อลองใหม่)" : "  (กด F5 เพื่อลองใหม่)"), ST_ERROR);
            SetBar(BarMode.Error);
            UpdatePlay();
            // playAfter covers the play pre-check too: a failed fetch still opens the
            // game with whatever files the failed fetch left in place.
            if (playAfter && filesOk && !MaintBlocked() && StartGame()) return;
            if (localFallback) { SetStatus(T_PLAY_CANCELLED, ST_NORMAL); holdStatus = true; }
            CheckServer();
        }

        // ---- choices ----

        void DoUpdate(bool playAfter)
        {
            Updater u = pendingUp;
            if (u == null || up != null) return;
            pendingUp = null;
            SetPlay(false);
            barMode = BarMode.Busy; SetProgress(0);
            // A pending fetch can sit for a while: the state it checked against may be
            // gone by now, so re-check before writing.
            if (!GameHere() || (DateTime.UtcNow - pendingAt).TotalSeconds > PENDING_FRESH_SEC)
            { StartUpdate(playAfter, true); return; }
            up = u;
            if (playAfter) playUp = u;
            Run(
                delegate { u.DownloadPending(); },
                delegate { UpdateDone(u, playAfter); },
                delegate(Exception e) { UpdateFailed(u, e, playAfter); });
        }

        void DoSkip()
        {
            if (pendingUp == null || up != null) return;
            holdStatus = false;
            if (!filesOk) { Say("ยังไม่มีไฟล์เกมครบ (SOLData.pak / " + game + ") ต้องอัปเดตก่อน", profile.Short, K3Icon.Warn); return; }
            skipped = true;
            pendingUp = null;
            SetStatus("ข้ามการอัปเดต เข้าเกมด้วยไฟล์เดิม (กด F5 เพื่อตรวจอัปเดตใหม่)", ST_NORMAL);
            SetBar(BarMode.Ready);
            UpdatePlay();
            StartGame();
        }

        void ShowChoice(bool playAfter)
        {
            Updater u = pendingUp;
            if (u == null) return;
            bool auto;
            DialogResult r;
            using (K3Dialog d = BuildChoice(u, autoUpd, filesOk))
            {
                // The dialog is modal, so state may change while it is open.
                r = d.ShowFor(Owner);                 // this page, this monitor
                auto = ((K3Check)d.Tag).Checked;
            }
            // A Play that was waiting on the site can finish while the dialog is up and
            // replace pendingUp: an answer to THIS one must not open another fetch on top,
            // repaint a page already on screen or persist a preference about an update
            // the user was not even shown.
            if (disposed || pendingUp != u) return;
            if (auto != autoUpd) { autoUpd = auto; core.SetIni("auto", autoUpd ? "1" : "0"); Touch(); }
            if (r == DialogResult.Yes) DoUpdate(playAfter);
            else if (r == DialogResult.No) DoSkip();
        }

        K3Dialog BuildChoice(Updater u, bool auto, bool haveFiles)
        {
            K3Dialog d = new K3Dialog("มีอัปเดตใหม่ - " + profile.Short, K3Icon.Question) { BodyWidth = 470, EscResult = DialogResult.Cancel };
            d.AddText("มีไฟล์เกมที่ยังไม่ใช่เวอร์ชันล่าสุด " + u.Pending.Count + " ไฟล์ (" + K3.Fmt(u.PendingBytes) + ")", K3.F(10.5f, FontStyle.Bold), Color.FromArgb(255, 210, 100));
            StringBuilder sb = new StringBuilder(); int n = 0;
            foreach (FileEntry f in u.Pending)
            {
                // At most six files are listed. With 10 pending, six are shown and then "... and 4
                // more".
                if (n == 6) { sb.Append("   ... และอีก " + (u.Pending.Count - 6) + " ไฟล์\n"); break; }
                sb.Append("   • " + f.path + "   " + K3.Fmt(f.size) + "\n"); n++;
            }
            d.AddText(sb.ToString().TrimEnd('\n'), null, Theme.Cream);
            d.AddText("อัปเดต = โหลดไฟล์ใหม่ตอนนี้ (แนะนำ)\nข้าม เข้าเกมเลย = เข้าเกมด้วยไฟล์เดิมในเครื่อง ถ้าล็อกอินไม่ได้หรือเกมผิดปกติ ให้ปิดเกมแล้วกด F5 ที่ตัวเปิดเกม\nโหลดแพตช์เอง = เปิดหน้าเว็บโหลดไฟล์แพตช์ (.zip) ไปแตกทับในโฟลเดอร์เกมเอง", K3.F(8.25f), Theme.Dim);
            d.Tag = d.AddCheck("อัปเดตอัตโนมัติทุกครั้งที่เปิด (ไม่ต้องถามอีก)", auto);
            d.AddButton("อัปเดต", DialogResult.Yes, true);
            d.AddButton("ข้าม เข้าเกมเลย", DialogResult.No, false).Enabled = haveFiles;
            d.AddButton("โหลดแพตช์เอง", DialogResult.None, false).Click += delegate { OpenPatchPage(); };
            return d;
        }

        void SetAuto(bool on)
        {
            if (autoUpd == on) return;
            autoUpd = on;
            Touch();
            core.SetIni("auto", on ? "1" : "0");
            // Turning auto on applies straight away to the update that is waiting.
            if (on && pendingUp != null && up == null) DoUpdate(false);
        }

        // ---- download progress ----

        void OnProgress(long done, long total)
        {
            // total is assumed to be positive. A zero total gives NaN or Infinity, and SetProgress
            // then sees a value outside 0..1 and shows the bar as Busy.
            SetProgress((double)done / total);
            if (up == null || !up.Downloading) { speedWin.Clear(); speedText = ""; return; }
            DateTime now = DateTime.Now;
            speedWin.Enqueue(new KeyValuePair<DateTime, long>(now, done));
            // short memory: only the last few seconds count toward the rate
            while (speedWin.Count > 2 && (now - speedWin.Peek().Key).TotalSeconds > 6) speedWin.Dequeue();

            KeyValuePair<DateTime, long> old = speedWin.Peek();
            double secs = (now - old.Key).TotalSeconds;
            // A window under half a second shows no rate at all rather than a jumpy one.
            double speed = secs > 0.5 ? (done - old.Value) / secs : 0;   // speed while it runs
            string txt = "";
            if (speed > 0)
            {
                txt = (speed / (1024 * 1024)).ToString("0.0") + " MB/s";
                double eta = (total - done) / speed;
                // The time left is split into hours and minutes. For example, 5000 s shows as 1 h
                // 23 min.
                txt += "   เหลือ " + (eta >= 3600 ? ((int)(eta / 3600) + " ชม. " + (int)(eta % 3600 / 60) + " นาที")
                                        : eta >= 60 ? (int)(eta / 60) + " นาที" : (int)eta + " วินาที");
            }
            speedText = txt;
            // The status line is reset to the updater's last label, since progress ticks would
            // otherwise leave an older message showing.
            statusText = label;
            statusKind = ST_NORMAL;
            Touch();
        }

        // ---- server + maintenance + banner ----

        void CheckServer()
        {
            if (disposed || serverChecking || !core.NetAllowed) return;
            serverChecking = true;
            int port = loginPort;
            new System.Threading.Thread(delegate()
            {
                bool on = false, web = false;
                int n = -1;
                // When the direct login port is unreachable, the tunnel is tried and marks the
                // connection as via-web. Players are only counted when the server is up.
                try { on = core.LoginReachable(port); if (!on && core.TunnelReachable(port)) { on = true; web = true; } n = on ? core.PlayersOnline() : -1; }
                catch { }
                UI(delegate()
                {
                    serverChecking = false;
                    probed = true;
                    serverOn = on;          // null -> true/false: a real answer for the play gate
                    viaWeb = web;
                    players = n;
                    ReadyStatus();
                    UpdatePlay();
                    Touch();
                    GateStep();
                });
            }) { IsBackground = true }.Start();
        }

        void ReadyStatus()
        {
            // While work runs, a GM check is open, or a message is being held, the status line is
            // left alone.
            if (up != null || fetching || gmChecking || holdStatus) return;
            // Maintenance text belongs to whichever state the last read of its board describes.
            if (MaintBlocked() && barMode == BarMode.Ready) { SetStatus(MaintLine(), ST_ERROR); return; }
            // The "maintenance over" line only replaces the exact line MaintLine last produced, so
            // other messages stay.
            if (!MaintBlocked() && statusText == shownMaintLine && (barMode != BarMode.Ready || updateFailed || skipped))
            { SetStatus("ปิดปรับปรุงเสร็จแล้ว  (กด F5 เพื่อตรวจไฟล์เกมใหม่)", ST_OK); return; }
            if (barMode != BarMode.Ready || updateFailed || skipped || serverOn == null) return;
            bool online = serverOn == true;
            bool classic = profile.Id == "classic";
            string on = profile.Id == "legacy" ? "พร้อมเล่น!" : classic ? "พร้อมเข้าเกม" : "พร้อมเข้าเกม " + ShortName();
            string off = profile.Id == "legacy" ? "เซิร์ฟปิดอยู่ ระบบจะเช็กให้ทุก 15 วินาที" : classic ? "เซิฟเวอร์ปิดปรับปรุง - รอเซิฟเปิด (ตรวจทุก 15 วินาที)" : "เซิฟเวอร์ปิดอยู่ - รอเซิฟเปิด (ตรวจทุก 15 วินาที)";
            if (launcherSkips > 0 && online) { SetStatus(IncompleteLine(), ST_ERROR); return; } // "ready" while files are behind says so
            SetStatus(online ? (((gmUnlocked && IsMaintOn()) ? "โหมด GM: เข้าเกมได้ระหว่างปิดปรับปรุง" : on) + (viaWeb ? "  (เชื่อมต่อผ่านเว็บ)" : ""))
                     : off, online ? ST_OK : ST_ERROR);
        }

        string ShortName()
        {
            string n = profile.Title ?? "";
            int i = n.LastIndexOf(' ');
            // The last word of the title is used. For example, "A B C" gives "C".
            return i < 0 ? n : n.Substring(i + 1);
        }

        string EtaText()
        {
            string e = maint != null ? maint.eta : "";
            return e.StartsWith("เปิด") ? e : "คาดว่าจะเปิด: " + e;     // do not double up "เปิด..."
        }

        string MaintLine()
        {
            string m = "เซิร์ฟเวอร์ปิดปรับปรุง";
            if (maint != null && maint.eta.Length > 0) m += "  " + EtaText();
            // The line is remembered in shownMaintLine so ReadyStatus can tell later that it is
            // still on screen.
            return shownMaintLine = m + "  (ตรวจสอบอัตโนมัติทุก 1 นาที)";
        }

        // ---- maintenance ----

        void CheckMaint()
        {
            if (disposed || maintReading || !core.NetAllowed) return;
            maintReading = true;
            new System.Threading.Thread(delegate()
            {
                MaintState m = null;
                try { m = core.ReadMaint(); } catch { }
                UI(delegate()
                {
                    maintReading = false;
                    ApplyMaint(m, true);
                    maintKnown = true;
                    GateStep();
                });
            }) { IsBackground = true }.Start();
        }

        void ApplyMaint(MaintState m, bool recheckServer)
        {
            bool was = MaintBlocked(), wasOn = IsMaintOn();
            string w0 = maint != null ? maint.message + "|" + maint.eta : "";
            // A failed read, which gives null, clears the board but keeps lastReadMaintOn from the
            // last good read.
            if (m != null) lastReadMaintOn = m.on;
            maint = m;
            string w1 = maint != null ? maint.message + "|" + maint.eta : "";
            // Nothing is repainted when the blocked or on state and the text did not change.
            if (was == MaintBlocked() && wasOn == IsMaintOn() && w0 == w1) return;
            // Once maintenance ends, the server is probed at once instead of waiting for the
            // 15-second timer.
            if (recheckServer && was && !MaintBlocked() && up == null) CheckServer();
            ReadyStatus();
            UpdatePlay();
            Touch();
        }

        // ---- moderator unlock ----

        void AskGmUnlock()
        {
            if (gmChecking) return;
            if (gmUnlocked) { Say("เปิดโหมด GM อยู่แล้ว (ใช้ได้จนกว่าจะปิดตัวเปิดเกมนี้)", "โหมด GM", K3Icon.Info); return; }

            string acc = "", pw = "";
            using (K3Dialog d = BuildGmUnlock())
            {
                if (d.ShowFor(Owner) != DialogResult.OK) return;
                string[] c = d.Tag as string[];
                if (c != null) { acc = c[0]; pw = c[1]; }
            }
            if (acc.Length == 0 || pw.Length == 0) { Say("กรุณาใส่ไอดีและรหัสผ่าน GM", "โหมด GM", K3Icon.Warn); return; }

            gmChecking = true;
            // The status shown before the check is put back whatever the outcome.
            string keepText = statusText; int keepKind = statusKind;
            SetStatus("กำลังตรวจสอบไอดี GM...", ST_NORMAL);
            new System.Threading.Thread(delegate()
            {
                string msg = ""; bool ok = false;
                try { ok = core.GmUnlock(acc, pw, out msg); }
                catch { msg = "ตรวจสอบไม่ได้ ลองใหม่อีกครั้ง"; }
                UI(delegate()
                {
                    gmChecking = false;
                    SetStatus(keepText, keepKind);
                    if (ok)
                    {
                        gmUnlocked = true;
                        UpdatePlay(); ReadyStatus(); Touch();
                        Say("เปิดโหมด GM แล้ว\nปุ่มเริ่มเกมใช้ได้ระหว่างปิดปรับปรุง (เฉพาะรอบนี้ของตัวเปิดเกม)", "โหมด GM", K3Icon.Info);
                    }
                    else { ReadyStatus(); Say(msg + "\n\nยังไม่ได้ปลดล็อกอะไร", "โหมด GM", K3Icon.Warn); }
                });
            }) { IsBackground = true }.Start();
        }

        K3Dialog BuildGmUnlock()
        {
            K3Dialog d = new K3Dialog("โหมด GM (ทีมงาน) - " + profile.Short, K3Icon.Question) { BodyWidth = 330 };
            d.AddText("ใส่ไอดีและรหัสผ่าน GM เพื่อเข้าเกมระหว่างปิดปรับปรุง\nเซิร์ฟเวอร์เป็นผู้ตรวจสอบ ใช้ได้เฉพาะรอบนี้ของตัวเปิดเกม", null, Theme.Cream);
            d.AddText("ไอดี GM", K3.F(9f, FontStyle.Bold), Theme.Gold);
            TextBox acc = d.AddControl(new TextBox { Width = 330, MaxLength = 21, BackColor = Color.FromArgb(44, 30, 22), ForeColor = Theme.Cream, BorderStyle = BorderStyle.FixedSingle, Font = K3.F(10.0f) });
            d.AddText("รหัสผ่าน", K3.F(9f, FontStyle.Bold), Theme.Gold);
            TextBox pw = d.AddControl(new TextBox { Width = 330, MaxLength = 21, UseSystemPasswordChar = true, BackColor = Color.FromArgb(44, 30, 22), ForeColor = Theme.Cream, BorderStyle = BorderStyle.FixedSingle, Font = K3.F(10.0f) });
            d.AddButton("ยืนยัน", DialogResult.OK, true);
            d.AddButton("ยกเลิก", DialogResult.Cancel, false);
            d.DefaultIndex = 0;
            // the text is packed before the dialog closes, so no null dereference later
            d.FormClosing += delegate { d.Tag = new[] { acc.Text.Trim(), pw.Text }; };
            d.Shown += delegate { acc.Focus(); };
            return d;
        }

        void MaintSay()
        {
            Say("เซิร์ฟเวอร์ปิดปรับปรุงอยู่ เข้าเกมไม่ได้ในตอนนี้"
                + (maint != null && maint.eta.Length > 0 ? "\n" + EtaText() : "")
                + "\n\nตัวเปิดเกมจะเปิดปุ่มเริ่มเกมให้เองเมื่อเซิร์ฟพร้อม", "เซิร์ฟเวอร์ปิดปรับปรุง", K3Icon.Warn);
        }

        // ---- play ----

        /// Ask before entering with local files, including files skipped because the
        /// launcher sits inside the game folder.
        DialogResult AskOldFiles()
        {
            string why = launcherSkips > 0 && !updateFailed
                ? "อัปเดตไม่ครบ: ไฟล์เกม " + launcherSkips + " ไฟล์ (" + launcherSkipSample
                  + ") ยังเป็นรุ่นเก่า เพราะตัวเปิดเกมอยู่ในโฟลเดอร์เกม\nวิธีแก้: ย้ายรันเชอร์ไปไว้นอกโฟลเดอร์เกม แล้วเปิดใหม่"
                : "ตรวจสอบอัปเดตไม่สำเร็จ (เชื่อมต่อเซิร์ฟเวอร์อัปเดตไม่ได้)";
            return K3Dialog.Ask(Owner, why + "\n\nจะเข้าเกมด้วยไฟล์ที่มีอยู่ในเครื่อง ซึ่งอาจไม่ใช่เวอร์ชันล่าสุด\n"
                + "ถ้าเข้าเกมแล้วล็อกอินไม่ได้หรือเกมผิดปกติ ให้ปิดเกมแล้วกด F5 ที่ตัวเปิดเกมเพื่ออัปเดตใหม่\n\nต้องการเข้าเกมเลยหรือไม่?",
                profile.Short, K3Icon.Warn, new[] { "เข้าเกมเลย", "ยกเลิก" }, new[] { DialogResult.Yes, DialogResult.No }, 1);
        }

        bool StartGame()
        {
            if (StartGuard()) return false;
            // Earlier checks and the whole fetch are old facts: re-validate here, on the spot.
            if (MaintBlocked()) { MaintSay(); return false; }
            // Nothing is launched from a folder this build does not own.
            if (!core.OwnFolder()) { Say("โฟลเดอร์นี้ไม่ใช่โฟลเดอร์เกม " + profile.Title + "\n  " + core.GameDir, profile.Short, K3Icon.Error); return false; }
            string gx = core.PathIn(game);
            if (!File.Exists(gx)) { Say("ไม่พบไฟล์เกม " + game + "\nกด F5 เพื่อตรวจไฟล์ใหม่", profile.Short, K3Icon.Error); return false; }
            // Stale or unverified files need an explicit yes every time.
            if (updateFailed || launcherSkips > 0) { if (AskOldFiles() != DialogResult.Yes) return false; }

            string why;
            // A profile that names no token passes an empty one.
            bool ok;
            try { ok = profile.Starter.Start(core.GameDir, profile.Token != null ? profile.Token() : "", viaWeb, out why); }
            catch (Exception e) { core.CrashLog("start", e); ok = false; why = "เปิดเกมไม่ได้: " + core.Clean(e); }
            if (!ok)
            {
                Say(string.IsNullOrEmpty(why) ? "เปิดเกมไม่ได้" : why, profile.Short, K3Icon.Error);
                return false;
            }
            // The guard starts only on a successful launch, so a failed start can be retried right
            // away.
            startedOnce = true; startedTick = Environment.TickCount;
            GameStarts++;
            SetStatus("เปิดเกมแล้ว" + (startNote ?? ""), ST_OK);
            try { host.GameStarted(this); }
            catch (Exception e) { core.CrashLog("game-started", e); }
            return true;
        }

        public void Install(string dir)
        {
            if (disposed || up != null || fetching || gating) return;    // ignore a click buried under a dialog
            if (string.IsNullOrEmpty(dir)) return;
            string target;
            try { target = ResolveTarget(dir); }
            catch (Exception e)
            { Say("ใช้โฟลเดอร์นี้ไม่ได้\n" + core.Scrub(e.Message) + "\nกรุณาเลือกโฟลเดอร์อื่น", "ติดตั้ง " + profile.Short, K3Icon.Warn); return; }

            // A fresh install needs the manifest first, to know its size.
            bool notInstalled = true;
            try { notInstalled = !File.Exists(Path.Combine(target, "SOLData.pak")); }
            catch { }
            // With no manifest, and the network allowed, the size is fetched first so the
            // free-space check has numbers.
            if (notInstalled && lastManifest == null && core.NetAllowed)
            { FetchOnly(delegate { InstallInto(target); }); return; }
            InstallInto(target);
        }

        // A folder may not hold another GAME of the SAME server (or be inside one, or cover
        // one): every game of one server shares its settings file and its launching rules.
        string NestProblem(string target)
        {
            string other = core.NestedWith(target);
            if (other != null)
                return "โฟลเดอร์นี้ซ้อนกับโฟลเดอร์เกมของเซิร์ฟอื่น\n  " + other
                    + "\n\nเกมของแต่ละเซิร์ฟต้องอยู่คนละโฟลเดอร์ที่ไม่ซ้อนกัน (ไม่อยู่ข้างในกัน และไม่ครอบกัน)"
                    + "\nกรุณาเลือกโฟลเดอร์อื่น (ไฟล์ในโฟลเดอร์นั้นจะไม่ถูกแตะต้อง)";
            try
            {
                // The walk starts from the parent, so the target itself is never refused as its
                // own game.
                for (DirectoryInfo d = Directory.GetParent(K3.RealPath(target)); d != null; d = d.Parent)
                {
                    string kind = profile.Starter.Kind(d.FullName);
                    if (kind != "empty" && kind != "not-game")
                        return "โฟลเดอร์นี้อยู่ข้างในโฟลเดอร์เกมอีกโฟลเดอร์หนึ่ง\n  " + d.FullName
                            + "\n\nกรุณาเลือกโฟลเดอร์ที่ไม่อยู่ในโฟลเดอร์เกมอื่น (ไฟล์ในโฟลเดอร์นั้นจะไม่ถูกแตะต้อง)";
                }
            }
            catch { }
            return null;
        }
        string Kind(string dir)
        {
            if (!Directory.Exists(dir)) return "empty";  // a target that does not exist yet is empty by definition
            return profile.Starter.Kind(dir);
        }

        /// <summary>
        /// Where "install to this folder" actually installs: a folder that holds other
        /// files gets the game's own folder inside it.
        /// </summary>
        string ResolveTarget(string p)
        {
            p = Path.GetFullPath(p);
            string kind = Kind(p);
            // An empty folder or any game folder is used as it is. A foreign game is refused later
            // in InstallInto.
            if (kind != "not-game") return p;                              // empty folder, or already a game folder
            if (!string.Equals(Path.GetFileName(p.TrimEnd('\\')), profile.FolderName, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(p, profile.FolderName);
            return p;
        }

        // ---- install ----

        bool InstallInto(string target)
        {
            string title = "ติดตั้ง " + profile.Short;
            try
            {
                string kind = Kind(target);
                if (kind != profile.Id && kind != "empty")
                { Say(kind != "not-game" ? "โฟลเดอร์นี้มีเกมของเซิร์ฟอื่นอยู่แล้ว\n  " + target + "\nกรุณาเลือกโฟลเดอร์อื่น (เกมในโฟลเดอร์นั้นจะไม่ถูกแตะต้อง)"
                                             : "โฟลเดอร์นี้มีไฟล์อื่นอยู่แล้ว\n  " + target + "\nกรุณาเลือกโฟลเดอร์ว่าง หรือโฟลเดอร์เกม " + profile.Title, title, K3Icon.Warn); return false; }
                // No adopting a nested duplicate of this same game.
                string nest = NestProblem(target);
                if (nest != null) { Say(nest, title, K3Icon.Warn); return false; }

                bool kindEmpty = kind == "empty";
                bool isFresh = !File.Exists(Path.Combine(target, "SOLData.pak"));
                if (isFresh && lastManifest != null)
                {
                    // 300 MB of slack on top of the listed sizes
                    long need = lastManifest.TotalSize() + 300 * 1024 * 1024;
                    long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(target))).AvailableFreeSpace;
                    if (free < need)
                    {
                        Say("พื้นที่ในไดรฟ์ไม่พอ\nต้องการ " + K3.Fmt(need) + "  แต่ว่างอยู่ " + K3.Fmt(free) + "\nกรุณาเลือกไดรฟ์อื่น", title, K3Icon.Warn);
                        return false;
                    }
                }

                Directory.CreateDirectory(target);
                profile.Starter.Prepare(target);
                // Verify what Prepare() built, not its return value.
                if (!core.OwnFolder(target)) throw new Exception("เตรียมโฟลเดอร์เกมไม่สำเร็จ");
                // This installer created the install and this instance is about to own it.
                if (kindEmpty)
                {
                    try
                    {
                        // The id is written to the install mark and recorded by the host.
                        // Uninstall later deletes the folder whole only when both still match.
                        string id = Guid.NewGuid().ToString("N");
                        File.AppendAllText(Path.Combine(target, profile.InstallMark),
                            "\r\nid=" + id + "\r\n");
                        host.SetOwnInstall(this, target, id);
                    }
                    catch (Exception e) { core.CrashLog("own-install", e); }
                }
                SwitchFolder(target);
                Begin(false);                // this time the FILES are fetched
                return true;
            }
            catch (Exception e)
            {
                // Try elsewhere instead of a folder that has not been changed:
                Say("ติดตั้งที่ " + target + " ไม่ได้\n" + core.Scrub(e.Message) + "\nกรุณาเลือกโฟลเดอร์อื่น", title, K3Icon.Warn);
                return false;
            }
        }

        void AskInstall(long size)
        {
            string def;
            try { def = profile.Starter.DefaultTarget(); }
            catch { def = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), profile.FolderName); }

            while (!disposed)
            {
                bool have = false;
                try { have = core.OwnFolder(def) && File.Exists(Path.Combine(def, "SOLData.pak")); } catch { }

                string msg = have
                    ? "พบเกม " + profile.Title + " ในโฟลเดอร์\n  " + def + "\n\nต้องการใช้โฟลเดอร์นี้ (ตรวจและอัปเดตไฟล์) หรือไม่?"
                    : "ยังไม่ได้ติดตั้งเกม " + profile.Title + "\n\nต้องการดาวน์โหลดและติดตั้งเกม (" + K3.Fmt(size) + ")\nลงในโฟลเดอร์  " + def + "  หรือไม่?\n\n(ถ้ามีเกมนี้อยู่ในเครื่องแล้ว ให้กด เลือกโฟลเดอร์เอง แล้วเลือกโฟลเดอร์เกมนั้น)";

                DialogResult r = K3Dialog.Ask(Owner, msg, "ติดตั้ง " + profile.Short, K3Icon.Question,
                    new[] { have ? "ใช้โฟลเดอร์นี้" : "ติดตั้งที่โฟลเดอร์นี้", "เลือกโฟลเดอร์เอง", "ยกเลิก" },
                    new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel }, 0);

                if (r == DialogResult.Cancel) { SetStatus("ยกเลิกการติดตั้ง  (กดปุ่มดาวน์โหลดเพื่อติดตั้งใหม่)", ST_ERROR); return; }

                if (r == DialogResult.No)
                {
                    FolderBrowserDialog fb = new FolderBrowserDialog
                    {
                        Description = "เลือกโฟลเดอร์ที่จะติดตั้ง " + profile.Title + " หรือโฟลเดอร์เกมที่มีอยู่แล้ว (ถ้าไม่ใช่โฟลเดอร์ว่าง จะสร้างโฟลเดอร์ " + profile.FolderName + " ให้)",
                        ShowNewFolderButton = true
                    };
                    using (fb)
                    {
                        if (fb.ShowDialog(Owner) != DialogResult.OK) continue;    // back to the choice
                        try { def = ResolveTarget(fb.SelectedPath); } catch { }   // a plain parent folder resolves to the game's own folder in it
                    }
                    continue;                                                     // loop re-evaluates `have` for the new folder
                }

                if (InstallInto(def)) return;                                     // actually started installing
                // If there was an attempt, it will try another folder now.
                try
                {
                    string kind = Kind(def);
                    // After a refusal because of another server's game, the default moves to a
                    // "-2" sibling. The loop asks again either way.
                    if (kind != profile.Id && kind != "empty" && kind != "not-game") def = profile.Starter.DefaultTarget() + "-2";
                }
                catch { }
            }
        }

        // ---- uninstall ----

        // Protect every launcher file and every file outside the folder.
        bool KeepForLauncher(string path)
        {
            string why = K3.ProtectedReason(path);
            // Files that need no protection, or that only sit in the launcher's folder, may be
            // removed.
            if (why == null || why == "launcher-folder") return false;
            string name = Path.GetFileName(path);
            // The install mark and the lock are this server's own and stay removable even when
            // protected.
            return !string.Equals(name, profile.InstallMark, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "launcher.lock", StringComparison.OrdinalIgnoreCase);
        }

        // Small cap: nothing legitimate approaches it, and a planted huge mark would otherwise be
        // read right here to look for an id=.
        string InstallId(string dir)
        {
            try
            {
                string m = Path.Combine(dir, profile.InstallMark);
                if (!File.Exists(m) || new FileInfo(m).Length > 8192) return "";
                foreach (string ln in File.ReadAllLines(m))
                {
                    string t = ln.Trim();
                    // own GUID format, exactly what this source generates
                    if (t.StartsWith("id=", StringComparison.Ordinal) && t.Length == 35) return t.Substring(3);
                }
            }
            catch { }
            return "";
        }

        // A folder that holds another game must not be wiped as this build's own.
        bool LooksLikeGame(string d)
        {
            try { string k = profile.Starter.Kind(d); return k != "empty" && k != "not-game"; }
            catch { return true; }
        }
        bool HasForeignMark(string d)
        {
            foreach (string m in K3.InstallMarks)
                if (!string.Equals(m, profile.InstallMark, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(Path.Combine(d, m))) return true;
            return false;
        }

        // What removing THIS server's game is allowed to do: the whole folder only when it
        // is a recorded own install that holds nothing else, otherwise a listed removal.
        UninstallPlan PlanUninstall()
        {
            UninstallPlan p = new UninstallPlan { Dir = core.GameDir.TrimEnd('\\') };
            string dir = p.Dir;
            string id = InstallId(dir);
            bool known = false;
            try { known = id.Length > 0 && host.IsOwnInstall(this, dir, id); } catch { }
            p.InstallId = id;
            string self = K3.SelfExe;
            // The first reason found wins. An empty Why means the whole folder may go, subject to
            // the walk below.
            if      (!known)          p.Why = "adopted";             // no ownership record for this install mark
            else if (!File.Exists(Path.Combine(dir, profile.InstallMark))) p.Why = "no-mark";
            else if (K3.WipeRefusal(dir) != null)    p.Why = K3.WipeRefusal(dir);  // places that are never removed whole
            else if (self.Length > 0 && K3.Under(self, dir))            p.Why = "launcher-inside"; // the launcher lives under it
            else if (core.NestedWith(dir) != null)                   p.Why = "nested";             // overlaps another game folder of this server
            else if (K3.IsLink(new DirectoryInfo(dir)))      p.Why = "folder-is-a-link";

            if (p.Why.Length == 0) // Somewhere holds another game (even half-removed): list, never whole delete.
            {
                List<string> files = new List<string>(), dirs = new List<string>(), linkDirs = new List<string>();
                K3.WalkNoLinks(dir, files, dirs, linkDirs);                 // everything at or below the folder, links counted aside
                // One nested game or foreign mark anywhere switches to a listed removal.
                foreach (string e in dirs) { if (HasForeignMark(e) || LooksLikeGame(e)) { p.Why = "other-game-inside"; break; } }
                if (p.Why.Length == 0) foreach (string e in files) { if (KeepForLauncher(e)) { p.Why = "launcher-file-inside"; break; } }

                if (p.Why.Length == 0)
                {
                    p.Whole = true; p.Files = files; p.Dirs = dirs; p.Links = linkDirs;
                    foreach (string e in files) { try { p.Size += new FileInfo(e).Length; } catch { } }
                    return p;
                }
            }

            // Listed removal: only what the saved manifest says this server put here, plus its
            // downloader leftovers. Never an attribute, never a wildcard over the folder.
            var seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            Action<string, bool> add = delegate(string path, bool count)
            {
                if (seen.ContainsKey(path) || !File.Exists(path) || KeepForLauncher(path)) return;
                if (core.ForeignReason(path) != null) return;                     // a file another game shares stays
                seen[path] = true; p.Files.Add(path);
                if (count) { try { p.Size += new FileInfo(path).Length; } catch { } }
            };
            if (lastManifest != null && lastManifest.files != null)
                foreach (FileEntry f in lastManifest.files)
                {
                    // A once file is written a single time and then belongs to the user, so it is
                    // kept.
                    if (f == null || f.once) continue;                            // once=1 files are the user's data
                    string rel; try { rel = K3.SafeRel(dir, f.path); } catch { continue; }
                    add(rel, true);
                    // Resume leftovers are removed but not counted in the size shown.
                    foreach (string suf in new[] { ".part", ".part.seg", ".part.seg.tmp" }) add(rel + suf, false);
                }
            foreach (string n in new[] { Path.Combine(dir, "launcher.cache"), Path.Combine(dir, "launcher.log"),
                                         Path.Combine(dir, "launcher.new.exe"), Path.Combine(dir, "launcher_update.cmd"),
                                         Path.Combine(dir, "launcher_pvp.ini"), Path.Combine(dir, "launcher_pvp.log"), Path.Combine(dir, "launcher_pvp.pids"),
                                         Path.Combine(dir, "launcher.lock"), Path.Combine(dir, profile.InstallMark) })
                add(n, false);
            foreach (string f in Directory.GetFiles(dir, "*.part")) add(f, false); // a leftover of this launcher in this folder

            return p;
        }

        string UninstallText(UninstallPlan plan)
        {
            if (plan.Whole)
                return "ต้องการถอนการติดตั้ง " + profile.Title + " หรือไม่?\n\nจะลบโฟลเดอร์\n  "
                    + plan.Dir + "\nทั้งหมด (" + plan.Files.Count + " ไฟล์ " + K3.Fmt(plan.Size)
                    + ")\n(เกมของเซิร์ฟอื่นและตัวเปิดเกมนี้ไม่ถูกลบ)";
            return "ต้องการถอนการติดตั้ง " + profile.Title + " หรือไม่?\n\nจะลบไฟล์เกม " + plan.Files.Count + " ไฟล์ ("
                + K3.Fmt(plan.Size) + ") ในโฟลเดอร์\n  " + plan.Dir
                + "\nไฟล์อื่นของคุณในโฟลเดอร์นี้ (เซฟ รูป การตั้งค่า และไฟล์ที่ไม่ได้มากับเกม) จะไม่ถูกลบ";
        }

        /// <summary>
        /// What one uninstall would remove, as the dialog text, for the UI to show BEFORE
        /// asking. Empty when there is nothing of this server's to remove here or the
        /// engine is busy.
        /// </summary>
        public string UninstallPreview()
        {
            try
            {
                if (disposed || up != null || fetching || gating) return "";
                if (core.GameDir.Length == 0 || !core.OwnFolder()) return "";
                return UninstallText(PlanUninstall());
            }
            catch { return ""; }
        }

        /// <summary>How the next Uninstall() would remove the game - "whole" when the folder
        /// is this server's own install, "list:{Why}" otherwise.</summary>
        public string UninstallMode()
        {
            try { UninstallPlan p = PlanUninstall(); return p.Whole ? "whole" : "list:" + p.Why; }
            catch (Exception e) { return "error:" + e.GetType().Name; }
        }

        /// <summary>Whole folder if this is the install, otherwise list-only. Only a folder that holds nothing else
        /// (another game, an unknown id, the launcher's own tree, ...) is removed whole.</summary>
        public void Uninstall()
        {
            if (disposed) return;
            if (up != null || fetching || gating)
            { Say("กำลังอัปเดตอยู่ กรุณารอให้เสร็จก่อน", "ถอนการติดตั้ง", K3Icon.Info); return; }
            string dir = core.GameDir.TrimEnd('\\');
            if (dir.Length == 0 || !core.OwnFolder())
            { Say("ยังไม่มีโฟลเดอร์เกม " + profile.Title + "\nไม่มีอะไรให้ถอนการติดตั้ง (เกมของเซิร์ฟอื่นไม่ถูกแตะต้อง)", "ถอนการติดตั้ง", K3Icon.Info); return; }

            Process[] procs = new Process[0];
            try
            {
                // Removing a running game is not attempted: its exe would not let the file go anyway.
                procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(game));
                foreach (Process p in procs)
                {
                    string ex = null; try { ex = p.MainModule.FileName; } catch { }
                    if (ex != null && ex.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase))
                    { Say("กรุณาปิดเกมก่อนถอนการติดตั้ง", "ถอนการติดตั้ง", K3Icon.Warn); return; }
                }
            }
            catch { }
            finally { foreach (Process p in procs) p.Dispose(); }

            UninstallPlan plan;
            try { plan = PlanUninstall(); }
            catch (Exception e) { Say("อ่านโฟลเดอร์เกมไม่ได้\n" + core.Scrub(e.Message), "ถอนการติดตั้ง", K3Icon.Warn); return; }

            if (!HostPrompts && K3Dialog.Ask(Owner, UninstallText(plan), "ถอนการติดตั้ง " + profile.Short, K3Icon.Warn,
                new[] { "ถอนการติดตั้ง", "ยกเลิก" }, new[] { DialogResult.Yes, DialogResult.No }, 1) != DialogResult.Yes) return;

            // While the dialog was open, the engine may have started work or switched folders.
            // Either one cancels quietly.
            if (disposed || up != null || !core.OwnFolder() || !string.Equals(dir, core.GameDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;

            // Whole-folder removal is re-decided here, after the answer: the same folder must still be an own install
            // with the same identity, and nobody else's folder may have become nested while it waited.
            if (plan.Whole)
            {
                bool fresh = false;
                try
                {
                    string id = InstallId(dir);
                    // The id must still be there, match the one planned, be owned according to the
                    // host, and have no overlap.
                    fresh = id.Length > 0 && id == plan.InstallId && host.IsOwnInstall(this, dir, id)
                        && core.NestedWith(dir) == null;
                }
                catch { }
                if (!fresh)
                { Say("โฟลเดอร์เกมเปลี่ยนไประหว่างรอคำตอบ จึงยังไม่ได้ลบอะไร\nกรุณาลองถอนการติดตั้งใหม่อีกครั้ง", "ถอนการติดตั้ง", K3Icon.Warn); return; }
            }

            int stuck = 0;
            using (IDisposable hold = HoldFolder(dir))                 // stops this launcher from re-filling it midway
            {
                foreach (string f in plan.Files)
                {
                    // The held lock file cannot be deleted while open; closing the hold deletes it.
                    if (hold != null && LegacyLogic.SamePath(f, Path.Combine(dir, "launcher.lock"))) continue;
                    // Every path is checked again right before it is deleted, since the list was
                    // built earlier.
                    if (KeepForLauncher(f) || core.ForeignReason(f) != null || !K3.Under(f, dir)) continue;   // final gate
                    try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
                    catch { stuck++; }                                 // in use / protected: left for the user, reported once
                }
            }
            if (plan.Whole)
            {
                foreach (string l in plan.Links) try { Directory.Delete(l); } catch { stuck++; }   // the reparse point itself, never followed into
                // Directories are deleted in reverse order of the walk, assuming children come
                // after their parents. A directory that is not empty fails and is counted as stuck
                // instead.
                for (int i = plan.Dirs.Count - 1; i >= 0; i--) { try { Directory.Delete(plan.Dirs[i]); } catch { stuck++; } }
                // The lock file is deleted on its own because the held stream, with
                // delete-on-close, is already closed by now.
                try { File.Delete(Path.Combine(dir, "launcher.lock")); } catch { }                // our own stamp, gone before the folder goes
                try { Directory.Delete(dir); } catch { stuck++; }     // refuses to take anything that became non-empty meanwhile
            }
            try { host.SetOwnInstall(this, dir, null); } catch { }
            K3.Note(profile.Id + ":uninstall", (plan.Whole ? "whole folder" : "file list (" + plan.Why + ")") + ": " + plan.Files.Count + " files, " + stuck + " not removed");

            SwitchFolder("");
            Say(stuck == 0
                ? "ถอนการติดตั้งเรียบร้อยแล้ว ขอบคุณที่เล่น " + profile.Title
                : "ถอนการติดตั้งแล้ว แต่ลบไม่ได้ " + stuck + " รายการ (อาจถูกเปิดใช้อยู่ หรือมีไฟล์อื่นเหลืออยู่) ลบเองได้ที่\n" + dir,
                "ถอนการติดตั้ง " + profile.Short, K3Icon.Info);
            if (active) Begin(false);
        }

        /// Hold the install folder while its files are removed: open its
        /// launcher.lock delete-on-close. Returns null when the lock cannot be
        /// taken - removal then proceeds without it.
        IDisposable HoldFolder(string dir)
        {
            try
            {
                // FileShare.None blocks other openers while the hold lasts. DeleteOnClose removes
                // the lock again.
                return new FileStream(Path.Combine(dir, "launcher.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1,
                    FileOptions.DeleteOnClose);
            }
            catch { return null; }
        }

        public void OpenUrl(string url) { core.Open(url); }

        // Everything a removal may touch, decided before asking and then checked again
        // when the answer comes. In-process state only.
        sealed class UninstallPlan
        {
            public bool Whole;
            public long Size;
            public string Dir = "", Why = "", InstallId = "";
            public List<string> Files = new List<string>(), Dirs = new List<string>(), Links = new List<string>();
        }

        enum BarMode
        {
            Busy = 0,
            Progress = 1,
            Ready = 2,
            Error = 3,
            Idle = 4,
        }
    }
}
