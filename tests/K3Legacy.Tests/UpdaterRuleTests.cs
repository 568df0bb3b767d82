// Rules the install and update jobs rest on: Updater.Validate.
using System;
using Xunit;

namespace K3Unified.Tests
{
    public class UpdaterRuleTests
    {
        static Manifest M(string path)
        {
            return Manifest.FromJson("{\"files\":[{\"path\":\"" + path + "\",\"url\":\"f/a\",\"sha256\":\"" + new string('a', 64) + "\",\"size\":1}]}");
        }

        [Fact]
        public void Validate_refuses_a_path_that_climbs_out_of_the_game_folder()
        {
            Updater.Validate(M("data/a.bin"));
            Assert.ThrowsAny<Exception>(delegate { Updater.Validate(M("../evil.exe")); });
            Assert.ThrowsAny<Exception>(delegate { Updater.Validate(M("data\\\\..\\\\..\\\\evil.exe")); });
        }
    }
}
