/*
 * Holds the setting, on by default, for skipping unchanged snow values on building pieces;
 * SnowSkipSame stays null until Bind runs.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes;

internal static class WearNTearVanilla0164
{
    internal static ConfigEntry<bool> SnowSkipSame;

    internal static void Bind(ConfigFile c)
    {
        SnowSkipSame = c.Bind("Performance",
            "Skip Unchanged Piece Snow Updates", true,
            "A building piece whose snow level did not change does not re-send the same value to its " +
            "materials every second. Same look.");
    }
}
