// Rules the install and update jobs rest on: Updater.Validate, FallbackRel, the segment sidecar and its
// splitting (LoadSegs, SplitSegs, TakeSeg) and Replace.
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace K3Unified.Tests
{
    /// <summary>
    /// These test Updater's rules directly on data made in memory or on small temporary files.
    /// </summary>
    public class UpdaterRuleTests
    {
        const long MiB = 1024 * 1024;
        /// <summary>
        /// Sixty-four hex characters, which is the length of a SHA-256 hex string.
        /// </summary>
        static readonly string Sha = new string('a', 64);

        static Manifest M(string path)
        {
            // Every field of the entry is valid except the path that is passed in.
            return Manifest.FromJson("{\"files\":[{\"path\":\"" + path + "\",\"url\":\"f/a\",\"sha256\":\"" + Sha + "\",\"size\":1}]}");
        }

        // A manifest of one entry written as JSON, plus more top-level fields.
        static Manifest E(string entry, string more)
        {
            return Manifest.FromJson("{\"files\":[" + entry + "]" + more + "}");
        }

        static void Bad(Manifest m) { Assert.ThrowsAny<Exception>(delegate { Updater.Validate(m); }); }

        [Fact]
        public void Validate_refuses_a_path_that_climbs_out_of_the_game_folder()
        {
            Updater.Validate(M("data/a.bin"));
            Assert.ThrowsAny<Exception>(delegate { Updater.Validate(M("../evil.exe")); });
            // The C# literal turns into JSON that decodes to backslash separators, so a climb
            // written with backslashes is refused as well.
            Assert.ThrowsAny<Exception>(delegate { Updater.Validate(M("data\\\\..\\\\..\\\\evil.exe")); });
        }

        [Fact]
        public void Validate_refuses_the_whole_manifest_for_one_bad_entry_or_folder()
        {
            // A size of 0 is accepted; the later cases each break a single field.
            string ok = "{\"path\":\"a.bin\",\"url\":\"f/a\",\"sha256\":\"" + Sha + "\",\"size\":0}";
            Updater.Validate(E(ok, ",\"dirs\":[\"save/slot\"]"));
            Bad(E(ok + ",7", ""));                                              // a non-object entry reads as null
            Bad(E("{\"path\":\"a.bin\",\"url\":\"f/a\",\"sha256\":\"" + Sha + "\",\"size\":-5}", ""));
            Bad(E("{\"path\":\"a.bin\",\"url\":\"f/a\",\"size\":1}", ""));       // no sha256
            Bad(E("{\"path\":\"a.bin\",\"url\":\"\",\"sha256\":\"" + Sha + "\",\"size\":1}", ""));
            Bad(E(ok, ",\"dirs\":[\"save/../../x\"]"));
            Bad(E(ok, ",\"dirs\":[\"ok\",3]"));                                  // a non-string folder reads as null
        }

        [Fact]
        public void FallbackRel_gives_the_game_server_form_only_for_launcher_and_hashed_files()
        {
            // The launcher's file name is taken and the query is dropped.
            Assert.Equal("K3Legacy.exe", Updater.FallbackRel("https://127.0.0.1/a/launcher/K3Legacy.exe?v=2"));
            // The hash folder is 12 hex characters, upper or lower case, and it is removed along
            // with the fragment.
            Assert.Equal("files/SOLData.pak", Updater.FallbackRel("https://127.0.0.1/cdn/files/0123456789aB/SOLData.pak#x"));
            Assert.Null(Updater.FallbackRel("files/0123456789ab/SOLData.pak"));          // not absolute
            // zz is not hex, and the next case has 11 characters instead of 12.
            Assert.Null(Updater.FallbackRel("https://127.0.0.1/cdn/files/0123456789zz/a.pak"));
            Assert.Null(Updater.FallbackRel("https://127.0.0.1/cdn/files/0123456789a/a.pak"));
            // launcher appears only in the query, not in the path.
            Assert.Null(Updater.FallbackRel("https://127.0.0.1/other/a.pak?u=/launcher/a"));
            // The following cases are refused: a launcher url with no file name, one whose path
            // climbs, one with a url nested in the path, and one with no path at all.
            Assert.Null(Updater.FallbackRel("https://127.0.0.1/launcher/"));
            Assert.Null(Updater.FallbackRel("https://127.0.0.1/launcher/x/../../a"));
            Assert.Null(Updater.FallbackRel("https://127.0.0.1/launcher/http://127.0.0.2/a"));
            Assert.Null(Updater.FallbackRel("https://127.0.0.1"));
        }

        static string Seg(string body)
        {
            // Each call gets a new temporary folder, so the sidecars of different cases never
            // meet.
            string f = Path.Combine(Kit.TempDir("seg"), "a.part.seg");
            File.WriteAllText(f, body);
            return f;
        }

        static string Ranges(List<Updater.Seg> segs)
        {
            List<string> r = new List<string>();
            // A busy range is marked with a trailing *.
            foreach (Updater.Seg s in segs) r.Add(s.pos + "-" + s.end + (s.busy ? "*" : ""));
            return string.Join(" ", r.ToArray());
        }

        [Fact]
        public void LoadSegs_reads_only_a_sidecar_of_this_file_and_drops_finished_ranges()
        {
            // Line 1 names size and hash; each range line is "<start> <pos> <end>" and the start is not read.
            string head = "K3SEG1 100 " + Sha.ToUpperInvariant() + "\r\n";
            // The uppercase hash in the header still matches: the comparison ignores case. "0 5
            // 50" gives 5-50, "50 50 50" is finished and dropped, the one-word line is skipped,
            // and "99 60 100" gives 60-100.
            Assert.Equal("5-50 60-100", Ranges(Updater.LoadSegs(Seg(head + "0 5 50\r\n50 50 50\r\nbad\r\n99 60 100\r\n"), 100, Sha)));
            // When every range is finished the result is an empty list, not null; null means the
            // sidecar is refused.
            Assert.Empty(Updater.LoadSegs(Seg(head + "0 50 50\r\n"), 100, Sha));
            Assert.Null(Updater.LoadSegs(Seg(head + "0 5 50\r\n"), 101, Sha));
            Assert.Null(Updater.LoadSegs(Seg(head + "0 5 50\r\n"), 100, new string('b', 64)));
            Assert.Null(Updater.LoadSegs(Seg("K3SEG2 100 " + Sha + "\r\n0 5 50\r\n"), 100, Sha));
            // These are refused: an end past the size of 100, pos beyond end, and a range line
            // with a word that is not a number. In each case the whole sidecar is null, not just
            // the line.
            Assert.Null(Updater.LoadSegs(Seg(head + "0 5 101\r\n"), 100, Sha));
            Assert.Null(Updater.LoadSegs(Seg(head + "0 60 50\r\n"), 100, Sha));
            Assert.Null(Updater.LoadSegs(Seg(head + "0 x 50\r\n"), 100, Sha));
            // A save cut between its delete and its move leaves only the .tmp.
            string seg = Seg(head + "0 7 9\r\n");
            File.Move(seg, seg + ".tmp");
            // When the sidecar is missing, its .tmp is read in its place.
            Assert.Equal("7-9", Ranges(Updater.LoadSegs(seg, 100, Sha)));
            Assert.Null(Updater.LoadSegs(seg + ".none", 100, Sha));
        }

        static List<Updater.Seg> Segs(params long[] ends)
        {
            List<Updater.Seg> l = new List<Updater.Seg>();
            // The arguments are taken in pairs of pos and end; busy is left false.
            for (int i = 0; i < ends.Length; i += 2) l.Add(new Updater.Seg { pos = ends[i], end = ends[i + 1] });
            return l;
        }

        [Fact]
        public void SplitSegs_halves_the_largest_range_up_to_the_cap_and_never_below_2MiB()
        {
            List<Updater.Seg> s = Segs(0, MiB, MiB, 11 * MiB);
            Updater.SplitSegs(s, 3);
            // The 10 MiB range is halved at 6291456, and the 1 MiB range stays as it is, which
            // gives three ranges, the cap.
            Assert.Equal("0-1048576 1048576-6291456 6291456-11534336", Ranges(s));
            s = Segs(0, 64 * MiB);
            Updater.SplitSegs(s);                                   // default cap 8
            // Halving 64 MiB goes through 32 and 16 down to eight pieces of 8 MiB.
            Assert.Equal(8, s.Count);
            foreach (Updater.Seg o in s) Assert.Equal(8 * MiB, o.end - o.pos);
            s = Segs(0, 3 * MiB);
            Updater.SplitSegs(s, 8);                                // halves of 1.5 MiB are not split again
            Assert.Equal(2, s.Count);
            s = Segs(0, 2 * MiB - 1);
            Updater.SplitSegs(s, 8);
            // A range just under 2 MiB is not split at all.
            Assert.Single(s);
        }

        [Fact]
        public void TakeSeg_hands_an_idle_range_else_steals_the_upper_half_of_the_largest()
        {
            // The list holds a busy 0-4 MiB range that has finished, an empty range at 4 MiB, and
            // an idle 5-6 MiB range.
            List<Updater.Seg> s = Segs(0, 4 * MiB, 4 * MiB, 4 * MiB, 5 * MiB, 6 * MiB);
            Updater.Seg done = s[0], idle = s[2];
            done.busy = true;
            // The finished piece is dropped, the empty one is skipped, the idle one is handed out.
            Assert.Same(idle, Updater.TakeSeg(s, done));
            // The finished range is removed, the empty one stays in the list, and the idle one is
            // returned marked busy.
            Assert.Equal("4194304-4194304 5242880-6291456*", Ranges(s));
            s = Segs(0, 2 * MiB, 2 * MiB, 7 * MiB);
            s[0].busy = true; s[1].busy = true;
            // With no idle range, the largest one (2-7 MiB) is cut at its middle, 4718592, and its
            // upper half is returned as a new busy range.
            Updater.Seg half = Updater.TakeSeg(s, null);
            Assert.Equal("0-2097152* 2097152-4718592* 4718592-7340032*", Ranges(s));
            Assert.Same(s[2], half);
            s = Segs(0, 2 * MiB - 1);
            s[0].busy = true;
            // The only range is too small to cut, so there is nothing to hand out.
            Assert.Null(Updater.TakeSeg(s, null));
        }

        [Fact]
        public void Replace_moves_the_download_into_place_but_never_onto_a_launcher_file()
        {
            string d = Kit.TempDir("rep");
            string part = Path.Combine(d, "a.bin.part"), dest = Path.Combine(d, "a.bin");
            File.WriteAllText(part, "new"); File.WriteAllText(dest, "old");
            Updater.Replace(part, dest);
            Assert.Equal("new", File.ReadAllText(dest));
            // The part file is gone after the move.
            Assert.False(File.Exists(part));
            string lockf = Path.Combine(d, "launcher.lock");
            File.WriteAllText(part, "new"); File.WriteAllText(lockf, "held");
            // With true and a destination named launcher.lock, Replace throws and leaves that file
            // untouched, but it still deletes the part file.
            Assert.ThrowsAny<Exception>(delegate { Updater.Replace(part, lockf, true); });
            Assert.Equal("held", File.ReadAllText(lockf));
            Assert.False(File.Exists(part));
        }
    }
}
