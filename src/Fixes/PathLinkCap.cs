using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Unity allows at most 65,535 path-finding links. Past that, new links fail ("Failed to allocate NavMeshLink")
    // and creatures in newly generated areas path badly. Long sessions that keep exploring can reach that limit.
    //
    // Below the limit the game's own tile timeout is used unchanged. The link count is taken once a second, since
    // counting walks every tile. Once it nears the limit, the timeout is lowered and up to eight stale tiles are
    // freed per call, until the count is back under the lower threshold. Freed links are rebuilt on demand when an
    // area is visited again.
    [HarmonyPatch]
    internal static class PathLinkCap
    {
        internal static ConfigEntry<bool> Enabled = null!;
        private const int UnityLinkLimit = 65535;   // hard Unity-side cap on path-finding links
        private const int Gap = 5000;               // hysteresis: on at >= 60535, off below Low
        private const int Low = 40000;  // off below this
        private const int ExtraPerCall = 8;   // frees at most 8 stale tiles per call
        private const float EarlyTimeout = 10f;  // lowered tile timeout while near the limit
        private const float CountEverySeconds = 1f;   // count is O(tiles)

        private static float s_nextCount;
        private static bool s_high;
        private static bool s_said;
        private static bool s_lowered;
        private static int s_lastLinks;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Performance", "Free Path Tiles Sooner Near The Link Limit", true,
                "Unity allows 65,535 path-finding links; past that new areas fail (\"Failed to allocate NavMeshLink\") and creatures there path badly. Near the limit, path tiles nobody used for 10 s are freed, several at a time, until it is back under 40,000.");
        }

        /// <summary>
        /// When switched off, the patches still go in and the prefix only keeps the game's timeout,
        /// so the switch can be flipped while playing. VPP is asked only while this is on; when VPP
        /// applies the same fix, nothing is patched.
        /// </summary>
        private static bool Prepare() { return Enabled == null || !Enabled.Value
            || !ValPerfPatcher.StandDown("Free Path Tiles Sooner Near The Link Limit",
                "Base game: free unused path-finding tiles sooner near the link limit"); }

        // Remembers the configured tile timeout so it can be restored after it was lowered.
        [HarmonyPatch(typeof(Pathfinding), "Awake")]
        [HarmonyPostfix]
        private static void Awake(Pathfinding __instance)
        {
            if (__instance != null) { s_normalTimeout = __instance.m_tileTimeout; }
        }

        private static float s_normalTimeout = -1f;
        private static readonly List<Vector3Int> s_stale = new List<Vector3Int>();

        private static int CountLinks(Pathfinding pf)
        {
            int n = 0;
            foreach (var t in pf.m_tiles.Values)
            {
                if (t == null) { continue; }
                n += t.m_links1.Count + t.m_links2.Count;
            }
            return n;
        }

        [HarmonyPatch(typeof(Pathfinding), nameof(Pathfinding.TimeoutTiles))]
        [HarmonyPrefix]
        private static void Prefix(Pathfinding __instance)
        {
            if (__instance == null || Enabled == null || !Enabled.Value) { Restore(__instance); return; }
            // Captured here as well when the Awake postfix never ran for this instance.
            if (s_normalTimeout < 0f) { s_normalTimeout = __instance.m_tileTimeout; }
            float now = Time.time;
            // s_nextCount starts at 0, so the first call counts. Between counts, the last on/off
            // verdict stands.
            if (now >= s_nextCount)
            {
                s_nextCount = now + CountEverySeconds;
                s_lastLinks = CountLinks(__instance);
                bool was = s_high;
                // Hysteresis: this turns on at 60,535 links or more and off below 40,000. At
                // 50,000 the state stays as it was, so it does not flip every second.
                if (!s_high && s_lastLinks >= UnityLinkLimit - Gap) { s_high = true; }
                else if (s_high && s_lastLinks < Low) { s_high = false; }
                if (s_high && !was)
                {
                    string msg = $"[OblaLin] [Pathing] {s_lastLinks} path links in {__instance.m_tiles.Count} tiles, near Unity's limit of {UnityLinkLimit}: freeing tiles unused for {EarlyTimeout:0} s (several at a time) until it is under {Low}.";
                    // Only the first crossing of the session is logged at Info; later ones go to
                    // Debug.
                    if (!s_said) { s_said = true; Plugin.Log.LogInfo(msg); }
                    else { Plugin.Log.LogDebug(msg); }
                }
                else if (!s_high && was) { Plugin.Log.LogDebug($"[OblaLin] [Pathing] back to {s_lastLinks} path links: vanilla's tile timeout again."); }
            }
            if (!s_high) { Restore(__instance); return; }
            // Min keeps a configured timeout that is already shorter: 30 s becomes 10 s, while 5 s
            // stays 5 s.
            __instance.m_tileTimeout = Mathf.Min(s_normalTimeout, EarlyTimeout);
            s_lowered = true;
            s_stale.Clear();
            foreach (var item in __instance.m_tiles)
            {
                if (s_stale.Count >= ExtraPerCall) { break; }
                if (item.Value == null) { continue; }
                // A tile is stale once it has gone unused for longer than the lowered timeout.
                if (now - item.Value.m_pokeTime > __instance.m_tileTimeout) { s_stale.Add(item.Key); }
            }
            // Keys are gathered first and removed here, because removing from m_tiles while
            // enumerating it would throw InvalidOperationException.
            foreach (Vector3Int key in s_stale)
            {
                if (!__instance.m_tiles.TryGetValue(key, out var tile)) { continue; }
                __instance.ClearLinks(tile);
                if (tile.m_instance.valid) { __instance.m_tileRemoveQueue.Enqueue(tile.m_instance); }
                __instance.m_tiles.Remove(key);
            }
        }

        private static void Restore(Pathfinding? pf)
        {
            // There is nothing to undo until a lowering has happened and the normal timeout is
            // known (it starts at -1).
            if (!s_lowered || pf == null || s_normalTimeout <= 0f) { return; }
            s_lowered = false;
            // The timeout is only raised back; one already at or above the normal value is left as
            // it is.
            if (pf.m_tileTimeout < s_normalTimeout) { pf.m_tileTimeout = s_normalTimeout; }
        }
    }
}
