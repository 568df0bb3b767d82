// ShellSettings: the launcher's key=value settings file (UTF-8).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace K3Unified
{
    public class ShellSettings
    {
        // One lock for every instance, so two instances on one file never write at once.
        private static readonly object gate = new object();
        private readonly string path;

        public ShellSettings(string path) { this.path = path; }

        /// <summary>The value of key, read from the file each time; def when absent or unreadable.</summary>
        public string Get(string key, string def)
        {
            try
            {
                if (!File.Exists(path)) return def;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && line.Substring(0, eq).Trim() == key) return line.Substring(eq + 1).Trim();
                }
            }
            catch { }
            return def;
        }

        /// <summary>Replaces the key's line (or appends one), keeping the others; written to .tmp, then moved over.</summary>
        public void Set(string key, string value)
        {
            lock (gate)
            {
                List<string> lines = new List<string>();
                if (File.Exists(path)) lines.AddRange(File.ReadAllLines(path, Encoding.UTF8));
                string line = key + "=" + (value ?? "");
                bool done = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    int eq = lines[i].IndexOf('=');
                    if (eq <= 0 || lines[i].Substring(0, eq).Trim() != key) continue;
                    if (!done) { lines[i] = line; done = true; }
                    else lines.RemoveAt(i--);   // a repeated key is dropped
                }
                if (!done) lines.Add(line);
                string tmp = path + ".tmp";
                File.WriteAllLines(tmp, lines.ToArray(), new UTF8Encoding(false));
                if (!File.Exists(path)) { File.Move(tmp, path); return; }
                try { File.Replace(tmp, path, null); }
                catch (PlatformNotSupportedException) { File.Delete(path); File.Move(tmp, path); }
            }
        }
    }
}
