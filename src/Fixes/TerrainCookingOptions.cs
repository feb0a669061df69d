using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Sets the cooking options of a terrain tile's MeshCollider before its collision mesh is
    // assigned, ahead of every other RebuildCollisionMesh patch, so TerrainColliderBake reads
    // the options the assign will use and the cooked data is reused. Off: the game's options stay.
    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.RebuildCollisionMesh))]
    internal static class TerrainCookingOptions
    {
        internal static ConfigEntry<bool> Enabled;
        private const MeshColliderCookingOptions Options = MeshColliderCookingOptions.None;
        private static bool s_said;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Performance", "Terrain Collider Cooking Options", false,
                "Terrain tile colliders are cooked without optional cooking steps (options None), set before their collision is built so an off-thread bake is reused. Off: the game's own options.");
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Heightmap __instance)
        {
            if (Enabled == null || !Enabled.Value || __instance == null) return;
            MeshCollider col = __instance.m_collider;
            if (col == null || col.cookingOptions == Options) return;
            col.cookingOptions = Options;
            if (!s_said)
            {
                s_said = true;
                Plugin.Log.LogDebug("[OblaLin] terrain cooking options: tile colliders now cook with " + Options);
            }
        }
    }
}
