using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace K3Unified
{
    /// <summary>
    /// The launcher's entry point. The program keeps its data under
    /// %LOCALAPPDATA%\3KLegacy and runs from there: a copy started anywhere else copies
    /// itself into that folder, makes a desktop shortcut and starts the copy there.
    /// Only one launcher runs at a time; a second start raises the running one.
    /// </summary>
    static class Program
    {
        const string MUTEX = @"Local\K3Legacy.Launcher.SingleInstance";
        const string SHOW_MSG = "K3Legacy.Launcher.Show";

        /// <summary>
        /// This starts as the program's folder so Note has somewhere to write before RealMain moves
        /// DataDir into the per-user folder.
        /// </summary>
        public static string DataDir = SafeExeDir();
        static readonly object logLock = new object();

        public const string HOME_FOLDER = "3KLegacy";
        public const string HOME_EXE = "K3Legacy.exe";
        public const string SHORTCUT = "BRABENIA LEGACY.lnk";

        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int RegisterWindowMessage(string s);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);

        // The folder this program file is in. It is used only until the data directory
        // has been made, so a failure falls back to the current directory.
        static string SafeExeDir()
        {
            // Location can be empty, for example for an assembly loaded from bytes, and then "."
            // is used.
            try { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "."; }
            catch { return "."; }
        }

        public static void Log(string where, Exception e) { Note("[" + where + "] " + e); }

        // Appends a line to the launcher log in the data directory; a log grown past
        // 512 KB is started over.
        public static void Note(string s)
        {
            // The lock keeps lines written from different threads from being interleaved. A
            // failing write is dropped so logging never throws.
            lock (logLock)
            {
                try
                {
                    string path = Path.Combine(DataDir, "launcher_legacy.log");
                    // The size check has its own catch, so a log that cannot be measured or
                    // deleted is still appended to. At 512 KB (524,288 bytes) the whole file is
                    // dropped, not trimmed.
                    try { if (File.Exists(path) && new FileInfo(path).Length > 512L * 1024) File.Delete(path); }
                    catch { }
                    // The text is passed through K3.Scrub before it is written, as in the
                    // error box in Main.
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + K3.Scrub(s) + "\r\n", Encoding.UTF8);
                }
                catch { }
            }
        }

        // The assembly version, or empty when it cannot be read.
        static string VersionText()
        {
            try { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
            catch { return ""; }
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Before any other library is loaded.
            K3.HardenDllSearch();
            ShellFonts.Startup();
            // Per-monitor DPI awareness is asked for first; the older call is the fallback.
            bool dpiOk = false;
            // A missing entry point throws on older Windows, and the catch lets the older call
            // run instead.
            try { dpiOk = SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
            if (!dpiOk) { try { SetProcessDPIAware(); } catch { } }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try { return RealMain(args); }
            catch (Exception e)
            {
                Log("main", e);
                // Shown as well as written, so a launcher that fails to open says so.
                K3.CrashLog("main", e);
                try { MessageBox.Show("ตัวเปิดเกม BRABENIA LEGACY เปิดไม่ได้\n\n" + K3.Scrub(e.Message) + "\n\nลองเปิดใหม่อีกครั้ง หรือดาวน์โหลดตัวเปิดเกมใหม่จากเว็บไซต์", "BRABENIA LEGACY", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
                // A non-zero exit code marks a launcher that failed to start.
                return 1;
            }
        }

        static int RealMain(string[] args)
        {
            // The data directory is made per user, so the ini and the log live somewhere
            // that exists and is writable.
            string local = "";
            // An empty path, or a folder that cannot be made, leaves DataDir at the program's
            // folder.
            try { local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } catch { }
            if (local.Length > 0)
            {
                try
                {
                    string home = Path.Combine(local, HOME_FOLDER);
                    Directory.CreateDirectory(home);
                    DataDir = home;
                }
                catch { }
            }
            K3.LauncherVersion = VersionText();
            try { K3.LauncherBuild = Assembly.GetExecutingAssembly().GetName().Version.Revision; } catch { }
            K3.InitProcess();
            // LogDir takes the final DataDir, so this has to follow the folder choice above.
            K3.LogDir = DataDir;
            // These files are marked before any of them is opened. The .tmp file is included
            // because the ini is written through it.
            K3.ProtectFile(Path.Combine(DataDir, "launcher_legacy.ini"));
            K3.ProtectFile(Path.Combine(DataDir, "launcher_legacy.ini.tmp"));
            K3.ProtectFile(Path.Combine(DataDir, "launcher_legacy.log"));
            K3.ProtectFile(Path.Combine(DataDir, "launcher_crash.log"));

            int showMsg = 0;
            // RegisterWindowMessage returns the same number for the same string in every process,
            // which is how the second start and the running form agree on a message. Zero means
            // registration failed, and then nothing is posted.
            try { showMsg = RegisterWindowMessage(SHOW_MSG); } catch { }
            // The form needs the message number before it is made, so it can recognise the raise
            // request.
            LegacyForm.ShowMessage = showMsg;

            bool created;
            Mutex mutex = new Mutex(true, MUTEX, out created);
            if (!created)
            {
                // A second start raises the running launcher, then goes away.
                try { if (showMsg != 0) PostMessage((IntPtr)0xFFFF, showMsg, IntPtr.Zero, IntPtr.Zero); } catch { }
                mutex.Dispose();
                return 0;
            }

            // Started from outside the data directory, the program resumes in the data
            // directory rather than running from here.
            if (MoveHome(args))
            {
                // The lock is released before the copy in the data directory is started, so the
                // copy can take it. Releasing after the start could make it find the lock still
                // held and exit.
                try { mutex.ReleaseMutex(); } catch { }
                mutex.Dispose();
                StartHome(args);
                return 0;
            }

            try
            {
                ShellSettings cfg = new ShellSettings(Path.Combine(DataDir, "launcher_legacy.ini"));
                // When a newer launcher has to be started, this one hands over to it; if
                // that fails, it takes the single-instance lock again and carries on.
                if (LegacySelfUpdate.AtStart(cfg) == LegacySelfUpdate.Result.Restart)
                {
                    try { mutex.ReleaseMutex(); } catch { }
                    mutex.Dispose();
                    mutex = null;
                    // If the newer launcher cannot be started, the lock is taken again so this
                    // copy keeps running as the single instance; the created flag is not checked,
                    // so another instance may have started in the gap.
                    if (LegacySelfUpdate.Relaunch(args)) return 0;
                    mutex = new Mutex(true, MUTEX, out created);
                }
                if (!String.IsNullOrEmpty(LegacySelfUpdate.Notice))
                {
                    // The notice is shown once by the form and cleared here so it is not added
                    // again.
                    LegacyForm.StartupNotice = "ประกาศจากทีมงาน\n\n" + LegacySelfUpdate.Notice;
                    LegacySelfUpdate.Notice = null;
                }

                LegacyForm welcome = new LegacyForm(
                    LegacyProfile.Legacy(),
                    delegate(ServerProfile p, IEngineHost h) { return new EngineSession(p, h, ""); },
                    cfg,
                    VersionText());
                // Disposing the form after Run returns happens before the finally releases the
                // lock.
                using (welcome) Application.Run(welcome);
                return 0;
            }
            finally
            {
                // The mutex is null only while the hand-over is in progress; once it is retaken,
                // it is released here like any other run.
                if (mutex != null)
                {
                    try { mutex.ReleaseMutex(); } catch { }
                    mutex.Dispose();
                }
            }
        }

        static string HomeExe()
        {
            return Path.Combine(DataDir, HOME_EXE);
        }

        // Returns true when this copy should stop and the copy in the data directory
        // should be started instead. A copy there with a lower build is replaced with
        // this one first. --here keeps the program running where it is.
        static bool MoveHome(string[] args)
        {
            // "--here" is matched exactly and case-sensitively, anywhere in the arguments.
            foreach (var a in args)
                if (a == "--here") return false;
            string self = K3.SelfExe, home = HomeExe();
            // An empty SelfExe means this program's own path is unknown, so it keeps running where
            // it is.
            if (self.Length == 0 || LegacyLogic.SamePath(self, home)) return false;
            // Anywhere the data directory is not actually the target's parent goes untouched.
            if (!LegacyLogic.SamePath(Path.GetDirectoryName(home), DataDir) || !Directory.Exists(DataDir)) return false;
            try
            {
                int own = LegacySelfUpdate.OwnBuild;
                int stored = LegacySelfUpdate.BuildOf(home);
                // BuildOf of a missing file is expected to be below OwnBuild, so a first run
                // copies into an empty folder the same way an older copy is replaced.
                if (stored < own)
                {
                    // Through a copy beside it, so the file it becomes is either the old one
                    // or the new one and never a half-copied one.
                    string tmp = home + ".tmp", old = home + ".old";
                    File.Copy(self, tmp, true);
                    // A copy that did not come out the right length is deleted.
                    if (new FileInfo(tmp).Length != new FileInfo(self).Length)
                    {
                        File.Delete(tmp);
                        return false;
                    }
                    // The old file is moved aside rather than overwritten, since File.Move fails
                    // when its target exists.
                    if (File.Exists(home))
                    {
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(home, old);
                    }
                    File.Move(tmp, home);
                    // A leftover .old file that cannot be deleted yet is left for a later run; the
                    // move has already succeeded.
                    try { if (File.Exists(old)) File.Delete(old); } catch { }
                    Note("[home] copied build " + own + " to the home folder (was " + stored + ")");
                }
                // After the copy, a home file whose build cannot be read is not started, so a bad
                // copy never replaces the running one.
                if (LegacySelfUpdate.BuildOf(home) <= 0) return false;
                Shortcut(home);
                return true;
            }
            catch (Exception e) { Log("home", e); return false; }
        }

        static void StartHome(string[] args)
        {
            try
            {
                var sb = new StringBuilder();
                foreach (var a in args)
                {
                    if (sb.Length > 0) sb.Append(' ');
                    // Each argument is quoted again so the started copy gets the same arguments,
                    // including "--here" and any with spaces.
                    sb.Append(LegacySelfUpdate.Quote(a));
                }
                ProcessStartInfo psi = new ProcessStartInfo(HomeExe(), sb.ToString());
                psi.WorkingDirectory = DataDir;
                // With UseShellExecute off the file is started directly, and the working directory
                // puts relative paths in the data directory.
                psi.UseShellExecute = false;
                // The Process handle is only disposed; this launcher does not wait for the copy.
                using (Process.Start(psi)) { }
            }
            catch (Exception e) { Log("home-start", e); }
        }

        // A player starting from the desktop icon should not depend on knowing the path.
        // An existing shortcut is only repointed when it points at one of this launcher's
        // own files or at nothing; one that points elsewhere is left alone.
        static void Shortcut(string home)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (String.IsNullOrEmpty(desktop) || !Directory.Exists(desktop)) return;
                string path = Path.Combine(desktop, SHORTCUT);
                if (File.Exists(path))
                {
                    // A shortcut whose target cannot be read is treated as pointing at nothing and
                    // is rewritten.
                    string cur = ShellLink.ReadTarget(path) ?? "";
                    if (LegacyLogic.SamePath(cur, home)) return;
                    // A shortcut whose target name starts with "K3Legacy" counts as the launcher's
                    // own, so a shortcut pointing at an older location is repointed.
                    if (cur.Length > 0 && !Path.GetFileName(cur).StartsWith("K3Legacy", StringComparison.OrdinalIgnoreCase)) return;
                }
                ShellLink.Write(path, home, Path.GetDirectoryName(home), "BRABENIA LEGACY - ตัวเปิดเกม");
            }
            catch (Exception e) { Log("shortcut", e); }
        }
    }

    /// <summary>
    /// Download control states and the status texts that go with them.
    /// </summary>
    public static class DownloadCtl
    {
        public const int DL_NONE = 0;
        public const int DL_RUNNING = 1;
        public const int DL_STOPPING = 2;
        public const int DL_PAUSED = 3;

        public const string T_PAUSED = "หยุดดาวน์โหลดชั่วคราว กดดาวน์โหลดต่อเพื่อโหลดต่อจากเดิม";
        public const string T_CANCELLED = "ยกเลิกการดาวน์โหลดแล้ว (โหลดต่อจากเดิมได้เมื่อกดอีกครั้ง)";
        public const string T_PAUSING = "กำลังหยุดดาวน์โหลดชั่วคราว...";
        public const string T_CANCELLING = "กำลังยกเลิกการดาวน์โหลด...";
        public const string T_BTN_PAUSE = "หยุดชั่วคราว";
        public const string T_BTN_RESUME = "ดาวน์โหลดต่อ";
        public const string T_BTN_CANCEL = "ยกเลิก";
    }

    public interface IEngineHost
    {
        System.Windows.Forms.IWin32Window Owner { get; }
        void Post(Action a);
        void GameStarted(IServerEngine e);
        System.Collections.Generic.IList<string> ForeignDirs(IServerEngine e);
        bool IsOwnInstall(IServerEngine e, string dir, string installId);
        void SetOwnInstall(IServerEngine e, string dir, string installId);
        bool OwnsPrompts { get; }
    }

    public interface IGameStarter
    {
        string Kind(string dir);
        string DefaultTarget();
        void Prepare(string dir);
        bool Start(string dir, string token, bool viaWeb, out string error);
    }

    public interface IServerEngine
    {
        ServerProfile Profile { get; }
        string GameDir { get; set; }
        bool Installed { get; }

        string StatusText { get; }
        bool StatusIsError { get; }
        double Progress { get; }
        string SpeedText { get; }
        string PlayText { get; }
        bool CanPlay { get; }
        bool Busy { get; }

        bool? ServerOnline { get; }
        bool ViaWeb { get; }
        int Players { get; }
        bool MaintOn { get; }
        string MaintMessage { get; }
        string MaintEta { get; }
        bool GmUnlocked { get; }
        System.Collections.Generic.IList<NewsItem> News { get; }
        string WebsiteUrl { get; }
        string RegisterUrl { get; }

        bool AutoUpdate { get; set; }
        bool HasPendingUpdate { get; }
        int PendingCount { get; }
        long PendingBytes { get; }
        long InstallBytes { get; }

        // One of the DownloadCtl states.
        int DownloadControl { get; }
        void PauseDownload();
        void ResumeDownload();
        void CancelDownload();
        int OnlineAdd { get; }

        event Action Changed;

        void Activate();
        void Deactivate();
        void Poll();

        void Check(bool force);

        void Play();
        void UpdateNow();
        void SkipUpdate();
        void Install(string dir);
        void Uninstall();
        string UninstallPreview();
        void Report();
        void GmUnlock();
        void OpenPatchPage();
        void OpenUrl(string url);
        string LinkUrl(string key);
    }

    public enum K3Icon
    {
        None = 0,
        Info = 1,
        Warn = 2,
        Question = 3,
        Error = 4,
    }
}
