// Json: a small JSON (RFC 8259) parser; Manifest and FileEntry: the update list the server sends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace K3Unified
{
    /// <summary>Objects become Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, numbers double.</summary>
    public static class Json
    {

        public static object Parse(string text)
        {
            if (text == null) throw new FormatException("JSON: no text");
            int i = 0;
            object v = Value(text, ref i);
            Ws(text, ref i);
            if (i != text.Length) throw Bad(i);
            return v;
        }

        public static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static string Str(Dictionary<string, object> d, string key) { return Get(d, key) as string; }

        public static double Num(Dictionary<string, object> d, string key)
        {
            object v = Get(d, key);
            return v is double ? (double)v : 0;
        }

        static FormatException Bad(int at) { return new FormatException("JSON ไม่ถูกต้อง ที่ตำแหน่ง " + at); }

        static void Ws(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }

        static void Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) throw Bad(i);
            i += w.Length;
        }

        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw Bad(i);
            char c = s[i];
            if (c == '{')
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                i++; Ws(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Bad(i);
                    string key = Text(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw Bad(i);
                    i++;
                    d[key] = Value(s, ref i);   // a repeated key keeps the last value
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw Bad(i);
                }
            }
            if (c == '[')
            {
                List<object> a = new List<object>();
                i++; Ws(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Value(s, ref i));
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return a; }
                    throw Bad(i);
                }
            }
            if (c == '"') return Text(s, ref i);
            if (c == 't') { Word(s, ref i, "true"); return true; }
            if (c == 'f') { Word(s, ref i, "false"); return false; }
            if (c == 'n') { Word(s, ref i, "null"); return null; }
            return Number(s, ref i);
        }

        static int Digits(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            return i - start;
        }

        static double Number(string s, ref int i)
        {
            // -?(0|[1-9][0-9]*)(.[0-9]+)?([eE][+-]?[0-9]+)?
            int start = i;
            if (i < s.Length && s[i] == '-') i++;
            if (i < s.Length && s[i] == '0') i++;
            else if (Digits(s, ref i) == 0) throw Bad(start);
            if (i < s.Length && s[i] == '.') { i++; if (Digits(s, ref i) == 0) throw Bad(i); }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                if (Digits(s, ref i) == 0) throw Bad(i);
            }
            string t = s.Substring(start, i - start);
            try { return double.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture); }
            catch (OverflowException) { return t[0] == '-' ? double.NegativeInfinity : double.PositiveInfinity; }
        }

        static string Text(string s, ref int i)
        {
            i++;   // opening quote
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                if (i >= s.Length) throw Bad(i);
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c < 0x20) throw Bad(i - 1);
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw Bad(i);
                char e = s[i++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        // UTF-16 code units: an escaped surrogate pair lands as its two halves
                        int u;
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out u))
                            throw Bad(i);
                        sb.Append((char)u); i += 4; break;
                    default: throw Bad(i - 1);
                }
            }
        }
    }

    /// <summary>One game file of the manifest.</summary>
    public class FileEntry
    {
        public string path;
        public string url;
        public string sha256;
        public long size;
        public bool once;   // written once, then the user's: JSON true or 1

        internal static FileEntry From(Dictionary<string, object> d)
        {
            FileEntry f = new FileEntry { path = Json.Str(d, "path"), url = Json.Str(d, "url"), sha256 = Json.Str(d, "sha256") };
            // A size that is missing, fractional or beyond a long reads as -1, which Validate refuses.
            object s = Json.Get(d, "size");
            double n = s is double ? (double)s : -1;
            f.size = (n >= 0 && n <= 9e15 && n == Math.Floor(n)) ? (long)n : -1;
            object o = Json.Get(d, "once");
            f.once = (o is bool && (bool)o) || (o is double && (double)o == 1);
            return f;
        }
    }

    /// <summary>The update list: game files, folders, news and the links the launcher shows.</summary>
    public class Manifest
    {
        public string version;
        public List<FileEntry> files;        // null when missing; a non-object element stays null
        public List<string> dirs;            // null when missing; a non-string element stays null
        public List<NewsItem> news;          // null when missing
        public string notice;
        public string website;
        public string register;
        public Dictionary<string, string> links;   // null when missing; string values only
        public int onlineAdd;
        public string game;
        public int loginPort;                // 0 when missing or not a whole number in 1..65535

        public static Manifest FromJson(string json)
        {
            Dictionary<string, object> d = Json.Parse(json) as Dictionary<string, object>;
            if (d == null) return null;
            Manifest m = new Manifest();
            m.version = Json.Str(d, "version");
            List<object> a = Json.Get(d, "files") as List<object>;
            if (a != null)
            {
                m.files = new List<FileEntry>(a.Count);
                foreach (object o in a)
                {
                    Dictionary<string, object> fd = o as Dictionary<string, object>;
                    m.files.Add(fd == null ? null : FileEntry.From(fd));
                }
            }
            a = Json.Get(d, "dirs") as List<object>;
            if (a != null)
            {
                m.dirs = new List<string>(a.Count);
                foreach (object o in a) m.dirs.Add(o as string);
            }
            a = Json.Get(d, "news") as List<object>;
            if (a != null)
            {
                m.news = new List<NewsItem>();
                foreach (object o in a)
                {
                    Dictionary<string, object> nd = o as Dictionary<string, object>;
                    if (nd != null)
                        m.news.Add(new NewsItem { title = Json.Str(nd, "title"), date = Json.Str(nd, "date"), url = Json.Str(nd, "url"), tag = Json.Str(nd, "tag") });
                }
            }
            m.notice = Json.Str(d, "notice");
            m.website = Json.Str(d, "website");
            m.register = Json.Str(d, "register");
            Dictionary<string, object> l = Json.Get(d, "links") as Dictionary<string, object>;
            if (l != null)
            {
                m.links = new Dictionary<string, string>();
                foreach (KeyValuePair<string, object> kv in l)
                    if (kv.Value is string) m.links[kv.Key] = (string)kv.Value;
            }
            m.onlineAdd = OnlineAddRule.Read(Json.Get(d, "onlineAdd"));
            m.game = Json.Str(d, "game");
            double p = Json.Num(d, "loginPort");
            m.loginPort = (p >= 1 && p <= 65535 && p == Math.Floor(p)) ? (int)p : 0;
            return m;
        }

        public long TotalSize()
        {
            long t = 0;
            if (files != null) foreach (FileEntry f in files) if (f != null) t += f.size;
            return t;
        }
    }
}
