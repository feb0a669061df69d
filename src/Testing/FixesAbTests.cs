/*
 * Provides in-game console commands that run A/B checks of the fixes: each test switches a fix's
 * config flag off (A) and on (B), or runs a control case, recreates the situation the fix handles,
 * and logs a verdict per step. Terminal.InitTerminal's postfix registers the commands, and each
 * command starts a Run coroutine on a persistent Host object. Run.Drive steps the test body,
 * flattening nested enumerators and catching exceptions, and the static Busy flag allows only one
 * test at a time. Tests register spawned objects and undo actions on the Run, which removes the
 * objects and replays the undo actions newest-first when the test ends, fails or is stopped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using OblaLin.Fixes;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Testing
{
    // One-off A/B tests for the integrity pass (banner "[OblaLin] [F5 test] A/B: <what>"):
    //   ff_effect_area_stale_test      EffectAreaStaleCharacters - A keeps a destroyed Boar in
    //                                  m_collidedWithCharacter (what the game produces, and what
    //                                  throws NullReferenceException every fixed update), B drops it
    //                                  while ticking
    //   ff_stale_instance_unregister_test  StaleInstanceUnregister - A leaves a destroyed chest view registered,
    //                                  B recreates the game object
    //   ff_love_potion_stars_test      LovePotionSpawns - A spawns the potion's target below its
    //                                  min level, B honours it (control: the same spawns without
    //                                  the potion)
    //   ff_love_potion_spawns_test     LovePotionSpawns - UpdateSpawnList x200: A the vanilla
    //                                  chance, B the potion's raised chance within its max-instance cap
    //   ff_settings_window_unsubscribe_test  SettingsWindowUnsubscribe - A leaves the graphics handler subscribed while the
    //                                  window is destroyed without Close, B unsubscribes
    //   ff_looping_sound_restart_test  LoopingSoundRestart - campfire burns out and relights; A
    //                                  lists its loop again every time, B once
    //   ff_station_refund_fuelmod_test StationRefund - a rejected AddOre drops the
    //                                  resource back (control), nothing with a fuel-mod plugin
    [HarmonyPatch]
    internal static class FixesAbTests
    {
        /// <summary>
        /// Prefix used in every command's help text so all these tests can be found by one search
        /// in the console help.
        /// </summary>
        internal const string Marker = "[F5 test]";
        /// <summary>
        /// Set by the first InitTerminal postfix so that a later call to InitTerminal does not add
        /// the commands a second time.
        /// </summary>
        static bool s_registered;
        /// <summary>
        /// Number of UpdateSpawnList calls per pass in the spawn-chance test and in its control
        /// pass; the cap check uses CapCalls instead.
        /// </summary>
        const int SpawnCalls = 200;
        const int CapCalls = 60;
        /// <summary>
        /// Every pass of the spawn-chance test reseeds UnityEngine.Random with this value, so
        /// passes that differ only in the guard or the potion see the same rolls.
        /// </summary>
        const int Seed = 1234;

        /// <summary>
        /// Holds the test coroutines on a GameObject marked DontDestroyOnLoad, so a run keeps going
        /// across a scene load.
        /// </summary>
        sealed class Host : MonoBehaviour
        {
            static Host s_host;

            internal static Host Get()
            {
                // Unity's overloaded null check also treats a destroyed host as null, so a lost
                // host is replaced by a new one instead of being reused.
                if (s_host != null) return s_host;
                GameObject go = new GameObject("OblaLin_AbTests");
                DontDestroyOnLoad(go);
                return s_host = go.AddComponent<Host>();
            }
        }

        // ---------------------------------------------------------------
        // console commands
        // ---------------------------------------------------------------

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        [HarmonyPostfix]
        static void Register()
        {
            // Each entry pairs a console command with the log tag its Run prints and the test body
            // that Drive steps.
            if (s_registered) return;
            s_registered = true;
            Add("ff_effect_area_stale_test", "FfEffectAreaTest", "effect area keeps a destroyed creature (A) / drops it (B)", EffectAreaTest);
            Add("ff_stale_instance_unregister_test", "FfStaleInstanceTest", "chest view Object.Destroy'd stays registered (A) / is recreated (B)", StaleInstance);
            Add("ff_love_potion_stars_test", "FfLovePotionTest", "love-potion spawns ignore the min level (A) / honour it (B), no-SE control", LovePotion);
            Add("ff_love_potion_spawns_test", "FfLovePotionSpawnsTest",
                "UpdateSpawnList x200 with the potion: vanilla chance/cap (A) / the potion's raised chance within its max-instance cap (B)",
                LovePotionSpawnCount);
            Add("ff_settings_window_unsubscribe_test", "FfSettingsWindowTest", "settings destroyed without close keeps its graphics handler (A) / drops it (B)", SettingsWindow);
            Add("ff_looping_sound_restart_test", "FfLoopingSoundTest", "campfire out/relit x5 lists its loop many times (A) / once (B)", LoopingSound);
            Add("ff_station_refund_fuelmod_test", "FfStationRefundTest", "rejected AddOre drops one back (control) / nothing with a fuel mod loaded", StationRefundTest);
        }

        static void Add(string cmd, string tag, string what, Func<Run, IEnumerator> body)
        {
            // Passing "stop" only sets the shared StopAll flag, which Drive reads before every
            // step; any other argument starts the test unless a run is already in progress.
            new Terminal.ConsoleCommand(cmd,
                "[OblaLin] " + Marker + " A/B: " + what + ". 'stop' ends it.",
                args =>
                {
                    if (args.Args.Length > 1 && args.Args[1].Equals("stop", StringComparison.OrdinalIgnoreCase))
                    {
                        Run.StopAll = true;
                        return;
                    }
                    // Busy is static and shared by every command, so two tests never run at once
                    // and never toggle the same switches at the same time.
                    if (Run.Busy)
                    {
                        args.Context?.AddString("[" + tag + "] a OblaLin A/B test is already running");
                        return;
                    }
                    Host.Get().StartCoroutine(new Run(tag).Drive(body));
                }, true);
        }

        // ---------------------------------------------------------------
        // helpers
        // ---------------------------------------------------------------

        static IEnumerator Frames(int n)
        {
            // Each null is handed back to Unity through Drive, so the caller waits n frames; n of
            // zero or less returns at once.
            for (int i = 0; i < n; i++)
                yield return null;
        }

        /// <summary>
        /// Returns the point the given distance in front of the local player, moved to the solid
        /// ground height plus 0.2 m. If no ground is found the player's own height is kept. Callers
        /// must have passed Ready, because the player is not checked for null here.
        /// </summary>
        static Vector3 Ahead(float metres)
        {
            Player player = Player.m_localPlayer;
            Vector3 at = player.transform.position + player.transform.forward * metres;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float h))
                at.y = h + 0.2f;
            return at;
        }

        static GameObject SpawnPrefab(Run run, string name, Vector3 at)
        {
            // Returns null when there is no ZNetScene or the name is not a registered prefab;
            // callers treat null as "nothing compared".
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            // Registering the instance here means Drive removes it at the end even if the test
            // stops early.
            run.Spawned.Add(go);
            return go;
        }

        /// <summary>
        /// Outside a world, starts a one-step run and records that step as a FAIL, so the command
        /// still ends with a FAIL verdict instead of throwing on a null player.
        /// </summary>
        static bool Ready(Run run)
        {
            if (Player.m_localPlayer != null && ZNetScene.instance != null && ZNet.instance != null) return true;
            run.Begin(1, 0);
            run.Step("in_game", false, "no local player / ZNetScene: run it in a world");
            return false;
        }

        // ---------------------------------------------------------------
        // test 1 - EffectAreaStaleCharacters
        // ---------------------------------------------------------------

        static IEnumerator EffectAreaTest(Run run)
        {
            // Two passes on one run: A with the EffectAreaStaleCharacters switch off, then B with
            // it on. Each pass builds its own heat area and Boar. Protect turns on god and ghost
            // mode for the tester and undoes them when the run ends.
            if (!Ready(run)) yield break;
            run.Begin(2, 10);
            run.Protect();

            foreach (bool on in new[] { false, true })
            {
                run.Set(EffectAreaStaleCharacters.Enabled, on);

                // inactive, so the game's Awake never registers it
                GameObject areaGo = new GameObject("OblaLin_AbTest_EffectArea");
                areaGo.SetActive(false);
                areaGo.transform.position = Ahead(6f);
                // Added while the object is inactive, so Unity holds back Awake until activation,
                // and the area is never activated here.
                EffectArea area = areaGo.AddComponent<EffectArea>();
                area.m_type = EffectArea.Type.Heat;
                area.m_isHeatType = true;
                run.Spawned.Add(areaGo);

                // a creature, destroyed before the effect area ticks
                GameObject beastGo = SpawnPrefab(run, "Boar", areaGo.transform.position);
                Character beast = beastGo != null ? beastGo.GetComponent<Character>() : null;
                // The Boar's object stays in Spawned even when it has no Character component, so
                // it is still cleaned up.
                if (beast == null)
                {
                    run.Step(on ? "B_guard_on" : "A_guard_off", false, "no Boar prefab/Character - nothing compared");
                    continue;
                }
                // The list entry and m_collisions = 1 are set by hand to mimic an area that has
                // seen the creature. The creature is then destroyed through Run.Remove, and after
                // two frames its reference compares equal to null.
                area.m_collidedWithCharacter.Add(beast);
                area.m_collisions = 1;
                Run.Remove(beastGo);
                yield return Frames(2);

                // Should be 1: the destroyed Boar now counts as null. Any other value means the
                // forced state was lost, and the pass is reported as a FAIL with nothing compared.
                int before = area.m_collidedWithCharacter.Count(x => x == null);
                string thrown = "no";
                // Three ticks, each in its own try, so an exception in one tick does not stop the
                // next. Only the type name of the last exception is kept for the log.
                for (int tick = 0; tick < 3; tick++)
                    try { area.CustomFixedUpdate(Time.fixedDeltaTime); } catch (Exception e) { thrown = e.GetType().Name; }
                int after = area.m_collidedWithCharacter.Count(x => x == null);
                string d = $"destroyed boar in list before tick {before}, after 3 ticks {after} (exception: {thrown})";
                // the loop has to run to show the exception, so compare lists after ticking
                if (before != 1)
                    run.Step(on ? "B_guard_on" : "A_guard_off", false, $"forced state did not hold (stale entries before tick {before}) - nothing compared");
                else if (!on)
                    run.Step("A_guard_off", after >= 1, (after >= 1 ? "REPRODUCED: " : "did NOT reproduce: ") + d);
                else
                    run.Step("B_guard_on", after == 0, (after == 0 ? "fixed: " : "still stale: ") + d);

                // Emptied so that a stale entry from pass A cannot carry into pass B. The area
                // object itself is removed with the other spawned objects when the run ends.
                area.m_collidedWithCharacter.Clear();
                area.m_collisions = 0;
            }
        }

        // ---------------------------------------------------------------
        // test 2 - StaleInstanceUnregister
        // ---------------------------------------------------------------

        static IEnumerator StaleInstance(Run run)
        {
            // Two passes that each place a wooden chest, the B chest 3 m further ahead than the A
            // chest so the two do not overlap. Each pass destroys the chest with a plain Unity
            // Destroy, which bypasses Run.Remove's ZNetScene.Destroy path, and then watches
            // ZNetScene.m_instances for that chest's ZDO.
            if (!Ready(run)) yield break;
            run.Begin(2, 20);

            foreach (bool on in new[] { false, true })
            {
                string step = on ? "B_guard_on" : "A_guard_off";
                run.Set(StaleInstanceUnregister.Enabled, on);

                Vector3 at = Ahead(5f + (on ? 3f : 0f));
                GameObject go = SpawnPrefab(run, "piece_chest_wood", at);
                ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
                ZDO zdo = view != null ? view.GetZDO() : null;
                if (zdo == null)
                {
                    run.Step(step, false, "no chest view/ZDO - nothing compared");
                    continue;
                }
                // The scene's ZDO-to-view map. The test needs the chest to be in it before
                // destroying, or there is nothing to compare.
                var map = ZNetScene.instance.m_instances;
                if (!map.ContainsKey(zdo))
                {
                    run.Step(step, false, "chest never registered - nothing compared");
                    continue;
                }

                UnityEngine.Object.Destroy(go);
                yield return Frames(2);

                // True when the map still has an entry for the ZDO two frames after the destroy,
                // but that view now compares equal to null.
                bool staleNow = map.TryGetValue(zdo, out ZNetView afterDestroy) && afterDestroy == null;
                ZNetView fresh = null;
                // Polls in real time for up to 6 s, one frame at a time, for a live view
                // registered under the same ZDO; the first one found counts as the recreated
                // chest.
                float until = Time.realtimeSinceStartup + 6f;
                while (Time.realtimeSinceStartup < until)
                {
                    if (map.TryGetValue(zdo, out ZNetView v) && v != null) { fresh = v; break; }
                    yield return null;
                }
                bool areaReady = ZNetScene.instance.IsAreaReady(at);
                string d = $"right after destroy: map holds the dead view {staleNow}; 6 s later recreated {fresh != null}, IsAreaReady {areaReady}";

                // A passes only if the dead view is still mapped and nothing was recreated. B
                // passes only if the stale entry is already gone after two frames and a new view
                // appeared.
                if (!on)
                    run.Step(step, staleNow && fresh == null, (staleNow && fresh == null ? "REPRODUCED: " : "did NOT reproduce: ") + d);
                else
                    run.Step(step, !staleNow && fresh != null, (!staleNow && fresh != null ? "fixed: " : "not fixed: ") + d);

                // A recreated chest was not made by SpawnPrefab, so it is added to Spawned here to
                // be removed at the end.
                if (fresh != null)
                    run.Spawned.Add(fresh.gameObject);
                else
                {
                    // not recreated: drop the stale entry again so no later check sees it
                    map.Remove(zdo);
                    // Without a recreated chest, the map entry and its ZDO are dropped so that
                    // pass B and later code do not see this chest.
                    if (zdo.IsValid() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
                }
                fresh = null;
            }
        }

        // ---------------------------------------------------------------
        // test 3 - LovePotionSpawns
        // ---------------------------------------------------------------

        static IEnumerator LovePotion(Run run)
        {
            // Three passes: control (no potion, guard on), A (potion, guard off) and B (potion,
            // guard on). Each pass spawns the potion's target 20 times at levels 1 to 3 and counts
            // spawns below the potion's minimum level.
            if (!Ready(run)) yield break;
            run.Begin(3, 40);
            run.Protect();

            Player me = Player.m_localPlayer;
            // Chooses the stats effect whose pheromone target has the highest minimum spawn level
            // above 1, so the gap from the spawn data's levels 1 to 3 is as large as possible.
            SE_Stats potion = ObjectDB.instance?.m_StatusEffects.OfType<SE_Stats>()
                .Where(s => s.m_pheromoneTarget != null && s.m_pheromoneSpawnMinLevel > 1)
                .OrderByDescending(s => s.m_pheromoneSpawnMinLevel).FirstOrDefault();
            if (potion == null)
            {
                run.Step("control", false, "no status effect with a pheromone target and min level > 1 in ObjectDB - nothing compared");
                yield break;
            }
            int want = potion.m_pheromoneSpawnMinLevel;
            var target = potion.m_pheromoneTarget;
            run.Note($"effect {potion.name}: target {target.name}, min level {want}, level-up x{potion.m_pheromoneLevelUpMultiplier:0.##}");

            // The SpawnSystem is only used as the object that Spawn is called on. It is added
            // while its object is inactive, so Unity does not call its Awake.
            GameObject spawnerGo = new GameObject("OblaLin_AbTest_SpawnSystem");
            spawnerGo.SetActive(false);
            SpawnSystem spawner = spawnerGo.AddComponent<SpawnSystem>();
            run.Spawned.Add(spawnerGo);

            int seHash = potion.NameHash();
            // Undo actions run newest first, so the no-spawn flag is restored before the potion
            // effect is taken off the tester.
            run.OnEnd(() =>
            {
                if (me != null) me.GetSEMan().RemoveStatusEffect(seHash, true);
            });
            // The static no-spawn flag is cleared for the run and the saved value is put back at
            // the end, whatever happens to the passes.
            bool nospawn = SpawnSystem.m_nospawn;
            SpawnSystem.m_nospawn = false;
            run.OnEnd(() => SpawnSystem.m_nospawn = nospawn);

            foreach (var (step, addPotion, guard) in new[]
            {
                ("control", false, true),
                ("A_guard_off", true, false),
                ("B_guard_on", true, true)
            })
            {
                run.Set(LovePotionSpawns.Enabled, guard);
                // The control pass explicitly removes the effect in case the tester already
                // carried it. One frame is then yielded so the change is in place before spawning.
                if (addPotion)
                    me.GetSEMan().AddStatusEffect(seHash, true, 0, 0f, -1);
                else
                    me.GetSEMan().RemoveStatusEffect(seHash, true);
                yield return null;

                var levels = new List<int>();
                for (int i = 0; i < 20; i++)
                {
                    // Fixed levels 1 to 3 and a zero centre distance for level-ups. With a minimum
                    // of 3, for example, any spawn at level 1 or 2 counts as "below".
                    var data = new SpawnSystem.SpawnData { m_prefab = target, m_minLevel = 1, m_maxLevel = 3, m_levelUpMinCenterDistance = 0f,
                        m_huntPlayer = false, m_spawnAtDay = true, m_spawnAtNight = true };
                    // Snapshot of every character before the call. Anything new afterwards is
                    // taken to be the spawn, so a character that appears at the same moment from
                    // elsewhere would also be counted.
                    var before = new HashSet<Character>(Character.GetAllCharacters());
                    // spawn near us, not at the spawner's own position
                    spawner.Spawn(data, Ahead(15f) + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, UnityEngine.Random.Range(-4f, 4f)), false);
                    // ToList takes a copy first, because Run.Remove destroys objects while the
                    // loop runs.
                    foreach (var c in Character.GetAllCharacters().Where(x => x != null && !before.Contains(x)).ToList())
                    {
                        levels.Add(c.GetLevel());
                        Run.Remove(c.gameObject);
                    }
                    yield return null;
                }
                int below = levels.Count(l => l < want);
                string d = $"{levels.Count} spawn(s), levels [{string.Join(",", levels)}], below {want}: {below}";
                // With fewer than 10 of the 20 tries spawning, no verdict is given. The control
                // must show at least one low level, or else a B pass with none below would prove
                // nothing.
                if (levels.Count < 10)
                    run.Step(step, false, "too few spawns to judge - nothing compared: " + d);
                else if (step == "control")
                    run.Step(step, below > 0, (below > 0 ? "baseline (no effect) spawns below the potion level: " : "control spawns all high - cannot judge: ") + d);
                else if (!guard)
                    run.Step(step, below > 0, (below > 0 ? "REPRODUCED (potion ignored): " : "did NOT reproduce: ") + d);
                else
                    run.Step(step, below == 0, (below == 0 ? "fixed (min level honoured): " : "not fixed: ") + d);
            }
        }

        /// <summary>
        /// Matches a character to the potion's target by prefab name, so clones of the target count
        /// and other creatures do not.
        /// </summary>
        static bool IsTarget(Character c, GameObject target)
            => c != null && Utils.GetPrefabName(c.gameObject) == target.name;

        // ---------------------------------------------------------------
        // test 3b - LovePotionSpawns, spawn chance and instance cap through UpdateSpawnList
        // ---------------------------------------------------------------

        static IEnumerator LovePotionSpawnCount(Run run)
        {
            // Four steps: A_chance, B_chance, the B_cap check inside the B pass, and a final
            // control without the potion. All of them call UpdateSpawnList on a live zone
            // SpawnSystem with one forced spawn entry and count the target spawns.
            if (!Ready(run)) yield break;
            run.Begin(4, CapCalls);
            run.Protect();

            Player me = Player.m_localPlayer;
            // Chooses an effect with a chance or max-instance override, highest chance first.
            SE_Stats effect = ObjectDB.instance?.m_StatusEffects.OfType<SE_Stats>()
                .Where(s => s.m_pheromoneTarget != null && (s.m_pheromoneSpawnChanceOverride > 0f || s.m_pheromoneMaxInstanceOverride > 0))
                .OrderByDescending(s => s.m_pheromoneSpawnChanceOverride).FirstOrDefault();
            if (effect == null)
            {
                run.Step("A_chance", false, "no status effect with a pheromone spawn-chance / max-instance override - nothing compared");
                yield break;
            }
            var target = effect.m_pheromoneTarget;
            float potionChance = effect.m_pheromoneSpawnChanceOverride;
            int potionMax = effect.m_pheromoneMaxInstanceOverride;
            // the forced entry's chance: the potion's /4 (min 1), count cap vanilla
            float baseChance = potionChance > 0f ? Mathf.Max(1f, potionChance / 4f) : 25f;
            run.Note($"effect {effect.name}: target {target.name}, chance override {potionChance:0.#}, max override {potionMax}; forced entry chance {baseChance:0.#}, max {1}");
            // Nothing to measure when the potion neither beats the forced chance nor allows more
            // than one instance; for example, no chance override (forced 25) together with a max
            // of 0 or 1.
            if (potionChance <= baseChance && potionMax <= 1)
            {
                run.Step("A_chance", false, "the potion raises neither chance nor cap over the forced entry - nothing compared");
                yield break;
            }

            // a live zone SpawnSystem near the tester, so the spawn roll passes the ground/height checks like
            // in-world; the roll also needs altitude -10000..10000 and insidePlayerBase to pass every vanilla
            // check, so those match the forced entry
            Vector3 mePos = me.transform.position;
            // Nearest SpawnSystem with a valid network view and a heightmap. It must be within 132
            // m of the tester or the test gives up.
            SpawnSystem zone = UnityEngine.Object.FindObjectsOfType<SpawnSystem>()
                .Where(s => s != null && s.m_nview != null && s.m_nview.IsValid() && s.m_heightmap != null)
                .OrderBy(s => Vector3.Distance(s.transform.position, mePos)).FirstOrDefault();
            if (zone == null || Vector3.Distance(zone.transform.position, mePos) >= 132f)
            {
                run.Step("A_chance", false, "no live zone SpawnSystem within 132 m of the tester - nothing compared");
                yield break;
            }

            // Casting -1 to the biome and area enums sets every bit of both masks. Open altitude,
            // tilt, forest and time-of-day settings keep those rolls out of the way, and
            // maxSpawned = 1 is the vanilla cap that the potion should raise.
            var data = new SpawnSystem.SpawnData
            {
                m_name = "ffab_lovepotion",
                m_enabled = true,
                m_prefab = target,
                m_biome = (Heightmap.Biome)(-1),
                m_biomeArea = (Heightmap.BiomeArea)(-1),
                m_spawnChance = baseChance,
                m_maxSpawned = 1,
                m_spawnInterval = 1f,
                m_spawnDistance = 0f,
                m_groupSizeMin = 1,
                m_groupSizeMax = 1,
                m_groupRadius = 0f,
                m_minLevel = 1,
                m_maxLevel = 1,
                m_minAltitude = -10000f,
                m_maxAltitude = 10000f,
                m_minTilt = 0f,
                m_maxTilt = 90f,
                m_canSpawnCloseToPlayer = true,
                m_insidePlayerBase = true,
                m_inForest = true,
                m_outsideForest = true,
                m_spawnAtDay = true,
                m_spawnAtNight = true,
                m_huntPlayer = false,
            };
            var list = new List<SpawnSystem.SpawnData> { data };

            // the entry's spawn stamp on the zone, restored at the end
            int stamp = StringExtensionMethods.GetStableHashCode("ffab_" + target.name + "1");
            ZDO zoneZdo = zone.m_nview.GetZDO();
            long stampWas = zoneZdo.GetLong(stamp, 0L);
            run.OnEnd(() =>
            {
                if (zoneZdo != null && zoneZdo.IsValid()) zoneZdo.Set(stamp, stampWas);
            });

            // the tester carries the potion
            int seHash = effect.NameHash();
            // The effect stays on the tester for the A and B passes; potionActive in the loop
            // below only selects whether the cap check runs.
            me.GetSEMan().AddStatusEffect(seHash, true, 0, 0f, -1);
            run.OnEnd(() =>
            {
                if (me != null) me.GetSEMan().RemoveStatusEffect(seHash, true);
            });

            bool nospawn = SpawnSystem.m_nospawn;
            SpawnSystem.m_nospawn = false;
            run.OnEnd(() => SpawnSystem.m_nospawn = nospawn);

            // Saved before any InitState, so the game's random sequence continues afterwards as if
            // the test never ran.
            var rnd = UnityEngine.Random.state;
            run.OnEnd(() => UnityEngine.Random.state = rnd); // the call loops reseed the random state
            // The test keeps its own clock, starting at network time and moving one hour per call,
            // instead of waiting in real time.
            DateTime clock = ZNet.instance.GetTime();

            yield return null;
            // Checked after one frame so that an effect the game removes at once is caught before
            // 400 calls are spent.
            if (!me.GetSEMan().HaveStatusEffect(seHash))
            {
                run.Step("A_chance", false, "the potion effect did not stay on the tester - nothing compared");
                yield break;
            }

            // Keyed by the guard state: false holds the A count, which B and the final control are
            // compared against.
            var counts = new Dictionary<bool, int>();
            foreach (var (step, potionActive, guard) in new[]
            {
                ("A_chance", false, false),
                ("B_chance", true, true)
            })
            {
                run.Set(LovePotionSpawns.Enabled, guard);
                // Both passes start from the same seed, so with the same chance they would produce
                // the same count, and only the guard changes the result.
                UnityEngine.Random.InitState(Seed);
                int made = 0;
                for (int i = 0; i < SpawnCalls; i++)
                {
                    clock = clock.AddHours(1d); // lastSpawn advances with the clock, so every call rolls
                    var before = new HashSet<Character>(Character.GetAllCharacters());
                    // The static near-players list is reset to the tester alone before every call.
                    SpawnSystem.m_tempNearPlayers.Clear();
                    SpawnSystem.m_tempNearPlayers.Add(me);
                    zone.UpdateSpawnList(list, clock, false, "ffab_");
                    foreach (var c in Character.GetAllCharacters().Where(x => !before.Contains(x) && IsTarget(x, target)).ToList())
                    {
                        made++;
                        Run.Remove(c.gameObject);
                    }
                }
                counts[guard] = made;
                // Both passes share one SpawnData, so a guard that left its raised chance or cap
                // on the entry would make later passes differ; such leftovers are only logged, not
                // failed.
                if (data.m_spawnChance != baseChance || data.m_maxSpawned != 1)
                    run.Note($"entry not restored after the calls: chance {data.m_spawnChance}, max {data.m_maxSpawned}");
                switch (step)
                {
                    case "A_chance":
                        run.Step(step, made > 0, $"guard OFF: {made} {target.name} spawn(s) in {SpawnCalls} calls (vanilla chance {baseChance:0.#}, max {1})"
                            + (made > 0 ? "" : " - the forced entry never spawned, nothing compared"));
                        break;
                    case "B_chance":
                        // counts[false] exists here because the A pass always runs first. B passes
                        // only if A spawned something and B spawned strictly more.
                        run.Step(step, counts[false] > 0 && made > counts[false],
                            $"guard ON: {made} spawn(s) in {SpawnCalls} calls vs {counts[false]} with it OFF (same seed) - "
                            + (made > counts[false] ? "the potion raises spawns" : "NOT raised"));

                        if (potionActive)
                        {
                            // the cap: same seed, but keep what spawns, so the count shows whether it
                            // stays within the cap
                            yield return Frames(2); // the spawns removed above finish their destroy, so only living ones are counted
                            // Without a max-instance override the cap stays 1. With an override of
                            // 3, for example, at most three living targets may be near the zone at
                            // any time.
                            int cap = potionMax > 0 ? potionMax : 1;
                            // Spawns are kept this time, and added to Spawned as well as alive, so
                            // they are removed even if the run stops during the loop.
                            UnityEngine.Random.InitState(Seed);
                            var alive = new List<GameObject>();
                            int most = 0, madeCapped = 0;
                            for (int i = 0; i < CapCalls; i++)
                            {
                                clock = clock.AddHours(1d);
                                var before = new HashSet<Character>(Character.GetAllCharacters());
                                SpawnSystem.m_tempNearPlayers.Clear();
                                SpawnSystem.m_tempNearPlayers.Add(me);
                                zone.UpdateSpawnList(list, clock, false, "ffab_");
                                foreach (var c in Character.GetAllCharacters().Where(x => !before.Contains(x) && IsTarget(x, target)).ToList())
                                {
                                    madeCapped++;
                                    alive.Add(c.gameObject);
                                    run.Spawned.Add(c.gameObject);
                                }

                                // Destroyed spawns drop out of the list. The number that is
                                // checked against the cap is the count of every target within 200
                                // m of the zone, which also includes targets this test did not
                                // spawn.
                                alive.RemoveAll(g => g == null);
                                int nearby = Character.GetAllCharacters().Count(c => IsTarget(c, target)
                                    && Vector3.Distance(c.transform.position, zone.transform.position) < 200f);
                                if (nearby > most) most = nearby;
                                // Yields one frame after every tenth call, after calls 10, 20 and
                                // so on, so destroys and registrations catch up without 60 calls
                                // in one frame.
                                if (i % 10 == 9) yield return null;
                            }
                            run.Step("B_cap", madeCapped > 0 && most <= cap,
                                $"guard ON, spawns kept: {madeCapped} made in {CapCalls} calls, most alive at once {most}, cap {cap}"
                                + (madeCapped > 0 ? "" : " - nothing spawned, nothing compared"));
                            // Removed right away and given two frames, so they do not add to the
                            // control count that follows.
                            foreach (var g in alive)
                                Run.Remove(g);
                            yield return Frames(2);
                        }
                        break;
                }
            }

            // the potion has to be what raised the count: control run, potion off, guard on, same seed
            SpawnSystem.m_tempNearPlayers.Clear();
            // The guard is still on from the B pass. Without the potion the forced entry should
            // behave as in A with the same seed; a different count means the guard changes spawns
            // even when no potion is active.
            me.GetSEMan().RemoveStatusEffect(seHash, true);
            yield return null;
            UnityEngine.Random.InitState(Seed);
            int control = 0;
            for (int i = 0; i < SpawnCalls; i++)
            {
                clock = clock.AddHours(1d);
                var before = new HashSet<Character>(Character.GetAllCharacters());
                SpawnSystem.m_tempNearPlayers.Clear();
                SpawnSystem.m_tempNearPlayers.Add(me);
                zone.UpdateSpawnList(list, clock, false, "ffab_");
                foreach (var c in Character.GetAllCharacters().Where(x => !before.Contains(x) && IsTarget(x, target)).ToList())
                {
                    control++;
                    Run.Remove(c.gameObject);
                }
            }
            SpawnSystem.m_tempNearPlayers.Clear();
            run.Step("control_no_potion", control == counts[false],
                $"guard ON, no potion: {control} spawn(s) in {SpawnCalls} calls; guard OFF with potion gave {counts[false]} (same seed: must match)");
        }

        // ---------------------------------------------------------------
        // test 4 - SettingsWindowUnsubscribe
        // ---------------------------------------------------------------

        static readonly System.Reflection.FieldInfo GfxEvent =
            AccessTools.Field(typeof(GraphicsSettingsManager), nameof(GraphicsSettingsManager.GraphicsSettingsChanged));

        /// <summary>
        /// Reads the static event's delegate field through reflection and keeps only the handlers
        /// whose target is a GraphicsSettings instance. Returns an empty list when the field is
        /// missing or has no subscribers.
        /// </summary>
        static List<Delegate> GfxHandlers()
        {
            var chain = GfxEvent?.GetValue(null) as Delegate;
            return chain == null
                ? new List<Delegate>()
                : chain.GetInvocationList().Where(h => h.Target is Valheim.SettingsGui.GraphicsSettings).ToList();
        }

        /// <summary>
        /// Two passes: each opens the settings window through the menu, finds the graphics handlers
        /// it added, destroys the window without closing it, and counts the handlers that survive.
        /// </summary>
        static IEnumerator SettingsWindow(Run run)
        {
            if (!Ready(run)) yield break;
            run.Begin(2, 15);
            // GfxEventInfo is declared further down but is a static field, so it is already set
            // when this runs; the test needs it to remove leftover handlers.
            if (Menu.instance == null || GfxEvent == null || GfxEventInfo == null)
            {
                run.Step("A_guard_off", false, "no Menu or no GraphicsSettingsChanged event - nothing compared");
                yield break;
            }

            foreach (bool on in new[] { false, true })
            {
                string step = on ? "B_guard_on" : "A_guard_off";
                run.Set(SettingsWindowUnsubscribe.Enabled, on);

                // Handlers that were already subscribed before the window opened are excluded, so
                // only the ones this window adds are tracked.
                var old = new HashSet<Delegate>(GfxHandlers());
                Menu.instance.OnSettings();
                var win = Menu.instance.m_settingsInstance;

                var mine = new List<Delegate>();
                // The window may subscribe after some frames, so this waits up to 4 s of real time
                // and stops as soon as one new handler appears.
                float until = Time.realtimeSinceStartup + 4f;
                while (Time.realtimeSinceStartup < until)
                {
                    mine = GfxHandlers().Where(h => !old.Contains(h)).ToList();
                    if (mine.Count > 0) break;
                    yield return null;
                }
                if (win == null || mine.Count == 0)
                {
                    run.Step(step, false, "settings window " + (win == null ? "did not open" : "opened but subscribed no graphics handler in 4 s") + " - nothing compared");
                    // An open window that subscribed nothing is closed through Settings.OnBack so
                    // that it does not stay open into the next pass.
                    if (win != null) Settings.instance?.OnBack();
                    continue;
                }
                // Handlers are tracked by their target object, because after the destroy any
                // handler still pointing at those objects counts as a leftover.
                var targets = new HashSet<object>(mine.Select(h => h.Target));

                // A plain destroy with no Close call first. Three frames later Unity has carried
                // out the destroy.
                UnityEngine.Object.Destroy(win);
                yield return Frames(3);
                var left = GfxHandlers().Where(h => targets.Contains(h.Target)).ToList();
                string d = $"handlers subscribed by the window {mine.Count}; after destroying it without close {left.Count}";
                if (!on)
                    run.Step(step, left.Count > 0, (left.Count > 0 ? "REPRODUCED: " : "did NOT reproduce: ") + d);
                else
                    run.Step(step, left.Count == 0, (left.Count == 0 ? "fixed: " : "not fixed: ") + d);

                // Leftover handlers are removed through the event, each in its own try, so a leak
                // in pass A does not carry into pass B or stay after the test.
                foreach (var h in left)
                {
                    try { GfxEventInfo.RemoveEventHandler(null, h); }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// The event itself, searched on static members both public and non-public, so
        /// RemoveEventHandler can be called with a null target.
        /// </summary>
        static readonly System.Reflection.EventInfo GfxEventInfo =
            typeof(GraphicsSettingsManager).GetEvent(nameof(GraphicsSettingsManager.GraphicsSettingsChanged),
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

        // ---------------------------------------------------------------
        // test 5 - LoopingSoundRestart
        // ---------------------------------------------------------------

        static IEnumerator LoopingSound(Run run)
        {
            // Two passes: each lights a fire pit, finds its looping sound, puts the fire out and
            // relights it five times, and compares how often that sound appears in AudioMan's
            // looping list.
            if (!Ready(run)) yield break;
            run.Begin(2, 25);
            if (AudioMan.instance == null)
            {
                run.Step("A_guard_off", false, "no AudioMan - nothing compared");
                yield break;
            }
            // A live reference to AudioMan's list, so the counts below always read its current
            // contents.
            var listed = AudioMan.instance.m_loopingSfx;

            foreach (bool on in new[] { false, true })
            {
                string step = on ? "B_guard_on" : "A_guard_off";
                run.Set(LoopingSoundRestart.Enabled, on);

                // The B pit is placed 4 m further ahead so the two fires and their sounds stay
                // apart.
                GameObject pit = SpawnPrefab(run, "fire_pit", Ahead(5f + (on ? 4f : 0f)));
                Fireplace fp = pit != null ? pit.GetComponent<Fireplace>() : null;
                if (fp == null || fp.m_enabledObject == null)
                {
                    run.Step(step, false, "no fire_pit Fireplace/enabled object - nothing compared");
                    continue;
                }
                ZDO zdo = fp.m_nview != null ? fp.m_nview.GetZDO() : null;
                // Fuel is set in the pit's ZDO and the enabled object is switched by hand, so the
                // fire's state does not depend on the pit's own update. Thirty frames let the
                // sound start.
                zdo?.Set(ZDOVars.s_fuel, fp.m_maxFuel);
                fp.m_enabledObject.SetActive(true);
                yield return Frames(30);

                // Searches inactive children too, for the first sound that plays on awake and
                // reports itself as looping.
                var sfx = fp.m_enabledObject.GetComponentsInChildren<ZSFX>(true)
                    .FirstOrDefault(z => z.m_playOnAwake && AutoPlayLoop(z));
                if (sfx == null)
                {
                    run.Step(step, false, "lit fire has no play-on-awake looping ZSFX - nothing compared");
                    continue;
                }

                int first = listed.Count(x => x == sfx);
                // Each cycle sets the fuel to zero, deactivates the object and waits 5 frames,
                // then refuels, reactivates and waits 30 frames. A loop that is listed again on
                // every start ends at 6 entries, one plus five.
                for (int i = 0; i < 5; i++)
                {
                    zdo?.Set(ZDOVars.s_fuel, 0f); // burns out
                    fp.m_enabledObject.SetActive(false);
                    yield return Frames(5);
                    zdo?.Set(ZDOVars.s_fuel, fp.m_maxFuel); // relit
                    fp.m_enabledObject.SetActive(true);
                    yield return Frames(30);
                }
                int after = listed.Count(x => x == sfx);
                string d = $"{sfx.name}: listed {first}x when first lit, {after}x after 5 out/relit cycles (m_loopingSfx {listed.Count})";

                // Without a first listing no pass can be judged. A fails only when the sound stays
                // listed once; B passes only when it is listed exactly once.
                if (first < 1)
                    run.Step(step, false, "the loop was never listed - nothing compared: " + d);
                else if (!on)
                    run.Step(step, after > 1, (after > 1 ? "REPRODUCED: " : "did NOT reproduce: ") + d);
                else
                    run.Step(step, after == 1, (after == 1 ? "fixed: " : "not fixed: ") + d);
            }
        }

        /// <summary>
        /// Returns false when IsLooping throws, so one sound that throws skips that sound instead
        /// of breaking the search and the run.
        /// </summary>
        static bool AutoPlayLoop(ZSFX z)
        {
            try
            {
                return z.IsLooping();
            }
            catch (Exception)
            {
                return false;
            }
        }

        // ---------------------------------------------------------------
        // test 6 - StationRefund with a fuel mod
        // ---------------------------------------------------------------

        const string FakeFuelKey = "fires.fixes.abtest.automaticfuel";

        /// <summary>
        /// Two passes on a smelter fed Wood, which it rejects: the control with no fuel mod should
        /// drop one Wood back, and the pass with a fake fuel-mod entry should drop none. Both check
        /// what StationRefund detected.
        /// </summary>
        static IEnumerator StationRefundTest(Run run)
        {
            if (!Ready(run)) yield break;
            run.Begin(2, 10);

            // the detection reads BepInEx's PluginInfos; plant a PluginInfo-shaped GUID there
            // instead of installing AutomaticFuel
            var infos = Chainloader.PluginInfos;
            // The fake key itself contains one of the searched substrings, so it is left out here.
            // Only a real matching plugin makes the control impossible, and then the control is
            // reported as SKIP and the fuel-mod step as FAIL.
            if (infos.Keys.Any(k => k != FakeFuelKey
                    && ((k ?? "").ToLowerInvariant().Contains("automaticfuel") || (k ?? "").ToLowerInvariant().Contains("eternalfire"))))
            {
                run.Step("control", null, "a real AutomaticFuel/Eternal Fire is loaded: no control possible");
                run.Step("fuel_mod", false, "real fuel mod present - nothing compared");
                yield break;
            }

            // At the end, the fake entry is taken out of BepInEx's plugin table and the cached
            // detection is cleared, so later code checks again against the real plugins.
            run.OnEnd(() =>
            {
                infos.Remove(FakeFuelKey);
                StationRefund.s_fuelMod = null;
            });

            foreach (bool fuelMod in new[] { false, true })
            {
                string step = fuelMod ? "fuel_mod" : "control";
                // The cached detection is cleared on every pass so StationRefund checks
                // PluginInfos again with this pass's contents.
                StationRefund.s_fuelMod = null;
                // The PluginInfo is created through its non-public constructor and only needs to
                // sit under the key; none of its fields are filled.
                if (fuelMod)
                    infos[FakeFuelKey] = (BepInEx.PluginInfo)Activator.CreateInstance(typeof(BepInEx.PluginInfo), true);
                else
                    infos.Remove(FakeFuelKey);

                // The fuel-mod smelter is placed 5 m further ahead so the Wood drops of the two
                // passes do not mix.
                GameObject furnace = SpawnPrefab(run, "smelter", Ahead(6f + (fuelMod ? 5f : 0f)));
                Smelter sm = furnace != null ? furnace.GetComponent<Smelter>() : null;
                yield return Frames(3);
                // Three frames let the smelter's view come up. The RPC is only called on a smelter
                // whose view is valid and owned by this client.
                if (sm == null || sm.m_nview == null || !sm.m_nview.IsValid() || !sm.m_nview.IsOwner())
                {
                    run.Step(step, false, "no owned smelter - nothing compared");
                    continue;
                }
                // The test needs a smelter that rejects Wood; if Wood is allowed no refund case
                // happens and nothing is compared.
                if (sm.IsItemAllowed("Wood"))
                {
                    run.Step(step, false, "smelter accepts Wood - nothing compared");
                    continue;
                }

                Transform outAt = sm.m_outputPoint != null ? sm.m_outputPoint : sm.transform;
                // Counts Wood drops within 4 m of the output point, or of the smelter itself when
                // there is no output point; drops that were already there are excluded by the
                // snapshot taken before.
                Func<List<ItemDrop>> drops = () => UnityEngine.Object.FindObjectsOfType<ItemDrop>()
                    .Where(d => d != null && d.name.StartsWith("Wood") && Vector3.Distance(d.transform.position, outAt.position) < 4f).ToList();
                var before = new HashSet<ItemDrop>(drops());
                // The RPC handler is called directly, with sender 0, so the rejection path runs
                // without a player's inventory.
                sm.RPC_AddOre(0L, "Wood", false);
                yield return Frames(2);
                var extra = drops().Where(d => !before.Contains(d)).ToList();
                // New drops go into Spawned so that the pass's Wood is removed at the end.
                foreach (var d in extra)
                    run.Spawned.Add(d.gameObject);

                string d2 = $"fuel mod {(fuelMod ? "faked in PluginInfos" : "absent")}, detected {StationRefund.s_fuelMod}; rejected Wood dropped back {extra.Count}";
                // The control passes on exactly one drop with detection false. The fuel-mod pass
                // passes on no drop with detection true, so a drop of 2, for example, fails the
                // control.
                if (!fuelMod)
                    run.Step(step, extra.Count == 1 && StationRefund.s_fuelMod == false, d2);
                else
                    run.Step(step, extra.Count == 0 && StationRefund.s_fuelMod == true, d2);
            }
        }

        // ---------------------------------------------------------------
        // one test run: steps, verdicts, cleanup
        // ---------------------------------------------------------------

        internal sealed class Run
        {
            /// <summary>
            /// Static and shared by every command: true from the start of Drive to its end.
            /// </summary>
            internal static bool Busy;
            /// <summary>
            /// Set by any command's "stop" argument; Drive resets it at the start of each run, so a
            /// stop sent while idle does not end the next run.
            /// </summary>
            internal static bool StopAll;
            internal readonly string Tag;
            /// <summary>
            /// Number of verdicts the test plans, set by Begin. If fewer steps get a verdict, the
            /// end summary counts the run as aborted and failed.
            /// </summary>
            int _steps;
            int _index;
            int _pass;
            int _fail;
            int _skip;
            float _started;
            /// <summary>
            /// Undo actions, kept newest first because both Set and OnEnd insert at index 0.
            /// </summary>
            readonly List<Action> _restore = new List<Action>();
            internal readonly List<GameObject> Spawned = new List<GameObject>();

            internal Run(string tag)
            {
                Tag = tag;
            }

            internal void Say(string text)
            {
                // Every line goes to the plugin log at debug level, prefixed with the command's
                // tag.
                Plugin.Log.LogDebug("[" + Tag + "] " + text);
            }

            internal void Begin(int steps, int seconds)
            {
                _steps = steps;
                // The start time is taken here, not in the constructor, so the END line measures
                // from the test's own start.
                _started = Time.realtimeSinceStartup;
                Say($"BEGIN OblaLin 0.1.206: {steps} steps, ~{seconds} s");
            }

            /// <summary>
            /// A null verdict is a SKIP and counts toward neither pass nor fail. It still counts as
            /// a step against the planned total.
            /// </summary>
            internal void Step(string name, bool? ok, string detail)
            {
                _index++;
                string verdict = ok == null ? "SKIP" : ok.Value ? "PASS" : "FAIL";
                if (ok == null) _skip++;
                else if (ok.Value) _pass++;
                else _fail++;
                Say($"{_index}/{_steps} {name} {verdict} - {detail}");
            }

            internal void Note(string text)
            {
                Say("  " + text);
            }

            /// <summary>
            /// Switches a config flag for the run with saving turned off, so the config file is not
            /// written. A null entry is ignored. For example, if the flag starts true, Set(false)
            /// saves "true" and Set(true) saves "false"; the undo actions run in reverse order,
            /// writing false then true, so the flag ends as it started.
            /// </summary>
            internal void Set(ConfigEntry<bool> entry, bool on)
            {
                if (entry == null) return;
                ConfigFile file = entry.ConfigFile;
                bool save = file.SaveOnConfigSet;
                bool was = entry.Value;
                file.SaveOnConfigSet = false;
                entry.Value = on;
                _restore.Insert(0, () =>
                {
                    file.SaveOnConfigSet = false;
                    entry.Value = was;
                    file.SaveOnConfigSet = save;
                });
            }

            internal void OnEnd(Action a)
            {
                _restore.Insert(0, a);
            }

            /// <summary>
            /// Turns god and ghost mode on for the tester and records the previous states so they
            /// are restored at the end. Without a local player it does nothing.
            /// </summary>
            internal void Protect()
            {
                Player me = Player.m_localPlayer;
                if (me == null) return;
                bool god = me.InGodMode();
                bool ghost = me.InGhostMode();
                me.SetGodMode(true);
                me.SetGhostMode(true);
                OnEnd(() =>
                {
                    if (me != null)
                    {
                        me.SetGodMode(god);
                        me.SetGhostMode(ghost);
                    }
                });
            }

            /// <summary>
            /// Objects with a valid network view go through ZNetScene.Destroy when a scene exists;
            /// all others are destroyed with Unity's Destroy. Null or already-destroyed objects are
            /// ignored.
            /// </summary>
            internal static void Remove(GameObject go)
            {
                if (go == null) return;
                ZNetView view = go.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(go);
                    return;
                }
                UnityEngine.Object.Destroy(go);
            }

            /// <summary>
            /// Runs a test body and then cleans up. A stack steps nested enumerators in place, so
            /// every step of the body and of helpers such as Frames happens inside a try. C# does
            /// not allow yield return inside a try that has a catch, so only MoveNext and Current
            /// are wrapped, and yields are passed to Unity outside the try.
            /// </summary>
            internal IEnumerator Drive(Func<Run, IEnumerator> body)
            {
                Busy = true;
                StopAll = false;
                var stack = new Stack<IEnumerator>();
                string error = null;
                try
                {
                    stack.Push(body(this));
                }
                catch (Exception e)
                {
                    error = e.GetType().Name + ": " + e.Message;
                }

                // Each step checks StopAll first, so a stop takes effect at the next frame the
                // test yields.
                while (error == null && stack.Count > 0)
                {
                    if (StopAll)
                    {
                        error = "stopped";
                        break;
                    }
                    object current;
                    try
                    {
                        // A finished enumerator is popped and its caller continues in the same
                        // pass of the loop without waiting a frame.
                        if (!stack.Peek().MoveNext())
                        {
                            stack.Pop();
                            continue;
                        }
                        current = stack.Peek().Current;
                    }
                    catch (Exception e)
                    {
                        error = e.GetType().Name + ": " + e.Message;
                        break;
                    }
                    // An enumerator that is yielded is pushed and run by this loop; any other
                    // value, such as null, is passed to Unity as the wait.
                    if (current is IEnumerator nested)
                        stack.Push(nested);
                    else
                        yield return current;
                }

                // A test that broke before Begin would have no step count, so a one-step run is
                // set up for the error to show against.
                if (error != null)
                {
                    if (_steps == 0) Begin(1, 0);
                    Note("run broke: " + error);
                }

                // Cleanup runs after a normal end, an exception or a stop. Spawned objects go
                // first, then the undo actions, each in its own try so one failure does not skip
                // the rest.
                foreach (GameObject go in Spawned)
                {
                    try { Remove(go); }
                    catch (Exception e) { Note("cleanup: " + e.Message); }
                }
                Spawned.Clear();
                foreach (Action a in _restore)
                {
                    try { a(); }
                    catch (Exception e) { Note("restore: " + e.Message); }
                }
                _restore.Clear();
                // One frame lets the destroys and restores take effect before the final lines are
                // logged.
                yield return null;
                Note("cleanup: spawned objects removed, switches and tester state restored");

                // A run where every step was a SKIP or none was reported still ends as FAIL, so
                // "nothing compared" is never shown as a PASS.
                if (_pass + _fail == 0)
                {
                    _fail++;
                    Say("NOTHING COMPARED: no step gave a pass or fail - FAIL, never PASS");
                }
                // Fewer verdicts than planned, for example 1 of 4 after a stop, adds a fail with
                // the error text if there is one.
                if (_index < _steps)
                {
                    _fail++;
                    Say($"ABORTED mid-step: {_index} of {_steps} step(s) got a verdict{(error != null ? " (" + error + ")" : "")} - FAIL, never PASS");
                }
                Say($"END {(_fail == 0 ? "PASS" : "FAIL")}: {_pass} pass, {_fail} fail, {_skip} skip in {Time.realtimeSinceStartup - _started:0} s");
                // Cleared only here, so another test can only start after the whole cleanup has
                // run.
                Busy = false;
            }
        }
    }
}
