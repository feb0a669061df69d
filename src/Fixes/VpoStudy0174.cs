/*
 * Binds two configuration switches, one under Audio for pausing looping sounds that are out of
 * hearing range and one under Performance for reusing terrain tile colour tables. Only the entries
 * are created here; nothing in this class reads their values.
 */
using UnityEngine;
using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace OblaLin.Fixes
{
    internal static class VpoStudy0174
    {
        internal static ConfigEntry<bool> PauseFarLoops;
        internal static ConfigEntry<bool> TileColours;

        /// <summary>
        /// Both entries default to true.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            PauseFarLoops = c.Bind("Audio", "Pause Out-Of-Range Looping Sounds", true,
                "Looping sounds you are too far away to hear (fires, braziers, fountains) are paused until you "
                + "come back in range, instead of being mixed silently. They resume where they left off.");
            TileColours = c.Bind("Performance", "Cached Terrain Tile Colours", true,
                "Terrain tiles that share the same biome corners reuse one colour table when they rebuild, "
                + "instead of working out every vertex colour again. Same colours.");
        }
    }
}
