using System;
using System.Collections.Generic;
using System.Linq;
using OblaLin.Api;
using OblaLin.Fixes;
using OblaLin.Testing;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static OblaLin.Tests.GameFixture;

namespace OblaLin.Tests
{
    // Jobs J195-J202 (console commands, typed as a player types them) and J203-J207 (API for other mods).
    [Collection("game")]
    public class ConsoleApiTests
    {
        // Types a line with cheats on (the commands are cheats), then puts the cheat state back.
        private static string Cheat(string line)
        {
            bool was = Terminal.s_cheats;
            Terminal.s_cheats = true;
            try { return GameHost.Type(line); }
            finally { Terminal.s_cheats = was; }
        }

        private static GameObject Spawn(string prefab, Vector3 offset)
        {
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Player.m_localPlayer.transform.position + offset, Quaternion.identity);
        }

        private static void Gone(IEnumerable<GameObject> gos)
        {
            // Through ZNetScene, so the object's ZDO goes too and is not created again.
            foreach (var go in gos.ToList())
            {
                if (go == null) continue;
                ZNetScene.instance.Destroy(go);
                Object.DestroyImmediate(go);
            }
        }

        // J195: a switch is overridden for the session only, the cfg keeps its value; cheats off refuses the command.
        [Fact]
        public void J195_SessionSwitches()
        {
            var entry = GcMoments.ScreenCollect;
            bool cfg = entry.Value;
            try
            {
                Assert.Contains("Cheats are off", GameHost.Type("fires_fix list"));
                Assert.Contains("gcscreen", Cheat("fires_fix list"));
                Assert.Equal("[OblaLin] gcscreen " + (cfg ? "OFF" : "ON") + " for this session", Cheat("fires_fix gcscreen " + (cfg ? "off" : "on")));
                Assert.Equal(!cfg, PerfAbCommand.On("gcscreen", entry));
                Assert.Equal(cfg, entry.Value);
                Assert.Contains("(session override)", Cheat("fires_fix gcscreen"));
                Assert.Contains("back to the cfg", Cheat("fires_fix gcscreen clear"));
                Assert.Equal(cfg, PerfAbCommand.On("gcscreen", entry));
                Assert.Contains("unknown switch 'nosuch'", Cheat("fires_fix nosuch on"));
            }
            finally
            {
                Cheat("fires_fix gcscreen clear");
            }
        }

        // J196: grass_reset marks the grass patches within the radius for rebuild; cleanup_now runs the cleanup and times it on Debug.
        [Fact]
        public void J196_GrassResetAndCleanupNow()
        {
            var patches = ClutterSystem.instance.m_patches;
            Vector3 me = Player.m_localPlayer.transform.position;
            var near = new ClutterSystem.PatchData { m_center = me + new Vector3(5f, 0f, 0f) };
            var far = new ClutterSystem.PatchData { m_center = me + new Vector3(200f, 0f, 0f) };
            patches[new Vector2Int(9001, 0)] = near;
            patches[new Vector2Int(9002, 0)] = far;
            try
            {
                Assert.Equal("[OblaLin] grass within 20 m marked for rebuild", Cheat("fires_fix grass_reset 20"));
                Assert.True(near.m_reset);
                Assert.False(far.m_reset);
                Assert.Contains("hourly cleanup started now", Cheat("fires_fix cleanup_now"));
                GameHost.Frames(6);
                Assert.True(Logged("[OblaLin] hourly cleanup (UnloadUnusedAssets): the call took"));
            }
            finally
            {
                patches.Remove(new Vector2Int(9001, 0));
                patches.Remove(new Vector2Int(9002, 0));
            }
        }

