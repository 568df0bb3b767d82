// The one server profile of this launcher and the starter that installs and starts its game.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace K3Unified
{
    public static class LegacyProfile
    {
        public const int LOGIN_PORT = 7001;     // a manifest loginPort overrides it
        public const string INI = "launcher_legacy.ini";

        // The settings file in the data folder; it holds the server addresses and the game folder.
        internal static ShellSettings Settings()
        {
            return new ShellSettings(Path.Combine(Program.DataDir, INI));
        }

        public static ServerProfile Legacy()
        {
            string version = "";
            try { version = Assembly.GetExecutingAssembly().GetName().Version.ToString(); } catch { }

            // No address lives in the code: an empty `server` key gives "" = no address.
            ShellSettings cfg = Settings();
            List<byte[]> mirrors = new List<byte[]>();
            foreach (string m in cfg.Get("mirrors", "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                mirrors.Add(Encoding.UTF8.GetBytes(m));

            ServerProfile p = new ServerProfile
            {
                Id = "legacy",
                Title = "BRABENIA LEGACY",
                Short = "LEGACY",
                FolderName = "BRABENIA LEGACY",
                InstallMark = "k3legacy.mark",
                UserAgent = "K3Legacy/" + version,
                ApiPath = "api/",
                TunnelPath = "ws",
                LoginPort = LOGIN_PORT,
                ReportTag = "LEGACY",
                GameExe = EngineSession.DEFAULT_GAME,
                EncBase = Encoding.UTF8.GetBytes(cfg.Get("server", "").Trim()),
                EncMirrors = mirrors.ToArray(),
                Decode = delegate (byte[] b) { return Encoding.UTF8.GetString(b); }
            };
            p.Starter = new LegacyStarter(p);
            return p;
        }
    }

    /// <summary>Tells, prepares and starts the game folder of one profile.</summary>
    public class LegacyStarter : IGameStarter
    {
        readonly ServerProfile profile;

        public LegacyStarter(ServerProfile profile) { this.profile = profile; }

        public string Kind(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return "empty";
            // A folder with the game's data but no mark is this game too (adopted on install).
            if (File.Exists(Path.Combine(dir, profile.InstallMark)) || File.Exists(Path.Combine(dir, "SOLData.pak"))) return profile.Id;
            using (IEnumerator<string> e = Directory.EnumerateFileSystemEntries(dir).GetEnumerator())
                return e.MoveNext() ? "not-game" : "empty";
        }

        public string DefaultTarget()
        {
            string dir = LegacyProfile.Settings().Get("dir", "");
            if (dir.Length > 0) return dir;
            // Environment.SystemDirectory is empty on Mono; the user profile always has a root.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(home)) home = Path.GetFullPath(".");
            return Path.Combine(Path.GetPathRoot(home), profile.FolderName);
        }

        // The session appends the install id itself; this only makes sure the mark exists.
        public void Prepare(string dir)
        {
            string mark = Path.Combine(dir, profile.InstallMark);
            if (!File.Exists(mark)) File.WriteAllText(mark, profile.Id + "\r\n");
        }

        public bool Start(string dir, string token, bool viaWeb, out string error)
        {
            error = null;
            string exe = Path.Combine(dir, profile.GameExe);
            string arg = string.IsNullOrEmpty(token) ? "" : token;
            ProcessStartInfo psi = new ProcessStartInfo(exe, arg) { WorkingDirectory = dir, UseShellExecute = false };
            try
            {
                try { Process.Start(psi).Dispose(); }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Mono starts an .exe directly only with binfmt set up: go through mono.
                    if (Environment.OSVersion.Platform != PlatformID.Unix || !File.Exists(exe)) throw;
                    psi.FileName = "mono";
                    psi.Arguments = "\"" + exe + "\"" + (arg.Length > 0 ? " " + arg : "");
                    Process.Start(psi).Dispose();
                }
                return true;
            }
            catch (Exception e)
            {
                error = "เปิดเกมไม่ได้: " + K3.Clean(e);
                return false;
            }
        }
    }
}
