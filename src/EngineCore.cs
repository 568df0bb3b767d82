/*
 * Binds one server profile to a game folder and answers what the screens need from them: decoded
 * base and mirror URLs, site and web roots, launcher.ini values, and live checks of server status,
 * maintenance, GM login, tunnel and login port. Address data is decoded through S each time a URL
 * property is read, so nothing decoded is cached. The HTTP readers walk SiteRoots in order, skip
 * any root whose reply lacks the expected JSON fields, and call RootAnswered on the first one that
 * fits. UpdateBases puts the base passed to NoteGoodBase first until GOOD_BASE_MINUTES pass or
 * RootAnswered clears it. launcher.ini is read and written only when OwnFolder confirms the folder
 * belongs to this profile, and crash logs go to the game folder in that same case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Text;

namespace K3Unified
{
    // สถานะปิดปรับปรุง (อ่านจาก maint.php)
    public class MaintState { public bool on; public string message = ""; public string eta = ""; }

    // ศูนย์สั่งงานที่ไม่ผูกกับ profile — หน้าจออ่านสถานะ/สั่งการผ่านที่นี่
    public class EngineCore
    {
        public readonly ServerProfile Profile;

        // อายุของ base ที่ตอบได้ล่าสุด (นาที)
        public const int GOOD_BASE_MINUTES = 10;

        // แหล่งรายชื่อโฟลเดอร์ที่ไม่ใช่ของ launcher นี้
        public Func<IList<string>> ForeignDirs;

        /// <summary>
        /// Rejects a profile without Decode or EncBase at once, because DefaultBase and every URL
        /// helper depend on both. A mirror that fails to decode or parse as a Uri is skipped, so
        /// one bad mirror does not stop construction.
        /// </summary>
        public EngineCore(ServerProfile profile, string gameDir)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            if (profile.Decode == null || profile.EncBase == null)
                throw new ArgumentException("profile has no address data: " + profile.Id);
            Profile = profile;
            GameDir = gameDir;
            K3.InitProcess();
            K3.AddScrubHost(DefaultHost);
            if (profile.EncMirrors != null)
                foreach (byte[] m in profile.EncMirrors)
                    try { K3.AddScrubHost(new Uri(S(m)).Host); } catch { }
        }

        // decode ข้อมูล address ของ profile
        string S(byte[] a) { return Profile.Decode(a); }

        string gameDir = "";

        // normalize path ก่อนเทียบ/จดไฟล์ — resolve เป็น full path และตัด \ / ท้าย
        public static string NormDir(string d)
        {
            // Null becomes "" and trailing slashes go first. For example "C:\Games\K3\" trims to
            // "C:\Games\K3". A bare "K:" gets "\" added; without it GetFullPath would resolve to
            // the current directory on that drive.
            d = (d ?? "").Trim().TrimEnd('\\', '/');
            if (d.Length == 2 && d[1] == ':') d += "\\"; // drive root ต้องยังชี้ K:\ ไม่ใช่ไดรฟ์ปัจจุบัน
            if (d.Length > 0)
                try { d = Path.GetFullPath(d); if (d.Length > 3) d = d.TrimEnd('\\'); } catch { }
            return d;
        }
        public string GameDir { get { return gameDir; } set { gameDir = NormDir(value); } }

        // รายชื่อโฟลเดอร์ที่ไม่ใช่ของ launcher นี้ (ไม่รวมค่าว่าง)
        public List<string> Foreign()
        {
            var list = new List<string>();
            // If the ForeignDirs delegate throws, or the list it returns throws while being
            // enumerated, the folders added so far are kept and the rest are dropped.
            try { IList<string> f = (ForeignDirs == null) ? null : ForeignDirs(); if (f != null) foreach (string d in f) if (!string.IsNullOrEmpty(d)) list.Add(d); }
            catch { }
            return list;
        }
        // path อยู่ใต้โฟลเดอร์ที่ไม่ใช่ของเรา = "foreign-folder"
        public string ForeignReason(string path) { foreach (string f in Foreign()) if (K3.Under(path, f)) return "foreign-folder"; return null; }

        // โฟลเดอร์ที่ทับ/ซ้อนกับ dir (ถ้ามี)
        public string NestedWith(string dir) { foreach (string other in Foreign()) if (K3.RelationReal(dir, other) != 0) return other; return null; }

        // ---- base ที่ตอบได้ล่าสุด ----
        string goodBase;                 // อายุ GOOD_BASE_MINUTES
        DateTime goodAt = DateTime.MinValue;
        /// <summary>
        /// Expiry is lazy. It is checked only when HasGoodBase or UpdateBases runs. A base noted at
        /// minute 0 and read at minute 10 is cleared, because 10 &gt;= GOOD_BASE_MINUTES.
        /// </summary>
        void ExpireGoodBase() { if (goodBase != null && (DateTime.UtcNow - goodAt).TotalMinutes >= GOOD_BASE_MINUTES) goodBase = null; }
        public bool HasGoodBase { get { ExpireGoodBase(); return goodBase != null; } }
        public void NoteGoodBase(string b) { goodBase = b; goodAt = DateTime.UtcNow; }
        // ใช้ในการทดสอบ: ย้อนเวลา goodAt
        internal void AgeGoodBaseForTest(double minutes) { goodAt = goodAt.AddMinutes(-minutes); }
        /// <summary>
        /// The first base counts as answering again when the root has the same scheme and the same
        /// authority, compared without case. In that case the remembered good base is dropped and
        /// the normal order returns. Parse errors leave it as it is.
        /// </summary>
        internal void RootAnswered(string root)   // root แรกตอบได้ = ไม่ต้องใช้ goodBase
        { if (goodBase == null) return; try { Uri a = new Uri(BaseUrls()[0]), b = new Uri(root); if (string.Equals(a.Authority, b.Authority, StringComparison.OrdinalIgnoreCase) && a.Scheme == b.Scheme) goodBase = null; } catch { } }
        // base ทั้งหมดสำหรับอ่าน (update/serial) — goodBase ขึ้นหน้าสุด
        public List<string> UpdateBases()
        {
            var bs = BaseUrls();
            ExpireGoodBase();
            if (goodBase != null)
            {
                // Only a base already in the list is moved. i == 0 is already first. i == -1 means
                // the remembered base is no longer among the profile URLs, and it is not added.
                int i = bs.FindIndex(x => string.Equals(x, goodBase, StringComparison.OrdinalIgnoreCase));
                if (i > 0) { bs.RemoveAt(i); bs.Insert(0, goodBase); }
            }
            return bs;
        }

        // ---- ข้อมูล address จาก profile ----
        public string DefaultBase { get { return S(Profile.EncBase); } }

        // host ของ base หลัก
        public string DefaultHost { get { try { return new Uri(DefaultBase).Host; } catch { return ""; } } }

        // profile ไม่มีช่อง manifest = "manifest.json"
        public string ManifestName { get { return Profile.EncManifest == null ? "manifest.json" : S(Profile.EncManifest); } }
        public string UserAgent { get { return Profile.UserAgent; } }
        /// <summary>
        /// This is the path part of the default base with leading slashes removed, or "" when the
        /// base does not parse.
        /// </summary>
        public string Channel { get { try { return new Uri(DefaultBase).AbsolutePath.TrimStart('/'); } catch { return ""; } } }
        // โฟลเดอร์ไซต์จาก ApiPath: ส่วนก่อน '/' ตัวสุดท้าย (ไม่มี = "")
        public string SitePrefix { get { string a = (Profile.ApiPath ?? "").Trim('/'); int i = a.LastIndexOf('/'); return i < 0 ? "" : a.Substring(0, i + 1); } }
        // ชื่อไฟล์ล้วนต่อท้าย ApiPath; มี '/' = path จาก root
        string ApiFile(string f, string def) { if (String.IsNullOrEmpty(f)) f = def; return f.IndexOf('/') < 0 ? (Profile.ApiPath ?? "") + f : f.TrimStart('/'); }
        // โฟลเดอร์เป็นของ profile นี้หรือไม่
        public bool OwnFolder(string dir) { try { return !string.IsNullOrEmpty(dir) && Directory.Exists(dir) && Profile.Starter != null && Profile.Starter.Kind(dir) == Profile.Id; } catch { return false; } }
        public bool OwnFolder() { return OwnFolder(gameDir); }
        public string PathIn(string name) { return Path.Combine(gameDir, name); }

        // ---- launcher.ini: อ่าน/เขียนเมื่อ OwnFolder เท่านั้น ----
        public string Ini(string key)
        {
            try
            {
                // Returns null when the folder is not ours, the file is missing, the key is absent
                // or reading throws. Lines without '=' or starting with '=' are ignored, and the
                // first match wins. For example "Auto = 1" matches key "auto" and gives "1".
                if (!OwnFolder()) return null;
                string p = PathIn("launcher.ini");
                if (File.Exists(p))
                    foreach (string line in File.ReadAllLines(p))
                    {
                        string t = line.Trim();
                        int i = t.IndexOf('=');
                        if (i > 0 && String.Equals(t.Substring(0, i).Trim(), key, StringComparison.OrdinalIgnoreCase)) return t.Substring(i + 1).Trim();
                    }
            }
            catch { }
            return null;
        }
        public bool SetIni(string key, string value)
        {
            try
            {
                if (!OwnFolder()) return false;
                string p = PathIn("launcher.ini");
                // Rewrites the whole file. The first matching line becomes key=value, using the
                // caller's spelling of the key and no spaces. Later duplicates are removed, and
                // i-- makes the loop look again at the line that moved into the freed slot.
                List<string> lines = new List<string>(File.Exists(p) ? File.ReadAllLines(p) : new string[0]);
                bool done = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    string t = lines[i].Trim();
                    int h = t.IndexOf('=');
                    if (h > 0 && String.Equals(t.Substring(0, h).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        if (!done) { lines[i] = key + "=" + value; done = true; } else { lines.RemoveAt(i--); } // รวมซ้ำ
                }
                // A key that is not present is appended at the end. Any I/O error returns false,
                // and the file may not have been written.
                if (!done) lines.Add(key + "=" + value);
                File.WriteAllLines(p, lines.ToArray());
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Only the exact value "1" turns auto-update on. A missing file, "true" or " 1 " inside
        /// other text all count as off.
        /// </summary>
        public bool AutoUpdate() { return Ini("auto") == "1"; }

        public bool NetAllowed { get { return true; } }

        public List<string> BaseUrls()
        {
            // The default base always comes first. Mirrors follow in profile order, and any mirror
            // equal to an earlier entry, ignoring case, is dropped.
            var list = new List<string>(); list.Add(DefaultBase);
            if (Profile.EncMirrors != null)
                foreach (byte[] b in Profile.EncMirrors)
                {
                    string url = S(b);
                    if (!list.Exists(delegate(string x) { return string.Equals(x, url, StringComparison.OrdinalIgnoreCase); })) list.Add(url);
                }
            return list;
        }

        // URL ของ mirror ทั้งหมด
        List<string> MirrorRoots()
        {
            var roots = new List<string>();
            // These are full mirror URLs, not reduced to roots, and they are not deduplicated.
            if (Profile.EncMirrors != null) foreach (byte[] e in Profile.EncMirrors) roots.Add(S(e));
            return roots;
        }
        // root ของไซต์ (scheme://authority/) — httpsFirst = mirror https ขึ้นก่อน
        public List<string> SiteRoots(bool httpsFirst)
        {
            var roots = new List<string>();
            List<string> bs;
            // A missing or undecodable address throws inside BaseUrls. That gives an empty list,
            // and each caller's root loop then does nothing.
            try { bs = BaseUrls(); } catch { return roots; }  // profile ไม่มี address data
            if (httpsFirst)
            {
                var secure = new List<string>();
                foreach (string m in MirrorRoots()) if (m.StartsWith("https", StringComparison.OrdinalIgnoreCase)) secure.Add(m);
                // HTTPS mirrors are put before every base. The duplicate that then appears later
                // in the list collapses in the root loop below.
                bs.InsertRange(0, secure);
            }
            foreach (string b in bs)
            {
                try { Uri u = new Uri(b); string r = u.Scheme + "://" + u.Authority + "/"; if (!roots.Contains(r)) roots.Add(r); } catch { }
            }
            return roots;
        }
        public string SiteRoot()
        {
            try { Uri u = new Uri(BaseUrls()[0]); return u.Scheme + "://" + u.Authority + "/"; }
            catch { return ""; }
        }
        // mirror https ตัวแรก ถ้าไม่มีใช้ base แรก
        public string WebBase()
        {
            foreach (string m in MirrorRoots()) if (m.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return m;
            try { return BaseUrls()[0]; } catch { return ""; }
        }
        public string WebRoot()
        {
            // If WebBase is empty or does not parse, this falls back to the root of the first
            // base.
            try { Uri u = new Uri(WebBase()); return u.Scheme + "://" + u.Authority + "/"; } catch { return SiteRoot(); }
        }
        // ---- หน้าเว็บ ----
        public string PatchPage() { return WebBase() + (Profile.EncPatch == null ? "patch.html" : S(Profile.EncPatch)); }
        /// <summary>
        /// SitePrefix keeps everything of ApiPath up to its last '/'. For example ApiPath
        /// "/site/api/" trims to "site/api" and gives "site/", so register.php resolves to WebRoot
        /// + "site/register.php".
        /// </summary>
        public string DefaultWebsite() { return WebRoot() + SitePrefix; }
        public string DefaultRegister() { return WebRoot() + SitePrefix + "register.php"; }
        // URL ที่ชี้ host หลัก → ย้ายไปที่ WebRoot
        public string WebLink(string url)
        {
            // Only http/https links on the default host are rewritten. They get WebRoot's scheme
            // and authority and keep their own path, query and fragment. Any other link, and any
            // link that does not parse, is returned unchanged.
            try { Uri u = new Uri(url); if ((u.Scheme == "http" || u.Scheme == "https") && String.Equals(u.Host, DefaultHost, StringComparison.OrdinalIgnoreCase)) { Uri w = new Uri(WebRoot()); return w.Scheme + "://" + w.Authority + u.PathAndQuery + u.Fragment; } } catch { }
            return url;
        }
        public void Open(string url)
        { // เปิดเฉพาะ URL http/https
            if (String.IsNullOrEmpty(url)) return;
            // The scheme check runs on the rewritten URL, so the string passed to Process.Start is
            // the one that was checked. Relative paths, file paths and other schemes do nothing.
            string u = WebLink(url);
            Uri uri;
            if (!Uri.TryCreate(u, UriKind.Absolute, out uri) ||
                (uri.Scheme != "http" && uri.Scheme != "https")) return;
            try { Process.Start(u); } catch { }
        }
        public string GameHost() { return DefaultHost; }

        // เช็กอุโมงค์: Upgrade handshake → ต้องได้ 101 (ไม่ใช่แค่ TCP)
        public bool TunnelReachable(int port)
        {
            // Without a tunnel path there is nothing to probe. Otherwise there are at most two
            // attempts, and each one can take up to about 6 s to connect plus 5 s to read.
            if (String.IsNullOrEmpty(Profile.TunnelPath)) return false;
            for (int t = 0; t < 2; t++) if (TunnelOnce(port)) return true; // ลองซ้ำ 1 ครั้ง
            return false;
        }
        bool TunnelOnce(int port)
        {
            try
            {
                // An explicit TunnelHost is used first. Otherwise the host of the first plain-http
                // mirror is used. A mirror that does not parse throws here, and the outer catch
                // returns false.
                string tHost = String.IsNullOrEmpty(Profile.TunnelHost) ? null : Profile.TunnelHost;
                if (tHost == null) foreach (string e in MirrorRoots()) { Uri u = new Uri(e); if (u.Scheme == "http") { tHost = u.Host; break; } }
                if (String.IsNullOrEmpty(tHost)) return false; // ไม่มี host http สำหรับอุโมงค์
                // The path is wrapped in single slashes and the port is appended. For example
                // TunnelPath "ws" and port 7000 give "GET /ws/7000".
                string tp = "/" + Profile.TunnelPath.Trim('/') + "/";
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect(tHost, 80, null, null);
                    // Waits 6 s for the connect. A wait that times out, or a connect that
                    // completes without being connected, counts as unreachable.
                    if (!ar.AsyncWaitHandle.WaitOne(6000) || !c.Connected) return false;
                    c.ReceiveTimeout = 5000;
                    NetworkStream ns = c.GetStream();
                    byte[] req = Encoding.ASCII.GetBytes("GET " + tp + port + " HTTP/1.1\r\nHost: " + tHost + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + "\r\nSec-WebSocket-Version: 13\r\nUser-Agent: " + UserAgent + "\r\n\r\n");
                    ns.Write(req, 0, req.Length);
                    // The buffer is 12 bytes, exactly the length of "HTTP/1.1 101". The loop stops
                    // early if the peer closes. A read timeout throws and gives false. Any other
                    // status line, or a short reply, fails the prefix check.
                    byte[] buf = new byte[12];
                    int got = 0, r;
                    while (got < buf.Length && (r = ns.Read(buf, got, buf.Length - got)) > 0) got += r;
                    return Encoding.ASCII.GetString(buf, 0, got).StartsWith("HTTP/1.1 101");
                }
            }
            catch { return false; }
        }
        // เช็กพอร์ต login ด้วย TCP connect (timeout 10 วินาที)
        public bool LoginReachable(int port)
        {
            try
            {
                string host = GameHost();
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect(host, port, null, null);
                    // Counts only whether the TCP connect finishes within 10 s. Nothing is sent or
                    // read.
                    return ar.AsyncWaitHandle.WaitOne(10000) && c.Connected;
                }
            }
            catch { return false; }
        }

        // ---- สถานะเซิร์ฟ ----
        HttpWebRequest Get(string url)   // cache-buster ใส่เองที่จุดใช้
        {
            HttpWebRequest w = (HttpWebRequest)WebRequest.Create(url);
            // The 6 s limits apply to the whole response and to each read. NoCacheNoStore keeps
            // stale status out of the local cache.
            w.Timeout = 6000; w.ReadWriteTimeout = 6000; w.UserAgent = UserAgent;
            w.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return w;
        }

        public int PlayersOnline() { bool? _; return PlayersOnline(out _); }
        // status.php JSON {online,players}: online=false → -1; root ที่ตอบไม่ตรงรูปแบบ = ลองอันถัดไป
        public int PlayersOnline(out bool? statusOnline)
        {
            // This stays null when no root returned JSON with a bool "online" and a numeric
            // "players". Callers can therefore tell that the server is unreachable apart from a
            // reported offline server.
            statusOnline = null;
            foreach (string r in SiteRoots(false))
            {
                try
                {
                    HttpWebRequest w = Get(r + ApiFile(Profile.StatusFile, "status.php") + "?t=" + DateTime.UtcNow.Ticks);
                    string body; using (WebResponse resp = w.GetResponse()) body = K3.ReadText(resp, 65536);
                    // A leading BOM is trimmed before parsing, because the parser would otherwise
                    // reject the body.
                    Dictionary<string, object> js = Json.Parse(body.Trim().TrimStart('\uFEFF')) as Dictionary<string, object>;
                    if (js == null || !(Json.Get(js, "online") is bool) || !(Json.Get(js, "players") is double)) continue; // root ผิด
                    RootAnswered(r);
                    if (!(bool)Json.Get(js, "online")) { statusOnline = false; return -1; }
                    statusOnline = true;
                    double count = (double)Json.Get(js, "players");
                    // JSON numbers arrive as double. A value outside 0..99999 returns -1 even
                    // though statusOnline stays true. For example 12.0 gives 12 and 250000 gives
                    // -1.
                    return (count >= 0 && count < 100000) ? (int)count : -1;
                }
                catch { }
            }
            return -1;
        }

        // ---- ปิดปรับปรุง: maint.php JSON {on,message,eta} ----
        public MaintState ReadMaint()
        {
            foreach (string r in SiteRoots(false))
            {
                string u = r + ApiFile(Profile.MaintFile, "maint.php");
                try
                {
                    // The cache-busting parameter is joined with '&' when the configured file
                    // already has a query string.
                    HttpWebRequest w = Get(u + (u.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks);
                    string body; using (WebResponse resp = w.GetResponse()) body = K3.ReadText(resp, 65536);
                    Dictionary<string, object> js = Json.Parse(body.Trim().TrimStart('\uFEFF')) as Dictionary<string, object>;
                    if (js == null || !(Json.Get(js, "on") is bool)) continue;   // ไม่ตรงรูปแบบ = root ผิด ลองอันถัดไป
                    RootAnswered(r);
                    return new MaintState { on = (bool)Json.Get(js, "on"), message = K3.Clip(Json.Str(js, "message"), 300), eta = K3.Clip(Json.Str(js, "eta"), 80) };
                }
                catch { }
            }
            // Null means no root answered in the expected shape. This is different from a
            // MaintState whose on is false.
            return null;   // อ่านไม่สำเร็จ
        }

        // ---- ตรวจไอดี GM ผ่าน maintgm.php (ตรวจฝั่งเซิร์ฟ) ----
        public bool GmUnlock(string account, string password, out string message)
        {
            // This message is what the caller gets if every root fails or answers without a bool
            // "ok".
            message = "ตรวจสอบไม่ได้ เชื่อมต่อเซิร์ฟเวอร์ไม่ได้ ลองใหม่อีกครั้ง";
            // The body is built once and reused for each root. Null account or password is sent as
            // an empty value.
            byte[] body = Encoding.UTF8.GetBytes("account=" + Uri.EscapeDataString(account ?? "") + "&password=" + Uri.EscapeDataString(password ?? ""));
            List<string> roots = SiteRoots(true);
            // มี root https = ส่งรหัสผ่านไปที่ https เท่านั้น
            List<string> httpsRoots = roots.FindAll(x => x.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
            // When at least one https root exists, http roots are dropped, so the password is not
            // posted in clear text. When none exists, all roots are tried, including http.
            if (httpsRoots.Count > 0) roots = httpsRoots;
            foreach (string r in roots)
            {
                string u = r + ApiFile(Profile.MaintGmFile, "maintgm.php");
                try
                {
                    HttpWebRequest w = (HttpWebRequest)WebRequest.Create(u);
                    w.Method = "POST"; w.ContentType = "application/x-www-form-urlencoded"; w.ContentLength = body.Length;
                    w.Timeout = 10000; w.ReadWriteTimeout = 10000; w.UserAgent = UserAgent;
                    w.AllowAutoRedirect = false; // ไม่ตาม redirect — POST ต้องไปที่ API ของเราเท่านั้น
                    w.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    using (Stream s = w.GetRequestStream()) s.Write(body, 0, body.Length);
                    string res;
                    // An error status such as 401 still carries the server's JSON, so its body is
                    // read. A failure without any response is rethrown, and the outer catch moves
                    // on to the next root.
                    try { using (WebResponse resp = w.GetResponse()) res = K3.ReadText(resp, 65536); }
                    catch (WebException ex) { if (ex.Response == null) throw; using (ex.Response) res = K3.ReadText(ex.Response, 65536); } // อ่าน body ของคำตอบ error
                    Dictionary<string, object> js = Json.Parse(res) as Dictionary<string, object>;
                    if (js == null || !(Json.Get(js, "ok") is bool)) continue;
                    string msgText = K3.Clip(Json.Str(js, "msg"), 200);
                    // On success the server's message can be empty. On failure an empty message is
                    // replaced by the generic wrong-credentials text.
                    if ((bool)Json.Get(js, "ok")) { message = msgText; return true; }
                    message = msgText.Length > 0 ? msgText : "ไอดีหรือรหัสผ่านไม่ถูกต้อง หรือไม่ใช่ไอดี GM";
                    return false;
                }
                catch { }
            }
            return false;   // ติดต่อไม่ได้ทุก root
        }

        // ---- ข้อความ error / crash log ----
        public string Clean(Exception e) { return K3.Clean(e); }
        public string Scrub(string s) { return K3.Scrub(s); }
        // จดลงโฟลเดอร์เกมเมื่อเป็นของเรา ไม่งั้นลง LogDir
        public void CrashLog(string where, Exception e)
        {
            // Entries are tagged with the profile id and the call site. They go to the game folder
            // only when OwnFolder is true, otherwise to LogDir.
            if (OwnFolder()) { K3.CrashLogTo(gameDir, UserAgent, Profile.Id + ":" + where, e); return; }
            K3.CrashLogTo(K3.LogDir, UserAgent, Profile.Id + ":" + where, e);
        }
    }
}
