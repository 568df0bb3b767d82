// Rules the file jobs rest on: K3's path checks, protected names and wipe refusals, and the self-update's
// argument quoting and build reading.
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace K3Unified.Tests
{
    public class K3RuleTests
    {
        [Fact]
        public void SafeRel_keeps_a_manifest_path_inside_the_game_folder()
        {
            string d = Kit.TempDir("safe");
            string want = Path.Combine(d, "data", "a.bin");
            // Both separators give the same path under d.
            Assert.Equal(want, K3.SafeRel(d, "data/a.bin"));
            Assert.Equal(want, K3.SafeRel(d, "data\\a.bin"));
            // Each case throws: empty, a climb out with .., a rooted path, drive-relative, an
            // empty part, a trailing dot, device names even with an extension, a tab and a
            // wildcard.
            foreach (string bad in new[] { "", "../a.bin", "data\\..\\..\\a.bin", "/etc/a.bin",
                "C:a.bin", "data//a.bin", "data/a.bin.", "nul", "data/COM1.txt", "a\tb", "a?b" })
                Assert.ThrowsAny<InvalidDataException>(delegate { K3.SafeRel(d, bad); });
        }

        [Fact]
        public void ProtectedReason_refuses_reserved_names_protected_files_and_the_launchers_own_folder()
        {
            string d = Kit.TempDir("prot");
            Assert.Null(K3.ProtectedReason(Path.Combine(d, "data.bin")));
            foreach (string name in new[] { "launcher.lock", "K3LEGACY.MARK", "nul.txt", "K3Legacy.exe" })
                Assert.Equal("reserved-name", K3.ProtectedReason(Path.Combine(d, name), true));
            string kept = Path.Combine(d, "kept-" + Guid.NewGuid().ToString("N") + ".dat");
            K3.ProtectFile(kept);
            Assert.NotNull(K3.ProtectedReason(kept, true));
            // Once a file is protected, its name is refused as reserved even in another folder.
            Assert.Equal("reserved-name", K3.ProtectedReason(Path.Combine(Kit.TempDir("prot"), Path.GetFileName(kept)), true));
            // A game file sitting right beside the launcher is refused on the game channel only.
            string own = Path.GetDirectoryName(K3.SelfExe), beside = Path.Combine(own, "SOLData.pak");
            Assert.Equal("launcher-folder", K3.ProtectedReason(beside));
            Assert.Null(K3.ProtectedReason(beside, true));
            // Only a file directly beside the launcher is refused, and only without the true flag;
            // a subfolder is fine.
            Assert.Null(K3.ProtectedReason(Path.Combine(own, "sub", "SOLData.pak")));
        }

        [Fact]
        public void WipeRefusal_refuses_roots_user_folders_and_what_holds_them()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            Assert.Equal("drive-root", K3.WipeRefusal(Path.GetPathRoot(home)));
            Assert.Equal("system-folder", K3.WipeRefusal(home));
            // The drive root, the home folder and the parent of the local app-data folder are each
            // refused.
            Assert.Equal("system-folder", K3.WipeRefusal(Path.GetDirectoryName(local)));
            string holder = Kit.TempDir("wipe");
            Program.DataDir = Path.Combine(holder, "data");
            // A folder that holds the data folder is refused. Setting the static Program.DataDir
            // here is why tests run one at a time.
            Assert.Equal("launcher-data", K3.WipeRefusal(holder));
            Assert.Null(K3.WipeRefusal(Kit.TempDir("wipe")));
        }

        [Fact]
        public void Under_and_RelationReal_compare_whole_path_parts_and_follow_links()
        {
            string d = Kit.TempDir("rel");
            string a = Path.Combine(d, "a"), ab = Path.Combine(a, "b");
            Assert.True(K3.Under(ab, a));
            Assert.True(K3.Under(a + "/", a));
            Assert.True(K3.Under(ab.ToUpperInvariant(), a));
            // Parts compare whole, so "abc" is not inside "a".
            Assert.False(K3.Under(a + "bc", a));
            Assert.False(K3.Under(a, ab));
            Assert.Equal(1, K3.RelationReal(a, a + "/"));
            Assert.Equal(2, K3.RelationReal(ab, a));
            Assert.Equal(3, K3.RelationReal(a, ab));
            // 1 means the same folder, 2 means the first lies inside the second, 3 means the
            // second lies inside the first, and 0 means they are unrelated.
            Assert.Equal(0, K3.RelationReal(a, Path.Combine(d, "c")));
            // The link part needs ln -s, so it runs only where the separator is '/'.
            if (Path.DirectorySeparatorChar != '/') return;
            // A link to a folder is the folder itself, and a path through it lies inside.
            Directory.CreateDirectory(ab);
            string link = Path.Combine(d, "link");
            using (Process p = Process.Start("ln", "-s \"" + a + "\" \"" + link + "\"")) p.WaitForExit(5000);
            Assert.Equal(1, K3.RelationReal(link, a));
            // Even a path that does not exist yet resolves through the link to inside a.
            Assert.Equal(2, K3.RelationReal(Path.Combine(link, "b", "new"), a));
            Assert.Equal(3, K3.RelationReal(a, Path.Combine(link, "b")));
        }

        [Fact]
        public void Quote_gives_back_each_argument_as_one()
        {
            Assert.Equal("abc", LegacySelfUpdate.Quote("abc"));
            Assert.Equal("\"\"", LegacySelfUpdate.Quote(""));
            Assert.Equal("\"a b\"", LegacySelfUpdate.Quote("a b"));
            Assert.Equal("\"a\\b c\"", LegacySelfUpdate.Quote("a\\b c"));           // inner backslash stays
            // Backslashes are doubled only when a quote follows, here the closing one: a b\
            // becomes "a b\\".
            Assert.Equal("\"a b\\\\\"", LegacySelfUpdate.Quote("a b\\"));           // doubled before the closing quote
            Assert.Equal("\"x\\\"y\"", LegacySelfUpdate.Quote("x\"y"));
            Assert.Equal("\"x\\\\\\\"y\"", LegacySelfUpdate.Quote("x\\\"y"));       // x\"y: backslash doubled, quote escaped
        }

        [Fact]
        public void BuildOf_reads_the_revision_of_a_launcher_only()
        {
            // The built launcher reads build 1. The game exe, a missing file, and a file that
            // starts with MZ but is not a program all read -1.
            Assert.Equal(1, LegacySelfUpdate.BuildOf(Path.Combine(Kit.Bin, "K3Legacy.exe")));
            Assert.Equal(-1, LegacySelfUpdate.BuildOf(Path.Combine(Kit.Bin, "3KGame.exe")));
            Assert.Equal(-1, LegacySelfUpdate.BuildOf(Path.Combine(Kit.Bin, "none.exe")));
            string junk = Path.Combine(Kit.TempDir("build"), "K3Legacy.exe");
            File.WriteAllText(junk, "MZ not a program");
            Assert.Equal(-1, LegacySelfUpdate.BuildOf(junk));
        }
    }
}
