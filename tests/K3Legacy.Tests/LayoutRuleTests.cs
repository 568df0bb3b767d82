// Rules the legacy window's clicks rest on: LegacyLayout's pills, rows, news rows and hit order.
using System;
using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace K3Unified.Tests
{
    /// <summary>
    /// These tests check fixed pixel positions, so any change to LegacyLayout's geometry changes
    /// these numbers.
    /// </summary>
    public class LayoutRuleTests
    {
        // Only what the layout reads: links, news, maintenance and the download state.
        sealed class FakeEngine : IServerEngine
        {
            public readonly Dictionary<string, string> Links = new Dictionary<string, string>();
            public List<NewsItem> NewsList = new List<NewsItem>();
            public bool Maint, NewsFails, DlFails;
            public int Dl;
            public ServerProfile P = new ServerProfile();

            public ServerProfile Profile { get { return P; } }
            /// <summary>
            /// A key that is not present gives null, and the tests also set "" for a link; the
            /// layout skips both.
            /// </summary>
            public string LinkUrl(string key) { string u; return Links.TryGetValue(key, out u) ? u : null; }
            public IList<NewsItem> News { get { if (NewsFails) throw new InvalidOperationException(); return NewsList; } }
            public bool MaintOn { get { return Maint; } }
            public int DownloadControl { get { if (DlFails) throw new InvalidOperationException(); return Dl; } }

            /// <summary>
            /// The members below are fixed stubs that the layout does not read.
            /// </summary>
            public string GameDir { get; set; }
            public bool AutoUpdate { get; set; }
            public bool Installed { get { return true; } }
            public string StatusText { get { return ""; } }
            public bool StatusIsError { get { return false; } }
            public double Progress { get { return 0; } }
            public string SpeedText { get { return ""; } }
            public string PlayText { get { return ""; } }
            public bool CanPlay { get { return false; } }
            public bool Busy { get { return false; } }
            public bool? ServerOnline { get { return null; } }
            public bool ViaWeb { get { return false; } }
            public int Players { get { return 0; } }
            public string MaintMessage { get { return ""; } }
            public string MaintEta { get { return ""; } }
            public bool GmUnlocked { get { return false; } }
            public string WebsiteUrl { get { return ""; } }
            public string RegisterUrl { get { return ""; } }
            public bool HasPendingUpdate { get { return false; } }
            public int PendingCount { get { return 0; } }
            public long PendingBytes { get { return 0; } }
            public long InstallBytes { get { return 0; } }
            public int OnlineAdd { get { return 0; } }
            /// <summary>
            /// Handlers are discarded, so the fake never raises Changed.
            /// </summary>
            public event Action Changed { add { } remove { } }
            public void PauseDownload() { }
            public void ResumeDownload() { }
            public void CancelDownload() { }
            public void Activate() { }
            public void Deactivate() { }
            public void Poll() { }
            public void Check(bool force) { }
            public void Play() { }
            public void UpdateNow() { }
            public void SkipUpdate() { }
            public void Install(string dir) { }
            public void Uninstall() { }
            public string UninstallPreview() { return ""; }
            public void Report() { }
            public void GmUnlock() { }
            public void OpenPatchPage() { }
            public void OpenUrl(string url) { }
        }

        /// <summary>
        /// A new view is built on each call, so changes made to e between calls are always seen.
        /// </summary>
        static string Hit(FakeEngine e, int x, int y) { return LegacyLayout.HitAt(new Point(x, y), new LegacyView { E = e }); }

        /// <summary>
        /// Each entry is written as index@x, for example "0@512".
        /// </summary>
        static string Xs(List<KeyValuePair<int, Rectangle>> l)
        {
            List<string> r = new List<string>();
            foreach (KeyValuePair<int, Rectangle> kv in l) r.Add(kv.Key + "@" + kv.Value.X);
            return string.Join(" ", r.ToArray());
        }

        [Fact]
        public void Pills_pack_to_the_right_and_skip_a_missing_link()
        {
            FakeEngine e = new FakeEngine();
            Assert.Empty(LegacyLayout.Links(e));
            e.Links["page"] = "http://127.0.0.1/p"; e.Links["group"] = "http://127.0.0.1/g"; e.Links["trade"] = "http://127.0.0.1/t";
            // With all three links set, the pills sit 120 px apart from x 512.
            Assert.Equal("0@512 1@632 2@752", Xs(LegacyLayout.Links(e)));
            e.Links["group"] = "";
            // With group empty, the two left over pack to the right: page moves from 512 to 632,
            // and trade stays at 752. Each pill keeps its original index.
            Assert.Equal("0@632 2@752", Xs(LegacyLayout.Links(e)));
            Assert.Equal("link_page", Hit(e, 640, 280));
            // x 520 lay in page's old pill and is now empty space.
            Assert.Equal("drag", Hit(e, 520, 280));
        }

        [Fact]
        public void Donate_row_shows_only_with_a_donate_link()
        {
            FakeEngine e = new FakeEngine();
            // With no donate link there are three rows, 140 px apart from x 48.
            Assert.Equal("0@48 1@188 2@328", Xs(LegacyLayout.Rows(e)));
            Assert.Equal("manage", Hit(e, 330, 640));
            // x 480 is where a fourth row would be.
            Assert.Equal("drag", Hit(e, 480, 640));
            // The profile's link is enough to show the row.
            e.P.DonateUrl = "http://127.0.0.1/d";                        // the profile's link when the manifest has none
            Assert.Equal("0@48 1@188 2@328 3@468", Xs(LegacyLayout.Rows(e)));
            e.P.DonateUrl = null; e.Links["donate"] = "http://127.0.0.1/d";
            // A manifest link alone adds the row too, and the point that was dragging now hits
            // donate.
            Assert.Equal("donate", Hit(e, 480, 640));
            // A null engine still gets the three fixed rows.
            Assert.Equal(3, LegacyLayout.Rows(null).Count);
        }

        static NewsItem N(string url) { return new NewsItem { title = "n", url = url }; }

        [Fact]
        public void Maintenance_takes_the_first_news_row_and_shifts_the_news_hits()
        {
            FakeEngine e = new FakeEngine();
            for (int i = 0; i < 5; i++) e.NewsList.Add(N("https://127.0.0.1/n" + i));
            Assert.Equal(5, LegacyLayout.NewsShown(e));
            // News rows are 30 px apart from y 380, so row 4 is at 500.
            Assert.Equal("news0", Hit(e, 100, 380));
            Assert.Equal("news4", Hit(e, 100, 500));
            e.Maint = true;
            // The count stays 5 because the maintenance row fills one of the five slots, which
            // leaves room for only news0 to news3.
            Assert.Equal(5, LegacyLayout.NewsShown(e));
            Assert.Equal("drag", Hit(e, 100, 380));
            Assert.Equal("news0", Hit(e, 100, 410));
            Assert.Equal("news3", Hit(e, 100, 500));
            e.NewsFails = true;                                            // an unreadable list counts as none
            // With maintenance on and the news failing to read, only the maintenance row remains;
            // a null engine shows none.
            Assert.Equal(1, LegacyLayout.NewsShown(e));
            Assert.Equal("drag", Hit(e, 100, 410));
            Assert.Equal(0, LegacyLayout.NewsShown(null));
        }

        [Fact]
        public void News_rows_hit_only_for_web_urls()
        {
            FakeEngine e = new FakeEngine();
            e.NewsList.Add(N("http://127.0.0.1/a"));
            e.NewsList.Add(N("file:///etc/passwd"));
            e.NewsList.Add(N(null));
            e.NewsList.Add(null);
            e.NewsList.Add(N("https://127.0.0.1/e"));
            // Hit names keep the index of the item in the list, so the fifth item is still news4
            // after three entries that cannot be clicked.
            Assert.Equal("news0", Hit(e, 100, 380));
            Assert.Equal("drag", Hit(e, 100, 410));
            Assert.Equal("drag", Hit(e, 100, 440));
            // A null item is treated like a url that is not a web url.
            Assert.Equal("drag", Hit(e, 100, 470));
            Assert.Equal("news4", Hit(e, 100, 500));
        }

        [Fact]
        public void Pause_and_cancel_hit_only_while_a_download_runs()
        {
            FakeEngine e = new FakeEngine();
            // Pause is at x 450 and cancel at x 550, both on y 545.
            Assert.Equal("drag", Hit(e, 450, 545));
            Assert.Equal("drag", Hit(e, 550, 545));
            e.Dl = DownloadCtl.DL_RUNNING;
            Assert.Equal("dl_pause", Hit(e, 450, 545));
            Assert.Equal("dl_cancel", Hit(e, 550, 545));
            e.Dl = DownloadCtl.DL_PAUSED;
            // A paused download still has a pause target at the same place.
            Assert.Equal("dl_pause", Hit(e, 450, 545));
            e.DlFails = true;                                              // an unreadable state counts as none
            Assert.Equal("drag", Hit(e, 450, 545));
        }

        [Fact]
        public void Outside_the_frame_drags_and_the_window_buttons_come_first()
        {
            FakeEngine e = new FakeEngine();
            // Points outside the frame on both sides give drag.
            Assert.Equal("drag", Hit(e, 10, 10));
            Assert.Equal("drag", Hit(e, 1100, 300));
            Assert.Equal("close", Hit(e, 940, 60));
            Assert.Equal("min", Hit(e, 900, 60));
            Assert.Equal("start", Hit(e, 700, 600));
        }
    }
}
