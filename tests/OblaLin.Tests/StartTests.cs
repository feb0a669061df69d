using System.IO;
using System.Linq;
using BepInEx;
using Xunit;

namespace OblaLin.Tests
{
    [Collection("game")]
    public class StartTests
    {
        // J001, J002: every setting bound into the plug-in's cfg, every fix class patched, none failed.
        [Fact]
        public void J001_J002_StartBindsAndPatchesEverything()
        {
            var start = GameFixture.StartLines;
            Assert.Contains(start, l => l.Contains("patched ") && l.Contains("none failed"));
            Assert.Contains(start, l => l.Contains("OblaLin 0.1.206: loading wait on"));
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.Fire.OblaLin.cfg"));
            Assert.Contains("Defaults Migrated = 128", cfg);
            Assert.DoesNotContain(start, l => l.StartsWith("[Warning") || l.StartsWith("[Error"));
        }
    }
}
