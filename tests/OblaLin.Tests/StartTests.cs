using System.IO;
using System.Linq;
using BepInEx;
using OblaLin.Fixes;
using Xunit;

namespace OblaLin.Tests
{
    [Collection("game")]
    public class StartTests
    {
        // J001: every setting bound into the plug-in's cfg, the two retired [Terrain] keys of an older file dropped, the marker raised.
        // J002: a part of a feature group that can't patch is rolled back with its whole group; every other fix class is patched.
        [Fact]
        public void J001_J002_StartBindsAndPatchesEverything()
        {
            var start = GameFixture.StartLines;
            Assert.Contains(start, l => l.Contains("OblaLin 0.1.206: loading wait on"));
            Assert.Contains(start, l => l.Contains("retired key [Terrain] \"Smooth the 64 m terrain crease\" (was false) removed"));
            Assert.Contains(start, l => l.Contains("retired key [Terrain] \"Fast Border Tangents\" (was false) removed"));
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.Fire.OblaLin.cfg"));
            Assert.DoesNotContain("Smooth the 64 m terrain crease", cfg);
            Assert.DoesNotContain("Fast Border Tangents =", cfg);
            Assert.Contains("Smooth Terrain Tile Borders = true", cfg);
            Assert.Contains("Defaults Migrated = 128", cfg);
            Assert.Equal(new[] { "MistChecks.DemisterPatch" }, SafePatching.Failed);
            Assert.Equal(new[] { GameFixture.FailedGroup }, SafePatching.DisabledGroups);
            Assert.Contains(start, l => l.Contains("feature group 'Mist Checks From One Snapshot' rolled back: part 'MistChecks.DemisterPatch' failed to patch")
                && l.Contains("; 5 applied part(s) removed"));
            Assert.Equal(0, GameFixture.GroupPatchesAtStart);
            Assert.True(GameFixture.GroupPatches() > 0);
            Assert.Contains(start, l => l.Contains("patched 272 fix class(es)") && l.Contains("1 fix class(es) could not apply and are off this session"));
            Assert.Equal(3, start.Count(l => l.StartsWith("[Warning") || l.StartsWith("[Error")));
        }
    }
}
