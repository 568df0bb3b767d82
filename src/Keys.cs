/*
 * Holds shared data types and two small helpers. ServerProfile is a plain set of public fields for
 * one server, including byte arrays and delegates (Decode, Token, Starter) that other code fills
 * in and calls. OnlineAddRule turns a loosely typed value into a bounded count. FontSim offers
 * empty hooks whose calls exist only in harness builds.
 */
using System;

namespace K3Unified
{
    public class NewsItem { public string title { get; set; } public string date { get; set; } public string url { get; set; } public string tag { get; set; } }

    /// <summary>One game server and the data an entry point reads for it.</summary>
    public class ServerProfile
    {
        public string Id;
        public string Title;
        public string Short;
        public string FolderName;
        public string InstallMark;
        public string UserAgent;
        public string ApiPath;
        public string MaintFile;
        public string StatusFile;
        public string MaintGmFile;
        public string TunnelPath;
        public int LoginPort;
        public int[] ProbePorts;
        public string ReportTag;
        public string GameExe;

        public byte[] EncBase;
        public byte[][] EncMirrors;

        public bool Voice;
        public IGameStarter Starter;
        public Func<byte[], string> Decode;

        public byte[] EncManifest;
        public byte[] EncPatch;
        public Func<string> Token;

        public bool LauncherChannel;
        public string DonateUrl;
        public string TunnelHost;
    }

    /// <summary>Reads the number added to the online count: whole numbers only, cut back to
    /// 0..500; anything else reads as 0.</summary>
    public static class OnlineAddRule
    {
        public const int MAX = 500;

        /// <summary>
        /// Example: -3 gives 0, 750 gives 500, 42 stays 42.
        /// </summary>
        public static int Clamp(int n)
        { return n < 0 ? 0 : (n > MAX ? MAX : n); }

        public static int Read(object v)
        {
            // Only a boxed double passes, so null, a string or even a boxed int such as 5 reads as
            // 0.
            if (!(v is double)) return 0;
            double d = (double)v;
            // Fractions are rejected, not rounded: 2.5 gives 0, as do NaN and infinities.
            if (double.IsNaN(d) || double.IsInfinity(d) || d != Math.Floor(d)) return 0;
            // The bounds are checked before the cast, so (int)d never sees an out-of-range value:
            // 1e12 gives 500 and -4 gives 0.
            return d <= 0 ? 0 : (d >= MAX ? MAX : (int)d);
        }
    }

    /// <summary>Harness-only hooks. Calls to them are only emitted when K3_FONTSIM,
    /// K3_HARNESS or K3_FAKE is defined.</summary>
    public static class FontSim
    {
        /// <summary>
        /// When a call is dropped, its argument expressions are not evaluated either. When it is
        /// kept, the empty body still does nothing.
        /// </summary>
        [System.Diagnostics.Conditional("K3_FONTSIM"), System.Diagnostics.Conditional("K3_HARNESS"), System.Diagnostics.Conditional("K3_FAKE")]
        public static void Open(string name) { }
        [System.Diagnostics.Conditional("K3_FONTSIM"), System.Diagnostics.Conditional("K3_HARNESS"), System.Diagnostics.Conditional("K3_FAKE")]
        public static void Use(string familyName) { }
        [System.Diagnostics.Conditional("K3_FONTSIM"), System.Diagnostics.Conditional("K3_HARNESS"), System.Diagnostics.Conditional("K3_FAKE")]
        public static void SysFont(string what) { }
        [System.Diagnostics.Conditional("K3_HARNESS"), System.Diagnostics.Conditional("K3_FAKE"), System.Diagnostics.Conditional("K3_FONTSIM")]
        public static void Window(bool safeMode) { }
    }
}
