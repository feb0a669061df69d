/*
 * Decides whether leftover snow on building pieces should be hidden, and keeps log counters for
 * the pieces hidden. Active reads the setting and the list of snow mod GUIDs, checks each against
 * the plugins BepInEx has loaded, caches the answer and logs it. A change to either setting clears
 * the cache so the next call decides again. Count tallies hidden pieces and writes a debug summary
 * every 30 s.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;

namespace OblaLin.Fixes
{
    internal static class SavedSnowHide
    {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<string> SnowMods;

        private const string DefaultMods = "Norger.Vedr, shudnal.Seasons, RustyMods.Seasonality";

        /// <summary>
        /// Null means not yet decided; a cached true or false is returned without checking plugins
        /// again.
        /// </summary>
        private static bool? s_active;
        private static int s_hidden;
        private static int s_newly;
        private static float s_nextLog;
        private static bool s_saidOn;

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Seasons", "Hide Saved Snow Without A Snow Mod", true,
                "Fix: a season / winter snow mod that is removed leaves its snow build-up on building pieces. "
                + "With no such mod installed, pieces outside the Deep North stop showing that leftover snow. "
                + "Only how the piece looks: the saved snow is kept, so it comes back if the snow mod is installed again. "
                + "Vanilla's own Deep North snow is not touched.");
            SnowMods = c.Bind("Seasons", "Snow mods that keep saved snow visible", DefaultMods,
                "Plugin GUIDs (comma separated) of mods that put snow on building pieces outside the Deep North. "
                + "If any of them is installed, Hide Saved Snow does nothing. "
                + "Add another mod's GUID here if it does the same.");
            On.SettingChanged += (s, e) => s_active = null;
            SnowMods.SettingChanged += (s, e) => s_active = null;
        }

        // the snow keepers can load after the plugin, so the answer is decided on first use
        internal static bool Active()
        {
            if (s_active.HasValue) return s_active.Value;
            // With On unbound or off, false is cached and no GUID is checked.
            if (On == null || !On.Value) return (bool)(s_active = false);

            string keeper = null;
            // Commas and semicolons both separate GUIDs, and blank entries are dropped, so "a, ;b"
            // yields a and b after trimming.
            foreach (string mod in (SnowMods.Value ?? "").Split(new[] { ',', ';' },
                System.StringSplitOptions.RemoveEmptyEntries))
            {
                string guid = mod.Trim();
                // The first listed GUID that BepInEx has loaded makes the feature stand down;
                // later entries are not checked.
                if (guid.Length > 0 && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(guid)) { keeper = guid; break; }
            }
            s_active = keeper == null;
            Plugin.Log.LogInfo(keeper == null
                ? "[OblaLin] Hide Saved Snow Without A Snow Mod is on: no snow mod loaded, saved piece snow outside the Deep North is not drawn (saved data kept)"
                : "[OblaLin] Hide Saved Snow Without A Snow Mod stands down: snow mod '" + keeper + "' is loaded");
            return (bool)s_active;
        }

        internal static void Count(bool newlyCleared)
        {
            s_hidden++;
            if (newlyCleared) s_newly++;
            if (!s_saidOn)
            {
                s_saidOn = true;
                Plugin.Log.LogInfo("[OblaLin] [SnowHide] first piece with saved snow outside the Deep North hidden (no snow mod loaded)");
            }
            float now = Time.unscaledTime;
            if (now >= s_nextLog)
            {
                // The first call only starts the 30 s window. Counts reset every window whether or
                // not the debug line is written.
                if (s_nextLog > 0f && FfLog.DebugOn)
                    Plugin.Log.LogDebug($"[OblaLin] [SnowHide] last 30 s: {s_hidden} piece visit(s) hid saved snow outside the Deep North ({s_newly} piece(s) newly cleared); no snow mod loaded");
                s_nextLog = now + 30f;
                s_hidden = 0; s_newly = 0;
            }
        }
    }
}
