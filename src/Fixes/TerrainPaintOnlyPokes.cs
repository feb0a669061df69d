using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// TerrainModifier.PokeHeightmaps often runs both Poke(false) and Poke(true) for one
    /// footprint. Heightmap.Poke(false) rebuilds the tile's complete mesh set; Poke(true) only
    /// paints and so asks the paint mask to be refreshed. When a modifier only paints (paint
    /// cleared, no level, no smooth), its Poke(false) is turned into a paint-only poke.
    /// A prefix/finalizer pair on PokeHeightmaps scopes only such a modifier, then clears.
    /// Heightmaps that have not been built (no heights, or m_renderMesh null or empty) and
    /// distant LOD tiles keep full regeneration.
    /// For each converted tile Regenerate hashes m_heights before and after; a tile whose
    /// heights did change gets a full rebuild poke as the safety net.
    /// </summary>
    [HarmonyPatch]
    internal static class TerrainPaintOnlyPokes
    {
        private static readonly AccessTools.FieldRef<Heightmap, Mesh> f_renderMesh =
            AccessTools.FieldRefAccess<Heightmap, Mesh>("m_renderMesh");
        /// <summary>
        /// Tiles whose full poke was made paint-only and whose Regenerate has not yet been checked.
        /// </summary>
        private static readonly HashSet<Heightmap> s_converted = new HashSet<Heightmap>();

        internal static ConfigEntry<bool> Enabled;

        private static bool s_scope;
        private static bool s_saidOn;
        /// <summary>
        /// Valid only from a RegeneratePrefix to its RegeneratePostfix, and only while s_hashed is
        /// set.
        /// </summary>
        private static ulong s_before;
        private static bool s_hashed;

        private static int s_asked;
        private static int s_convertedCount;
        private static int s_rebuilt;
        private static int s_healed;
        private static int s_keptNew;
        private static int s_keptLod;
        private static float s_nextLog;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind(
                "Performance",
                "Paint Only Terrain Rebuilds",
                true,
                "A rock or ore that only paints the ground refreshes the ground paint instead of rebuilding the whole terrain tile. Same ground, less hitching while moving.");
        }

        [HarmonyPatch(typeof(TerrainModifier), "PokeHeightmaps")]
        [HarmonyPrefix]
        private static void PokesStart(TerrainModifier __instance)
        {
            // True only for the duration of one qualifying modifier's PokeHeightmaps.
            s_scope = Enabled != null && Enabled.Value &&
                      __instance != null &&
                      __instance.m_paintCleared && !__instance.m_level && !__instance.m_smooth;
        }

        [HarmonyPatch(typeof(TerrainModifier), "PokeHeightmaps")]
        [HarmonyFinalizer]
        private static void PokesEnd()
        {
            // A finalizer runs even when PokeHeightmaps throws, so the scope can never stay on.
            s_scope = false;
        }

        [HarmonyPatch(typeof(Heightmap), "Poke")]
        [HarmonyPrefix]
        private static void PokePrefix(Heightmap __instance, ref bool paintOnly)
        {
            // Only full pokes inside the scope are candidates. Pokes that are already paint-only
            // pass through.
            if (!s_scope || paintOnly || __instance == null)
            {
                return;
            }

            s_asked++;
            if (__instance.IsDistantLod)
            {
                s_keptLod++;
                return;
            }
            if (__instance.m_heights.Count == 0)
            {
                s_keptNew++;
                return; // not built yet
            }
            Mesh mesh = RenderMeshOrNull(__instance);
            if (mesh == null || mesh.vertexCount == 0)
            {
                s_keptNew++;
                return; // not built yet: nothing to paint
            }

            // paintOnly is by ref, so the original Poke receives the changed value.
            paintOnly = true;
            s_converted.Add(__instance);
            s_convertedCount++;
            if (!s_saidOn)
            {
                s_saidOn = true;
                Plugin.Log.LogInfo("[OblaLin] paint-only terrain rebuilds are acting: a modifier that only paints refreshes the ground paint, its tile keeps its meshes.");
            }
        }

        private static Mesh RenderMeshOrNull(Heightmap h)
        {
            // Any failure reading the field counts as an unbuilt tile, which keeps its full
            // rebuild.
            try { return f_renderMesh.Invoke(h); }
            catch { return null; }
        }

        internal static void RegeneratePrefix(Heightmap __instance, bool __runOriginal)
        {
            // Cleared first, so a skipped or unconverted call never reuses an older hash.
            s_hashed = false;
            if (!__runOriginal || s_converted.Count == 0 || __instance == null || !s_converted.Contains(__instance))
            {
                return;
            }
            if (__instance.m_regenRequest != 0)
            {
                s_converted.Remove(__instance); // a full rebuild is already queued; stay out of its way
                return;
            }
            s_before = HashOf(__instance.m_heights);
            s_hashed = true;
        }

        internal static void RegeneratePostfix(Heightmap __instance, bool __runOriginal)
        {
            if (__runOriginal && __instance != null)
            {
                // Runs for every Regenerate, converted or not.
                LooseObjectSupport.Bump(__instance.transform.position); // the tile's meshes and its ground snap changed
            }
            if (s_hashed && __runOriginal && __instance != null)
            {
                s_hashed = false;
                s_converted.Remove(__instance);
                s_rebuilt++;
                if (HashOf(__instance.m_heights) != s_before)
                {
                    s_healed++;
                    // Heights differ from before the paint-only rebuild, so a full rebuild poke is
                    // sent.
                    __instance.Poke(true, false); // the heights did change: full rebuild
                }
            }

            float now = Time.unscaledTime;
            if (now < s_nextLog)
            {
                return;
            }
            s_nextLog = now + 30f;
            if (s_asked == 0)
            {
                return;
            }
            // Drops destroyed tiles whose Regenerate never ran, so the set cannot keep growing.
            s_converted.RemoveWhere(h => h == null);
            if (FfLog.DebugOn)
            {
                Plugin.Log.LogDebug("[OblaLin] paint-only terrain (last 30 s): " + s_asked + " tile request(s) from paint-only modifiers, " +
                    s_convertedCount + " converted, " + s_rebuilt + " rebuilt paint-only, " +
                    s_healed + " had changed heights and got a full rebuild, kept full: " + s_keptNew + " never built, " + s_keptLod + " distant");
            }
            s_keptLod = s_keptNew = s_healed = s_rebuilt = s_convertedCount = s_asked = 0;
        }

        private static ulong HashOf(List<float> heights)
        {
            const ulong FnvOffset = 14695981039346656037UL;
            const ulong FnvPrime = 1099511628211UL;
            ulong h = FnvOffset;
            for (int i = 0; i < heights.Count; i++)
            {
                // FNV-1a over heights rounded to thousandths. 1.2344 and 1.2341 both hash as 1234,
                // so smaller changes go unseen.
                h = (h ^ (uint)Mathf.RoundToInt(heights[i] * 1000f)) * FnvPrime;
            }
            return h;
        }
    }
}