        // J197: fires_fix gc measures GC bytes per frame over its window and reports to the console and Debug.
        [Fact]
        public void J197_GcAllocationWindow()
        {
            Assert.Equal("[OblaLin] gc window started (1 s); result on the next [OblaLin] gc line", Cheat("fires_fix gc 1"));
            var output = new System.IO.StringWriter();
            var was = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                var until = DateTime.UtcNow.AddSeconds(1.3);
                while (DateTime.UtcNow < until) GameHost.Frames(1);
            }
            finally { System.Console.SetOut(was); }
            Assert.Contains("[OblaLin] gc (GC.GetTotalMemory growth, coarse): ", output.ToString());
            Assert.True(Logged("[OblaLin] gc (GC.GetTotalMemory growth, coarse): "));
        }

        // J198: the census lists loaded characters per prefab; a radius leaves farther ones out.
        [Fact]
        public void J198_CharacterCensus()
        {
            var boars = new[] { Spawn("Boar", new Vector3(3f, 0f, 0f)), Spawn("Boar", new Vector3(60f, 0f, 0f)) };
            try
            {
                string all = Cheat("fires_char_census");
                Assert.Contains("[OblaLin]   Boar x2: owned here 2 / others 0; 3-60 m", all);
                string near = Cheat("fires_char_census 10");
                Assert.Contains("within 10 m (", near);
                Assert.Contains("[OblaLin]   Boar x1: ", near);
            }
            finally
            {
                Gone(boars);
            }
        }

        // J199: fgn_tamecheck start remembers the tames within 40 m; check passes while they are all back, fails when one is gone.
        [Fact]
        public void J199_TameCheck()
        {
            GameObject boar = Spawn("Boar", new Vector3(4f, 0f, 0f));
            boar.GetComponent<Character>().m_tamed = true;
            try
            {
                Assert.Contains("[TameCheck] start: 1 tamed within 40 m, 0 under the terrain: Boar", Cheat("fgn_tamecheck start"));
                Assert.Contains("[TameCheck] PASS: 1 at start, 0 missing, 1 here", Cheat("fgn_tamecheck check"));
                Gone(new[] { boar });
                Assert.Contains("[TameCheck] FAIL: 1 at start, 1 missing, 0 here", Cheat("fgn_tamecheck"));
            }
            finally
            {
                Gone(new[] { boar });
                Cheat("fgn_tamecheck start");
            }
        }
        // J200: the save-spread rig: setup marks 24 objects on the 8 km ring and saves, run arms a spread save, logs its
        // cases and finds every marker the expected number of times in the chunk files it wrote, check does so in the
        // loaded world, clean removes them.
        [Fact]
        public void J200_SaveSpreadTestRig()
        {
            try
            {
                Assert.Equal("[OblaLin] run setup first (same session)", Cheat("ff_savespread_test run"));
                Assert.Equal("[OblaLin] no prefab named nosuch", Cheat("ff_savespread_test setup nosuch"));
                Assert.StartsWith("[OblaLin] 24 marked objects in regions A B C D F H, saved.", Cheat("ff_savespread_test setup"));
                Assert.StartsWith("[OblaLin] spread save started;", Cheat("ff_savespread_test run"));
                for (int i = 0; i < 200 && !Logged("[SaveSpreadTest] M8 create in "); i++) GameHost.Frames(1);
                Assert.True(Logged("[SaveSpreadTest] M1 clean->cut (case a): marker ") && Logged(" B(clean) -> "));
                for (int i = 0; i < 200 && !Logged("in the chunk files of the spread save"); i++) { GameHost.Frames(1); System.Threading.Thread.Sleep(5); }
                Assert.True(Logged("[SaveSpreadTest] PASS: all 25 markers found the expected number of times in the chunk files of the spread save"));
                Assert.False(Logged("[SaveSpreadTest] FAIL"));
                Assert.Equal("[OblaLin] check written to the log ([SaveSpreadTest])", Cheat("ff_savespread_test check"));
                Assert.True(Logged("[SaveSpreadTest] PASS: all 25 markers found the expected number of times in the loaded world"));
            }
            finally
            {
                Cheat("ff_savespread_test clean");
            }
        }

        // J201: a console spawn above 'Spawn Guard Small' comes 50 a frame on a spiral; with the guard off it comes at once, in one spot.
        [Fact]
        public void J201_LargeConsoleSpawnsSpreadOverFrames()
        {
            var before = new HashSet<Character>(Character.GetAllCharacters());
            List<Character> Made() => Character.GetAllCharacters().Where(c => c != null && !before.Contains(c)).ToList();
            try
            {
                Assert.Equal("Cheats are off: cheats turns them on", GameHost.Type("spawn Boar 60"));
                Assert.Equal("Spawning 60 Boar over 2 frame(s)", Cheat("spawn Boar 60"));
                Assert.Empty(Made());
                GameHost.Frames(1);
                Assert.Equal(50, Made().Count);
                GameHost.Frames(1);
                Assert.Equal(60, Made().Count);
                Assert.Equal(60, Made().Select(c => c.transform.position).Distinct().Count());
                Gone(Made().Select(c => c.gameObject));
                // A wildcard goes through the game's own command in batches.
                Assert.Equal("Spawning 60 Boa* over 2 frame(s)", Cheat("spawn Boa* 60"));
                Terminal.s_cheats = true;
                GameHost.Frames(1);
                Assert.Equal(50, Made().Count);
                GameHost.Frames(1);
                Terminal.s_cheats = false;
                Assert.Equal(60, Made().Count);
                Gone(Made().Select(c => c.gameObject));
                ConsoleSpawnGuard.Enabled.Value = false;
                Assert.Equal("", Cheat("spawn Boar 60"));
                Assert.Equal(60, Made().Count);
                Assert.Single(Made().Select(c => c.transform.position).Distinct());
            }
            finally
            {
                Terminal.s_cheats = false;
                ConsoleSpawnGuard.Enabled.Value = true;
                Gone(Made().Select(c => c.gameObject));
            }
        }
        // J201: fields given with a spread spawn reach each object's ZDO: three numbers as a Vector3, one as an int.
        [Fact]
        public void J201_SpawnFieldsKeepTheirTypes()
        {
            var before = new HashSet<Character>(Character.GetAllCharacters());
            List<Character> Made() => Character.GetAllCharacters().Where(c => c != null && !before.Contains(c)).ToList();
            try
            {
                Cheat("spawn Boar 51 Humanoid.m_home::1::2::3 Humanoid.m_count::5");
                GameHost.Frames(2);
                ZDO zdo = Made().First().GetComponent<ZNetView>().GetZDO();
                Assert.Equal(new Vector3(1f, 2f, 3f), zdo.GetVec3("Humanoid.m_home", Vector3.zero));
                Assert.Equal(5, zdo.GetInt("Humanoid.m_count", 0));
            }
            finally
            {
                Gone(Made().Select(c => c.gameObject));
            }
        }

        // Types an A/B command and runs frames until its END line; returns the END line.
        private static string AbTest(string command, string tag)
        {
            int had = GameFixture.Lines.Count(l => l.Contains("[" + tag + "] END"));
            Assert.Equal("", Cheat(command));
            // Some steps wait on real time (a 6 s poll), so the wait is bounded in real time too.
            var until = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < until && GameFixture.Lines.Count(l => l.Contains("[" + tag + "] END")) == had) GameHost.Frames(1);
            return GameFixture.Lines.Last(l => l.Contains("[" + tag + "] "));
        }

        // J202: the seven A/B self-tests run BEGIN, steps, END PASS, and leave their switches as they were.
        [Fact]
        public void J202_AbSelfTestsOfSevenFixes()
        {
            foreach (var (command, tag) in new[]
            {
                ("ff_effect_area_stale_test", "FfEffectAreaTest"), ("ff_stale_instance_unregister_test", "FfStaleInstanceTest"),
                ("ff_love_potion_stars_test", "FfLovePotionTest"), ("ff_love_potion_spawns_test", "FfLovePotionSpawnsTest"),
                ("ff_settings_window_unsubscribe_test", "FfSettingsWindowTest"), ("ff_looping_sound_restart_test", "FfLoopingSoundTest"),
                ("ff_station_refund_fuelmod_test", "FfStationRefundTest"),
            })
            {
                Assert.Contains("[" + tag + "] END PASS: ", AbTest(command, tag));
            }
            Assert.True(Logged("[FfStationRefundTest] 1/2 control PASS - fuel mod absent, detected False; rejected Wood dropped back 1"));
            Assert.True(EffectAreaStaleCharacters.Enabled.Value && StaleInstanceUnregister.Enabled.Value && LovePotionSpawns.Enabled.Value
                && SettingsWindowUnsubscribe.Enabled.Value && LoopingSoundRestart.Enabled.Value);
        }
        // Runs n body steps of a moving creature and says which ran (a step turns it towards its velocity).
        private static string Steps(Character c, int n)
        {
            c.m_currentVel = new Vector3(0.1f, 0f, 0f);
            string ran = "";
            for (int i = 0; i < n; i++)
            {
                c.transform.rotation = Quaternion.identity;
                c.CustomFixedUpdate(0.02f);
                ran += c.transform.rotation == Quaternion.identity ? "." : "x";
            }
            return ran;
        }

        private static void Unlog(string text)
        {
            lock (GameFixture.Lines) GameFixture.Lines.RemoveAll(l => l.Contains(text));
        }

        // J203: a creature another mod registers a skip for is never throttled, idle or asleep; unregistered, it is again.
        [Fact]
        public void J203_CreatureSkipRegistry()
        {
            var c = Spawn("Boar", new Vector3(0f, 0f, 30f)).GetComponent<Character>();
            try
            {
                Assert.Equal(".x.x", Steps(c, 4));
                Assert.True(FixesApi.RegisterCreatureSkip("t_api", ch => ch == c));
                Assert.True(Logged("[OblaLin] creature skip registered by t_api"));
                Assert.Equal("xxxx", Steps(c, 4));
                c.GetBaseAI().m_sleeping = true;
                Assert.Equal("xxxx", Steps(c, 4));
                Assert.True(FixesApi.UnregisterCreatureSkip("t_api"));
                Assert.Equal("...x", Steps(c, 4));
            }
            finally
            {
                FixesApi.UnregisterCreatureSkip("t_api");
                Gone(new[] { c.gameObject });
            }
        }

        // J203-J205 rules: owner and test are required; a second registration replaces the first; a test that throws is dropped.
        [Fact]
        public void J203_J205_RegistryRefusalsReplacementAndThrowingTests()
        {
            var c = Spawn("Boar", new Vector3(0f, 0f, 32f)).GetComponent<Character>();
            try
            {
                Assert.False(FixesApi.RegisterCreatureSkip("", ch => true));
                Assert.False(FixesApi.RegisterCreateHold("t_api", null));
                Assert.False(FixesApi.RegisterAreaKeepAlive(null, p => true));
                Assert.False(FixesApi.UnregisterCreatureSkip("t_api"));
                Assert.True(FixesApi.RegisterCreatureSkip("t_api", ch => ch == c));
                Assert.True(FixesApi.RegisterCreatureSkip("t_api", ch => false));
                Assert.Equal(".x", Steps(c, 2));
                Assert.True(FixesApi.RegisterCreatureSkip("t_api", ch => throw new InvalidOperationException("t_boom")));
                Assert.Equal(".x", Steps(c, 2));
                Assert.True(Logged("[OblaLin] creature skip of t_api threw (t_boom); dropped"));
                Assert.False(FixesApi.UnregisterCreatureSkip("t_api"));
            }
            finally
            {
                FixesApi.UnregisterCreatureSkip("t_api");
                Gone(new[] { c.gameObject });
                // The refusals and the dropped test warn by design; those lines are not start warnings.
                Unlog("refused: owner and");
                Unlog("t_boom");
            }
        }

        // J204: an object a create hold names stays uncreated while held, at most 20 s (then created, with a Warning);
        // released, it is created at once. HoldsInteriorObject names an uncreated interior object while the player is outside.
        [Fact]
        public void J204_CreateHoldRegistry()
        {
            ZDO held = ZDOMan.instance.CreateNewZDO(new Vector3(40f, 0f, 40f), "Boar".GetStableHashCode());
            ZDO freed = ZDOMan.instance.CreateNewZDO(new Vector3(42f, 0f, 40f), "Boar".GetStableHashCode());
            ZDO interior = ZDOMan.instance.CreateNewZDO(new Vector3(40f, 5000f, 40f), "Boar".GetStableHashCode());
            try
            {
                Assert.True(FixesApi.HoldsInteriorObject(interior));
                Assert.False(FixesApi.HoldsInteriorObject(held));
                Assert.True(FixesApi.RegisterCreateHold("t_hold", z => z == held || z == freed));
                ZNetScene.instance.CreateObjects(new List<ZDO> { held, freed }, new List<ZDO>());
                Assert.False(held.Created || freed.Created);
                Assert.True(FixesApi.RegisterCreateHold("t_hold", z => z == held));
                ZNetScene.instance.CreateObjects(new List<ZDO> { held, freed }, new List<ZDO>());
                Assert.True(freed.Created);
                Assert.False(held.Created);
                GameHost.Frames(1001);
                ZNetScene.instance.CreateObjects(new List<ZDO> { held }, new List<ZDO>());
                Assert.True(held.Created);
                Assert.True(Logged("[OblaLin] create hold of t_hold kept prefab "));
            }
            finally
            {
                FixesApi.UnregisterCreateHold("t_hold");
                foreach (ZDO z in new[] { held, freed, interior })
                {
                    if (ZNetScene.instance.m_instances.TryGetValue(z, out ZNetView v) && v != null) Gone(new[] { v.gameObject });
                    else ZDOMan.instance.DestroyZDO(z);
                }
                Unlog("create hold of t_hold kept prefab");
            }
        }

        // J205: past its time, an empty zone inside a registered keep-alive area stays loaded while one outside expires; the
        // registration is logged and can be taken back.
        [Fact]
        public void J205_AreaKeepAliveRegistry()
        {
            ZoneSystem zs = ZoneSystem.instance;
            Vector2s inside = new Vector2s(150, 150), outside = new Vector2s(152, 150);
            foreach (Vector2s id in new[] { inside, outside }) zs.m_zones[id] = new ZoneSystem.ZoneData { m_ttl = 100f };
            try
            {
                Assert.True(FixesApi.RegisterAreaKeepAlive("t_area", p => Vector3.Distance(p, ZoneSystem.GetZonePos(inside)) < 32f));
                Assert.True(Logged("[OblaLin] keep-alive area registered by t_area (1 in all)"));
                zs.UpdateTTL(0.02f);
                Assert.True(zs.m_zones.ContainsKey(inside));
                Assert.False(zs.m_zones.ContainsKey(outside));
                Assert.True(FixesApi.UnregisterAreaKeepAlive("t_area"));
                Assert.False(FixesApi.UnregisterAreaKeepAlive("t_area"));
                zs.UpdateTTL(0.02f);
                Assert.False(zs.m_zones.ContainsKey(inside));
            }
            finally
            {
                FixesApi.UnregisterAreaKeepAlive("t_area");
                zs.m_zones.Remove(inside);
                zs.m_zones.Remove(outside);
            }
        }

        // J206: the feature flags: API version 7, fire-particle culling ran at start, piece grouping wanted and active while its option is on.
        [Fact]
        public void J206_FeatureStateFlags()
        {
            Assert.Equal(7, FixesApi.Version);
            Assert.True(FixesApi.ParticleCullingActive);
            Assert.True(FixesApi.PiecesGroupedPerTileWanted);
            Assert.True(FixesApi.PiecesGroupedPerTileActive);
            VpoMethods0171.HeightmapSubs.Value = false;
            try
            {
                Assert.False(FixesApi.PiecesGroupedPerTileWanted);
                Assert.False(FixesApi.PiecesGroupedPerTileActive);
            }
            finally
            {
                VpoMethods0171.HeightmapSubs.Value = true;
            }
        }

        private static Heightmap Tile(Vector3 at)
        {
            var go = new GameObject("t_tile");
            go.transform.position = at;
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            var hm = go.AddComponent<Heightmap>();
            var sector = new BiomeSector();
            hm.m_cornerBiomes = new[] { sector, sector, sector, sector };
            return hm;
        }

        // J207: the crease probe picks a drawn border pair, rebuilds and measures the normal mismatch across it, and
        // restores; with no tile near it says why. (The paint probe needs a terrain compiler chain: not exercised here.)
        [Fact]
        public void J207_TerrainCreaseProbe()
        {
            Heightmap a = Tile(new Vector3(5000f, 0f, -5000f)), b = Tile(new Vector3(5032f, 0f, -5000f));
            try
            {
                for (int i = 0; i < b.m_heights.Count; i++) b.m_heights[i] = i % 33 == 0 ? 0f : 2f;
                b.RebuildCollisionMesh();
                Assert.False(Probe.CreaseBegin(new Vector3(-5000f, 0f, 5000f), 50f, out string why));
                Assert.StartsWith("no drawn vanilla terrain tile within 50 m", why);
                // Both tiles drawn as in play, their borders smoothed, then the probe with the default settings.
                a.RebuildRenderMesh();
                b.RebuildRenderMesh();
                GameHost.Frames(2);
                Assert.True(Probe.CreaseBegin(a.transform.position, 50f, out why));
                Assert.True(Probe.CreaseMeasure(out string line) < 0.01f);
                // Off, each tile's normals come from its own heights: a crease at the border. On, the border normals
                // are taken across the seam (tilted towards the raised tile) and match.
                Probe.CreaseRebuild(false);
                Assert.True(Probe.CreaseMeasure(out line) > 30f);
                Probe.CreaseRebuild(true);
                Assert.True(Probe.CreaseMeasure(out line) < 0.01f);
                Assert.Contains("(tiles 5000,-5000 | 5032,-5000), slope 0.00, height gap 0.000 m: 33 shared vertices", line);
                var normals = new List<Vector3>();
                a.m_renderMesh.GetNormals(normals);
                Assert.True(normals[16 * 33 + 32].x < -0.5f);
                Probe.CreaseRestore();
                Assert.Equal(-1f, Probe.CreaseMeasure(out line));
                Assert.Equal("no border picked", line);
            }
            finally
            {
                Probe.CreaseRestore();
                Object.DestroyImmediate(a.gameObject);
                Object.DestroyImmediate(b.gameObject);
            }
        }
    }
}
