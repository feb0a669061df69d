using System;
using System.Collections.Generic;
using HarmonyLib;

namespace OblaLin.Fixes;

/// <summary>
/// Harmony hooks of the terrain features on Heightmap. Each feature's call is
/// wrapped: if it throws, one warning is logged for that feature and the
/// game and the other terrain features keep running.
/// </summary>
internal static class TerrainHooks
{
    // One warning line per feature the first time it throws.
    private static readonly HashSet<string> s_said = new HashSet<string>();

    /// <summary>
    /// Keyed by feature name: hooks that share a name warn once between them, and later failures
    /// are silent.
    /// </summary>
    private static void Guard(string feature, Exception e)
    {
        if (s_said.Add(feature))
            Plugin.Log.LogWarning("[OblaLin] [TerrainHooks] " + feature +
                " threw and is skipped for this call (other terrain " +
                "features keep running): " + e.GetType().Name + ": " +
                e.Message);
    }

    // -------------------------------------------------------------
    // Spread Terrain Rebuilds: Regenerate's prefix, ahead of the others.
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
    private static class RegenerateFirst
    {
        /// <summary>
        /// Priority.First runs ahead of default-priority prefixes. If it returns false, Regenerate is skipped
        /// and the later prefixes see __runOriginal as false; after a throw the original still
        /// runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Heightmap __instance)
        {
            try
            {
                return Moved.TerrainRebuildSpread.RegeneratePrefix(__instance);
            }
            catch (Exception e) { Guard("Spread Terrain Rebuilds", e); return true; }
        }
    }

    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
    private static class RegenerateNormal
    {
        [HarmonyPrefix]
        private static void Prefix(Heightmap __instance, bool __runOriginal)
        {
            try
            {
                // __runOriginal tells it whether an earlier prefix skipped Regenerate.
                Moved.RegenerateCensus.RegeneratePrefix(__instance, __runOriginal);
            } catch (Exception e) { Guard("Regenerate Census", e); }
        }
        [HarmonyPostfix]
        private static void Postfix(Heightmap __instance, bool __runOriginal)
        {
            try
            {
                Moved.TerrainRebuildSpread.RegeneratePostfix(
                    __instance, __runOriginal);
            }
            catch (Exception e)
            {
                Guard("Spread Terrain Rebuilds (water corners)", e);
            }
            // Has its own try, so a failure above does not skip this feature.
            try
            {
                TerrainPaintOnlyPokes.RegeneratePostfix(__instance, __runOriginal);
            } catch (Exception e) { Guard("Paint Only Terrain Rebuilds", e); }
        }
    }

    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
    private static class RegenerateLow
    {
        [HarmonyPrefix]
        // Low priority: runs after the other prefixes.
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Heightmap __instance, bool __runOriginal)
        {
            try
            {
                TerrainPaintOnlyPokes.RegeneratePrefix(
                    __instance, __runOriginal);
            }
            catch (Exception e) { Guard("Paint Only Terrain Rebuilds", e); }
        }
    }

    // -------------------------------------------------------------
    // Cached Terrain Tile Colours: around RebuildRenderMesh.
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
    private static class RenderTileColours
    {
        [HarmonyPrefix]
        private static void Prefix(Heightmap __instance, out long __state)
        {
            // Set before the try, so the finalizer gets 0 when Before throws.
            __state = 0;
            try
            {
                CachedTileColours.Before(__instance, out __state);
            }
            catch (Exception e) { Guard("Cached Terrain Tile Colours", e); }
        }
        /// <summary>
        /// Runs even when RebuildRenderMesh throws; the exception it returns is rethrown, and null
        /// lets it pass.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, long __state)
        {
            try
            {
                return CachedTileColours.After(__exception, __state);
            }
            catch (Exception e)
            {
                Guard("Cached Terrain Tile Colours", e);
                return __exception;   // the original exception is passed on
            }
        }
    }

    // -------------------------------------------------------------
    // Terrain Render Shortcuts: RebuildRenderMesh's prefix and postfixes.
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
    private static class RenderShortcuts
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]   // after the other prefixes
        private static bool Prefix(Heightmap __instance, bool __runOriginal,
            out TerrainRenderShortcuts.State __state)
        {
            // The postfixes receive this default state when RenderPrefix throws.
            __state = default;
            try
            {
                return TerrainRenderShortcuts.RenderPrefix(
                    __instance, __runOriginal, out __state);
            }
            catch (Exception e)
            {
                Guard("Terrain Render Shortcuts", e);
                // After a failure RebuildRenderMesh runs as usual.
                return true;
            }
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]   // before the other postfixes
        private static void Postfix(Heightmap __instance,
            TerrainRenderShortcuts.State __state, bool __runOriginal)
        {
            try
            {
                TerrainRenderShortcuts.RenderPostfix(
                    __instance, __state, __runOriginal);
            }
            catch (Exception e) { Guard("Terrain Render Shortcuts", e); }
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]   // after the other postfixes
        private static void AfterPostfixes(Heightmap __instance,
            TerrainRenderShortcuts.State __state, bool __runOriginal)
        {
            try
            {
                TerrainRenderShortcuts.RenderAfterPostfixes(
                    __instance, __state, __runOriginal);
            }
            catch (Exception e)
            {
                Guard("Terrain Render Shortcuts (after postfixes)", e);
            }
        }
    }

    // -------------------------------------------------------------
    // Terrain Paint Seams + Terrain Seam Normals: RebuildRenderMesh's
    // postfixes, each guarded on its own.
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
    private static class RenderSeams
    {
        [HarmonyPostfix]
        private static void Postfix(Heightmap __instance)
        {
            try
            {
                Terrain.TerrainPaintSeams.Heightmap_RebuildRenderMesh.Postfix(
                    __instance);
            }
            catch (Exception e) { Guard("Terrain Paint Seams", e); }
            // Has its own try, so a failing paint-seams postfix does not skip seam normals.
            try
            {
                Terrain.TerrainSeamNormals.Heightmap_RebuildRenderMesh.Postfix(
                    __instance);
            }
            catch (Exception e) { Guard("Terrain Seam Normals", e); }
        }
    }
}
