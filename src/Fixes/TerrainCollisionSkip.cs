using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // A terrain tile's collision rebuild is skipped when the tile's heights (and its place)
    // are unchanged since that tile's last collision build: its collider already holds that
    // ground. A tile whose collider has no mesh (never built, or a background cook still
    // out: TerrainColliderBake) is always built, so CollisionLoadHold's "not built" reading
    // stays right. A skipped rebuild leaves the terrain revision as it is (Pathing).
    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.RebuildCollisionMesh))]
    internal static class TerrainCollisionSkip
    {
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// The height hash of each tile's last collision build. The table lets go of a tile with it.
        /// </summary>
        private sealed class Built
        {
            public int Hash;
        }
        private static readonly ConditionalWeakTable<Heightmap, Built> s_built = new ConditionalWeakTable<Heightmap, Built>();

        private static int s_skipped, s_builds;
        private static float s_nextLog;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Performance", "Skip Unchanged Terrain Collision", true,
                "A terrain tile whose ground did not change since its collision was last built keeps that collision instead of building it again.");
        }

        private static int HeightHash(Heightmap hm)
        {
            Vector3 p = hm.transform.position;
            int h = hm.m_heights.Count;
            h = h * 31 + p.x.GetHashCode();
            h = h * 31 + p.z.GetHashCode();
            for (int i = 0; i < hm.m_heights.Count; i++)
                h = h * 31 + hm.m_heights[i].GetHashCode();
            return h;
        }

        [HarmonyPrefix]
        private static bool Prefix(Heightmap __instance, out int __state)
        {
            __state = 0;
            if (Enabled == null || !Enabled.Value || __instance == null) return true;
            __state = HeightHash(__instance);
            MeshCollider col = __instance.m_collider;
            if (col == null || col.sharedMesh == null) return true;
            if (!s_built.TryGetValue(__instance, out Built b) || b.Hash != __state) return true;
            s_skipped++;
            Report();
            return false;
        }

        [HarmonyPostfix]
        private static void Postfix(Heightmap __instance, bool __runOriginal, int __state)
        {
            // Only a build that ran is remembered, with the heights it was built from.
            if (!__runOriginal || __state == 0 || __instance == null) return;
            s_built.GetValue(__instance, _ => new Built()).Hash = __state;
            s_builds++;
            Report();
        }

        private static void Report()
        {
            float now = Time.unscaledTime;
            if (now < s_nextLog) return;
            if (s_nextLog > 0f && FfLog.DebugOn && s_skipped > 0)
                Plugin.Log.LogDebug($"[OblaLin] terrain collision (last 30 s): {s_skipped} unchanged rebuild(s) skipped, {s_builds} built");
            s_nextLog = now + 30f;
            s_skipped = s_builds = 0;
        }
    }
}
