using System;
using System.Collections.Generic;
using System.Linq;
using OblaLin.Fixes;
using OblaLin.Moved;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static OblaLin.Tests.GameFixture;

namespace OblaLin.Tests
{
    // Jobs J054-J088: zones and spawning, creatures and AI.
    [Collection("game")]
    public class ZonesCreaturesTests
    {
        // An owned wild creature with a monster AI, at a spot of its own.
        private static Humanoid Creature(Vector3 at)
        {
            var go = new GameObject("Boar_test");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            var c = go.AddComponent<Humanoid>();
            c.m_baseAI = go.AddComponent<MonsterAI>();
            return c;
        }

        private static void Gone(params Component[] cs)
        {
            foreach (var c in cs) if (c != null) Object.DestroyImmediate(c.gameObject);
        }

        // Runs n body steps and says which ran: a moving body turns towards its velocity when its step runs.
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

        // The ZDOs of one prefab, and their removal.
        private static List<ZDO> Zdos(string prefab) =>
            ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == prefab.GetStableHashCode()).ToList();

        private static void DropZdos(string prefab)
        {
            foreach (ZDO z in Zdos(prefab)) ZDOMan.instance.DestroyZDO(z);
        }

        // J068: an owned sleeping wild creature runs its body every 4th step; off, every step.
        [Fact]
        public void J068_SleepingCreatureStepsEveryFourth()
        {
            var c = Creature(new Vector3(10f, 0f, 10f));
            try
            {
                c.m_baseAI.m_sleeping = true;
                Assert.Equal("...x...x", Steps(c, 8));
                Assert.True(Logged("slowed (asleep, every 4th step)"));
                // A creature an API caller registered is never throttled, asleep or not.
                Assert.True(OblaLin.Api.FixesApi.RegisterCreatureSkip("t3", ch => ch == c));
                Assert.Equal("xxxx", Steps(c, 4));
                OblaLin.Api.FixesApi.UnregisterCreatureSkip("t3");
                SleepingCreatureTicks.Enabled.Value = false;
                Assert.Equal("xxxx", Steps(c, 4));
            }
            finally
            {
                OblaLin.Api.FixesApi.UnregisterCreatureSkip("t3");
                SleepingCreatureTicks.Enabled.Value = true;
                Gone(c);
            }
        }

        // J069: an idle owned wild creature steps every 2nd step; one an API caller keeps at full speed steps every step.
        [Fact]
        public void J069_IdleCreatureStepsEverySecond()
        {
            var c = Creature(new Vector3(12f, 0f, 10f));
            try
            {
                Assert.Equal(".x.x", Steps(c, 4));
                Assert.True(OblaLin.Api.FixesApi.RegisterCreatureSkip("t3", ch => ch == c));
                Assert.Equal("xxxx", Steps(c, 4));
            }
            finally
            {
                OblaLin.Api.FixesApi.UnregisterCreatureSkip("t3");
                Gone(c);
            }
        }

        // J070: an idle creature far from every player steps every 4th step (idle throttle off, so it is left to this one).
        [Fact]
        public void J070_FarIdleCreatureStepsEveryFourth()
        {
            var c = Creature(new Vector3(500f, 0f, 500f));
            try
            {
                IdleCreatureTicks.Enabled.Value = false;
                Assert.Equal("...x...x", Steps(c, 8));
                c.transform.position = Player.m_localPlayer.transform.position;
                Assert.Equal("xx", Steps(c, 2));
            }
            finally
            {
                IdleCreatureTicks.Enabled.Value = true;
                Gone(c);
            }
        }

        // J071: a switched-off AI gets no AI update; off, it runs one.
        [Fact]
        public void J071_DisabledAiGetsNoUpdate()
        {
            var c = Creature(new Vector3(14f, 0f, 10f));
            try
            {
                c.m_baseAI.enabled = false;
                Assert.False(c.m_baseAI.UpdateAI(0.02f));
                Assert.True(Logged("AI disabled guard: skipped the AI update of Boar_test"));
                AiDisabledGuard.Enabled.Value = false;
                Assert.True(c.m_baseAI.UpdateAI(0.02f));
            }
            finally
            {
                AiDisabledGuard.Enabled.Value = true;
                Gone(c);
            }
        }

        // J073: an owned creature with NaN or zero health that is not dead is put through the death check.
        [Fact]
        public void J073_UnkillableCreatureDies()
        {
            var a = Creature(new Vector3(16f, 0f, 10f));
            var b = Creature(new Vector3(18f, 0f, 10f));
            try
            {
                a.name = "t3_nan";
                b.name = "t3_zero";
                a.m_health = float.NaN;
                b.m_health = 0f;
                a.m_currentVel = b.m_currentVel = Vector3.one; // moving: no idle step skips their tick
                GameHost.Frames(4);
                Assert.Equal(0f, a.m_health);
                Assert.True(Logged("t3_nan: health NaN but not dead; set health 0"));
                Assert.True(Logged("t3_zero: health 0 but not dead; ran vanilla CheckDeath"));
            }
            finally
            {
                Gone(a, b);
            }
        }

        // J074: an AI update on a destroyed creature, or on an AI with no network view, is skipped instead of run.
        [Fact]
        public void J074_AiUpdateSkippedOnDestroyedCreature()
        {
            var c = Creature(new Vector3(20f, 0f, 10f));
            var bare = new GameObject("t3_bare").AddComponent<BaseAI>();
            MonsterAI ai = (MonsterAI)c.m_baseAI;
            Assert.True(ai.UpdateAI(0.02f));
            Gone(c);
            try
            {
                Assert.False(ai.UpdateAI(0.02f));
                Assert.False(bare.UpdateAI(0.02f));
                Assert.True(Logged("AI update guard: skipped"));
            }
            finally
            {
                Gone(bare);
            }
        }

