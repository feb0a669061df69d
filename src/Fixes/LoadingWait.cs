using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // After a death or at a logout point, hold the respawn until the objects around the
    // spawn point are known and the scene area there is ready, instead of spawning after
    // the game's fixed load duration regardless.
    [HarmonyPatch]
    internal static class LoadingWait
    {
        private const float MinSeconds = 0.5f;      // never spawn earlier than this
        private const float SettleSeconds = 0.5f;
        /// <summary>
        /// -1 is never a real count, so the first count of each respawn always stamps s_countSince.
        /// </summary>
        private static int s_lastCount = -1;
        private static float s_countSince;          // game time when the count last changed
        /// <summary>
        /// Starts at float.MaxValue so the very first call reads as a new respawn and resets the
        /// per-respawn state.
        /// </summary>
        private static float s_lastWait = float.MaxValue;
        private static bool s_decided;              // once this respawn is decided
        private static bool s_zeroLogged;
        private static readonly List<ZDO> s_area = new List<ZDO>();
        // Churn diagnostic: once the area is ready, name what arrived and what left it.
        private static float s_churnFrom = -1f;
        private static string s_lastWhy;             // what is still holding the spawn back
        private static bool s_refLogged;             // the reference-position line, once per respawn
        private static readonly System.Collections.Generic.Dictionary<ZDOID, int> s_prevIds = new System.Collections.Generic.Dictionary<ZDOID, int>();
        private static readonly HashSet<ZDOID> s_nowIds = new HashSet<ZDOID>();
        private static readonly System.Collections.Generic.Dictionary<string, int> s_delta = new System.Collections.Generic.Dictionary<string, int>();
        private const float ChurnEvery = 0.5f;       // sample the area's contents twice a second
        private const int ChurnMaxLines = 20;        // then stop
        private static float s_churnNext;
        private static int s_churnLines;

        // Under a HALO, only objects within this distance of the target are counted.
        private const float HaloReach = 160f;

        [HarmonyPatch(typeof(Game), nameof(Game.FindSpawnPoint))]
        [HarmonyPrefix]
        private static void Prefix(Game __instance)
        {
            if (Plugin.LoadingWait == null || !Plugin.LoadingWait.Value) return;
            if (ZNet.instance == null || ZNetScene.instance == null || ZDOMan.instance == null) return;

            // m_respawnWait grows while a respawn waits; cap is the game's fixed load duration,
            // which ends the wait on its own.
            float wait = __instance.m_respawnWait;
            float cap = __instance.m_respawnLoadDuration;
            // The wait dropping below its last value means a new respawn has begun, so every
            // per-respawn flag, baseline and log guard is cleared, including
            // LoadingWaitAreaSent's.
            if (wait < s_lastWait) { s_decided = false; s_lastCount = -1; s_churnFrom = -1f; s_prevIds.Clear(); s_churnLines = 0; s_zeroLogged = false; s_lastWhy = null; s_refLogged = false; LoadingWaitAreaSent.Reset(); }
            s_lastWait = wait;

            var profile = __instance.GetPlayerProfile();
            // A logout point applies only when not respawning after a death, and a bed only when
            // no logout point is used. With neither, the game's own timing stands.
            bool atLogout = !__instance.m_respawnAfterDeath && profile.HaveLogoutPoint();
            bool atBed = !atLogout && profile.HaveCustomSpawnPoint();
            if (!atLogout && !atBed) return;
            Vector3 target = atLogout ? profile.GetLogoutPoint() : profile.GetCustomSpawnPoint();

            // Move the reference position to the target so the data around it is streamed in.
            ZNet.instance.SetReferencePosition(target);
            if (!s_refLogged)
            {
                s_refLogged = true;
                Vector3 rp = ZNet.instance.GetReferencePosition();
                Plugin.Log.LogDebug($"[OblaLin] loading wait: reference position = target before wait " +
                    $"({rp.x:0},{rp.z:0} = {(atLogout ? "logout point" : "bed spawn")} {target.x:0},{target.z:0}: " +
                    $"{(rp - target).sqrMagnitude < 0.01f})");
            }

            // Count the objects around the target and note when that count last changed.
            int count = AreaObjects(target);
            // s_countSince feeds only the log line written when the game's duration wins.
            if (count != s_lastCount) { s_lastCount = count; s_countSince = Time.time; }
            // Churn runs before the decided check but returns on its own once the spawn is
            // decided.
            Churn(target, wait, count);
            // Once decided, later calls in this respawn still track the count but change nothing.
            if (s_decided) return;
            // The game's own duration has run out, so its normal spawn goes ahead untouched.
            if (wait >= cap)
            {
                s_decided = true;
                Plugin.Log.LogDebug($"[OblaLin] loading wait: vanilla's {cap:F0} s reached first " +
                    $"({(atLogout ? "logout point" : "bed spawn")} area ready {ZNetScene.instance.IsAreaReady(target)}, " +
                    $"its {count} objects unchanged for {Time.time - s_countSince:F1} s)");
                return;
            }
            // An empty area usually means nothing has arrived yet, so zero never counts as ready.
            // In that case only the game's duration ends the wait.
            if (count == 0)
            {
                if (!s_zeroLogged)
                {
                    s_zeroLogged = true;
                    Plugin.Log.LogDebug($"[OblaLin] loading wait: no objects known yet around the {(atLogout ? "logout point" : "bed spawn")}, not counting that as settled");
                }
                return;
            }
            if (wait < MinSeconds) return;
            string why;
            // Held until LoadingWaitAreaSent.AllSent agrees; its reason text is also reused in the
            // final log line.
            if (!LoadingWaitAreaSent.AllSent(target, out why))
            {
                // Log why the spawn is still waiting, once per change of reason.
                if (why != s_lastWhy)
                {
                    s_lastWhy = why;
                    Plugin.Log.LogDebug($"[OblaLin] loading wait: still waiting at {wait:F1} s: {why}");
                }
                return;
            }
            // Both the object data and the scene area must be ready; either one alone still holds
            // the spawn.
            if (!ZNetScene.instance.IsAreaReady(target)) return;

            // A bed spawn also needs a loaded bed marked current, while a logout point needs no
            // object.
            bool bedOk = !atBed || BedLoaded();
            if (!bedOk) return;

            // Pushing the wait past the load duration lets the game spawn right away.
            __instance.m_respawnWait = cap + 0.01f;
            s_decided = true;
            Plugin.Log.LogDebug($"[OblaLin] loading wait: {(atLogout ? "logout point" : "bed spawn")} area ready with {count} objects, {why}; " +
                $"spawning after {wait:F1} s instead of {cap:F0} s");
        }

        /// <summary>
        /// Throttled trace of what the counted area gains and loses, from the first tick it is
        /// ready until the spawn is decided or the line limit is reached. Counts per prefab for
        /// what arrived and what left.
        /// </summary>
        static void Churn(Vector3 target, float wait, int count)
        {
            // No trace once the spawn is decided or after ChurnMaxLines samples.
            if (s_decided || s_churnLines >= ChurnMaxLines) return;
            // First ready tick: record the baseline and log the ready moment; the first diff comes
            // ChurnEvery later.
            if (s_churnFrom < 0f)
            {
                if (!ZNetScene.instance.IsAreaReady(target)) return;
                s_churnFrom = Time.time;
                s_churnNext = Time.time;
                s_prevIds.Clear();
                foreach (ZDO z in s_area) s_prevIds[z.m_uid] = z.GetPrefab();
                Plugin.Log.LogDebug($"[OblaLin] loading wait churn: area ready at {wait:F1} s with {count} objects");
                return;
            }
            // Example: a sample at 3.0 s allows the next one at 3.5 s or later.
            if (Time.time < s_churnNext + ChurnEvery) return;
            s_churnNext = Time.time;
            s_nowIds.Clear();
            s_delta.Clear();
            int plus = 0, minus = 0;
            // Arrivals are ids missing from the baseline. Departures are baseline ids no longer
            // present, tallied under the prefab recorded when they were last seen.
            foreach (ZDO z in s_area)
            {
                s_nowIds.Add(z.m_uid);
                if (!s_prevIds.ContainsKey(z.m_uid)) { plus++; Tally("+", z.GetPrefab()); }
            }
            foreach (var kv in s_prevIds)
            {
                if (!s_nowIds.Contains(kv.Key)) { minus++; Tally("-", kv.Value); }
            }
            // Roll the baseline forward so each line shows only the change since the previous sample.
            s_prevIds.Clear();
            foreach (ZDO z in s_area) s_prevIds[z.m_uid] = z.GetPrefab();
            s_churnLines++;
            var parts = new List<string>();
            foreach (var kv in s_delta) parts.Add($"{kv.Key} x{kv.Value}");
            // Ordinal order puts '+' before '-', so arrivals list first; only the first 8 entries
            // reach the line.
            parts.Sort((a, b) => string.CompareOrdinal(a, b));
            Plugin.Log.LogDebug($"[OblaLin] loading wait churn +{Time.time - s_churnFrom:F1} s: {count} objects, +{plus} -{minus}" +
                (parts.Count > 0 ? ": " + string.Join(", ", parts.GetRange(0, Mathf.Min(8, parts.Count))) : ""));
        }

        static void Tally(string sign, int prefabHash)
        {
            string name = "(gone)";
            // Prefab hash 0 is logged as "(gone)"; a hash with no known prefab is logged as its
            // number.
            if (prefabHash != 0)
            {
                GameObject pf = ZNetScene.instance.GetPrefab(prefabHash);
                name = pf != null ? pf.name : $"#{prefabHash}";
            }
            // The sign is part of the key, so arrivals and departures of one prefab are counted
            // apart.
            string key = sign + name + " [" + OwnerOf(name) + "]";
            s_delta[key] = s_delta.TryGetValue(key, out int v) ? v + 1 : 1;
        }

        /// <summary>
        /// Which mod probably owns a prefab, guessed from its name. Used for logging only.
        /// </summary>
        static string OwnerOf(string name)
        {
            // First match wins, so order matters: "fires_terrain_x" is FAT, not caught by the
            // later "Fires mod" prefix rule.
            if (name == "(gone)") return "?";
            string n = name.ToLowerInvariant();
            if (n.Contains("combiner") || n.Contains("voxel") || n.Contains("water") || n.Contains("fat_") || n.Contains("fires_terrain")) return "FAT";
            if (n.Contains("companion") || n.Contains("npc") || n.Contains("raven")) return "Core";
            if (n.Contains("itto") || n.Contains("test") || n.Contains("pad")) return "test";
            if (n.StartsWith("fires", System.StringComparison.Ordinal) || n.StartsWith("va_", System.StringComparison.Ordinal)) return "Fires mod";
            return "vanilla/other";
        }

        // The objects the database holds in the zones around the target.
        internal static int AreaObjects(Vector3 target)
        {
            // Radius 1 around the target's zone; under a HALO only the objects within reach count.
            s_area.Clear();
            // With no terrain mod, HaloSoft.Sector is ZoneSystem.GetZone(target).
            ZDOMan.instance.FindSectorObjects(HaloSoft.Sector(target),
                new SimulationDistance(1, 0, false), s_area, null);
            if (HaloSoft.Active)
                s_area.RemoveAll(z => (z.GetPosition() - target).sqrMagnitude > HaloReach * HaloReach);
            return s_area.Count;
        }
        /// <summary>
        /// Scans every loaded Bed on each call and is true as soon as one is current.
        /// </summary>
        static bool BedLoaded()
        {
            var beds = Object.FindObjectsByType<Bed>(FindObjectsSortMode.None);
            for (int i = 0; i < beds.Length; i++)
                if (beds[i] != null && beds[i].IsCurrent()) return true;
            return false;
        }
    }

    /// <summary>
    /// Optional hooks into a terrain mod's API, found by reflection. Where that mod is absent
    /// or fails, the game's own behaviour is used.
    /// </summary>
    internal static class HaloSoft
    {
        static bool s_looked;
        static System.Reflection.PropertyInfo s_active;
        static System.Reflection.MethodInfo s_tryUp;
        static bool s_zoneLooked;
        static System.Func<Vector3, Vector2s> s_zone;
        /// <summary>
        /// Resolves the API once per session. s_looked is set before the attempt, so a failure is
        /// never retried.
        /// </summary>
        static void Look()
        {
            if (s_looked) return;
            s_looked = true;
            // No warning when the API is absent: most installs do not have it.
            try
            {
                foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    // The first assembly defining the type wins.
                    var t = a.GetType("VerdantsAscent.FatApi", false);
                    if (t == null) continue;
                    s_active = t.GetProperty("HaloActive", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    // Matches only HaloTryGetUp(Vector3, ref or out Vector3); any other signature
                    // leaves s_tryUp null.
                    s_tryUp = t.GetMethod("HaloTryGetUp", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null,
                        new[] { typeof(Vector3), typeof(Vector3).MakeByRefType() }, null);
                    break;
                }
            }
            catch (System.Exception) { s_active = null; s_tryUp = null; }
        }

        /// <summary>
        /// The zone to probe around a point: the terrain mod's answer when it provides one,
        /// ZoneSystem.GetZone otherwise.
        /// </summary>
        internal static Vector2s Sector(Vector3 p)
        {
            // Looked up once and separately from Look. A HaloZone with a different return type
            // makes CreateDelegate throw, which leaves s_zone null.
            if (!s_zoneLooked)
            {
                s_zoneLooked = true;
                try
                {
                    foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var m = a.GetType("VerdantsAscent.FatApi", false)?.GetMethod("HaloZone",
                            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null,
                            new[] { typeof(Vector3) }, null);
                        if (m == null) continue;
                        s_zone = (System.Func<Vector3, Vector2s>)System.Delegate.CreateDelegate(
                            typeof(System.Func<Vector3, Vector2s>), m);
                        break;
                    }
                }
                catch (System.Exception) { s_zone = null; }
            }
            if (s_zone == null) return ZoneSystem.GetZone(p);
            // A hook that throws falls back for that call only and stays in place.
            try { return s_zone(p); }
            catch (System.Exception) { return ZoneSystem.GetZone(p); }
        }

        internal static bool Active
        {
            get
            {
                Look();
                if (s_active == null) return false;
                // An absent or failing API reads as no HALO.
                try { return (bool)s_active.GetValue(null); }
                catch (System.Exception) { return false; }
            }
        }

        /// <summary>
        /// True when the terrain mod reports an up direction for the position, with that
        /// direction; false when the mod is absent or the call fails.
        /// </summary>
        internal static bool TryGetUp(Vector3 pos, out Vector3 up)
        {
            up = Vector3.up;
            Look();
            if (s_tryUp == null) return false;
            try
            {
                var args = new object[] { pos, Vector3.up };
                // Invoke writes the by-ref result back into args, so it is read from args[1] after
                // the call.
                bool r = (bool)s_tryUp.Invoke(null, args);
                up = (Vector3)args[1];
                return r;
            }
            catch (System.Exception) { up = Vector3.up; return false; }
        }
    }
}
