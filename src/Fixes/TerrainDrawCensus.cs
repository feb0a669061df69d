using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Terrain draw census: while on, one Debug line every 30 s counting the live terrain
    // tiles drawn (renderer enabled and visible), near and distant, against all live tiles
    // of each kind. Read-only.
    [HarmonyPatch]
    internal static class TerrainDrawCensus
    {
        internal static ConfigEntry<bool> On;
        private static float s_next;

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Debugging", "Terrain Draw Census", false,
                "Every 30 s one Debug line: how many terrain tiles are drawn right now (near and distant), out of how many are loaded. Read-only.");
        }

        [HarmonyPatch(typeof(ZoneSystem), "Update")]
        [HarmonyPostfix]
        private static void Tick()
        {
            if (On == null || !On.Value || !FfLog.DebugOn) return;
            float now = Time.unscaledTime;
            if (now < s_next) return;
            s_next = now + 30f;
            int near = 0, nearDrawn = 0, far = 0, farDrawn = 0;
            // Every live tile, distant ones included; a 30 s walk, not a per-frame one.
            foreach (Heightmap hm in Object.FindObjectsOfType<Heightmap>())
            {
                if (hm == null) continue;
                MeshRenderer r = hm.GetComponent<MeshRenderer>();
                bool drawn = r != null && r.enabled && r.isVisible;
                if (hm.IsDistantLod)
                {
                    far++;
                    if (drawn) farDrawn++;
                }
                else
                {
                    near++;
                    if (drawn) nearDrawn++;
                }
            }
            Plugin.Log.LogDebug($"[OblaLin] terrain draw census: {nearDrawn} of {near} near tile(s) and {farDrawn} of {far} distant tile(s) drawn");
        }
    }
}
