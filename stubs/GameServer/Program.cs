// Stand-in for the game's web server (site files, api/maintgm.php, the /ws/<port> tunnel probe) and its login port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace K3Stubs
{
    internal static class Program
    {
        private static string site;

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: GameServer.exe <siteDir> <port> [--login <port>] [--tunnel-port <port>]");
                return 2;
            }
            site = Path.GetFullPath(args[0]);
            int port = int.Parse(args[1]);
            int login = 0, tunnel = 0;
            for (int i = 2; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--login") login = int.Parse(args[i + 1]);
                else if (args[i] == "--tunnel-port") tunnel = int.Parse(args[i + 1]);
            }

            Listen(port);
            if (tunnel > 0 && tunnel != port) Listen(tunnel);
            // Unlike a login server, this port only accepts and closes connections; nothing is
            // read or answered.
            if (login > 0) LoginPort(login);
            Console.WriteLine("GameServer: serving " + site + " on http://127.0.0.1:" + port + "/"
                + (tunnel > 0 ? ", tunnel port " + tunnel : "") + (login > 0 ? ", login port " + login : ""));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        // One accepting thread per port.
        private static void Listen(int port)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            Thread t = new Thread(delegate ()
            {
                while (true)
                {
                    TcpClient c = l.AcceptTcpClient();
                    Thread h = new Thread(delegate () { Handle(c); });
                    h.IsBackground = true;
                    h.Start();
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        // The login port accepts and closes while api/status.php says the server is online, so
        // editing that file turns the server off for the launcher's login probe too.
        private static void LoginPort(int port)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, port);
            Thread t = new Thread(delegate ()
            {
                bool open = false;
                while (true)
                {
                    bool on = true;
                    try { on = !File.ReadAllText(Path.Combine(site, "api", "status.php")).Replace(" ", "").Contains("\"online\":false"); }
                    catch { }
                    if (on && !open) { l.Start(); open = true; }
                    else if (!on && open) { l.Stop(); open = false; }
                    while (open && l.Pending()) l.AcceptTcpClient().Close();
                    Thread.Sleep(200);
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        private static void Handle(TcpClient c)
        {
            try
            {
                using (c)
                using (NetworkStream ns = c.GetStream())
                {
                    c.ReceiveTimeout = 15000;
                    string head = ReadHead(ns);
                    if (head == null) return;
                    string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    string[] rl = lines[0].Split(' ');
                    if (rl.Length < 2) return;
                    string method = rl[0];
                    Dictionary<string, string> h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 1; i < lines.Length; i++)
                    {
                        int k = lines[i].IndexOf(':');
                        if (k > 0) h[lines[i].Substring(0, k).Trim()] = lines[i].Substring(k + 1).Trim();
                    }
                    string target = rl[1];
                    int q = target.IndexOf('?');
                    string path = Uri.UnescapeDataString(q >= 0 ? target.Substring(0, q) : target).TrimStart('/');
                    Console.WriteLine(method + " /" + path + (h.ContainsKey("Range") ? " " + h["Range"] : ""));

                    if (method == "GET" && path.StartsWith("ws/") && Get(h, "Upgrade").ToLowerInvariant() == "websocket")
                    {
                        Tunnel(ns, path.Substring(3), Get(h, "Sec-WebSocket-Key"));
                        return;
                    }
                    if (method == "POST" && path == "api/maintgm.php")
                    {
                        if (Get(h, "Expect").ToLowerInvariant() == "100-continue") Send(ns, "HTTP/1.1 100 Continue\r\n\r\n");
                        int len;
                        int.TryParse(Get(h, "Content-Length"), out len);
                        MaintGm(ns, ReadBody(ns, len));
                        return;
                    }
                    if (method == "GET" || method == "HEAD")
                    {
                        ServeFile(ns, path, Get(h, "Range"), method == "HEAD");
                        return;
                    }
                    Reply(ns, "405 Method Not Allowed", "text/plain", Encoding.ASCII.GetBytes("method not allowed\n"));
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
        }

        private static string Get(Dictionary<string, string> h, string key)
        {
            string v;
            return h.TryGetValue(key, out v) ? v : "";
        }

        // The request line and headers, up to the blank line.
        private static string ReadHead(NetworkStream ns)
        {
            List<byte> b = new List<byte>();
            while (b.Count < 65536)
            {
                int x = ns.ReadByte();
                if (x < 0) return null;
                b.Add((byte)x);
                int n = b.Count;
                if (n >= 4 && b[n - 4] == '\r' && b[n - 3] == '\n' && b[n - 2] == '\r' && b[n - 1] == '\n')
                    return Encoding.ASCII.GetString(b.ToArray(), 0, n - 4);
            }
            return null;
        }

        private static string ReadBody(NetworkStream ns, int len)
        {
            byte[] buf = new byte[Math.Max(0, Math.Min(len, 65536))];
            int got = 0, r;
            while (got < buf.Length && (r = ns.Read(buf, got, buf.Length - got)) > 0) got += r;
            return Encoding.UTF8.GetString(buf, 0, got);
        }

        private static void Send(NetworkStream ns, string s)
        {
            byte[] b = Encoding.ASCII.GetBytes(s);
            ns.Write(b, 0, b.Length);
        }

        private static void Reply(NetworkStream ns, string status, string type, byte[] body)
        {
            Send(ns, "HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length
                + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
            ns.Write(body, 0, body.Length);
        }

        // EngineCore.TunnelOnce only reads the status line.
        private static void Tunnel(NetworkStream ns, string port, string key)
        {
            int p;
            if (!int.TryParse(port, out p))
            {
                Reply(ns, "404 Not Found", "text/plain", Encoding.ASCII.GetBytes("not found\n"));
                return;
            }
            string accept;
            using (SHA1 sha = SHA1.Create())
                accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            // After the handshake no frames are read or relayed, and the connection closes as soon
            // as Handle returns.
            Send(ns, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
        }

        // Form fields account and password against <site>/gm_accounts.txt (account:password lines).
        private static void MaintGm(NetworkStream ns, string form)
        {
            string account = "", password = "";
            foreach (string kv in form.Split('&'))
            {
                int eq = kv.IndexOf('=');
                if (eq <= 0) continue;
                string v = Uri.UnescapeDataString(kv.Substring(eq + 1).Replace('+', ' '));
                if (kv.Substring(0, eq) == "account") account = v;
                else if (kv.Substring(0, eq) == "password") password = v;
            }
            bool ok = false;
            string file = Path.Combine(site, "gm_accounts.txt");
            if (account.Length > 0 && File.Exists(file))
                foreach (string ln in File.ReadAllLines(file))
                    if (ln.Trim() == account + ":" + password) { ok = true; break; }
            string json = ok
                ? "{\"ok\":true,\"msg\":\"ยืนยันไอดี GM แล้ว\"}"
                : "{\"ok\":false,\"msg\":\"ไอดีหรือรหัสผ่านไม่ถูกต้อง หรือไม่ใช่ไอดี GM\"}";
            Reply(ns, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
        }

        private static string TypeOf(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".json" || ext == ".php") return "application/json; charset=utf-8";
            if (ext == ".html" || ext == ".htm") return "text/html; charset=utf-8";
            if (ext == ".txt") return "text/plain; charset=utf-8";
            return "application/octet-stream";
        }

        // A file of the site as it is; Range "bytes=a-b" or "bytes=a-" gives 206.
        private static void ServeFile(NetworkStream ns, string rel, string range, bool headOnly)
        {
            string full = Path.GetFullPath(Path.Combine(site, rel));
            if (!full.StartsWith(site + Path.DirectorySeparatorChar) || !File.Exists(full))
            {
                Reply(ns, "404 Not Found", "text/plain", Encoding.ASCII.GetBytes("not found\n"));
                return;
            }
            using (FileStream fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long len = fs.Length, a = 0, b = len - 1;
                string status = "200 OK", extra = "";
                if (range.StartsWith("bytes=") && range.IndexOf(',') < 0)
                {
                    string[] p = range.Substring(6).Split('-');
                    long x, y;
                    if (p.Length == 2 && long.TryParse(p[0], out x))
                    {
                        if (x >= len)
                        {
                            Send(ns, "HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */" + len + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                            return;
                        }
                        a = x;
                        if (p[1].Length > 0 && long.TryParse(p[1], out y) && y < len) b = y;
                        status = "206 Partial Content";
                        extra = "Content-Range: bytes " + a + "-" + b + "/" + len + "\r\n";
                    }
                }
                long count = Math.Max(0, b - a + 1);
                Send(ns, "HTTP/1.1 " + status + "\r\nContent-Type: " + TypeOf(full) + "\r\nContent-Length: " + count
                    + "\r\nAccept-Ranges: bytes\r\n" + extra + "Cache-Control: no-store\r\nConnection: close\r\n\r\n");
                if (headOnly) return;
                fs.Position = a;
                byte[] buf = new byte[65536];
                while (count > 0)
                {
                    int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, count));
                    if (n <= 0) break;
                    ns.Write(buf, 0, n);
                    count -= n;
                }
            }
        }
    }
}
