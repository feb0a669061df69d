/*
 * Holds only the two settings for the edge-only grass update and its comparison aid. Both default
 * to off, and both fields stay null until Bind runs, so Bind must come before anything reads them.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes;

internal static class GrassEdgeUpdate
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> SelfCheck;

    internal static void Bind(ConfigFile c)
    {
        Enabled = c.Bind("Performance", "Grass Update Only At Radius Edge", false,
            "Grass patches near you are only re-checked where they can change: at the edge of the " +
            "grass distance. Vanilla still does the full check after a teleport, a settings change " +
            "or a full rebuild. Same grass.");
        SelfCheck = c.Bind("Debugging", "Grass Edge Update Self Check", false,
            "Testing aid: also runs vanilla's grass decision every frame and compares it with the " +
            "edge-only result (Debug log, every 10 s). Costs what it saves.");
    }
}
