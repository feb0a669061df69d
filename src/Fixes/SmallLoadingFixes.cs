/*
 * Holds building-piece support checks while the ground or the objects around a piece are still
 * loading, runs smelter-type station catch-up in memory behind a Harmony prefix, and spends a
 * millisecond budget setting up zones nearest first during and after the loading screen.
 * CollisionLoadHold answers each caller from a per-zone reason cache that expires after 2 s.
 * StationsAndArrival0199 keeps arrival and budget state in static fields, shared between the
 * UpdateTTL postfix, PlayBudget, Offsets and Finish. Each Bind must run before any hook, because
 * most members read their config entries without a null check. Debug reports are written at most
 * once per 30 s window, and their counters are zeroed each window.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // 1) Hold the "is this piece supported" check while the collision under it is still loading.
    //
    // A piece's support check can read as unsupported while its zone, the zone's ground collision
    // or the objects around it are still being set up. While any of these is missing, the check is
    // held for that piece. The zone's state is asked once and cached per zone for 2 s: the zone is
    // loaded, its heightmap has a built collider, and every prefab ZDO in the surrounding sector has
    // been created. The hold ends when the surroundings are ready, or once the piece is older than
    // 30 s plus the configured cap.
    internal static class CollisionLoadHold
    {
        /// <summary>
        /// Enabled off makes Hold return false at once. Verify turns a found reason into
        /// verifyReason instead of a hold. MaxHoldSeconds (5 to 600) is added to the 30 s grace to
        /// give the age at which a piece is always let through.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Verify;
        internal static ConfigEntry<int> MaxHoldSeconds;

        // Wait after a piece's creation time before the cap starts counting; also the log interval.
        private const float GraceSeconds = 30f;
        /// <summary>
        /// Lifetime of a cached zone answer in LoadingUnder: a zone asked at t = 10.0 returns its
        /// stored reason until t = 12.0, and is then asked again.
        /// </summary>
        private const float CacheSeconds = 2f;

        /// <summary>
        /// Last answer per zone, keyed by zone coordinates. Entries are never evicted one by one;
        /// the cache is only cleared whole, in LoadingUnder or Reset.
        /// </summary>
        private static readonly Dictionary<Vector2s, ZoneState> s_zones = new Dictionary<Vector2s, ZoneState>();
        /// <summary>
        /// Scratch list reused for FindSectorObjects, so an uncached check does not allocate a new
        /// list.
        /// </summary>
        private static readonly List<ZDO> s_tmp = new List<ZDO>();
        /// <summary>
        /// Counts for the current report window: holds by reason 1, 2 and 3, pieces let through by
        /// the cap, and, in verify mode, unsupported pieces by reason. Report zeroes all of them.
        /// </summary>
        private static int c_held1, c_held2, c_held3, c_capped, c_would1, c_would2, c_would3;
        /// <summary>
        /// Stopwatch ticks and the number of uncached zone checks, summed for the report's cost
        /// figure.
        /// </summary>
        private static long c_checkTicks;
        private static int c_checks;
        private static float s_nextLog;
        /// <summary>
        /// Set after the first real hold. Reset does not clear it, so the info line is written only
        /// once.
        /// </summary>
        private static bool s_said;

        /// <summary>
        /// Creates the three entries. Hold, CountWould and Report dereference them directly, so
        /// this must run first.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Performance", "Hold Piece Support While Collision Loads", true,
                "After a zone loads, a building piece does not re-check what holds it up while the ground or the pieces under it are "
                + "still being set up, so it cannot collapse because their hit boxes are not there yet. Pieces you place are checked "
                + "at once as in the game.");
            MaxHoldSeconds = c.Bind("Performance", "Collision Load Hold Max Seconds", 60,
                new ConfigDescription("Longest a piece's support check is held after the game's own 30 s wait; then it runs whatever.",
                    new AcceptableValueRange<int>(5, 600)));
            Verify = c.Bind("Debugging", "Verify Collision Load Hold", false,
                "Diagnostic: holds nothing, lets the game check, and counts how many pieces it found unsupported while their ground or "
                + "neighbours were still loading.");
        }

        // Returns true when the whole HaveSupport() call should be skipped and the support answer
        // held. Otherwise verifyReason carries the hold's result in verify mode (0 when it would
        // have let the check run).
        internal static bool Hold(WearNTear w, out byte verifyReason)
        {
            verifyReason = 0;
            if (!Enabled.Value)
            {
                return false;
            }
            // A negative creation time is not held; the game's check runs unchanged.
            float createdAt = w.m_createTime;
            if (createdAt < 0f)
            {
                return false;
            }
            // With the default cap of 60, a piece older than 30 + 60 = 90 s always gets the game's
            // check, whatever is loading.
            float age = Time.time - createdAt;
            if (age > GraceSeconds + MaxHoldSeconds.Value)
            {
                // A capped piece is counted only within 1.5 s past the cap (90 to 91.5 s with the
                // default). A piece checked again later adds nothing, but each check inside that
                // window adds one.
                if (age < GraceSeconds + MaxHoldSeconds.Value + 1.5f)
                {
                    c_capped++;
                }
                return false;
            }
            // The piece's position picks its zone. The answer may come from the 2 s cache rather
            // than a fresh check.
            byte reason = LoadingUnder(w.transform.position);
            // Report runs on every call that gets this far, so the 30 s log is driven by hold
            // calls, not by a timer.
            Report();
            if (reason == 0)
            {
                return false;
            }
            // Verify takes priority over holding. The reason goes back to the caller and the
            // game's check runs, so the held counters stay at zero in this mode.
            if (Verify.Value)
            {
                verifyReason = reason;
                return false;
            }
            if (reason == 1) c_held1++;
            else if (reason == 2) c_held2++;
            else c_held3++;
            if (!s_said)
            {
                s_said = true;
                Plugin.Log.LogInfo("[OblaLin] Hold Piece Support While Collision Loads is on (a piece's support check waits while "
                                   + "the ground or the pieces under it are still loading)");
            }
            // True tells the caller to skip HaveSupport this time. The piece is asked again on its
            // next check, until the zone is ready or the cap passes.
            return true;
        }

        /// <summary>
        /// Takes the verifyReason from Hold after a check that ran. Because of short-circuit
        /// evaluation, HaveSupport is called here only when a loading reason was found, and only an
        /// unsupported answer is counted, under that reason.
        /// </summary>
        internal static void CountWould(WearNTear w, byte reason)
        {
            if (reason == 0 || w.HaveSupport())
            {
                return;
            }
            if (reason == 1) c_would1++;
            else if (reason == 2) c_would2++;
            else c_would3++;
        }

        // 0 = ground is there (run the game's check), 1 = the piece's zone is not loaded,
        // 2 = the zone's ground collision is not built, 3 = prefab ZDOs around it are not created yet.
        private struct ZoneState
        {
            /// <summary>
            /// At is Time.time when Reason was computed; Reason uses the codes listed above.
            /// </summary>
            public float At;
            public byte Reason;
        }

        /// <summary>
        /// Checks run in order and the first failure wins: zone not loaded (1), then ground
        /// collider not usable (2), then uncreated objects nearby (3). A fresh result replaces the
        /// cache entry whatever its value.
        /// </summary>
        private static byte LoadingUnder(Vector3 p)
        {
            Vector2s zone = ZoneSystem.GetZone(p);
            float now = Time.time;
            if (s_zones.TryGetValue(zone, out ZoneState st) && now - st.At < CacheSeconds)
            {
                return st.Reason;
            }
            // Only uncached checks are timed and counted, so the reported cost reflects real work.
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            byte reason = 0;
            // A missing ZoneSystem counts as zone not loaded.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(zone))
            {
                reason = 1;
            }
            else
            {
                // The heightmap is looked up at the zone's centre position. A distant-LOD
                // heightmap, or one without a collider or collider mesh, is treated as ground that
                // cannot be stood on yet.
                Heightmap hm = Heightmap.FindHeightmap(ZoneSystem.GetZonePos(zone));
                if (hm == null || hm.IsDistantLod || hm.m_collider == null || hm.m_collider.sharedMesh == null)
                {
                    // When ZDOMan or ZNetScene is missing, no branch below runs and the reason
                    // stays 0, so the game's check proceeds.
                    reason = 2;
                }
                else if (ZDOMan.instance != null && ZNetScene.instance != null)
                {
                    s_tmp.Clear();
                    // Objects are gathered for this zone with SimulationDistance(1, 0, false). The
                    // first ZDO that is not yet Created and whose prefab ZNetScene knows sets
                    // reason 3 and ends the scan.
                    ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), s_tmp, null);
                    foreach (ZDO z in s_tmp)
                    {
                        if (!z.Created && ZNetScene.instance.GetPrefab(z.GetPrefab()) != null)
                        {
                            reason = 3;
                            break;
                        }
                    }
                    // Cleared again so the shared list keeps no ZDO references between calls.
                    s_tmp.Clear();
                }
            }
            // Past 4096 zones the whole cache is dropped rather than trimmed, so the next checks
            // for every zone go back to the game.
            if (s_zones.Count > 4096)
            {
                s_zones.Clear();
            }
            // A 0 answer is stored as well, so a ready zone is also not re-checked for 2 s.
            s_zones[zone] = new ZoneState { At = now, Reason = reason };
            c_checkTicks += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
            c_checks++;
            return reason;
        }

        /// <summary>
        /// Writes at most one debug line per 30 s and zeroes all counters at the end of each
        /// window, whether or not the line was written.
        /// </summary>
        private static void Report()
        {
            float now = Time.time;
            if (now < s_nextLog)
            {
                return;
            }
            // GraceSeconds doubles as the report interval here.
            s_nextLog = now + GraceSeconds;
            int held = c_held1 + c_held2 + c_held3, would = c_would1 + c_would2 + c_would3;
            // The line is written only when something was held, capped or counted, and
            // FfLog.DebugOn is set.
            if (held + would + c_capped > 0 && FfLog.DebugOn)
            {
                Plugin.Log.LogDebug("[OblaLin] [CollisionHold] last 30 s: support reads held " + held + " (zone not loaded "
                                    + c_held1 + ", ground collision not built " + c_held2 + ", pieces around not created " + c_held3 + "); "
                                    + c_capped + " piece(s) released by the " + MaxHoldSeconds.Value + " s cap; " + c_checks
                                    + " zone check(s), " + (c_checkTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency).ToString("0.00") + " ms in all"
                                    + (Verify.Value ? "; VERIFY (nothing held): the game left " + would + " piece(s) unsupported while loading (zone " + c_would1
                                       + ", ground " + c_would2 + ", pieces around " + c_would3 + ") = false collapses the hold prevents" : ""));
            }
            c_held1 = c_held2 = c_held3 = c_capped = c_would1 = c_would2 = c_would3 = 0;
            c_checkTicks = 0; c_checks = 0;
        }

        /// <summary>
        /// Drops cached zone answers and the scratch list so no earlier answer is reused. The
        /// counters and the one-time message flag are kept.
        /// </summary>
        internal static void Reset()
        {
            s_zones.Clear();
            s_tmp.Clear();
        }
    }

    // 2) Smelters / kilns / furnaces / windmills / spinning wheels: counted catch-up in memory.
    //
    // When a station catches up after the player was away, this prefix runs the same per-second
    // steps on locals and writes fuel and the bake timer only when a product is finished and once at
    // the end, instead of once per step. It is off by default behind "Station Catch-Up In Memory"
    // (measured slower in a town). The verify key predicts the result the in-memory way, lets the
    // game do the real catch-up, and logs whether the two match.
    //
    // 3) Zone installation during the loading screen, nearest zones first with a time budget.
    //
    // After the game's own UpdateTTL, while the loading screen (teleport cover or respawn) is up and
    // the area around you is not complete, further zones are set up nearest first until a
    // millisecond budget (default 8 ms a frame) is used. Off the loading screen, while the area is
    // still incomplete, extra zones are set up one at a time against a budget averaged over frames.
    internal static class StationsAndArrival0199
    {
        /// <summary>
        /// CatchUp gates the in-memory path and VerifyCatchUp the predict-and-compare path.
        /// ZoneBudgetMs (0 to 50) limits per-frame work on the loading screen. ZoneBudgetPlayMs (0
        /// to 10) sets the averaged in-play rate.
        /// </summary>
        internal static ConfigEntry<bool> CatchUp;
        internal static ConfigEntry<bool> VerifyCatchUp;
        internal static ConfigEntry<bool> VerifyZones;
        internal static ConfigEntry<int> ZoneBudgetMs;
        internal static ConfigEntry<float> ZoneBudgetPlayMs;
        internal static ConfigEntry<bool> TerrainEditsEarly;

        /// <summary>
        /// Must run before the Smelter patch or the UpdateTTL postfix fires: the prefix, Run and
        /// the postfix read these entries without null checks, except ZoneBudgetPlayMs.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            CatchUp = c.Bind("Performance", "Station Catch-Up In Memory", false,
                "Off by default (measured slower in town). When a smelter, kiln, furnace, windmill or spinning wheel catches up after you were away, its fuel and timer are counted in memory and written once, instead of one save-record write per missed second. Same results.");
            VerifyCatchUp = c.Bind("Debugging", "Verify Station Catch-Up", false,
                "Diagnostic: for a catch-up of a minute or more, predicts the result the in-memory way, lets the game do the real catch-up, and logs whether they match. Costs the game's own time.");
            ZoneBudgetMs = c.Bind("Loading", "Zone Install Budget Ms", 8,
                new ConfigDescription("While the loading screen is up, the zones around you are set up nearest first using up to this many milliseconds a frame (at least one a frame), instead of one zone every 0.1 seconds. 0 = the game's own pace.",
                    new AcceptableValueRange<int>(0, 50)));
            VerifyZones = c.Bind("Debugging", "Verify Zone Install Budget", false,
                "Diagnostic: when an arrival's near area is complete, checks every zone of it is set up and logs the result.");
            ZoneBudgetPlayMs = c.Bind("Loading", "Zone Install Budget In Play Ms", 1.5f,
                new ConfigDescription("After the loading screen, while the area around you is still not complete, extra zones are set up nearest first using about this many milliseconds a frame on average (one zone at a time, so no frame does more than the game's own single zone). 0 = the game's own pace only.",
                    new AcceptableValueRange<float>(0f, 10f)));
            TerrainEditsEarly = c.Bind("Loading", "Terrain Edits Before Area Loads", true,
                "A zone's terrain edits (its terrain compiler) are created as soon as that zone's ground exists, instead of waiting until every zone around you has loaded. Off = the game's own wait.");
        }

        /// <summary>
        /// A one-second step does nothing when fuel is needed and gone, ore is needed and none is
        /// queued, the product time is not positive, a required roof is missing, or smoke is
        /// blocked. The roof and smoke flags are those UpdateRoof and UpdateSmoke just refreshed in
        /// Run.
        /// </summary>
        private static bool Blocked(Smelter s, float fuel, bool haveOre)
        {
            return (s.m_maxFuel != 0 && fuel <= 0f) || (s.m_maxOre != 0 && !haveOre) || s.m_secPerProduct <= 0f
                   || (s.m_requiresRoof && !s.m_haveRoof) || s.m_blockedSmoke;
        }

        /// <summary>
        /// Runs the station's per-second loop on local copies of fuel, bake timer and ore. The save
        /// record is written only when a product finishes and once at the end; statistics are
        /// gathered for catch-ups of a minute or more.
        /// </summary>
        private static void Run(Smelter s, ZNetView nview) // Smelter.UpdateSmelter, paraphrased
        {
            // These run before the owner check, so a non-owner still refreshes roof, smoke and
            // state. Only the owner advances production.
            s.UpdateRoof();
            s.UpdateSmoke();
            s.UpdateState();
            if (!nview.IsOwner())
            {
                return;
            }
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            double dt = s.GetDeltaTime();
            float acc = s.GetAccumulator();
            acc += (float)dt;
            // The clamp limits one call to at most 3600 one-second steps.
            if (acc > 3600f)
            {
                acc = 3600f;
            }
            float powered = s.m_windmill ? s.m_windmill.GetPowerOutput() : 1f;
            float fuel = s.GetFuel();
            float bake = s.GetBakeTimer();
            string ore = s.GetQueuedOre();
            bool fuelDirty = false, bakeDirty = false;
            int steps = 0, writes = 0;
            // Decided before the loop consumes acc, so "heavy" means a minute or more was owed at
            // the start.
            bool heavy = acc >= 60f;
            // Example: acc 0.4 plus dt 125.3 gives 125.7, so 125 steps run and 0.7 is carried
            // over.
            while (acc >= 1f)
            {
                acc -= 1f;
                // Blocked sees the local fuel and the current ore. Once fuel reaches 0 or the
                // queue empties, the remaining whole seconds are drained without effect.
                if (Blocked(s, fuel, ore != ""))
                {
                    continue;
                }
                steps++;
                float num = 1f * powered;
                if (s.m_maxFuel > 0)
                {
                    // Example: secPerProduct 30 and fuelPerProduct 2 give rate 15. Each full-power
                    // step burns 1/15 fuel, so 30 steps make one product and burn 2 fuel.
                    float rate = s.m_secPerProduct / s.m_fuelPerProduct;
                    fuel -= num / rate;
                    if (fuel < 0.0001f)
                    {
                        fuel = 0f;
                    }
                    fuelDirty = true;
                }
                bake += num;
                bakeDirty = true;
                // On a finished product, fuel is written first, then the timer is set to 0, then
                // the ore is moved. RemoveOneOre and QueueProcessed therefore see the save record
                // as it stands at that step.
                if (bake >= s.m_secPerProduct)
                {
                    if (fuelDirty)
                    {
                        s.SetFuel(fuel);
                        fuelDirty = false;
                    }
                    bake = 0f;
                    s.SetBakeTimer(0f);
                    bakeDirty = false;
                    writes++;
                    s.RemoveOneOre();
                    s.QueueProcessed(ore);
                    // The next queued ore is re-read, so later steps bake it, or block once it is
                    // the empty string.
                    ore = s.GetQueuedOre();
                }
            }
            // Whatever is still pending is flushed once, so a catch-up with no finished product
            // writes at most two values.
            if (fuelDirty)
            {
                s.SetFuel(fuel);
                writes++;
            }
            if (bakeDirty)
            {
                s.SetBakeTimer(bake);
                writes++;
            }
            // Reads the just-written values back through the getters to decide whether finished
            // items are spawned now.
            if (s.GetQueuedOre() == "" || (s.m_maxFuel > 0f && s.GetFuel() == 0f))
            {
                s.SpawnProcessed();
            }
            // The fraction under one second is kept for the next update.
            s.SetAccumulator(acc);
            if (!heavy)
            {
                return;
            }
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Writes avoided are estimated as two writes per active step with fuel (one without),
            // minus the writes made, floored at 0. Example: 120 fuelled steps with 4 products and
            // final flushes of both values makes 240 - 6 = 234.
            s_catchups++; s_steps += steps; s_writesAvoided += Math.Max(0, steps * (s.m_maxFuel > 0 ? 2 : 1) - writes);
            if (ms > s_worstMs) s_worstMs = ms;
            // Counters are zeroed only when the 30 s window has passed, even when debug output is
            // off.
            if (Time.time >= s_nextLog)
            {
                s_nextLog = Time.time + 30f;
                if (FfLog.DebugOn)
                {
                Plugin.Log.LogDebug("[OblaLin] [StationCatchUp] last 30 s: " + s_catchups + " catch-up(s) of a minute or more, "
                                    + s_steps + " active step(s), " + s_writesAvoided + " save-record write(s) avoided, worst "
                                    + s_worstMs.ToString("0.00") + " ms");
                }
                s_catchups = s_steps = s_writesAvoided = 0; s_worstMs = 0;
            }
        }

        /// <summary>
        /// Statistics for heavy catch-ups in the current 30 s window, filled by Run.
        /// </summary>
        private static int s_catchups, s_steps, s_writesAvoided;
        private static double s_worstMs;
        private static float s_nextLog;
        /// <summary>
        /// Verify totals across the session; they are never reset.
        /// </summary>
        private static int s_verified, s_verifyMismatch;

        private struct Prediction
        {
            /// <summary>
            /// Active false (the default) tells the postfix to skip the comparison. Fuel, Bake and
            /// Acc are the predicted end values, Used is the number of products taken from the
            /// queue, and QueueBefore is the queue size at the start.
            /// </summary>
            public bool Active;
            public float Fuel, Bake, Acc;
            public int Used, QueueBefore;
        }

        /// <summary>
        /// Differs from Run in three ways: it computes dt itself from the ZDO start time, reads
        /// roof and smoke live, and tracks the queue as an integer. It returns default for a
        /// non-owner or for under 60 s owed.
        /// </summary>
        private static Prediction Predict(Smelter s) // the same loop, on locals only; nothing is written
        {
            var nview = s.m_nview;
            if (!nview.IsOwner())
            {
                return default;
            }
            ZDO z = nview.GetZDO();
            System.DateTime now = ZNet.instance.GetTime();
            // When no start time is stored, the default equals now, so dt is 0.
            double dt = (now - new System.DateTime(z.GetLong(ZDOVars.s_startTime, now.Ticks))).TotalSeconds;
            float acc = s.GetAccumulator();
            acc += (float)dt;
            if (acc > 3600f)
            {
                acc = 3600f;
            }
            if (acc < 60f)
            {
                return default; // only catch-ups of a minute or more are checked
            }
            // Read directly rather than from the m_haveRoof and m_blockedSmoke fields that Run
            // refreshes first.
            bool roof = !s.m_requiresRoof || Cover.IsUnderRoof(s.m_roofCheckPoint.position);
            bool blocked = s.m_smokeSpawner != null && s.m_smokeSpawner.IsBlocked();
            float powered = s.m_windmill ? s.m_windmill.GetPowerOutput() : 1f;
            float fuel = s.GetFuel(), bake = s.GetBakeTimer();
            int q = s.GetQueueSize();
            int start = q, used = 0;
            while (acc >= 1f)
            {
                acc -= 1f;
                if ((s.m_maxFuel == 0 || fuel > 0f) && (s.m_maxOre == 0 || q > 0) && s.m_secPerProduct > 0f && roof && !blocked)
                {
                    float num = 1f * powered;
                    if (s.m_maxFuel > 0)
                    {
                        float rate = s.m_secPerProduct / s.m_fuelPerProduct;
                        fuel -= num / rate;
                        if (fuel < 0.0001f)
                        {
                            fuel = 0f;
                        }
                    }
                    bake += num;
                    // The timer resets even when q is 0 (possible only when m_maxOre is 0), but a
                    // product is counted only when something was queued.
                    if (bake >= s.m_secPerProduct)
                    {
                        bake = 0f;
                        if (q > 0)
                        {
                            q--;
                            used++;
                        }
                    }
                }
            }
            return new Prediction { Active = true, Fuel = fuel, Bake = bake, Acc = acc, Used = used, QueueBefore = start };
        }

        [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        private static class StationCatchUpPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Smelter __instance, bool __runOriginal, out Prediction __state)
            {
                __state = default;
                if (!__runOriginal)
                {
                    return false; // another mod's prefix asked the update not to run this tick
                }
                ZNetView nview = __instance.m_nview;
                if (nview == null || !nview.IsValid() || !PerfAbCommand.On("stationcatchup", CatchUp))
                {
                    return true; // off, or nothing up yet: the game's loop runs unchanged
                }
                if (VerifyCatchUp.Value)
                {
                    __state = Predict(__instance);
                    return true; // let the game do the real catch-up; the postfix compares
                }
                Run(__instance, nview);
                return false;
            }

            [HarmonyPostfix]
            private static void Postfix(Smelter __instance, Prediction __state)
            {
                if (!__state.Active)
                {
                    return;
                }
                // The items made are taken as the queue size before the game's loop minus the
                // queue size after it.
                ZDO z = __instance.m_nview.GetZDO(); // the game's result, after its own loop: fuel, timer, items
                float gf = z.GetFloat(ZDOVars.s_fuel, 0f), gb = z.GetFloat(ZDOVars.s_bakeTimer, 0f);
                float ga = z.GetFloat(ZDOVars.s_accTime, 0f);
                int gu = __state.QueueBefore - z.GetInt(ZDOVars.s_queued, 0);
                // Floats are compared for exact equality, so any rounding difference between the
                // two loops counts as a mismatch.
                bool same = gf == __state.Fuel && gb == __state.Bake && ga == __state.Acc && gu == __state.Used;
                s_verified++;
                if (!same) s_verifyMismatch++;
                // Both outcomes are logged without checking FfLog.DebugOn.
                if (same)
                    Plugin.Log.LogDebug("[OblaLin] [StationCatchUp] verify " + __instance.name + ": in-memory prediction matches the game's catch-up (fuel " + gf
                                        + ", timer " + gb + ", " + gu + " item(s)) [" + s_verified + " checked, " + s_verifyMismatch + " differ]");
                else
                    Plugin.Log.LogWarning("[OblaLin] [StationCatchUp] verify " + __instance.name + ": DIFFERS from the game's catch-up: fuel " + __state.Fuel + " vs " + gf
                                          + ", timer " + __state.Bake + " vs " + gb + ", accumulator " + __state.Acc + " vs " + ga + ", items " + __state.Used + " vs " + gu
                                          + " [" + s_verified + " checked, " + s_verifyMismatch + " differ]");
            }
        }

        /// <summary>
        /// Arrival state: s_arriving is true from the start of a cover until Finish.
        /// s_doneThisCover prevents a second arrival within the same cover. The start time and zone
        /// count feed the Finish report, and s_byBudget counts zones installed by the budget loop.
        /// </summary>
        private static int s_byBudget;
        private static bool s_arriving, s_doneThisCover;
        private static float s_arriveStart;
        private static int s_zonesAtStart;
        private static double s_budgetMsSum, s_budgetMsMax;
        private static int s_budgetFrames;
        /// <summary>
        /// Zone offsets sorted nearest first. Offsets rebuilds them only when the near distance or
        /// classic mode changes; -1 forces the first build.
        /// </summary>
        private static readonly List<Vector2s> s_offsets = new List<Vector2s>();
        private static int s_offsetsNear = -1;
        private static bool s_offsetsClassic;
        // "In play" budget: while the area around the player is not complete, zones are set up
        // nearest first with about this many milliseconds a frame, averaged: a bank accrues at that
        // rate across frames and one zone is installed per attempt. Zero = the game's own pace only.
        private static float s_playBank, s_playNext;
        /// <summary>
        /// In-play installs and attempts since the last 30 s in-play report.
        /// </summary>
        private static int s_byPlay, s_playTries;
        private static float s_pokeCostMs = -1f; // smoothed cost of one zone install attempt

        /// <summary>
        /// Each call adds the configured ms to the bank, capped at 50. An install attempt is made
        /// only once the bank covers the smoothed cost of one attempt, or 5 ms before any cost has
        /// been measured. The time actually spent is then taken from the bank.
        /// </summary>
        private static void PlayBudget(ZoneSystem zs)
        {
            float ms = ZoneBudgetPlayMs != null ? ZoneBudgetPlayMs.Value : 0f;
            if (ms <= 0f || zs.IsActiveAreaLoaded())
            {
                s_playBank = 0f;
                return;
            }
            s_playBank = Mathf.Min(s_playBank + ms, 50f); // bank capped at 50 ms
            // Example: at 1.5 ms a call and a smoothed cost of 5 ms, the bank reads 1.5, 3, 4.5,
            // 6, so an attempt runs on every fourth call.
            if (s_playBank < (s_pokeCostMs > 0f ? s_pokeCostMs : 5f))
            {
                return;
            }
            Offsets(zs);
            Vector2s center = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            for (int i = 0; i < s_offsets.Count; i++)
            {
                Vector2s zone = new Vector2s(center.x + s_offsets[i].x, center.y + s_offsets[i].y);
                if (zs.m_zones.ContainsKey(zone))
                {
                    continue; // ground already installed
                }
                s_playTries++;
                long tz = System.Diagnostics.Stopwatch.GetTimestamp();
                if (zs.PokeLocalZone(zone)) // one zone per attempt
                {
                    float costMs = (float)((System.Diagnostics.Stopwatch.GetTimestamp() - tz) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
                    // Exponential smoothing with weight 0.2: a cost of 5 ms followed by a 10 ms
                    // install gives 5 + 0.2 * 5 = 6 ms.
                    s_pokeCostMs = s_pokeCostMs < 0f ? costMs : s_pokeCostMs + 0.2f * (costMs - s_pokeCostMs);
                    s_byPlay++;
                    break;
                }
                // not done: try the next zone within the budget below
                if ((System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency >= ms)
                {
                    // Failed attempts go on to the next missing zone until the configured ms has
                    // passed within this call.
                    break;
                }
            }
            // The bank pays for real elapsed time, including failed attempts, and never goes below
            // 0.
            s_playBank = Mathf.Max(0f, s_playBank - (float)((System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency));
            // Unscaled time keeps the 30 s report interval independent of the game's time scale.
            if (Time.unscaledTime >= s_playNext)
            {
                s_playNext = Time.unscaledTime + 30f;
                if (s_byPlay > 0 && FfLog.DebugOn)
                {
                    Plugin.Log.LogDebug("[OblaLin] [ZoneBudget] in play: " + s_byPlay + " zone(s) set up nearest first in the last 30 s ("
                                        + s_playTries + " tried), install cost avg " + s_pokeCostMs.ToString("0.0") + " ms, budget "
                                        + ms.ToString("0.0") + " ms a frame; area still incomplete");
                }
                s_byPlay = 0;
                s_playTries = 0;
            }
        }

        /// <summary>
        /// Builds offsets in the square of side 2 * near + 1. Outside classic mode they are
        /// filtered by ZonesWithinRadius around the origin. They are then sorted by squared
        /// distance, so (0,0) comes first, then the four at distance 1, then the diagonals.
        /// </summary>
        private static void Offsets(ZoneSystem zs)
        {
            int near = zs.m_simulationDistance.NearSimulationDistance;
            bool classic = zs.m_simulationDistance.IsClassic;
            if (near == s_offsetsNear && classic == s_offsetsClassic)
            {
                return;
            }
            s_offsets.Clear();
            s_offsetsNear = near;
            s_offsetsClassic = classic;
            Vector2s center = new Vector2s(0, 0);
            for (int dy = -near; dy <= near; dy++)
            {
                for (int dx = -near; dx <= near; dx++)
                {
                    Vector2s off = new Vector2s(dx, dy);
                    if (classic || zs.ZonesWithinRadius(center, off, near, false)) // the game's near sets
                    {
                        s_offsets.Add(off);
                    }
                }
            }
            // List.Sort is not stable, so offsets at equal distance have no set order.
            s_offsets.Sort((a, b) => (a.x * a.x + a.y * a.y).CompareTo(b.x * b.x + b.y * b.y));
        }

        /// <summary>
        /// Ends the arrival and blocks a new one until the cover drops. It reports the wall time
        /// since the cover began and splits the new zones between the budget and the game's own
        /// pass.
        /// </summary>
        private static void Finish(ZoneSystem zs)
        {
            s_arriving = false;
            s_doneThisCover = true;
            float wall = Time.realtimeSinceStartup - s_arriveStart;
            // Example: 40 zones at the start and 61 now, with 15 installed by the budget, gives 21
            // new zones, 6 of them credited to the game.
            int mine = zs.m_zones.Count - s_zonesAtStart;
            int game = Math.Max(0, mine - s_byBudget);
            Plugin.Log.LogDebug("[OblaLin] [ZoneBudget] arrival: near area complete " + wall.ToString("0.00") + " s after the loading screen came up; "
                                + s_byBudget + " zone(s) set up by the budget, " + game + " by the game's own 0.1 s pass"
                                + ((ZoneBudgetMs.Value > 0) ? " (budget " + ZoneBudgetMs.Value + " ms, used avg "
                                    + (s_budgetFrames > 0 ? s_budgetMsSum / s_budgetFrames : 0).ToString("0.0") + " / max "
                                    + s_budgetMsMax.ToString("0.0") + " ms over " + s_budgetFrames + " frame(s))"
                                    : " (key 0: the game's own pace)"));
            // The verify pass counts near offsets around the current reference position that have
            // no installed zone, even though the game already reports the area as loaded.
            if (!VerifyZones.Value)
            {
                return;
            }
            Offsets(zs);
            Vector2s center = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            int missing = 0;
            foreach (Vector2s off in s_offsets)
            {
                if (!zs.m_zones.ContainsKey(new Vector2s(center.x + off.x, center.y + off.y)))
                {
                    missing++;
                }
            }
            if (missing == 0)
            {
                Plugin.Log.LogDebug("[OblaLin] [ZoneBudget] verify: all " + s_offsets.Count + " near zone(s) set up");
            }
            else
            {
                Plugin.Log.LogWarning("[OblaLin] [ZoneBudget] verify: " + missing + " of " + s_offsets.Count
                                      + " near zone(s) missing although the game reports the active area loaded");
            }
        }

        // Postfix on ZoneSystem.UpdateTTL: set up zones nearest first while the loading screen is up
        // and the area around the player is not complete.
#pragma warning disable IDE0051
        internal static class ZoneBudgetPatch
        {
            /// <summary>
            /// Starts an arrival once per cover, runs the in-play budget whenever there is no
            /// cover, and during a cover installs missing near zones nearest first until the ms
            /// budget is spent. An arrival that outlasts its cover is still finished here once the
            /// area is complete.
            /// </summary>
            internal static void Postfix(ZoneSystem __instance)
            {
                // Nothing runs until connected with a Game instance.
                if (ZNet.instance == null || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected || Game.instance == null)
                {
                    return;
                }
                if (ZNet.instance.IsServer() && !__instance.LocationsGenerated)
                {
                    return; // a host before its locations are generated
                }
                Player lp = Player.m_localPlayer;
                // A cover is either waiting for respawn or the local player teleporting.
                bool cover = Game.instance.WaitingForRespawn() || (lp != null && lp.IsTeleporting());
                if (!cover)
                {
                    s_doneThisCover = false; // re-arm for the next cover
                }
                // A cover starting resets all arrival statistics for this arrival.
                if (cover && !s_arriving && !s_doneThisCover)
                {
                    s_arriving = true;
                    s_arriveStart = Time.realtimeSinceStartup;
                    s_zonesAtStart = __instance.m_zones.Count;
                    s_byBudget = 0;
                    s_budgetMsSum = s_budgetMsMax = 0;
                    s_budgetFrames = 0;
                }
                // Off the cover the in-play budget runs every call, even while an arrival is still
                // being watched.
                if (!cover)
                {
                    PlayBudget(__instance);
                }
                if (!s_arriving)
                {
                    return;
                }
                // Checked before the budget loop, so an arrival finishes on the first frame the
                // game reports the area loaded, whether or not the cover is still up.
                if (__instance.IsActiveAreaLoaded())
                {
                    Finish(__instance);
                    return;
                }
                int budget = ZoneBudgetMs.Value;
                if (!cover || budget <= 0)
                {
                    return; // off the cover or at the game's own pace (key 0): just watch for completion
                }
                Offsets(__instance);
                Vector2s center = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                double ms = 0;
                // Time is checked after each install attempt, so at least one missing zone is
                // tried per frame even if the budget is tiny.
                for (int i = 0; i < s_offsets.Count; i++)
                {
                    Vector2s zone = new Vector2s(center.x + s_offsets[i].x, center.y + s_offsets[i].y);
                    if (__instance.m_zones.ContainsKey(zone))
                    {
                        continue; // ground already installed
                    }
                    if (__instance.PokeLocalZone(zone))
                    {
                        s_byBudget++;
                    }
                    ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    if (ms >= budget)
                    {
                        break;
                    }
                }
                // A frame with nothing left to install still counts, with ms at 0, which lowers
                // the average reported in Finish.
                s_budgetFrames++;
                s_budgetMsSum += ms;
                if (ms > s_budgetMsMax)
                {
                    s_budgetMsMax = ms;
                }
            }
        }
#pragma warning restore IDE0051
    }
}