        // J075: taming clears the patrol point its spawner gave it (owner only); off, the creature keeps it.
        [Fact]
        public void J075_TamedCreatureForgetsSpawner()
        {
            var c = Creature(new Vector3(22f, 0f, 10f));
            try
            {
                ZDO zdo = c.m_nview.GetZDO();
                zdo.Set(ZDOVars.s_patrol, true);
                ((MonsterAI)c.m_baseAI).MakeTame();
                Assert.False(zdo.GetBool(ZDOVars.s_patrol));
                Plugin.TamedForgetSpawnPoint.Value = false;
                zdo.Set(ZDOVars.s_patrol, true);
                ((MonsterAI)c.m_baseAI).MakeTame();
                Assert.True(zdo.GetBool(ZDOVars.s_patrol));
            }
            finally
            {
                Plugin.TamedForgetSpawnPoint.Value = true;
                Gone(c);
            }
        }

        // J054: a zone spawn that throws returns false and its half-placed objects are removed; the Error says what failed.
        [Fact]
        public void J054_FailedZoneSpawnCleanedUp()
        {
            var zs = ZoneSystem.instance;
            var saved = zs.m_vegetation;
            var prefab = new GameObject("t3_fail_veg");
            try
            {
                zs.m_vegetation = new List<ZoneSystem.ZoneVegetation> { new ZoneSystem.ZoneVegetation { m_prefab = prefab } };
                ZoneSpawnTransaction.TestFailZone.Value = "-40,37";
                Assert.False(zs.SpawnZone(new Vector2s(-40, 37), ZoneSystem.SpawnMode.Full, out GameObject root));
                Assert.Empty(Zdos("t3_fail_veg"));
                Assert.True(Logged("generating zone -40,37 (Full) failed: InvalidOperationException"));
                Assert.True(Logged("1 half-placed object(s) removed"));
            }
            finally
            {
                ZoneSpawnTransaction.TestFailZone.Value = "";
                zs.m_vegetation = saved;
                DropZdos("t3_fail_veg");
                Object.DestroyImmediate(prefab);
            }
        }

        // J054 rules: the third failure in a row holds the zone back (no retry, even once it would succeed); off, the error is thrown.
        [Fact]
        public void J054_ThirdFailureBacksOffAndOffThrows()
        {
            var zs = ZoneSystem.instance;
            var saved = zs.m_vegetation;
            var prefab = new GameObject("t3_backoff_veg");
            var zone = new Vector2s(-41, 37);
            try
            {
                zs.m_vegetation = new List<ZoneSystem.ZoneVegetation> { null };
                for (int i = 0; i < 3; i++) Assert.False(zs.SpawnZone(zone, ZoneSystem.SpawnMode.Full, out _));
                Assert.True(Logged("zone -41,37 has FAILED 3 times (NullReferenceException"));
                zs.m_vegetation = new List<ZoneSystem.ZoneVegetation> { new ZoneSystem.ZoneVegetation { m_prefab = prefab } };
                Assert.False(zs.SpawnZone(zone, ZoneSystem.SpawnMode.Full, out _));
                Assert.Empty(Zdos("t3_backoff_veg"));
                zs.m_vegetation = new List<ZoneSystem.ZoneVegetation> { null };
                ZoneSpawnTransaction.Enabled.Value = false;
                Assert.Throws<NullReferenceException>(() => zs.SpawnZone(new Vector2s(-42, 37), ZoneSystem.SpawnMode.Full, out _));
            }
            finally
            {
                ZoneSpawnTransaction.Enabled.Value = true;
                zs.m_vegetation = saved;
                zs.m_generatedZones.Remove(new Vector2s(-42, 37));
                DropZdos("t3_backoff_veg");
                Object.DestroyImmediate(prefab);
            }
        }

        // J055: a repeated vegetation row places once in a new zone (Info per prefab); off, twice.
        [Fact]
        public void J055_DuplicateVegetationPlacedOnce()
        {
            var zs = ZoneSystem.instance;
            var saved = zs.m_vegetation;
            var prefab = new GameObject("t3_pine");
            var group = new GameObject("t3_rock");
            var hmap = new GameObject("t3_hmap").AddComponent<Heightmap>();
            try
            {
                zs.m_vegetation = new List<ZoneSystem.ZoneVegetation>
                {
                    new ZoneSystem.ZoneVegetation { m_prefab = prefab },
                    new ZoneSystem.ZoneVegetation { m_prefab = prefab, m_name = "again" },
                    new ZoneSystem.ZoneVegetation { m_prefab = group, m_groupSizeMax = 3 },
                };
                zs.PlaceVegetation(new Vector2s(-45, 37), hmap);
                Assert.Single(Zdos("t3_pine"));
                Assert.True(Logged("'t3_pine' is in the vegetation list again"));
                Assert.True(Logged("'t3_rock' places a group with no spread"));
                Assert.Equal(3, zs.m_vegetation.Count);
                VegetationDuplicateEntries.Enabled.Value = false;
                zs.PlaceVegetation(new Vector2s(-45, 37), hmap);
                Assert.Equal(3, Zdos("t3_pine").Count);
            }
            finally
            {
                VegetationDuplicateEntries.Enabled.Value = true;
                zs.m_vegetation = saved;
                DropZdos("t3_pine");
                DropZdos("t3_rock");
                Gone(hmap);
                Object.DestroyImmediate(prefab);
                Object.DestroyImmediate(group);
            }
        }

        // J056: a location is found by its zone from the table; one moved out of its zone is answered by vanilla's scan.
        [Fact]
        public void J056_LocationLookupByZone()
        {
            var go = new GameObject("t3_location");
            go.transform.position = ZoneSystem.GetZonePos(new Vector2s(-50, 37));
            var loc = go.AddComponent<Location>();
            try
            {
                Assert.Same(loc, Location.GetZoneLocation(new Vector2s(-50, 37)));
                Assert.True(Logged("location lookup by zone: on"));
                go.transform.position = ZoneSystem.GetZonePos(new Vector2s(-51, 37));
                Assert.Null(Location.GetZoneLocation(new Vector2s(-50, 37)));
                Assert.True(Logged("'t3_location' moved out of the zone it was filed under"));
            }
            finally
            {
                Object.DestroyImmediate(go);
            }
            Assert.Null(Location.GetZoneLocation(new Vector2s(-50, 37)));
        }

