using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using OblaLin.Fixes;
using UnityEngine;
using Xunit;
using static OblaLin.Tests.GameFixture;

namespace OblaLin.Tests
{
    // Jobs J007 and J018: mod asset bundles cached as LZ4, zone install budget.
    [Collection("game")]
    public class BundleZoneTests
    {
        private static string s_loaded;

        private static void Loaded(string path) => s_loaded = path;

        // J007: a mod's LZMA bundle loaded this launch gets an LZ4 copy once the menu is up, and later loads come from it; once the mod's file changes, from the mod's file.
        [Fact]
        public void J007_ModBundleLoadsFromItsLz4Copy()
        {
            string dir = Path.Combine(Paths.PluginPath, "t-bundles");
            string bundle = Path.Combine(dir, "mod.assets");
            Directory.CreateDirectory(dir);
            // A bundle header whose flags say LZMA.
            File.WriteAllBytes(bundle, System.Text.Encoding.ASCII.GetBytes("UnityFS\0\0\0\0\u0008" + "5.x.x\0" + "2022.3\0" + new string('\0', 16) + "\0\0\0\u0001"));
            var h = new Harmony("test.bundles");
            h.Patch(AccessTools.Method(typeof(AssetBundle), "LoadFromFile", new[] { typeof(string) }), postfix: new HarmonyMethod(typeof(BundleZoneTests), nameof(Loaded)));
            FejdStartup menu = FejdStartup.instance;
            var go = new GameObject("t-menu");
            try
            {
                AssetBundle.LoadFromFile(bundle);
                Assert.Equal(Path.GetFullPath(bundle), Path.GetFullPath(s_loaded));
                // The menu of the next launch (copies are made once a launch).
                AccessTools.Field(typeof(StartupBundleCache), "s_started").SetValue(null, false);
                go.AddComponent<FejdStartup>();
                GameHost.Frames(1);
                AssetBundle.LoadFromFile(bundle);
                string copy = s_loaded;
                Assert.Equal(Path.Combine(Paths.CachePath, "OblaLin", "bundles"), Path.GetDirectoryName(copy));
                Assert.Equal(File.ReadAllBytes(bundle), File.ReadAllBytes(copy));
                Assert.Contains(Path.GetFullPath(bundle) + "\t" + Path.GetFileName(copy), File.ReadAllText(Path.Combine(Path.GetDirectoryName(copy), "index.txt")));
                File.SetLastWriteTimeUtc(bundle, File.GetLastWriteTimeUtc(bundle).AddMinutes(1));
                AssetBundle.LoadFromFile(bundle);
                Assert.Equal(Path.GetFullPath(bundle), Path.GetFullPath(s_loaded));
                Assert.False(File.Exists(copy));
                Assert.True(Logged("bundle cache: dropped the copy of mod.assets"));
            }
            finally
            {
                h.UnpatchAll("test.bundles");
                UnityEngine.Object.DestroyImmediate(go);
                FejdStartup.instance = menu;
                Directory.Delete(dir, true);
            }
        }

        // J018: under the loading cover the near zones are set up within the budget (at 0 only the game's own zone); in play one at a time.
        [Fact]
        public void J018_ZoneInstallBudgetSetsUpTheNearArea()
        {
            var zs = ZoneSystem.instance;
            var respawn = AccessTools.Field(typeof(Game), "m_requestRespawn");
            object was = respawn.GetValue(Game.instance);
            Vector3 refPos = ZNet.instance.GetReferencePosition();
            SimulationDistance sim = zs.m_simulationDistance;
            bool generated = zs.LocationsGenerated;
            var before = new HashSet<Vector2s>(zs.m_zones.Keys);
            try
            {
                respawn.SetValue(Game.instance, false);
                zs.Update();
                zs.m_simulationDistance = new SimulationDistance(1, 1, true);
                zs.LocationsGenerated = true;
                respawn.SetValue(Game.instance, true);
                ZNet.instance.SetReferencePosition(new Vector3(-9600f, 0f, 9600f));
                StationsAndArrival0199.ZoneBudgetMs.Value = 0;
                zs.Update();
                Assert.Equal(1, zs.m_zones.Count - before.Count);
                StationsAndArrival0199.ZoneBudgetMs.Value = 8;
                zs.Update();
                Assert.Equal(9, zs.m_zones.Count - before.Count);
                zs.Update();
                Assert.True(Logged("8 zone(s) set up by the budget, 0 by the game's own"));
                // In play the bank of 1.5 ms a frame pays for one near zone by the 4th frame; at 0, none.
                respawn.SetValue(Game.instance, false);
                ZNet.instance.SetReferencePosition(new Vector3(-9600f, 0f, 8960f));
                StationsAndArrival0199.ZoneBudgetPlayMs.Value = 0f;
                for (int i = 0; i < 4; i++) zs.Update();
                Assert.Equal(9 + 1, zs.m_zones.Count - before.Count);
                StationsAndArrival0199.ZoneBudgetPlayMs.Value = 1.5f;
                for (int i = 0; i < 4; i++) zs.Update();
                Assert.Equal(9 + 2, zs.m_zones.Count - before.Count);
            }
            finally
            {
                StationsAndArrival0199.ZoneBudgetMs.Value = 8;
                StationsAndArrival0199.ZoneBudgetPlayMs.Value = 1.5f;
                respawn.SetValue(Game.instance, was);
                ZNet.instance.SetReferencePosition(refPos);
                zs.m_simulationDistance = sim;
                zs.LocationsGenerated = generated;
                foreach (Vector2s z in zs.m_zones.Keys.Where(z => !before.Contains(z)).ToList())
                {
                    if (zs.m_zones[z].m_root != null) UnityEngine.Object.DestroyImmediate(zs.m_zones[z].m_root);
                    zs.m_zones.Remove(z);
                    zs.m_generatedZones.Remove(z);
                }
            }
        }
    }
}
