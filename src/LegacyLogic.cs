// Small decisions the legacy window and Program share: path equality, link urls, download state.
using System;

namespace K3Unified
{
    public static class LegacyLogic
    {
        /// <summary>Same full path, ignoring case; null or empty is never equal to anything.</summary>
        public static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try { return string.Equals(K3.Full(a), K3.Full(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>The manifest's url for key; "donate" falls back to the profile's. "" when none.</summary>
        public static string Link(IServerEngine e, string key)
        {
            string u = e.LinkUrl(key);
            if (string.IsNullOrEmpty(u) && key == "donate" && e.Profile != null) u = e.Profile.DonateUrl;
            return u ?? "";
        }

        /// <summary>The engine's DownloadCtl state, 0 when it cannot be read.</summary>
        public static int DlState(IServerEngine e)
        {
            try { return e.DownloadControl; }
            catch { return 0; }
        }

        public static bool IsWebUrl(string url)
        {
            Uri u;
            return Uri.TryCreate(url, UriKind.Absolute, out u)
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
        }
    }
}
