// Test helpers: temporary folders, a site folder for the stand-in server, and the server itself
// started as its own process on a free loopback port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// The launcher keeps its data folder and logs in static fields, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace K3Unified.Tests
{
    internal static class Kit
    {
        // The folder the test assembly, the launcher and the stand-ins were built into.
        public static string Bin { get { return Path.GetDirectoryName(typeof(Kit).Assembly.Location); } }

        public static string TempDir(string name)
        {
            string d = Path.Combine(Path.GetTempPath(), "k3t", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public static string Sha(byte[] data)
        {
            using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public static byte[] Random(int size, int seed)
        {
            byte[] b = new byte[size];
            new Random(seed).NextBytes(b);
            return b;
        }

        // Points the launcher's data folder at a fresh folder whose launcher_legacy.ini names server.
        public static string UseDataDir(string server)
        {
            string d = TempDir("data");
            Program.DataDir = d;
            K3.LogDir = d;
            if (server != null) File.WriteAllText(Path.Combine(d, "launcher_legacy.ini"), "server=" + server + "\n");
            return d;
        }

        // Waits up to ms for cond, polling.
        public static bool Wait(Func<bool> cond, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                if (cond()) return true;
                Thread.Sleep(50);
            }
            return cond();
        }
    }

    // A site folder as the game's web server holds it: manifest.json, the files it lists under
    // files/<first 12 hex of the hash>/<name>, api/status.php, api/maint.php and gm_accounts.txt.
    internal sealed class Site
    {
        public readonly string Dir = Kit.TempDir("site");
        readonly List<string> entries = new List<string>();
        public string Extra = "";

        public Site()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "api"));
            Status(true, 42);
            Maint(false, "", "");
            File.WriteAllText(Path.Combine(Dir, "gm_accounts.txt"), "gm:gm1234\n");
        }

        public void Add(string path, byte[] data)
        {
            string sha = Kit.Sha(data);
            string url = "files/" + sha.Substring(0, 12) + "/" + Path.GetFileName(path);
            Directory.CreateDirectory(Path.Combine(Dir, "files", sha.Substring(0, 12)));
            File.WriteAllBytes(Path.Combine(Dir, url), data);
            entries.Add("{\"path\":\"" + path + "\",\"url\":\"" + url + "\",\"sha256\":\"" + sha + "\",\"size\":" + data.Length + "}");
        }

        // The game stand-in and a data pack of the given size.
        public void AddGame(int packSize, int seed)
        {
            Add("3KGame.exe", File.ReadAllBytes(Path.Combine(Kit.Bin, "3KGame.exe")));
            Add("SOLData.pak", Kit.Random(packSize, seed));
        }

        public void Save()
        {
            File.WriteAllText(Path.Combine(Dir, "manifest.json"), "{\"version\":\"1\",\"files\":[" + string.Join(",", entries.ToArray()) + "]" + Extra + "}");
        }

        public void Status(bool online, int players)
        {
            File.WriteAllText(Path.Combine(Dir, "api", "status.php"), "{\"online\":" + (online ? "true" : "false") + ",\"players\":" + players + "}");
        }

        public void Maint(bool on, string message, string eta)
        {
            File.WriteAllText(Path.Combine(Dir, "api", "maint.php"), "{\"on\":" + (on ? "true" : "false") + ",\"message\":\"" + message + "\",\"eta\":\"" + eta + "\"}", Encoding.UTF8);
        }
    }

    // The stand-in game server (stubs/GameServer) serving a site folder on a free loopback port.
    internal sealed class Server : IDisposable
    {
        public readonly int Port = Kit.FreePort();
        readonly Process proc;

        public string Base { get { return "http://127.0.0.1:" + Port + "/"; } }

        public Server(string site) : this(site, 0, 0) { }

        public Server(string site, int loginPort, int tunnelPort)
        {
            string args = "\"" + Path.Combine(Kit.Bin, "GameServer.exe") + "\" \"" + site + "\" " + Port;
            if (loginPort > 0) args += " --login " + loginPort;
            if (tunnelPort > 0) args += " --tunnel-port " + tunnelPort;
            ProcessStartInfo psi = new ProcessStartInfo("mono", args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            proc = Process.Start(psi);
            // The server prints one line once it listens.
            proc.StandardOutput.ReadLine();
            Thread drain = new Thread(delegate () { try { while (proc.StandardOutput.ReadLine() != null) { } } catch { } });
            drain.IsBackground = true;
            drain.Start();
        }

        public void Dispose()
        {
            try { proc.Kill(); proc.WaitForExit(5000); } catch { }
            proc.Dispose();
        }
    }
}
