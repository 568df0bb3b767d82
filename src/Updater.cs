/*
 * Keeps a game folder in line with a JSON manifest fetched from one of several base addresses. Run
 * takes a per-folder lock, removes leftover ".old-" files and fetches and validates the manifest.
 * It then sorts every listed file into up to date or to download, using size and the
 * launcher.cache hash index before hashing anything, and either downloads the list at once or
 * stores it in Pending for DownloadPending. Each download lands in "<dest>.part", is checked by
 * SHA-256 and is moved over the destination by Replace. Large files go over parallel Range
 * requests whose progress is kept in a ".seg" sidecar. Cancel, the shared cancelled flag and the
 * tracked live requests let any of these steps stop mid-transfer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace K3Unified
{
    // One update engine for both games:
    //   * protected files (the launcher's own) are never overwritten
    //   * paths that cannot be a valid game path are refused
    //   * launcher.cache never decides; it is only an index keyed by
    //     "path|size|mtime ticks" of the file on disk
    //   * main address first, mirror only after trouble
    //   * mid-file failure resumes with a Range request; every
    //     resend is bounded
    //   * end verified by SHA-256, then moved into place
    //   * the folder lock is taken only while checking/downloading
    public class Updater
    {
        /// <summary>
        /// Raised through Say, which also runs on segment worker threads, so handlers may be called
        /// from several threads at once.
        /// </summary>
        public event Action<string> Status;
        /// <summary>
        /// Raised through Report with (bytes done, total bytes); the total is never below 1, and
        /// (1, 1) marks a finished check or download.
        /// </summary>
        public event Action<long, long> Progress;

        /// <summary>
        /// Only Cancel sets the flag behind this property; CancelFetch leaves it false.
        /// </summary>
        public bool Cancelled { get { return cancelled; } }
        /// <summary>
        /// Copies the list under its lock and aborts outside it, so an Untrack running on another
        /// thread cannot change the list mid-loop; errors from Abort are ignored.
        /// </summary>
        private void AbortLive()
        {
            HttpWebRequest[] arr;
            lock (live) arr = live.ToArray();
            foreach (HttpWebRequest r in arr) { try { r.Abort(); } catch { } }
        }
        /// <summary>
        /// The flag is set before anything else, so Track aborts any request registered after this
        /// point. Set wakes a Pause at once, and aborting the live requests unblocks GetResponse or
        /// Read calls, whose next Check turns them into OperationCanceledException.
        /// </summary>
        public void Cancel()
        {
            cancelled = true;
            try { cancelEvt.Set(); } catch { }
            AbortLive();
        }

        // Cancels while the list is still being fetched: aborts the pending
        // request at once. No file has been touched at that point.
        public void CancelFetch()
        {
            // Once the manifest is verified this does nothing, so a running download can only be
            // stopped by Cancel.
            if (Fetched) return;
            // Makes Fetch stop rotating mirrors and give up after the current attempt; the
            // cancelled flag stays false.
            fetchAbort = true;
            AbortLive();
        }
        /// <summary>
        /// Called at each loop step so that a Cancel ends work at the next chunk or attempt.
        /// </summary>
        private void Check() { if (cancelled) throw new OperationCanceledException("ยกเลิกแล้ว"); }
        /// <summary>
        /// WaitOne returns true only when Cancel has signalled the event, so a cancel cuts the wait
        /// short and throws. Otherwise the method returns after ms milliseconds.
        /// </summary>
        private void Pause(int ms) { if (cancelEvt.WaitOne(ms)) Check(); }
        /// <summary>
        /// Adding the request first and then testing the flag closes the gap where Cancel ran
        /// AbortLive just before the add and never saw this request.
        /// </summary>
        private void Track(HttpWebRequest r)
        {
            lock (live) live.Add(r);
            if (cancelled) { try { r.Abort(); } catch { } }
        }
        private void Untrack(HttpWebRequest r) { lock (live) live.Remove(r); }

        public const bool AllowSelfUpdate = false;

        public bool RelaunchAfterSelfUpdate = true;
        /// <summary>
        /// When false, RunLocked leaves the files to download in Pending and PendingBytes and
        /// returns; DownloadPending downloads them later.
        /// </summary>
        public bool AutoDownload = true;            // false = ask the user first
        public Manifest Manifest;
        /// <summary>
        /// Holds "path (reason)" notes without duplicates. The list is also the lock object that
        /// guards StaleSkipped and LauncherFolderSkips.
        /// </summary>
        public readonly List<string> Rejected = new List<string>();
        public bool SelfUpdatePending;
        public volatile bool SelfUpdating;
        public readonly List<string> StaleSkipped = new List<string>();   // launcher-folder files differing from the manifest, not fatal
        /// <summary>
        /// Always set to StaleSkipped.Count while the Rejected lock is held.
        /// </summary>
        public int LauncherFolderSkips;
        /// <summary>
        /// True only while DownloadAll's loop runs over a non-empty list.
        /// </summary>
        public bool Downloading;
        /// <summary>
        /// Counts files actually downloaded and moved into place; refused entries are not counted.
        /// </summary>
        public int Downloaded;
        public List<FileEntry> Pending;          // when !AutoDownload
        public long PendingBytes;
        /// <summary>
        /// Counts files that were taken from the game server after their absolute url failed or its
        /// host had failed too often.
        /// </summary>
        public int AbsFallbacks;

        // Whole-fetch budget in milliseconds. 0 = unlimited.
        public int FetchBudgetMs;
        // True when the budget ran out before the list could be verified.
        public bool FetchTimedOut;

        /// <summary>
        /// Set only after the manifest has been parsed and passed Validate.
        /// </summary>
        public volatile bool Fetched;     // manifest obtained/verified
        private volatile bool cancelled;
        /// <summary>
        /// Manual reset and only ever Set here, so once cancelled every later Pause returns at once
        /// and throws.
        /// </summary>
        private readonly ManualResetEvent cancelEvt = new ManualResetEvent(false);
        /// <summary>
        /// Requests currently in flight, guarded by locking the list itself, so Cancel and
        /// CancelFetch can abort them from another thread.
        /// </summary>
        private readonly List<HttpWebRequest> live = new List<HttpWebRequest>();
        private readonly object mirrorLock = new object();
        /// <summary>
        /// The cache as left by RunLocked, handed to DownloadPending so it does not have to reread
        /// launcher.cache.
        /// </summary>
        private Dictionary<string, string> hashCache;
        private readonly string dir;
        private readonly List<string> bases;     // base urls
        /// <summary>
        /// Index of the current base in bases. It is changed only inside NextMirror under
        /// mirrorLock, and Url reads it to build every relative request.
        /// </summary>
        private int cur;
        /// <summary>
        /// When true, Req sets Proxy to null so the request bypasses any configured proxy.
        /// NextMirror flips it each time the rotation wraps to the first base.
        /// </summary>
        private bool noProxy;
        private volatile bool fetchAbort;        // cancel while fetching the list: no file has been touched yet
        private readonly EngineCore core;
        private volatile int mirrorGen = 0;      // bumped by NextMirror; lets the segments share one SwitchMirror

        /// <summary>
        /// Both checks matter: Url indexes bases[cur] and NextMirror takes the index modulo
        /// bases.Count, so an empty list would fail on the first request.
        /// </summary>
        public Updater(EngineCore core, string dir, List<string> baseUrls)
        {
            if (core == null) throw new ArgumentNullException("core");
            if (baseUrls == null || baseUrls.Count == 0)
                throw new InvalidOperationException("no update address");
            this.core = core;
            this.dir = dir; bases = baseUrls;
        }
        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null test and the
        /// call cannot cause a NullReferenceException.
        /// </summary>
        private void Say(string s) { Action<string> h = Status; if (h != null) h(s); }
        /// <summary>
        /// The total is raised to at least 1 so a handler that divides by it never sees zero.
        /// </summary>
        private void Report(long done, long total) { Action<long, long> h = Progress; if (h != null) h(done, Math.Max(total, 1)); }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte SHA-256 gives 64 characters; all
        /// comparisons with manifest hashes ignore case.
        /// </summary>
        private static string Hex(byte[] h)
        {
            StringBuilder sb = new StringBuilder(h.Length * 2);
            foreach (byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        private static bool Absolute(string rel)
        {
            return rel.StartsWith("http://") || rel.StartsWith("https://");
        }
        private string Url(string rel)
        {
            return Absolute(rel) ? rel : bases[cur] + rel.Replace('\\', '/');
        }

        // NextMirror and SwitchMirror run on the worker and on the segment
        // threads, so the switch is locked and counted by generation.
        private void NextMirror()
        {
            lock (mirrorLock)
            {
                if (bases.Count > 1)
                {
                    cur = (cur + 1) % bases.Count;
                    if (cur == 0) noProxy = !noProxy;
                }
                else noProxy = !noProxy;
                mirrorGen++;
            }
        }
        /// <summary>
        /// Switches only if no other thread switched since the caller read mirrorGen. Two lanes
        /// failing with seenGen 5: the first bumps it to 6, and the second sees 6 and keeps the new
        /// mirror. The nested lock in NextMirror is fine because Monitor locks are re-entrant.
        /// </summary>
        private void SwitchMirror(int seenGen)
        {
            lock (mirrorLock) { if (seenGen == mirrorGen) NextMirror(); }
        }

        /// <summary>
        /// Timeout bounds getting the response, and ReadWriteTimeout of 120 s bounds each stream
        /// read. NoCacheNoStore keeps a cached copy from standing in for the live file, and the
        /// proxy is dropped when noProxy is set.
        /// </summary>
        private HttpWebRequest Req(string url, int timeout)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = timeout;
            r.ReadWriteTimeout = 120000;
            r.UserAgent = core.UserAgent;
            r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            if (noProxy) r.Proxy = null;
            return r;
        }
        private HttpWebRequest Req(string url) { return Req(url, 30000); }

        /// <summary>
        /// Any exception while reading the profile counts as false.
        /// </summary>
        private bool Chan { get { try { return core.Profile.LauncherChannel; } catch { return false; } } }

        private string SafePath(string rel) { return K3.SafeRel(dir, rel); }

        // Records and notes an entry whose path is protected or belongs to
        // another profile.
        private bool Refused(string rel, string full)
        {
            string why = K3.ProtectedReason(full, Chan) ?? core.ForeignReason(full);
            if (why == null) return false;
            string note = rel + " (" + why + ")";
            lock (Rejected) { if (!Rejected.Contains(note)) Rejected.Add(note); }
            K3.Note(core.Profile.Id + ":manifest", why == "launcher-folder"
                ? "ตัวเปิดเกมอยู่ในโฟลเดอร์เกม จึงไม่อัปเดตไฟล์นี้ (กรุณาย้ายตัวเปิดเกมออกนอกโฟลเดอร์เกม): " + rel
                : "ข้ามรายการที่ไม่อนุญาตใน manifest: " + note);
            return true;
        }

        /// <summary>
        /// Rejects the whole manifest on the first bad entry: more than 200000 files, a null entry,
        /// a path K3.RelOk refuses, a negative size, or an empty sha256 or url. The dirs list is
        /// optional but each of its names is checked the same way. The caller must already have
        /// checked that files is not null.
        /// </summary>
        internal static void Validate(Manifest m)
        {
            if (m.files.Count > 200000) throw new Exception("manifest ไม่ถูกต้อง");
            foreach (FileEntry f in m.files)
                if (f == null || !K3.RelOk(f.path) || f.size < 0
                    || string.IsNullOrEmpty(f.sha256) || string.IsNullOrEmpty(f.url))
                    throw new Exception("ชื่อไฟล์ใน manifest ไม่ถูกต้อง: " + K3.Clip(f == null ? "" : f.path, 80));
            if (m.dirs != null) foreach (string d in m.dirs)
                if (!K3.RelOk(d)) throw new Exception("ชื่อไฟล์ใน manifest ไม่ถูกต้อง: " + K3.Clip(d, 80));
        }

        // A folder is held by at most one update in this process (busyDirs)
        // and, across processes, by an exclusive launcher.lock file.
        private static readonly Dictionary<string, bool> busyDirs = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public const string T_LOCKED = "มีตัวเปิดเกมอีกตัวกำลังตรวจหรืออัปเดตโฟลเดอร์นี้อยู่ กรุณารอให้เสร็จก่อน แล้วกด F5";
        /// <summary>
        /// The in-process check comes first, then launcher.lock is opened with FileShare.None, so a
        /// second process gets an IOException and T_LOCKED. DeleteOnClose removes the file when the
        /// lock is disposed. A missing folder, or any other failure to create the file, continues
        /// with only the in-process entry. The result must be disposed, as Run and DownloadPending
        /// do with using.
        /// </summary>
        internal IDisposable Lock()
        {
            string key;
            // The normalised full path is the key so that two spellings of one folder collide; if
            // normalising fails, the raw dir is used.
            try { key = K3.LongPath(K3.Full(dir)); } catch { key = dir; }
            lock (busyDirs)
            {
                if (busyDirs.ContainsKey(key)) throw new Exception(T_LOCKED);
                busyDirs[key] = true;
            }
            FileStream fs = null;
            try
            {
                fs = new FileStream(Path.Combine(dir, "launcher.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1,
                    FileOptions.DeleteOnClose);
            }
            catch (IOException)
            {
                if (!Directory.Exists(dir)) { /* skip on a missing folder */ }
                else
                {
                    // The in-process entry is released before throwing, since no FolderLock will
                    // exist to release it.
                    lock (busyDirs) busyDirs.Remove(key);
                    throw new Exception(T_LOCKED);
                }
            }
            catch (Exception) { /* cannot create the lock file: continue without it */ }
            return new FolderLock(key, fs);
        }
        private sealed class FolderLock : IDisposable
        {
            private readonly string key;
            private FileStream fs;
            public FolderLock(string key, FileStream fs) { this.key = key; this.fs = fs; }
            /// <summary>
            /// Safe to call twice: the stream is nulled after disposal, and removing a missing key
            /// does nothing.
            /// </summary>
            public void Dispose()
            {
                try { if (fs != null) fs.Dispose(); } catch { }
                fs = null;
                lock (busyDirs) busyDirs.Remove(key);
            }
        }

        /// <summary>
        /// Each line is split at its last '|', so the key keeps the inner "|size|ticks" and the
        /// value is the hash. Lines with no '|' or one at index 0 are skipped, a later line for the
        /// same key wins, and a read error leaves whatever was loaded so far.
        /// </summary>
        private Dictionary<string, string> LoadCache()
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string p = Path.Combine(dir, "launcher.cache");
            try
            {
                if (File.Exists(p))
                    foreach (string line in File.ReadAllLines(p))
                    {
                        int i = line.LastIndexOf('|');
                        if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1);
                    }
            }
            catch { }
            return d;
        }
        /// <summary>
        /// Rewrites the whole file each time. Write errors are ignored, so a lost cache only costs
        /// a rehash on the next check.
        /// </summary>
        private void SaveCache(Dictionary<string, string> d)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in d) sb.AppendLine(kv.Key + "|" + kv.Value);
            try { File.WriteAllText(Path.Combine(dir, "launcher.cache"), sb.ToString()); } catch { }
        }
        /// <summary>
        /// "data/a.pak" of 1024 bytes becomes "data\a.pak|1024|&lt;mtime ticks&gt;". Normalising
        /// the slashes lets both spellings share one entry. Any rewrite of the file changes its
        /// size or mtime, so the old entry simply stops matching. The file must exist, because
        /// FileInfo.Length throws otherwise.
        /// </summary>
        private static string CacheKey(string rel, string path)
        {
            FileInfo fi = new FileInfo(path);
            return rel.Replace('/', '\\') + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        }

        // doneBefore/total let the file count as progress while hashing.
        private string HashFile(string path, long doneBefore, long total)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
            {
                byte[] buf = new byte[1024 * 1024];
                int n;
                long done = 0;
                DateTime lastTick = DateTime.MinValue;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    Check();
                    sha.TransformBlock(buf, 0, n, null, 0);
                    done += n;
                    if ((DateTime.Now - lastTick).TotalMilliseconds > 150)
                    {
                        Report(doneBefore + done, total);
                        lastTick = DateTime.Now;
                    }
                }
                // The final block is empty because every byte has already gone through
                // TransformBlock; this only finishes the hash.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Hex(sha.Hash);
            }
        }

        // Fetch()'s whole budget when no FetchBudgetMs is given.
        public const int FETCH_TOTAL_MS = 60 * 1000;

        // Gets the manifest, trying every base address before failing.
        public Manifest Fetch()
        {
            Exception last = null;
            // A caller budget allows one attempt per base within that budget. Without one, at
            // least three attempts or two passes over the bases run inside 60 s; for example, two
            // bases give max(3, 4) = 4 attempts.
            bool budgeted = FetchBudgetMs > 0;
            Stopwatch sw = Stopwatch.StartNew();
            long totalMs = budgeted ? FetchBudgetMs : FETCH_TOTAL_MS;
            bool spent = false;
            int rounds = budgeted ? bases.Count : Math.Max(3, bases.Count * 2);
            for (int attempt = 0; attempt < rounds; attempt++)
            {
                Check();
                // First pass over the bases 15 s each, later rounds 30 s.
                int reqMs = attempt < bases.Count ? 15000 : 30000;
                long leftMs = totalMs - sw.ElapsedMilliseconds;
                // Under 400 ms left is not worth a request; spent marks the loop as ended by time
                // rather than by errors.
                if (leftMs < 400 || fetchAbort) { spent = true; break; }
                if (budgeted)
                {
                    // The time left is shared evenly among the bases not yet tried. With a 20000
                    // ms budget and three bases, the first attempt gets 6666 ms. If only 9000 ms
                    // were left, it would get 3000 ms, raised to 5000 ms when core reports a
                    // known-good base. The divisor cannot reach zero because budgeted rounds equal
                    // bases.Count.
                    long cap = leftMs / (bases.Count - attempt);
                    // A base already known to work gets at least 5 s on the first try.
                    if (attempt == 0 && core.HasGoodBase) cap = Math.Max(cap, Math.Min(leftMs, 5000L));
                    reqMs = (int)Math.Max(1000, Math.Min(reqMs, cap));
                }
                else reqMs = (int)Math.Max(1000, Math.Min(reqMs, leftMs));
                if (attempt > 0) Say("เชื่อมต่อไม่ได้ กำลังลองใหม่ (" + (attempt + 1) + "/" + rounds + ")...");
                try
                {
                    // The tick count makes every request url distinct, so no cache along the way
                    // can answer with an older manifest.
                    HttpWebRequest mr = Req(Url(core.ManifestName) + "?t=" + DateTime.UtcNow.Ticks, reqMs);
                    // The body read shares the same limit, so a slow transfer cannot run past this
                    // base's share of the budget.
                    if (budgeted) mr.ReadWriteTimeout = reqMs;
                    Track(mr);
                    // A timer aborts the request, so a stalled body read cannot
                    // outlive the wait.
                    long watchdogMs = budgeted
                        ? Math.Max(reqMs + 500, 1000)
                        : Math.Max(1000L, Math.Min(leftMs, (long)(reqMs + 30000)));
                    string json;
                    try
                    {
                        // Abort makes a blocked GetResponse or read throw, which the catch below
                        // turns into a move to the next mirror. The timer is disposed whether or
                        // not it fired.
                        Timer guard = new Timer(delegate { try { mr.Abort(); } catch { } }, null, watchdogMs, Timeout.Infinite);
                        try
                        {
                            using (WebResponse r = mr.GetResponse())
                                json = K3.ReadText(r, 8 * 1024 * 1024);
                        }
                        finally { guard.Dispose(); }
                    }
                    finally { Untrack(mr); }
                    // Manifest and Fetched are set only after parsing and Validate succeed, and
                    // the working base is recorded with core at that point.
                    Manifest m = Manifest.FromJson(json);
                    if (m == null || m.files == null) throw new Exception("manifest ไม่ถูกต้อง");
                    Validate(m);
                    Manifest = m;
                    Fetched = true;
                    core.NoteGoodBase(bases[cur]);
                    return m;
                }
                catch (Exception e) { Check(); last = e; if (fetchAbort) break; NextMirror(); }
            }
            // FetchTimedOut is set when no attempt ran at all, when the fetch was stopped by
            // CancelFetch, or when the budget was within 400 ms of used up.
            if (budgeted && (last == null || fetchAbort || sw.ElapsedMilliseconds >= FetchBudgetMs - 400))
                FetchTimedOut = true;
            // Without a budget, running out of time gives a TimeoutException that names the 60
            // second limit; otherwise the last error is rethrown.
            if (!budgeted && (spent || sw.ElapsedMilliseconds >= totalMs - 400))
                throw new TimeoutException("หมดเวลาอ่านรายการอัปเดตจากเซิร์ฟเวอร์ (" + (totalMs / 1000) + " วินาที)");
            throw last ?? new TimeoutException("หมดเวลาตรวจสอบอัปเดต");
        }

        // Removes "<name>.old-<ticks>" leftovers of earlier replacements.
        private void CleanupOld()
        {
            try
            {
                // Only files directly inside dir are listed, not those in subfolders.
                foreach (string old in Directory.GetFiles(dir, "*.old-*"))
                {
                    string nm = Path.GetFileName(old);
                    // "game.exe.old-638" splits at the last ".old-" and "638" parses, so the file
                    // is deleted; "a.old-x" fails the parse and is kept. Attributes are reset
                    // first because Replace marks such files hidden.
                    int at = nm.LastIndexOf(".old-", StringComparison.Ordinal);
                    long stamp;
                    // The stamp must be all digits and the file must not be protected.
                    if (at > 0 && long.TryParse(nm.Substring(at + 5), out stamp)
                        && K3.ProtectedReason(old) == null)
                    {
                        try { File.SetAttributes(old, FileAttributes.Normal); File.Delete(old); }
                        catch { }
                    }
                }
            }
            catch { }
        }

        public void Run()
        {
            // The lock is released even when checking or downloading throws.
            using (Lock())
            {
                RunLocked();
            }
        }

        private void RunLocked()
        {
            // Leftovers are removed before the new check, so a file renamed by Replace on an
            // earlier run is gone before this run may rename again.
            CleanupOld();
            Say("กำลังตรวจสอบอัปเดต...");
            // Fetch runs only after the lock is held, so the list is read and acted on by one
            // update at a time.
            Fetch();   // never fetched outside the lock

            if (Manifest.dirs != null) foreach (string d in Manifest.dirs)
            {
                string dp = SafePath(d);
                // A refused folder name is recorded in Rejected and not created.
                if (!Refused(d, dp)) Directory.CreateDirectory(dp);
            }

            Dictionary<string, string> cache = LoadCache();
            List<FileEntry> todo = new List<FileEntry>();
            long totalBytes = 0;

            // Files whose size matches and whose cached hash (keyed by size and
            // mtime) is known are compared without reading; the rest are hashed below.
            // A "once" file that exists is never checked again.
            List<FileEntry> unknown = new List<FileEntry>();
            long unknownBytes = 0;
            foreach (FileEntry f in Manifest.files)
            {
                Check();
                string full = SafePath(f.path);
                // Files in the launcher's own folder are never updated; one that
                // differs from the manifest is only recorded as skipped.
                if (K3.ProtectedReason(full, Chan) == "launcher-folder")
                {
                    bool differs;
                    try
                    {
                        if (!File.Exists(full)) differs = true;
                        else if (f.once) differs = false;
                        else if (new FileInfo(full).Length != f.size) differs = true;
                        else
                        {
                            string key = CacheKey(f.path, full);
                            string known;
                            if (!cache.TryGetValue(key, out known))
                            {
                                // Hashed with its own progress range of 0 to the file size,
                                // because these files are not part of the download total.
                                known = HashFile(full, 0, Math.Max(1, f.size));
                                cache[key] = known;
                            }
                            differs = !string.Equals(known, f.sha256, StringComparison.OrdinalIgnoreCase);
                        }
                    } catch (OperationCanceledException) { throw; } catch { differs = true; }
                    if (differs)
                    {
                        bool lockTaken = false;
                        // Monitor.Enter on Rejected is the same lock as the lock statements on
                        // Rejected, so these two fields change together as DownloadAll reads them.
                        try { Monitor.Enter(Rejected, ref lockTaken);
                            if (!StaleSkipped.Contains(f.path))
                            { StaleSkipped.Add(f.path); LauncherFolderSkips = StaleSkipped.Count; }
                        } finally { if (lockTaken) Monitor.Exit(Rejected); }
                        Refused(f.path, full);
                    }
                    continue;
                }
                if (Refused(f.path, full)) continue;
                if (!File.Exists(full)) { todo.Add(f); totalBytes += f.size; continue; }
                if (f.once) { continue; }   // exists: never again
                if (new FileInfo(full).Length != f.size) { todo.Add(f); totalBytes += f.size; continue; }
                string cachedHash;
                // A cache hit settles the file without reading it: a matching hash means nothing
                // to do, and a different hash queues it.
                if (cache.TryGetValue(CacheKey(f.path, full), out cachedHash))
                {
                    if (!string.Equals(cachedHash, f.sha256, StringComparison.OrdinalIgnoreCase)) { todo.Add(f); totalBytes += f.size; }
                    continue;
                }
                unknown.Add(f);
                unknownBytes += f.size;
            }

            // No record of these at all: hash them while reporting progress.
            long checkedOut = 0;
            int k = 0;
            foreach (FileEntry f in unknown)
            {
                k++;
                Say("ตรวจไฟล์เกม " + k + "/" + unknown.Count + " : " + f.path);
                string full = SafePath(f.path);
                string hash = HashFile(full, checkedOut, unknownBytes);
                checkedOut += f.size;
                // The key uses the file's current size and mtime, so the entry stays valid until
                // the file changes.
                cache[CacheKey(f.path, full)] = hash;
                if (!string.Equals(hash, f.sha256, StringComparison.OrdinalIgnoreCase))
                { todo.Add(f); totalBytes += f.size; }
            }
            SaveCache(cache);
            hashCache = cache;    // reused by a later DownloadPending
            // Cleared on every run, so a list stored by an earlier run is never downloaded after a
            // newer check.
            Pending = null; PendingBytes = 0;
            if (!AutoDownload && todo.Count > 0)
            {
                Pending = todo; PendingBytes = totalBytes;
                Say("มีอัปเดตใหม่ " + todo.Count + " ไฟล์ (" + (totalBytes / 1048576.0).ToString("0.0") + " MB)");
                // A full bar marks the check as finished; the return also releases the folder
                // lock.
                Report(1, 1);
                return;
            }
            DownloadAll(todo, totalBytes, cache);
        }

        /// <summary>
        /// Pending is taken and cleared before locking, so a second call finds null and does
        /// nothing. The lock is taken again because Run released it when it returned.
        /// </summary>
        public void DownloadPending()
        {
            if (Pending == null) return;
            List<FileEntry> t = Pending; long b = PendingBytes;
            Pending = null; PendingBytes = 0;
            using (Lock())
            {
                DownloadAll(t, b, hashCache ?? LoadCache());
            }
        }

        /// <summary>
        /// done moves forward by each entry's size even for a refused entry, so progress lines up
        /// with the precomputed total.
        /// </summary>
        private void DownloadAll(List<FileEntry> todo, long total, Dictionary<string, string> cache)
        {
            long done = 0; int n = 0;
            Downloaded = 0; Downloading = todo.Count > 0;
            try
            {
                foreach (FileEntry f in todo)
                {
                    Check(); n++;
                    Say("ดาวน์โหลด " + n + "/" + todo.Count + " : " + f.path);
                    string dest = SafePath(f.path);
                    if (Refused(f.path, dest))
                    { done += f.size; continue; }
                    Download(f.url, dest, f.size, f.sha256, done, total);
                    done += f.size;
                    Downloaded++;
                    // The key is built after the move, from the new file's size and mtime, and the
                    // cache is saved per file so an interrupted run keeps every finished file
                    // known.
                    cache[CacheKey(f.path, dest)] = f.sha256.ToLowerInvariant();
                    SaveCache(cache);
                }
            }
            finally { Downloading = false; }
            string suffix;
            // No suffix when nothing was rejected. Launcher-folder skips report how many game
            // files stay old; any other rejection reports the count of refused entries.
            lock (Rejected) suffix = Rejected.Count == 0 ? "" : LauncherFolderSkips > 0
                    ? "  (อัปเดตไม่ครบ: ไฟล์เกม " + LauncherFolderSkips + " ไฟล์ยังเป็นรุ่นเก่า เพราะตัวเปิดเกมอยู่ในโฟลเดอร์เกม)"
                    : "  (ข้ามรายการที่ไม่อนุญาต " + Rejected.Count + " รายการ)";
            Say((todo.Count == 0 ? "ไฟล์เกมเป็นเวอร์ชันล่าสุดแล้ว พร้อมเข้าเกม" : "อัปเดตเสร็จแล้ว (" + todo.Count + " ไฟล์) พร้อมเข้าเกม")
                + suffix);
            Report(1, 1);
        }

        // The host of an absolute manifest url, or "" when the url is not absolute.
        private static string AbsHost(string url)
        {
            // Authority includes a non-default port. Every unparsable url maps to "", so they all
            // share one failure count.
            try { return new Uri(url).Authority; } catch { return ""; }
        }

        // The relative form of an absolute url that the game server would also
        // serve, or null when it would not. Only ".../launcher/<name>" and
        // ".../files/<12 hex>/<name>" have one; query and fragment are ignored.
        public static string FallbackRel(string url)
        {
            if (string.IsNullOrEmpty(url) || !Absolute(url)) return null;
            string peel = url;
            int cut = url.IndexOfAny(new char[] { '?', '#' });
            if (cut >= 0) peel = url.Substring(0, cut);
            int host = peel.IndexOf("://", StringComparison.Ordinal);
            if (host < 0) return null;
            int path = peel.IndexOf('/', host + 3);
            if (path < 0) return null;
            string rel;
            int lau = peel.IndexOf("/launcher/", path, StringComparison.OrdinalIgnoreCase);
            if (lau >= 0) rel = peel.Substring(lau + 10);
            else
            {
                int fil = peel.IndexOf("/files/", path, StringComparison.OrdinalIgnoreCase);
                if (fil < 0) return null;
                string tail = peel.Substring(fil + 7);
                // files/<12 hex>/<name>, nothing else.
                if (tail.Length < 14 || tail[12] != '/') return null;
                for (int i = 0; i < 12; i++) if (!Uri.IsHexDigit(tail[i])) return null;
                rel = "files/" + tail.Substring(13);
            }
            // The result must not be empty, climb with "..", start with '/', hold "://" or use
            // backslashes.
            if (rel.Length == 0 || rel.Contains("..") || rel.StartsWith("/")
                || rel.Contains("://") || rel.Contains("\\")) return null;
            return rel;
        }

        /// <summary>
        /// The .part and its sidecar are shared by both attempts and the sidecar is keyed only on
        /// size and hash, so the fallback can resume bytes left by the failed absolute attempt.
        /// Cancellation is rethrown and not counted. After ABS_DEAD_AFTER failures on one host, its
        /// files go straight to the game server, and a failure of the fallback itself propagates.
        /// </summary>
        private void Download(string rel, string dest, long size, string sha, long doneBefore, long total)
        {
            string part = dest + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // An absolute url with a relative form falls back to the game
            // server when the absolute host fails; a host that failed
            // ABS_DEAD_AFTER times is not tried again.
            string fallback = Absolute(rel) ? FallbackRel(rel) : null;
            if (fallback == null) FetchFile(rel, dest, part, size, sha, doneBefore, total);
            else
            {
                string host = AbsHost(rel);
                int spent;
                absFails.TryGetValue(host, out spent);
                bool done = false;
                if (spent < ABS_DEAD_AFTER)
                {
                    try { FetchFile(rel, dest, part, size, sha, doneBefore, total); done = true; }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception e) { Check(); absFails[host] = spent + 1;
                        Say("ลิงก์ดาวน์โหลดหลักใช้ไม่ได้ (" + core.Clean(e) + ") กำลังโหลด " + Path.GetFileName(dest) + " จากเซิร์ฟเวอร์เกม..."); }
                }
                if (!done) { AbsFallbacks++; FetchFile(fallback, dest, part, size, sha, doneBefore, total); }
            }
            // Runs only after FetchFile has returned with a verified part.
            Replace(part, dest, Chan);
        }

        // Downloads into [part] and verifies it by SHA-256. Large files go
        // segmented unless the server refused ranges; otherwise one stream
        // with bounded resends. A hash mismatch retries on the next mirror.
        private void FetchFile(string rel, string dest, string part, long size, string sha, long doneBefore, long total)
        {
            // Relative requests carry "?h=" plus the first 12 hex characters of the expected hash
            // in lowercase, so the request url changes whenever the expected content does;
            // "ABCDEF0123456789…" gives "?h=abcdef012345". Absolute urls are sent unchanged.
            string q = Absolute(rel) || string.IsNullOrEmpty(sha) ? ""
                : "?h=" + sha.Substring(0, Math.Min(12, sha.Length)).ToLowerInvariant();
            bool abs = Absolute(rel);
            // Absolute urls get 4 tries. Relative ones get max(8, 2 × bases + 1): 8 for up to
            // three bases, 11 for five.
            int max = abs ? ABS_MAX : Math.Max(8, 2 * bases.Count + 1);
            int round = 1;
            while (true)
            {
                bool done = false;
                // Only files of at least 32 MiB are split, and only while the server class in use
                // has not refused ranges; each refusal flag lasts as long as this Updater.
                if (size >= SEG_MIN_FILE && !(abs ? noRangesAbs : noRanges))
                {
                    try
                    {
                        DownloadSegmented(rel, q, part, size, sha, doneBefore, total);
                        done = true;
                    }
                    catch (NoRangeException)
                    {
                        // The segmented part was pre-sized to the full length with holes in it.
                        // DownloadOnce treats a part of full length as complete, so it and its
                        // sidecars must be removed before the single stream starts from zero.
                        if (abs) noRangesAbs = true; else noRanges = true;
                        DeleteQuiet(part + ".seg");
                        DeleteQuiet(part + ".seg.tmp");
                        DeleteQuiet(part);
                        Say("ดาวน์โหลดแบบสายเดียว : " + Path.GetFileName(dest));
                    }
                }
                Check();
                if (!done)
                {
                    // A sidecar left from an earlier segmented try means the part may be pre-sized
                    // with gaps, which the single stream would take as finished bytes.
                    if (File.Exists(part + ".seg") || File.Exists(part + ".seg.tmp"))
                    {
                        DeleteQuiet(part + ".seg");
                        DeleteQuiet(part + ".seg.tmp");
                        DeleteQuiet(part);
                    }
                    for (int attempt = 1; ; attempt++)
                    {
                        Check();
                        Exception err;
                        try
                        {
                            // Only network and IO errors are retried here; anything else leaves
                            // FetchFile at once.
                            DownloadOnce(Url(rel) + q, part, size, doneBefore, total);
                            break;
                        }
                        catch (WebException e) { err = e; }
                        catch (IOException e) { err = e; }
                        catch (ObjectDisposedException e) { Check(); err = new IOException(e.Message); }
                        Check();
                        // With max 8: each failure pauses 3 s, every second one rotates the mirror
                        // for relative urls, and the eighth failure rethrows. The message counts
                        // retries out of max − 1.
                        if (attempt >= max) throw err;
                        if (attempt % 2 == 0 && !Absolute(rel)) NextMirror();
                        Say("การเชื่อมต่อหลุด กำลังลองใหม่ (" + attempt + "/" + (max - 1) + ")...");
                        Pause(3000);
                    }
                }
                Say("ตรวจสอบไฟล์ " + Path.GetFileName(dest) + " ...");
                // The whole part is hashed, with progress starting from doneBefore. A match leaves
                // the part for Replace and drops the sidecars.
                if (string.Equals(HashFile(part, doneBefore, total), sha, StringComparison.OrdinalIgnoreCase))
                {
                    DeleteQuiet(part + ".seg");
                    DeleteQuiet(part + ".seg.tmp");
                    return;
                }
                DeleteQuiet(part + ".seg");
                DeleteQuiet(part + ".seg.tmp");
                // A mismatch discards everything, so the next round starts from nothing. Absolute
                // urls fail at once; relative ones allow max(2, bases) rounds, for example 3
                // rounds with three bases, each on the next mirror.
                File.Delete(part);
                if (Absolute(rel) || round >= Math.Max(2, bases.Count))
                    throw new Exception("ไฟล์ " + Path.GetFileName(dest) + " เสียระหว่างดาวน์โหลด กด F5 เพื่อโหลดใหม่");
                NextMirror();
                Say("ไฟล์ " + Path.GetFileName(dest) + " ไม่ตรง กำลังโหลดใหม่...");
                round++;
            }
        }

        internal static void Replace(string part, string dest)
        {
            // Same as the three-argument form with the launcher channel off.
            Replace(part, dest, false);
        }

        // Moves a verified download into place. A destination that cannot be
        // deleted is renamed to "<name>.old-<ticks>" and hidden.
        internal static void Replace(string part, string dest, bool launcherChannel)
        {
            // A protected destination is refused, and its part file deleted, before anything on
            // disk changes.
            if (K3.ProtectedReason(dest, launcherChannel) != null)
            {
                DeleteQuiet(part);
                throw new Exception("ไฟล์ " + Path.GetFileName(dest) + " เป็นไฟล์ของตัวเปิดเกม ไม่อนุญาตให้อัปเดตผ่านช่องนี้");
            }
            // File.Move fails if the target exists, so the old file must be deleted first. One
            // that cannot be deleted is renamed to a hidden ".old-<ticks>" for CleanupOld to
            // remove on a later run. If the rename also fails the user is asked to close the game.
            try
            {
                if (File.Exists(dest)) File.Delete(dest);
            }
            catch (Exception)
            {
                try
                {
                    string old = dest + ".old-" + DateTime.UtcNow.Ticks;
                    File.Move(dest, old);
                    try { File.SetAttributes(old, FileAttributes.Hidden); } catch { }
                }
                catch (Exception)
                {
                    throw new Exception("เขียนทับ " + Path.GetFileName(dest) + " ไม่ได้ กรุณาปิดเกมก่อน แล้วกด F5");
                }
            }
            File.Move(part, dest);
        }

        private const long SEG_MIN_FILE = 32L * 1024 * 1024;   // smaller files use a single connection
        internal const int SEG_COUNT = 8;                      // lanes for an absolute url
        internal const int SEG_COUNT_BASE = 2;                 // lanes for the game server
        /// <summary>
        /// Used twice: a fresh span is split into cap lanes only if each lane gets at least 1 MiB,
        /// and a lane that has received 1 MiB since its last failure resets its retry count.
        /// </summary>
        private const long SEG_MIN_STEAL = 1024 * 1024;

        // Resend limit for an absolute url, and the failures after which its
        // host is no longer tried first.
        private const int ABS_MAX = 4;
        private const int ABS_DEAD_AFTER = 2;
        /// <summary>
        /// Failure counts per absolute host, kept for the lifetime of this Updater.
        /// </summary>
        private readonly Dictionary<string, int> absFails = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private bool noRanges;        // the game server does not honour Range: do not split any more of its files
        private bool noRangesAbs;     // ...and neither does the absolute host
        /// <summary>
        /// Thrown by a lane when the server ignores Range, and caught by FetchFile to switch to a
        /// single stream.
        /// </summary>
        private class NoRangeException : Exception { public NoRangeException() { } }
        internal class Seg
        {
            /// <summary>
            /// pos is the next byte to fetch and end is exclusive; an empty segment has pos equal
            /// to end.
            /// </summary>
            public long pos, end;            // guarded by the segment lock
            public HttpWebRequest req;       // so Abort() can reach it
            public bool busy;                // held by a worker
        }

        internal static int SegCap(bool absolute)
        {
            return absolute ? SEG_COUNT : SEG_COUNT_BASE;
        }

        private static void DeleteQuiet(string f)
        {
            try { if (File.Exists(f)) File.Delete(f); } catch { }
        }

        // Sidecar format:
        //   line 1   K3SEG1 <size> <sha>
        //   line 2+  <pos> <pos> <end>
        //
        // Returns null when the sidecar is gone, corrupt, or does not belong
        // to this file: the caller must then treat the .part as unclaimed.
        internal static List<Seg> LoadSegs(string segf, long size, string sha)
        {
            try
            {
                // A save interrupted between its delete and its move leaves
                // the only record at "<part>.seg.tmp".
                if (!File.Exists(segf) && File.Exists(segf + ".tmp")) segf += ".tmp";
                if (!File.Exists(segf)) return null;
                string[] lines = File.ReadAllLines(segf);
                if (lines.Length < 1) return null;
                string[] head = lines[0].Split(' ');
                // The header must carry the same size and hash (ignoring case, with null read as
                // empty). A line with the wrong number of fields is skipped, while an unparsable
                // number or a range outside 0..size rejects the whole sidecar.
                if (head.Length != 3 || head[0] != "K3SEG1"
                    || long.Parse(head[1]) != size
                    || !string.Equals(head[2], sha ?? "", StringComparison.OrdinalIgnoreCase))
                    return null;
                List<Seg> res = new List<Seg>();
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] p = lines[i].Trim().Split(' ');
                    if (p.Length != 3) continue;
                    long pos = long.Parse(p[1]), end = long.Parse(p[2]);
                    if (pos < 0 || end > size || pos > end) return null;
                    // The first field of each line is not read. Finished ranges are dropped, so a
                    // fully written sidecar loads as an empty list.
                    if (pos < end) res.Add(new Seg { pos = pos, end = end });
                }
                return res;
            }
            catch { return null; }
        }

        // Splits the biggest remaining space in half until there are [cap] of
        // them. Never creates a segment smaller than 1 MiB.
        internal static void SplitSegs(List<Seg> segs) { SplitSegs(segs, SEG_COUNT); }
        /// <summary>
        /// One segment 0–64 MiB with cap 2 becomes 0–32 and 32–64 MiB. Splitting stops below 2 MiB,
        /// so each half keeps at least 1 MiB, and an empty list is left as it is.
        /// </summary>
        internal static void SplitSegs(List<Seg> segs, int cap)
        {
            while (segs.Count > 0 && segs.Count < cap)
            {
                Seg big = null;
                foreach (Seg o in segs)
                    if (big == null || (o.end - o.pos) > (big.end - big.pos)) big = o;
                if (big.end - big.pos < 2 * 1024 * 1024) break;
                long mid = big.pos + (big.end - big.pos) / 2;
                segs.Add(new Seg { pos = mid, end = big.end });
                big.end = mid;
            }
        }

        // Called under the lock. Hands a worker an idle segment, or else the
        // upper half of the biggest one; null when every remaining piece is
        // smaller than 2 MiB.
        internal static Seg TakeSeg(List<Seg> segs, Seg done)
        {
            // The finished segment is dropped first, then the first idle segment with bytes left
            // is handed out.
            if (done != null) segs.Remove(done);
            foreach (Seg o in segs)
                if (!o.busy && o.pos < o.end) { o.busy = true; return o; }
            Seg best = null;
            foreach (Seg o in segs)
                if (best == null || (o.end - o.pos) > (best.end - best.pos)) best = o;
            if (best == null || best.end - best.pos < 2 * 1024 * 1024) return null;
            // The biggest segment is halved even while another worker holds it. If it spans 10–30
            // MiB, its owner keeps 10–20 MiB and the caller gets 20–30 MiB. The owner reads its
            // end under the lock before each chunk, so it stops at the new bound.
            long mid = best.pos + (best.end - best.pos) / 2;
            Seg half = new Seg { pos = mid, end = best.end, busy = true };
            best.end = mid;
            segs.Add(half);
            return half;
        }

        private static void SaveSegs(string segf, long size, string sha, List<string> lines)
        {
            // The new record is written to ".tmp" before the old file is deleted, so a complete
            // record exists on disk at every step; LoadSegs falls back to ".tmp" for the gap
            // between the delete and the move.
            StringBuilder sb = new StringBuilder("K3SEG1 " + size + " " + (sha ?? "") + "\r\n");
            foreach (string s in lines) sb.Append(s).Append("\r\n");
            string tmp = segf + ".tmp";
            File.WriteAllText(tmp, sb.ToString());
            if (File.Exists(segf)) File.Delete(segf);
            File.Move(tmp, segf);
        }

        private void DownloadSegmented(string rel, string q, string part, long size, string sha,
            long doneBefore, long total)
        {
            int cap = SegCap(Absolute(rel));
            string segf = part + ".seg";
            // A sidecar is only trusted when the part file still exists.
            List<Seg> segs = File.Exists(part) ? LoadSegs(segf, size, sha) : null;
            if (segs == null)
            {
                // A part with no sidecar at all holds bytes from a single-stream try, so only the
                // rest is split. A 40 MiB part of a 100 MiB file with two lanes gives 40–70 and
                // 70–100 MiB. A larger-than-file part, or a sidecar that failed to load, starts
                // over from an empty part.
                long offset = File.Exists(part) && !File.Exists(segf) && !File.Exists(segf + ".tmp")
                    ? new FileInfo(part).Length : 0;   // bytes from an interrupted single-stream download
                if (offset > size) offset = 0;
                if (offset == 0) DeleteQuiet(part);
                segs = new List<Seg>();
                long span = size - offset;
                // Integer division makes the lanes tile the span exactly. Eight lanes need at
                // least 8 MiB left; otherwise one lane takes it all.
                int lanes = span >= cap * SEG_MIN_STEAL ? cap : 1;
                for (int i = 0; i < lanes; i++)
                {
                    long a = offset + span * i / lanes, b = offset + span * (i + 1) / lanes;
                    if (b > a) segs.Add(new Seg { pos = a, end = b });
                }
                List<string> lines = new List<string>();
                foreach (Seg o in segs) lines.Add(o.pos + " " + o.pos + " " + o.end);
                SaveSegs(segf, size, sha, lines);   // the fresh split is saved before any lane runs
            }
            else
                SplitSegs(segs, cap);

            // The file is sized up front so each lane can write at its own offset through its own
            // handle, which FileShare.ReadWrite allows.
            using (FileStream fs = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)) { if (fs.Length != size) fs.SetLength(size); }
            // A sidecar that records every range as written leaves nothing to fetch, and the
            // caller's hash check decides.
            if (segs.Count == 0) return;

            object segLock = new object();
            bool abort = false, noRange = false;
            Exception error = null;
            bool abs = Absolute(rel);
            int max = abs ? ABS_MAX : Math.Max(8, bases.Count * 2 + 1);
            int segNo = 0;
            // Strips the 5-character ".part" to name the destination file in messages.
            string name = Path.GetFileName(part.Substring(0, part.Length - 5));
            string label = "ดาวน์โหลด " + name
                + " (" + Math.Min(cap, segs.Count) + " สาย)";

            // Progress is the file size minus the bytes still owed across all segments.
            Func<long> left = delegate { long s = 0; lock (segLock) foreach (Seg o in segs) s += o.end - o.pos; return s; };
            // Each lane's request is aborted under the lock, so a lane blocked in a read wakes up
            // and then sees the abort flag.
            Action abortAll = delegate
            {
                lock (segLock)
                {
                    abort = true;
                    foreach (Seg o in segs)
                    {
                        try { if (o.req != null) o.req.Abort(); } catch { }
                    }
                }
            };

            // A loaded sidecar may list more pieces than lanes; the extra pieces wait until a lane
            // asks TakeSeg for more.
            Thread[] workers = new Thread[Math.Min(cap, segs.Count)];
            Action run = delegate
            {
                int no;
                lock (segLock) no = ++segNo;
                byte[] buf = new byte[65536];
                int attempts = 0;       // consecutive re-attempts of this piece
                long good = 0;          // bytes received since the last failure
                Seg at = null;
                while (true)
                {
                    long a, b;
                    lock (segLock)
                    {
                        if (abort) break;
                        if (cancelled)
                        {
                            if (error == null) error = new OperationCanceledException("ยกเลิกแล้ว");
                            abort = true;
                            break;
                        }
                        // A new piece is taken only when the current one is finished or none is
                        // held, and the retry count starts over for each piece.
                        if (at == null || at.pos >= at.end)
                        {
                            at = TakeSeg(segs, at);
                            if (at == null) break;
                            attempts = 0;
                        }
                        a = at.pos; b = at.end;
                    }
                    // Read before the request, so a later SwitchMirror only switches if no other
                    // lane already did since.
                    int seen = mirrorGen;
                    try
                    {
                        HttpWebRequest rq = Req(Url(rel) + q);
                        // AddRange takes an inclusive end, hence b − 1.
                        rq.AddRange(a, b - 1);
                        // The request is published under the lock after checking abort, so
                        // abortAll either finds it or the lane stops before sending.
                        lock (segLock) { if (abort) break; at.req = rq; }
                        Track(rq);
                        using (HttpWebResponse resp = (HttpWebResponse)rq.GetResponse())
                        {
                            // Anything but a 206 for exactly this offset means the server ignores Range.
                            if (resp.StatusCode != HttpStatusCode.PartialContent) throw new NoRangeException();
                            string cr = resp.Headers["Content-Range"] ?? "";
                            // For a = 33554432 the header must begin "bytes 33554432-"; a range
                            // that starts elsewhere would write bytes at the wrong offset.
                            if (!cr.StartsWith("bytes " + a + "-")) throw new NoRangeException();
                            using (Stream src = resp.GetResponseStream())
                            using (FileStream f = new FileStream(part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                            {
                                f.Position = a;
                                while (true)
                                {
                                    int want;
                                    // The bound is reread under the lock each chunk because
                                    // TakeSeg may have shortened this piece for another lane.
                                    lock (segLock) want = (int)Math.Min(buf.Length, at.end - at.pos);
                                    if (want <= 0) break;
                                    // Surfaces as an IOException and is reported as a cancellation
                                    // in the catch below.
                                    if (cancelled) throw new IOException("ยกเลิกแล้ว");
                                    int n = src.Read(buf, 0, want);
                                    if (n <= 0) break;
                                    f.Write(buf, 0, n);
                                    lock (segLock) at.pos += n;
                                    // After a failure, 1 MiB of good data clears the retry count,
                                    // and repeating the label replaces the retry message.
                                    if (attempts > 0)
                                    {
                                        good += n;
                                        if (good >= SEG_MIN_STEAL) { attempts = 0; good = 0; Say(label); }
                                    }
                                }
                            }
                            // A short response leaves pos at the last byte written, so the retry
                            // asks only for the rest.
                            lock (segLock) if (at.pos < at.end && !abort) throw new IOException("ส่วนไฟล์ไม่ครบ");
                            // The response may still hold bytes past a shortened end; aborting
                            // closes the connection instead of reading them.
                            try { rq.Abort(); } catch { }
                        }
                    }
                    catch (NoRangeException) { lock (segLock) noRange = true; abortAll(); break; }
                    catch (Exception e)
                    {
                        lock (segLock) if (abort) break;
                        // A cancel mid-write lands here as an IOException; report it as cancellation.
                        if (cancelled) { lock (segLock) { if (error == null) error = new OperationCanceledException("ยกเลิกแล้ว"); } abortAll(); break; }
                        // Errors other than network or IO ones end the download with that error.
                        if (!(e is WebException || e is IOException))
                        {
                            // Anything else cannot succeed on another connection either.
                            lock (segLock) { if (error == null) error = e; }
                            abortAll();
                            break;
                        }
                        attempts++;
                        good = 0;
                        if (attempts >= max)
                        {
                            lock (segLock) { if (error == null) error = e; }
                            abortAll();
                            break;
                        }
                        // Relative urls move to the next mirror on every second failure of this
                        // lane, unless another lane already switched.
                        if (attempts % 2 == 0 && !abs) SwitchMirror(seen);
                        Say("การเชื่อมต่อหลุด กำลังลองใหม่ (สาย " + no + " : " + attempts + "/" + (max - 1) + ")...");
                        // The 3 s wait checks the abort flag every 100 ms; the return leaves the
                        // lane, and the finally below still untracks its request.
                        for (int i = 0; i < 30; i++)
                        {
                            lock (segLock) if (abort) return;
                            Thread.Sleep(100);
                        }
                    }
                    finally
                    {
                        // The request is detached under the lock so abortAll no longer reaches a
                        // request that has finished.
                        HttpWebRequest dead; lock (segLock) { dead = at.req; at.req = null; }
                        if (dead != null) Untrack(dead);
                    }
                }
            };
            // One thread's exception must not escape into the whole process.
            Action guardedRun = delegate
            {
                try
                {
                    run();
                }
                catch (Exception e)
                {
                    lock (segLock) { if (error == null) error = e; }
                    abortAll();
                }
            };
            // Persists the remaining pieces so an interrupted download can resume.
            Action saveProgress = delegate
            {
                List<string> lines = new List<string>();
                lock (segLock)
                {
                    foreach (Seg o in segs)
                        if (o.pos < o.end) lines.Add(o.pos + " " + o.pos + " " + o.end);
                }
                try { SaveSegs(segf, size, sha, lines); } catch { }
            };

            // The calling thread only watches: every 150 ms it reports progress, about once a
            // second it saves the sidecar, and it stops when no lane thread is alive.
            Say(label);
            for (int i = 0; i < workers.Length; i++)
            {
                Thread t = new Thread(new ThreadStart(guardedRun)); t.IsBackground = true; t.Start(); workers[i] = t;
            }
            DateTime nextSave = DateTime.Now;
            while (true)
            {
                bool working = false;
                foreach (Thread t in workers) if (t.IsAlive) { working = true; break; }
                Report(doneBefore + (size - left()), total);
                if ((DateTime.Now - nextSave).TotalMilliseconds >= 1000) { saveProgress(); nextSave = DateTime.Now; }
                if (!working) break;
                Thread.Sleep(150);
            }
            // The final save records exactly what the lanes left, so a later call resumes from
            // there.
            saveProgress();

            Check();   // a cancel mid-file leaves the .seg behind for a resume
            // Checked in this order: cancellation, then a Range refusal, then the first lane
            // error, then any bytes still missing.
            if (noRange) throw new NoRangeException();
            if (error != null) throw error;
            if (left() > 0) throw new IOException("ไฟล์ " + name + " ไม่ครบ");
        }

        private void DownloadOnce(string url, string part, long size, long doneBefore, long total)
        {
            // Resumes from the part's length. A part longer than the file is discarded, and a
            // full-length part of a non-empty file counts as already downloaded.
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (have > size) { File.Delete(part); have = 0; }
            if (have == size && size > 0) return;   // already complete

            HttpWebRequest rq = Req(url);
            // An open-ended range asks for everything from the first missing byte.
            if (have > 0) rq.AddRange(have);
            Track(rq);   // so Cancel() can abort this thread's stream
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)rq.GetResponse())
                {
                    bool resume = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                    // Without a 206 the server sends the whole file, so FileMode.Create truncates
                    // the part and counting starts at zero.
                    if (!resume) have = 0;   // server ignored Range: restart clean
                    using (Stream input = resp.GetResponseStream())
                    using (FileStream output = new FileStream(part,
                        resume ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.None, 65536))
                    {
                        byte[] buf = new byte[65536];
                        long got = have;
                        int n;
                        DateTime lastTick = DateTime.MinValue;
                        while ((n = input.Read(buf, 0, buf.Length)) > 0)
                        {
                            output.Write(buf, 0, n);
                            got += n;
                            // The bytes written so far are flushed to the part, so a later call
                            // can resume from them.
                            if (cancelled) { output.Flush(); Check(); }
                            if ((DateTime.Now - lastTick).TotalMilliseconds > 150)
                            {
                                Report(doneBefore + got, total);
                                lastTick = DateTime.Now;
                            }
                        }
                        // Any byte count other than the manifest size, short or long, throws an
                        // IOException that FetchFile's retry loop handles; a longer part is
                        // deleted on the next call.
                        if (got != size)
                            throw new IOException("ไฟล์ " + Path.GetFileName(part) +
                                " ไม่ครบ (" + got + "/" + size + ")");
                    }
                }
            }
            finally { Untrack(rq); }
        }
    }
}
