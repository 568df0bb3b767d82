// Rules the server jobs rest on: EngineCore's mirror order and remembered base, NormDir, the day-count rule
// and the JSON and manifest reading.
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace K3Unified.Tests
{
    /// <summary>
    /// Each test builds its own EngineCore over a fresh data folder. Because the launcher's data
    /// folder lives in a static field, tests share no settings only because they run one at a time.
    /// </summary>
    public class EngineRuleTests
    {
        /// <summary>
        /// Three bases that differ in port and path. B2 is the only https one.
        /// </summary>
        const string B1 = "http://127.0.0.1:1/a/", B2 = "https://127.0.0.1:2/b/", B3 = "http://127.0.0.1:3/c/";

        // An EngineCore on the legacy profile whose settings name server and mirrors.
        static EngineCore Core(string server, string mirrors)
        {
            string d = Kit.UseDataDir(server);
            // Appends a mirrors line to the settings file whose server line UseDataDir just wrote.
            File.AppendAllText(Path.Combine(d, LegacyProfile.INI), "mirrors=" + mirrors + "\n");
            return new EngineCore(LegacyProfile.Legacy(), Kit.TempDir("game"));
        }

        /// <summary>
        /// Joins with spaces, so a whole order compares as one string and a failure shows all of
        /// it.
        /// </summary>
        static string J(List<string> l) { return string.Join(" ", l.ToArray()); }

        [Fact]
        public void Mirrors_follow_the_server_without_repeats_and_https_leads_for_web_pages()
        {
            EngineCore c = Core(B1, "HTTP://127.0.0.1:1/A/ " + B2 + " " + B2.ToUpperInvariant() + " " + B3);
            // Five mirror entries come down to three bases. The uppercase copy of B1 and both
            // copies of B2 are dropped, with case ignored, and the server keeps first place.
            Assert.Equal(B1 + " " + B2 + " " + B3, J(c.BaseUrls()));
            Assert.Equal("http://127.0.0.1:1/ https://127.0.0.1:2/ http://127.0.0.1:3/", J(c.SiteRoots(false)));
            // Roots keep only scheme, host and port. With true, the https root moves first while
            // the others keep their order.
            Assert.Equal("https://127.0.0.1:2/ http://127.0.0.1:1/ http://127.0.0.1:3/", J(c.SiteRoots(true)));
            Assert.Equal(B2, c.WebBase());
            Assert.Equal("https://127.0.0.1:2/", c.WebRoot());
            c = Core(B1, B3);                                  // no https mirror: the server itself
            Assert.Equal(B1, c.WebBase());
            Assert.Equal("http://127.0.0.1:1/", c.WebRoot());
        }

        [Fact]
        public void A_base_that_answered_leads_until_it_expires_or_the_first_root_answers()
        {
            EngineCore c = Core(B1, B2 + " " + B3);
            c.NoteGoodBase("http://127.0.0.1:9/x/");          // not one of the bases: ignored
            Assert.Equal(B1 + " " + B2 + " " + B3, J(c.UpdateBases()));
            c.NoteGoodBase(B3);
            // A noted base moves to the front, and the rest keep their order.
            Assert.Equal(B3 + " " + B1 + " " + B2, J(c.UpdateBases()));
            c.AgeGoodBaseForTest(EngineCore.GOOD_BASE_MINUTES - 1);
            Assert.True(c.HasGoodBase);
            c.AgeGoodBaseForTest(1);
            // Aging one minute short keeps the base; one minute more reaches GOOD_BASE_MINUTES,
            // and it no longer leads.
            Assert.False(c.HasGoodBase);
            Assert.Equal(B1 + " " + B2 + " " + B3, J(c.UpdateBases()));
            c.NoteGoodBase(B3);
            c.RootAnswered("https://127.0.0.1:1/");           // same host, other scheme
            c.RootAnswered("http://127.0.0.1:3/");
            Assert.True(c.HasGoodBase);
            c.RootAnswered("http://127.0.0.1:1/");
            // Neither another scheme on the first host nor another root clears the noted base;
            // only the first root, http on port 1, does.
            Assert.False(c.HasGoodBase);
        }

        [Fact]
        public void NormDir_gives_a_full_path_without_a_trailing_separator()
        {
            string t = Kit.TempDir("norm");
            // Spaces are trimmed, and "x/.." and the doubled separator collapse back to t.
            Assert.Equal(t, EngineCore.NormDir("  " + t + "/x/..//  "));
            Assert.Equal(t, EngineCore.NormDir(t + "\\"));
            Assert.Equal(Path.GetFullPath("rel"), EngineCore.NormDir("rel"));
            // null gives an empty string rather than an exception.
            Assert.Equal("", EngineCore.NormDir(null));
        }

        [Fact]
        public void OnlineAdd_reads_whole_numbers_cut_back_to_0_500()
        {
            Assert.Equal(250, OnlineAddRule.Read(250.0));
            Assert.Equal(500, OnlineAddRule.Read(1e12));
            Assert.Equal(0, OnlineAddRule.Read(-3.0));
            Assert.Equal(0, OnlineAddRule.Read(3.5));
            Assert.Equal(0, OnlineAddRule.Read(double.NaN));
            // Only a double holding a whole number counts. 1e12 is cut to 500 and -3.0 to 0, while
            // 3.5, NaN and a boxed int all give 0.
            Assert.Equal(0, OnlineAddRule.Read(3));                    // a boxed int is not a JSON number
            Assert.Equal(0, OnlineAddRule.Clamp(-3));
            Assert.Equal(500, OnlineAddRule.Clamp(700));
            Assert.Equal(7, OnlineAddRule.Clamp(7));
        }

        [Fact]
        public void Json_reads_numbers_as_double_and_escapes_and_throws_on_malformed_text()
        {
            List<object> a = (List<object>)Json.Parse(" [1, -2.5e1, true, null, {\"k\":1,\"k\":2}] ");
            Assert.Equal(1.0, Assert.IsType<double>(a[0]));
            Assert.Equal(-25.0, a[1]);
            Assert.Equal(true, a[2]);
            Assert.Null(a[3]);
            // With the repeated key "k", the last value, 2.0, is kept.
            Assert.Equal(2.0, ((Dictionary<string, object>)a[4])["k"]);   // a repeated key keeps the last
            Assert.Equal("a\n\"/\\\u0e01", Json.Parse("\"a\\n\\\"\\/\\\\\\u0E01\""));
            // Each case throws: null or empty input, a trailing comma, a missing comma, a leading
            // zero, a lone minus, no digits after the point, an unclosed string, an unknown
            // escape, bad hex, a raw newline in a string, a cut literal, trailing text and an
            // unquoted key.
            foreach (string bad in new[] { null, "", "{\"a\":1,}", "[1 2]", "01", "-", "1.", "\"abc", "\"a\\x\"",
                "\"\\u12g4\"", "\"a\nb\"", "tru", "{} x", "{a:1}" })
                Assert.Throws<FormatException>(delegate { Json.Parse(bad); });
        }

        [Fact]
        public void Manifest_keeps_what_it_can_read_and_leaves_the_rest_empty()
        {
            // A root that is not an object gives null.
            Assert.Null(Manifest.FromJson("[1]"));
            Manifest m = Manifest.FromJson("{\"files\":[5,{\"path\":\"a\",\"size\":3,\"once\":true},{\"size\":1.5,\"once\":1},"
                + "{\"once\":\"true\"},{\"once\":2}],\"news\":[4,{\"title\":\"t\",\"url\":\"u\"}],"
                + "\"links\":{\"page\":\"p\",\"group\":7},\"onlineAdd\":12,\"loginPort\":70000}");
            // An entry that is not an object keeps a null slot, so the indices still match the
            // JSON.
            Assert.Null(m.files[0]);
            Assert.Equal(3, m.files[1].size);
            Assert.Equal(-1, m.files[2].size);                          // fractional size reads as -1
            Assert.Equal(-1, m.files[3].size);                          // missing size too
            // once is true only for JSON true; the string "true", 1 and 2 all read false.
            Assert.Equal("True True False False", m.files[1].once + " " + m.files[2].once + " " + m.files[3].once + " " + m.files[4].once);
            Assert.Equal("t", Assert.Single(m.news).title);
            Assert.Equal("p", Assert.Single(m.links).Value);
            Assert.Equal(12, m.onlineAdd);
            // 70000 lies outside the port range and reads 0, while 7001 is kept.
            Assert.Equal(0, m.loginPort);
            Assert.Null(m.dirs);
            Assert.Equal(7001, Manifest.FromJson("{\"loginPort\":7001}").loginPort);
        }
    }
}