        // J065: a spawner drops its entries with a missing creature before it wakes.
        [Fact]
        public void J065_SpawnerDropsMissingCreatures()
        {
            var go = new GameObject("t3_spawner");
            go.SetActive(false);
            var area = go.AddComponent<SpawnArea>();
            var boar = new SpawnArea.SpawnData { m_prefab = ZNetScene.instance.GetPrefab("Boar".GetStableHashCode()) };
            area.m_prefabs.AddRange(new[] { null, new SpawnArea.SpawnData(), boar });
            try
            {
                go.SetActive(true);
                Assert.Equal(new[] { boar }, area.m_prefabs);
                Assert.True(Logged("spawner 't3_spawner': dropped 2 entr(ies)"));
            }
            finally
            {
                Object.DestroyImmediate(go);
            }
        }

        // J066: the active-area distance gives the same answer with the fix on and off.
        [Fact]
        public void J066_ChebyshevSameResult()
        {
            var a = new Vector3(1f, 2f, 3f);
            var b = new Vector3(4f, -3f, 5f);
            Assert.Equal(5f, Utils.ChebyshevDistance(a, b));
            SmallFixes0159.Chebyshev.Value = false;
            try
            {
                Assert.Equal(5f, Utils.ChebyshevDistance(a, b));
            }
            finally
            {
                SmallFixes0159.Chebyshev.Value = true;
            }
        }

        // J086: a bad stamina use (NaN, negative, NaN by message) is dropped and a negative bar is floored at 0.
        [Fact]
        public void J086_StaminaNeverNaNOrNegative()
        {
            Player p = Player.m_localPlayer;
            float was = p.m_stamina;
            try
            {
                p.m_stamina = 50f;
                p.UseStamina(float.NaN);
                p.UseStamina(-5f);
                p.RPC_UseStamina(7L, float.NaN);
                Assert.Equal(50f, p.m_stamina);
                Assert.True(Logged("ignored a stamina use that is not a number (sender 7)"));
                p.m_stamina = -3f;
                p.UpdateStats(0.02f);
                Assert.Equal(0f, p.m_stamina);
                Assert.True(Logged("local player stamina was -3; set to 0"));
            }
            finally
            {
                p.m_stamina = was;
            }
        }

