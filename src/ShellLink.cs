// Reads and writes Windows shortcut (.lnk) files in the Shell Link binary format (MS-SHLLINK), without COM.
using System;
using System.IO;
using System.Text;

namespace K3Unified
{
    public static class ShellLink
    {
        static readonly Guid CLSID = new Guid("00021401-0000-0000-C000-000000000046");
        const int HAS_IDLIST = 0x1, HAS_LINKINFO = 0x2, HAS_NAME = 0x4, HAS_WORKDIR = 0x10, IS_UNICODE = 0x80;
        const int LINKINFO_HEADER = 0x24;   // with the Unicode offsets
        const int VOLUMEID_SIZE = 0x11;     // fixed part + an empty label

        /// <summary>The target path of a shortcut, or null when it cannot be read.</summary>
        public static string ReadTarget(string lnk)
        {
            try
            {
                byte[] b = File.ReadAllBytes(lnk);
                if (BitConverter.ToInt32(b, 0) != 0x4C) return null;
                byte[] id = new byte[16];
                Array.Copy(b, 4, id, 0, 16);
                if (new Guid(id) != CLSID) return null;
                int flags = BitConverter.ToInt32(b, 0x14);
                int p = 0x4C;
                if ((flags & HAS_IDLIST) != 0) p += 2 + BitConverter.ToUInt16(b, p);
                if ((flags & HAS_LINKINFO) == 0) return null;

                int headerSize = BitConverter.ToInt32(b, p + 4);
                int infoFlags = BitConverter.ToInt32(b, p + 8);
                if ((infoFlags & 1) == 0) return null;              // no local path (network only)
                if (headerSize >= 0x24)
                {
                    int ub = BitConverter.ToInt32(b, p + 0x1C), us = BitConverter.ToInt32(b, p + 0x20);
                    if (ub > 0) return Str(b, p + ub, true) + (us > 0 ? Str(b, p + us, true) : "");
                }
                return Str(b, p + BitConverter.ToInt32(b, p + 0x10), false) + Str(b, p + BitConverter.ToInt32(b, p + 0x18), false);
            }
            catch { return null; }
        }

        // A null-terminated string: UTF-16 or the system code page.
        static string Str(byte[] b, int at, bool unicode)
        {
            int end = at;
            if (unicode) { while (b[end] != 0 || b[end + 1] != 0) end += 2; return Encoding.Unicode.GetString(b, at, end - at); }
            while (b[end] != 0) end++;
            return Encoding.Default.GetString(b, at, end - at);
        }

        /// <summary>Writes a shortcut to target, started in workDir, with description as its comment.</summary>
        public static void Write(string lnk, string target, string workDir, string description)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);

            // ShellLinkHeader
            FileInfo fi = new FileInfo(target);
            bool have = fi.Exists;
            w.Write(0x4C);
            w.Write(CLSID.ToByteArray());
            w.Write(HAS_LINKINFO | HAS_NAME | HAS_WORKDIR | IS_UNICODE);
            w.Write(have ? (int)fi.Attributes : 0x80);             // FILE_ATTRIBUTE_NORMAL when missing
            w.Write(have ? fi.CreationTimeUtc.ToFileTimeUtc() : 0L);
            w.Write(have ? fi.LastAccessTimeUtc.ToFileTimeUtc() : 0L);
            w.Write(have ? fi.LastWriteTimeUtc.ToFileTimeUtc() : 0L);
            w.Write(have ? (int)fi.Length : 0);
            w.Write(0);                                             // IconIndex
            w.Write(1);                                             // ShowCommand SW_SHOWNORMAL
            w.Write((short)0);                                      // HotKey
            w.Write((short)0); w.Write(0); w.Write(0);              // reserved

            // LinkInfo: VolumeID, LocalBasePath and an empty CommonPathSuffix, each in ANSI and UTF-16
            byte[] ansi = Encoding.Default.GetBytes(target);
            byte[] uni = Encoding.Unicode.GetBytes(target);
            int vol = LINKINFO_HEADER, basePath = vol + VOLUMEID_SIZE, suffix = basePath + ansi.Length + 1;
            int baseUni = suffix + 1, suffixUni = baseUni + uni.Length + 2;
            w.Write(suffixUni + 2);                                 // LinkInfoSize
            w.Write(LINKINFO_HEADER);
            w.Write(1);                                             // VolumeIDAndLocalBasePath
            w.Write(vol); w.Write(basePath); w.Write(0); w.Write(suffix);
            w.Write(baseUni); w.Write(suffixUni);
            w.Write(VOLUMEID_SIZE); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);   // DRIVE_FIXED, no serial, label ""
            w.Write(ansi); w.Write((byte)0);
            w.Write((byte)0);
            w.Write(uni); w.Write((short)0);
            w.Write((short)0);

            // StringData: NAME_STRING, WORKING_DIR; then the terminal block
            Counted(w, description);
            Counted(w, workDir);
            w.Write(0);
            w.Flush();
            File.WriteAllBytes(lnk, ms.ToArray());
        }

        static void Counted(BinaryWriter w, string s)
        {
            if (s == null) s = "";
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