        private static long Tally(Type t, string field) =>
            Convert.ToInt64(t.GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));

        // J057: the spawn lists of one zone in one tick share one object scan, with the same counts (nothing spawns at the cap).
        [Fact]
        public void J057_SpawnCountsFromOneScan()
        {
            var wolf = new GameObject("t3_wolf");
            var ss = new GameObject("t3_spawns").AddComponent<SpawnSystem>();
            ss.transform.position = ZoneSystem.GetZonePos(new Vector2s(-60, 37));
            var sd = new SpawnSystem.SpawnData { m_prefab = wolf, m_maxSpawned = 2 };
            try
            {
                for (int i = 0; i < 2; i++) ZDOMan.instance.CreateNewZDO(ss.transform.position, "t3_wolf".GetStableHashCode());
                ss.UpdateSpawnList(new List<SpawnSystem.SpawnData> { sd }, DateTime.Now, false, "b_");
                long saved = Tally(typeof(SpawnCountsOnce), "c_scansSaved"); // read after the list that may close the 30 s window
                ss.UpdateSpawnList(new List<SpawnSystem.SpawnData> { sd }, DateTime.Now, false, "b_");
                Assert.Equal(saved + 1, Tally(typeof(SpawnCountsOnce), "c_scansSaved"));
                Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("t3_wolf("));
                Assert.True(Logged("Spawn Counts From One Scan is on"));
            }
            finally
            {
                DropZdos("t3_wolf");
                Gone(ss);
                Object.DestroyImmediate(wolf);
            }
        }

        // J057 verify: a shared scan that disagrees with the game's is replaced by the game's, with a Warning, and the fix turns off.
        [Fact]
        public void J057_VerifyMismatchTurnsOff()
        {
            var wolf = new GameObject("t3_wolf2");
            var ss = new GameObject("t3_spawns2").AddComponent<SpawnSystem>();
            ss.transform.position = ZoneSystem.GetZonePos(new Vector2s(-65, 37));
            var sd = new SpawnSystem.SpawnData { m_prefab = wolf, m_maxSpawned = 2 };
            try
            {
                SpawnCountsOnce.Verify.Value = true;
                ZDOMan.instance.CreateNewZDO(ss.transform.position, "t3_wolf2".GetStableHashCode());
                ss.UpdateSpawnList(new List<SpawnSystem.SpawnData>(), DateTime.Now, false, "b_");
                ZDOMan.instance.CreateNewZDO(ss.transform.position, "t3_wolf2".GetStableHashCode());
                ss.UpdateSpawnList(new List<SpawnSystem.SpawnData> { sd }, DateTime.Now, false, "b_");
                Assert.True(Logged("[SpawnCounts] verify mismatch (list size 1 vs vanilla 2): Spawn Counts turned off"));
                Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("t3_wolf2("));
            }
            finally
            {
                SpawnCountsOnce.Verify.Value = false;
                SpawnCountsOnce.On.Value = false;
                SpawnCountsOnce.On.Value = true;
                DropZdos("t3_wolf2");
                Gone(ss);
                Object.DestroyImmediate(wolf);
            }
        }

        // J063: a fish spawn point past the world edge is refused (Info on the first); off, accepted.
        [Fact]
        public void J063_NoFishPastWorldEdge()
        {
            var fish = new GameObject("t3_fish");
            fish.AddComponent<Fish>();
            var ss = new GameObject("t3_fishspawns").AddComponent<SpawnSystem>();
            var sd = new SpawnSystem.SpawnData { m_prefab = fish };
            try
            {
                var near = new Vector3(100f, 0f, 100f);
                var far = new Vector3(8000f, 0f, 8000f);
                Assert.True(ss.IsSpawnPointGood(sd, ref near));
                Assert.False(ss.IsSpawnPointGood(sd, ref far));
                Assert.True(Logged("[FishEdge] fish spawns stop 10500 m from the centre"));
                FishWorldEdge.Enabled.Value = false;
                Assert.True(ss.IsSpawnPointGood(sd, ref far));
            }
            finally
            {
                FishWorldEdge.Enabled.Value = true;
                Gone(ss);
                Object.DestroyImmediate(fish);
            }
        }

        // J064: a love potion on the local player raises the chance and min level of its target's spawns nearby; off, nothing spawns.
        [Fact]
        public void J064_LovePotionRaisesSpawns()
        {
            var bird = new GameObject("t3_lovebird");
            var ss = new GameObject("t3_lovespawns").AddComponent<SpawnSystem>();
            var sd = new SpawnSystem.SpawnData { m_prefab = bird, m_spawnChance = 0f, m_maxSpawned = 1 };
            var se = new SE_Stats { name = "t3_love", m_name = "t3_love", m_pheromoneTarget = bird, m_pheromoneSpawnChanceOverride = 100f, m_pheromoneSpawnMinLevel = 3, m_pheromoneLevelUpMultiplier = 2f };
            SEMan seman = Player.m_localPlayer.GetSEMan();
            Func<int> spawned = () => Object.FindObjectsOfType<GameObject>().Count(g => g.name.StartsWith("t3_lovebird("));
            try
            {
                seman.AddStatusEffect(se);
                Assert.Equal(se.NameHash(), Player.m_localPlayer.m_nview.GetZDO().GetInt("fires_love_effect".GetStableHashCode()));
                LovePotionSpawns.Enabled.Value = false;
                ss.UpdateSpawnList(new List<SpawnSystem.SpawnData> { sd }, DateTime.Now, false, "b_");
                Assert.Equal(0, spawned());
                LovePotionSpawns.Enabled.Value = true;
                ss.UpdateSpawnList(new List<SpawnSystem.SpawnData> { sd }, DateTime.Now, false, "b_");
                Assert.Equal(1, spawned());
                Assert.Equal(0f, sd.m_spawnChance);
                Assert.Equal(1, sd.m_minLevel);
                Assert.True(Logged("love potion near a t3_lovebird spawn: min level 3, level-up chance x2"));
            }
            finally
            {
                LovePotionSpawns.Enabled.Value = true;
                seman.RemoveStatusEffect(se.NameHash());
                foreach (var g in Object.FindObjectsOfType<GameObject>().Where(g => g.name.StartsWith("t3_lovebird("))) Object.DestroyImmediate(g);
                Gone(ss);
                Object.DestroyImmediate(bird);
            }
        }

        // J058: an owned spawn system with no heightmap finds it again or skips its tick; a throw is logged with context and passed on.
        [Fact]
        public void J058_SpawnHeightmapGuard()
        {
            var go = new GameObject("t3_hmguard");
            go.transform.position = ZoneSystem.GetZonePos(new Vector2s(-70, 37));
            go.AddComponent<ZNetView>();
            var ss = go.AddComponent<SpawnSystem>();
            Heightmap hmap = null;
            try
            {
                ss.m_spawnList = null; // would throw if the tick ran
                ss.UpdateSpawning();
                Assert.True(Logged("spawn tick(s) skipped: the zone at"));
                hmap = new GameObject("t3_hmguard_hmap").AddComponent<Heightmap>();
                hmap.transform.position = go.transform.position;
                Assert.Throws<NullReferenceException>(() => ss.UpdateSpawning());
                Assert.Same(hmap, ss.m_heightmap);
                Assert.True(Logged("[Spawn] UpdateSpawning threw NullReferenceException"));
            }
            finally
            {
                Gone(ss, hmap);
            }
        }

        // J059: a location whose asset finished loading this frame may not spawn until the next frame.
        [Fact]
        public void J059_LocationSpawnWaitsAFrame()
        {
            var zs = ZoneSystem.instance;
            var loc = new ZoneSystem.ZoneLocation { m_prefab = new SoftReferenceableAssets.SoftReference<GameObject> { m_assetID = "t3_asset" } };
            new ZoneSystem.LocationPrefabLoadData { PrefabAssetID = "t3_asset", IsLoaded = true }.OnPrefabLoaded();
            Assert.False(zs.PokeCanSpawnLocation(loc));
            GameHost.Frames(1);
            Assert.True(zs.PokeCanSpawnLocation(loc));
            LocationLoadFrameHold.Enabled.Value = false;
            try
            {
                new ZoneSystem.LocationPrefabLoadData { PrefabAssetID = "t3_asset", IsLoaded = true }.OnPrefabLoaded();
                Assert.True(zs.PokeCanSpawnLocation(loc));
            }
            finally
            {
                LocationLoadFrameHold.Enabled.Value = true;
            }
        }

        // J067: a spawned location's switched-off parts are left out (off: kept); an expired zone with nothing in it unloads, an occupied one stays.
        [Fact]
        public void J067_DeadLocationChildrenAndZoneExpiry()
        {
            var zs = ZoneSystem.instance;
            var village = new GameObject("t3_village");
            new GameObject("t3_hut").transform.SetParent(village.transform);
            var ruin = new GameObject("t3_ruin");
            ruin.transform.SetParent(village.transform);
            ruin.SetActive(false);
            var loc = new ZoneSystem.ZoneLocation { m_prefab = new SoftReferenceableAssets.SoftReference<GameObject> { m_assetID = "t3_village", Asset = village } };
            GameObject a = zs.SpawnLocation(loc, new Vector3(-4800f, 0f, 2400f));
            LocationDeadChildren.Enabled.Value = false;
            GameObject b = zs.SpawnLocation(loc, new Vector3(-4800f, 0f, 2400f));
            LocationDeadChildren.Enabled.Value = true;
            var c = Creature(ZoneSystem.GetZonePos(new Vector2s(-76, 37)));
            try
            {
                GameHost.Frames(1);
                Assert.Equal(1, a.transform.childCount);
                Assert.Equal(2, b.transform.childCount);
                zs.m_zones[new Vector2s(-75, 37)] = new ZoneSystem.ZoneData { m_ttl = 100f };
                zs.m_zones[new Vector2s(-76, 37)] = new ZoneSystem.ZoneData { m_ttl = 100f };
                zs.UpdateTTL(0.02f);
                Assert.False(zs.m_zones.ContainsKey(new Vector2s(-75, 37)));
                Assert.True(zs.m_zones.ContainsKey(new Vector2s(-76, 37)));
            }
            finally
            {
                zs.m_zones.Remove(new Vector2s(-76, 37));
                Gone(c);
                Object.DestroyImmediate(a);
                Object.DestroyImmediate(b);
                Object.DestroyImmediate(village);
            }
        }

        // J072: with "Character Tick Sampler" on at the start, every 10 s one Debug line gives the character tick split and
        // the sleeping steps skipped.
        [Fact]
        public void J072_GroundCheckSamplerTallies()
        {
            var c = Creature(new Vector3(24f, 0f, 10f));
            try
            {
                c.m_baseAI.m_sleeping = true;
                GroundCheckReuse.SleepingSeen = GroundCheckReuse.SleepingSkipped = 0;
                Steps(c, 4);
                // The window ends now: the next frame's report covers these steps.
                typeof(GroundCheckReuse).GetField("s_next", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .SetValue(null, Time.realtimeSinceStartup);
                GameHost.Frames(1);
                Assert.Contains(Lines, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"tick sampler 10\.\d s: character ticks: owned [\d.]+ ms/s over [1-9]\d* calls .*; sleeping creatures: 3 of 4 step\(s\) skipped"));
            }
            finally
            {
                Gone(c);
            }
        }

        // A tail whose one segment hangs behind it; its awake runs after the water flag is set, as a prefab's does.
        private static Tail MakeTail(Vector3 at, bool surface)
        {
            var go = new GameObject("t3_tail");
            go.SetActive(false);
            go.transform.position = at;
            var tail = go.AddComponent<Tail>();
            tail.m_waterSurfaceCheck = surface;
            tail.m_gravity = 0f;
            tail.m_segments.Add(new Tail.TailSegment { m_pos = at });
            go.SetActive(true);
            return tail;
        }

        // J076: a body chain pulls by frame time: at 10 fps as far as six 60 fps frames, not one.
        [Fact]
        public void J076_BodyChainSteadyAtLowFrameRate()
        {
            var tail = MakeTail(new Vector3(0f, 100f, 0f), false);
            try
            {
                tail.m_segments[0].m_pos = new Vector3(-10f, 100f, 0f);
                tail.CustomLateUpdate(0.1f);
                Assert.Equal(-10f * Mathf.Pow(0.9f, 6f), tail.m_segments[0].m_pos.x, 3);
                Assert.True(Logged("steady body chains: creature body chains pull back by frame time"));
                TailFrameRate.Enabled.Value = false;
                tail.m_segments[0].m_pos = new Vector3(-10f, 100f, 0f);
                tail.CustomLateUpdate(0.1f);
                Assert.Equal(-9f, tail.m_segments[0].m_pos.x, 3);
            }
            finally
            {
                TailFrameRate.Enabled.Value = true;
                Gone(tail);
            }
        }

        // J077: a body chain under water rises instead of sinking (off: sinks), its in-water step capped at 1/60 s; above water the game's fall stands.
        [Fact]
        public void J077_BodyChainFloatsInWater()
        {
            var under = MakeTail(new Vector3(0f, 10f, 0f), true);
            var above = MakeTail(new Vector3(0f, 100f, 0f), true);
            TailBuoyancy.Enabled.Value = false;
            var sinks = MakeTail(new Vector3(0f, 10f, 0f), true);
            TailBuoyancy.Enabled.Value = true;
            try
            {
                under.CustomLateUpdate(0.1f);
                sinks.CustomLateUpdate(0.02f);
                Assert.Equal(10f + (1f - Mathf.Pow(0.9f, 6f)) / 60f, under.m_segments[0].m_pos.y, 4);
                Assert.True(sinks.m_segments[0].m_pos.y < 10f);
                Assert.True(Logged("body chains float in water: 't3_tail'"));
                above.m_gravity = 1f;
                above.CustomLateUpdate(0.1f);
                Assert.Equal(100f - 0.1f, above.m_segments[0].m_pos.y, 4);
            }
            finally
            {
                Gone(under, above, sinks);
            }
        }

        // J078: breeding on a creature that cannot be tamed stops (Info per prefab); a tameable one is found and goes on.
        [Fact]
        public void J078_NoBreedingErrorForUntameable()
        {
            var wild = new GameObject("t3_breeder(Clone)").AddComponent<Procreation>();
            var tame = new GameObject("t3_pet").AddComponent<Procreation>();
            Tameable t = tame.gameObject.AddComponent<Tameable>();
            try
            {
                wild.Procreate();
                tame.Procreate();
                Assert.True(Logged("t3_breeder has breeding but cannot be tamed"));
                Assert.Same(t, tame.m_tameable);
            }
            finally
            {
                Gone(wild, tame);
            }
        }

        // J079: standing still on ice (a near-zero slide) keeps the facing instead of looking along a zero vector; off, the game's look.
        [Fact]
        public void J079_NoLookRotationStandingOnIce()
        {
            var c = Creature(new Vector3(26f, 0f, 10f));
            try
            {
                c.m_currentVel = new Vector3(0.0001f, 0f, 0f);
                VppParityA.IceStandStill.Value = true;
                c.UpdateWalking(0.02f);
                Assert.Equal(Quaternion.identity, c.transform.rotation);
                VppParityA.IceStandStill.Value = false;
                c.UpdateWalking(0.02f);
                Assert.NotEqual(Quaternion.identity, c.transform.rotation);
            }
            finally
            {
                VppParityA.IceStandStill.Value = false;
                Gone(c);
            }
        }

        // J081: every character's step moves its own transform, with the memo switching between characters; one
        // character's repeated steps look its transform up fewer times with the memo on than off.
        [Fact]
        public void J081_TransformMemoSameMovement()
        {
            var a = Creature(new Vector3(28f, 0f, 10f));
            var b = Creature(new Vector3(30f, 0f, 10f));
            try
            {
                a.m_currentVel = Vector3.right;
                b.m_currentVel = Vector3.forward;
                a.UpdateWalking(0.02f);
                b.UpdateWalking(0.02f);
                a.UpdateWalking(0.02f);
                Assert.Equal(Quaternion.LookRotation(Vector3.right), a.transform.rotation);
                Assert.Equal(Quaternion.LookRotation(Vector3.forward), b.transform.rotation);
                Assert.True(Logged("Character Transform Memo: 1 read(s) in Character.UpdateWalking"));
                var lookup = HarmonyLib.AccessTools.PropertyGetter(typeof(Component), nameof(Component.transform));
                Action steps = () => { a.UpdateWalking(0.02f); a.UpdateWalking(0.02f); a.UpdateWalking(0.02f); };
                int on = Watch(lookup, nameof(SeenLookup), steps).Count;
                CharacterStepCaches.TransformMemo.Value = false;
                Assert.True(on < Watch(lookup, nameof(SeenLookup), steps).Count);
            }
            finally
            {
                CharacterStepCaches.TransformMemo.Value = true;
                Gone(a, b);
            }
        }

        // J083: a character someone else owns re-sends no unchanged animator value; off, every value is written again.
        [Fact]
        public void J083_SyncedAnimatorSkipsUnchanged()
        {
            var go = new GameObject("t3_anim");
            var z = go.AddComponent<ZSyncAnimation>();
            z.m_nview = go.AddComponent<ZNetView>();
            z.m_nview.GetZDO().SetOwner(999L);
            z.m_animator = go.AddComponent<Animator>();
            int hash = ZSyncAnimation.GetHash("t3b");
            z.m_syncBools.Add("t3b");
            z.m_boolHashes = new[] { hash };
            z.m_boolDefaults = new[] { false };
            try
            {
                z.SyncParameters();
                long skipped = Tally(typeof(SyncedAnimatorCache), "s_skipped");
                z.SyncParameters();
                Assert.True(Tally(typeof(SyncedAnimatorCache), "s_skipped") > skipped);
                Assert.True(Logged("Skip Unchanged Synced Animator Values on"));
                // A value that changes on the ZDO is still written.
                z.m_nview.GetZDO().Set(hash, true);
                z.SyncParameters();
                Assert.True(z.m_animator.GetBool(hash));
                SyncedAnimatorCache.Enabled.Value = false;
                skipped = Tally(typeof(SyncedAnimatorCache), "s_skipped");
                z.SyncParameters();
                Assert.Equal(skipped, Tally(typeof(SyncedAnimatorCache), "s_skipped"));
            }
            finally
            {
                SyncedAnimatorCache.Enabled.Value = true;
                ZNetScene.instance.Destroy(go);
            }
        }

        // A game method whose arguments the stand-in drops is watched by a recording postfix while `call` runs.
        private static readonly List<object> s_seen = new List<object>();
        private static void SeenVisible(bool visible) => s_seen.Add(visible);
        private static void SeenDt(float dt) => s_seen.Add(dt);
        private static void SeenSkill(Skills.SkillType skill, float factor) => s_seen.Add(skill);
        private static void SeenFloat(float value) => s_seen.Add(value);
        private static void SeenLookup() => s_seen.Add(null);
        private static void SlowSpawn() => System.Threading.Thread.Sleep(6);
        private static void SlowRoom() => System.Threading.Thread.Sleep(4);
        private static void SlowCreate() => System.Threading.Thread.Sleep(3);

        private static List<object> Watch(System.Reflection.MethodBase method, string recorder, Action call)
        {
            var h = new HarmonyLib.Harmony("t3.watch");
            h.Patch(method, postfix: new HarmonyLib.HarmonyMethod(typeof(ZonesCreaturesTests), recorder));
            s_seen.Clear();
            try
            {
                call();
                return new List<object>(s_seen);
            }
            finally
            {
                h.Unpatch(method, HarmonyLib.HarmonyPatchType.Postfix, "t3.watch");
            }
        }

        // J080: a fish and a sea creature someone else runs, unmoved for 3 s above the water, are hidden; off, shown.
        [Fact]
        public void J080_StuckFishAndSeaCreatureHidden()
        {
            var fish = new GameObject("t3_fish_stuck");
            fish.transform.position = new Vector3(40f, 100f, 10f);
            fish.AddComponent<ZNetView>().GetZDO().SetOwner(999L);
            Fish f = fish.AddComponent<Fish>();
            var serpent = Creature(new Vector3(42f, 100f, 10f));
            serpent.m_nview.GetZDO().SetOwner(999L);
            var ai = (MonsterAI)serpent.m_baseAI;
            ai.m_avoidLand = true;
            ai.m_avoidWater = false;
            serpent.m_liquidLevel = 30f;
            var fishVisible = HarmonyLib.AccessTools.Method(typeof(Fish), nameof(Fish.SetVisible));
            var charVisible = HarmonyLib.AccessTools.Method(typeof(Character), nameof(Character.SetVisible));
            try
            {
                VppParityA.StuckFish.Value = VppParityA.StuckSeaCreatures.Value = true;
                f.SetVisible(true);
                serpent.SetVisible(true);
                GameHost.Frames(151);
                Assert.Equal(new object[] { false }, Watch(fishVisible, nameof(SeenVisible), () => f.SetVisible(true)));
                Assert.Equal(new object[] { false }, Watch(charVisible, nameof(SeenVisible), () => serpent.SetVisible(true)));
                VppParityA.StuckFish.Value = VppParityA.StuckSeaCreatures.Value = false;
                Assert.Equal(new object[] { true }, Watch(fishVisible, nameof(SeenVisible), () => f.SetVisible(true)));
                Assert.Equal(new object[] { true }, Watch(charVisible, nameof(SeenVisible), () => serpent.SetVisible(true)));
            }
            finally
            {
                VppParityA.StuckFish.Value = VppParityA.StuckSeaCreatures.Value = false;
                Gone(f, serpent);
            }
        }

        // J084: a shield worn by a creature but cast by the local player raises the caster's skill when it breaks.
        [Fact]
        public void J084_ShieldBreakCreditsCaster()
        {
            var wearer = Creature(new Vector3(44f, 0f, 10f));
            var shield = new SE_Shield { name = "t3_shield", m_levelUpSkillOnBreak = (Skills.SkillType)11, m_damage = 10f, m_character = wearer };
            var raise = HarmonyLib.AccessTools.Method(typeof(Skills), nameof(Skills.RaiseSkill));
            try
            {
                shield.SetAttacker(Player.m_localPlayer);
                bool done = false;
                Assert.Equal(new object[] { (Skills.SkillType)11 }, Watch(raise, nameof(SeenSkill), () => done = shield.IsDone()));
                Assert.True(done);
                GameplayFixes0101.ShieldCredit.Value = false;
                Assert.Empty(Watch(raise, nameof(SeenSkill), () => shield.IsDone()));
            }
            finally
            {
                GameplayFixes0101.ShieldCredit.Value = true;
                Gone(wearer);
            }
        }

        // J085: the chop and pickaxe parts of a hit do not drain a shield; off, they do.
        [Fact]
        public void J085_ToolsDontDamageShields()
        {
            var wearer = Creature(new Vector3(46f, 0f, 10f));
            var shield = new SE_Shield { name = "t3_shield2", m_character = wearer };
            try
            {
                shield.OnDamaged(new HitData { m_damage = { m_chop = 10f, m_pickaxe = 5f } }, null);
                Assert.Equal(0f, shield.m_damage);
                GameplayFixes0101.ShieldTools.Value = false;
                shield.OnDamaged(new HitData { m_damage = { m_chop = 10f, m_pickaxe = 5f } }, null);
                Assert.Equal(15f, shield.m_damage);
            }
            finally
            {
                GameplayFixes0101.ShieldTools.Value = true;
                Gone(wearer);
            }
        }

        // J087: a server's time skip advances by the real seconds between calls, not the frame's dt; off, by the frame's dt.
        [Fact]
        public void J087_SleepSkipUsesRealSeconds()
        {
            var env = EnvMan.instance;
            var skip = HarmonyLib.AccessTools.Method(typeof(EnvMan), nameof(EnvMan.UpdateTimeSkip));
            try
            {
                env.m_skipTime = true;
                env.UpdateTimeSkip(0.001f);
                System.Threading.Thread.Sleep(60);
                float dt = (float)Watch(skip, nameof(SeenDt), () => env.UpdateTimeSkip(0.001f)).Single();
                Assert.True(dt >= 0.05f, "dt " + dt);
                MovedFromFgn.FixSlowSleep.Value = false;
                Assert.Equal(new object[] { 0.001f }, Watch(skip, nameof(SeenDt), () => env.UpdateTimeSkip(0.001f)));
            }
            finally
            {
                MovedFromFgn.FixSlowSleep.Value = true;
                env.m_skipTime = false;
                env.UpdateTimeSkip(0.001f);
            }
        }

        // J060: once a frame's location spawns used up the 4 ms budget, the next proxy location waits for a later frame; off, none waits.
        [Fact]
        public void J060_LocationSpawnsSpreadByBudget()
        {
            var zs = ZoneSystem.instance;
            var spawn = HarmonyLib.AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.SpawnProxyLocation));
            var h = new HarmonyLib.Harmony("t3.slow");
            h.Patch(spawn, prefix: new HarmonyLib.HarmonyMethod(typeof(ZonesCreaturesTests), nameof(SlowSpawn)));
            try
            {
                GameHost.Frames(1);
                Assert.False(zs.ShouldDelayProxyLocationSpawning());
                zs.SpawnProxyLocation(null, Vector3.zero);
                Assert.True(zs.ShouldDelayProxyLocationSpawning());
                GameHost.Frames(1);
                Assert.False(zs.ShouldDelayProxyLocationSpawning());
                LocationSpawnBudget.Enabled.Value = false;
                zs.SpawnProxyLocation(null, Vector3.zero);
                Assert.False(zs.ShouldDelayProxyLocationSpawning());
            }
            finally
            {
                LocationSpawnBudget.Enabled.Value = true;
                h.Unpatch(spawn, HarmonyLib.HarmonyPatchType.Prefix, "t3.slow");
            }
        }

        // J082: an owned creature's unchanged ground tilt is not written to its animator again; off, every step writes it.
        [Fact]
        public void J082_OwnerAnimatorTiltMemo()
        {
            var c = Creature(new Vector3(48f, 0f, 10f));
            c.m_animator = c.gameObject.AddComponent<Animator>();
            var setFloat = HarmonyLib.AccessTools.Method(typeof(Animator), nameof(Animator.SetFloat), new[] { typeof(int), typeof(float) });
            try
            {
                Assert.Single(Watch(setFloat, nameof(SeenFloat), () => { c.UpdateGroundTilt(0.02f); c.UpdateGroundTilt(0.02f); }));
                CharacterStepCaches.AnimatorMemo.Value = false;
                Assert.Equal(2, Watch(setFloat, nameof(SeenFloat), () => { c.UpdateGroundTilt(0.02f); c.UpdateGroundTilt(0.02f); }).Count);
            }
            finally
            {
                CharacterStepCaches.AnimatorMemo.Value = true;
                Gone(c);
            }
        }

        // J088: a creature's food search asks physics through the reusable buffer; off, through the allocating query.
        [Fact]
        public void J088_FightQueriesWithoutGarbage()
        {
            var c = Creature(new Vector3(50f, 0f, 10f));
            var ai = (MonsterAI)c.m_baseAI;
            try
            {
                ai.FindClosestConsumableItem(10f); // the first may close the 30 s count window
                long served = Tally(typeof(FightFrame), "c_castServed");
                Assert.Null(ai.FindClosestConsumableItem(10f));
                Assert.Equal(served + 1, Tally(typeof(FightFrame), "c_castServed"));
                Assert.True(Logged("fight physics queries without garbage: on"));
                FightFrame.FightCastsNoGarbage.Value = false;
                ai.FindClosestConsumableItem(10f);
                Assert.Equal(served + 1, Tally(typeof(FightFrame), "c_castServed"));
            }
            finally
            {
                FightFrame.FightCastsNoGarbage.Value = true;
                Gone(c);
            }
        }

        // J061: while the player is outside, a dungeon interior's objects (at interior height) stay uncreated; off, they are created.
        [Fact]
        public void J061_DungeonInteriorHeldWhileOutside()
        {
            int boar = "Boar".GetStableHashCode();
            ZDO inside = ZDOMan.instance.CreateNewZDO(new Vector3(5000f, 3500f, 5000f), boar);
            ZDO outside = ZDOMan.instance.CreateNewZDO(new Vector3(5000f, 0f, 5000f), boar);
            var scene = ZNetScene.instance;
            try
            {
                scene.CreateObjects(new List<ZDO> { inside, outside }, new List<ZDO>());
                Assert.False(inside.Created);
                Assert.True(outside.Created);
                DungeonInteriorHold.On.Value = false;
                scene.CreateObjects(new List<ZDO> { inside, outside }, new List<ZDO>());
                Assert.True(inside.Created);
            }
            finally
            {
                DungeonInteriorHold.On.Value = true;
                foreach (ZDO z in new[] { inside, outside })
                {
                    ZNetView v = scene.FindInstance(z);
                    if (v != null) scene.Destroy(v.gameObject);
                    else if (z.IsValid()) ZDOMan.instance.DestroyZDO(z);
                }
                GameHost.Frames(1);
            }
        }

        // J062: a dungeon's rooms go in over frames (a known-heavy room gets a frame of its own); a second spawn meanwhile is refused.
        [Fact]
        public void J062_DungeonRoomsPlacedOverFrames()
        {
            var room = new GameObject("t3_room");
            var data = new DungeonDB.RoomData { m_prefab = new SoftReferenceableAssets.SoftReference<GameObject> { m_assetID = "t3_room", Asset = room } };
            var gen = new GameObject("t3_dungeon").AddComponent<DungeonGenerator>();
            gen.m_loadedRooms = Enumerable.Range(0, 3).Select(i => new DungeonGenerator.RoomPlacement { m_roomData = data }).ToArray();
            var place = HarmonyLib.AccessTools.Method(typeof(DungeonGenerator), nameof(DungeonGenerator.PlaceRoom));
            var h = new HarmonyLib.Harmony("t3.slow");
            h.Patch(place, prefix: new HarmonyLib.HarmonyMethod(typeof(ZonesCreaturesTests), nameof(SlowRoom)));
            try
            {
                gen.Spawn();
                Assert.NotNull(gen.m_loadedRooms);
                gen.Spawn();
                Assert.True(Logged("asked to spawn again while its rooms are still going in: refused"));
                GameHost.Frames(4);
                Assert.Null(gen.m_loadedRooms);
                Assert.True(Logged("(id " + gen.GetInstanceID() + "): 3 room(s) over 3 frame(s)"));
            }
            finally
            {
                h.Unpatch(place, HarmonyLib.HarmonyPatchType.Prefix, "t3.slow");
                Gone(gen);
                Object.DestroyImmediate(room);
            }
        }

        // J067: distant objects are created within a per-frame budget (the first always goes, the rest wait a frame); off, all at once.
        [Fact]
        public void J067_DistantObjectsSpreadByBudget()
        {
            var scene = ZNetScene.instance;
            var zdos = Enumerable.Range(0, 3).Select(i => ZDOMan.instance.CreateNewZDO(new Vector3(6000f + i, 0f, 6000f), "Boar".GetStableHashCode())).ToList();
            var create = HarmonyLib.AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.CreateObject), new[] { typeof(ZDO) });
            var h = new HarmonyLib.Harmony("t3.slow");
            h.Patch(create, prefix: new HarmonyLib.HarmonyMethod(typeof(ZonesCreaturesTests), nameof(SlowCreate)));
            try
            {
                GameHost.Frames(1);
                scene.CreateObjects(new List<ZDO>(), zdos);
                Assert.Equal(1, zdos.Count(z => z.Created));
                DistantRingBudget.Enabled.Value = false;
                GameHost.Frames(1);
                scene.CreateObjects(new List<ZDO>(), zdos);
                Assert.Equal(3, zdos.Count(z => z.Created));
            }
            finally
            {
                DistantRingBudget.Enabled.Value = true;
                h.Unpatch(create, HarmonyLib.HarmonyPatchType.Prefix, "t3.slow");
                foreach (ZDO z in zdos)
                {
                    ZNetView v = scene.FindInstance(z);
                    if (v != null) scene.Destroy(v.gameObject);
                    else if (z.IsValid()) ZDOMan.instance.DestroyZDO(z);
                }
                GameHost.Frames(1);
            }
        }
    }
}
