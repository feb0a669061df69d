/*
 * Warns in the log when other loaded plugins look like optimizers or network patches, and once
 * more in game. Scan logs a note when one named patcher is present. It then matches each plugin's
 * GUID and name against keyword substrings, stores the matches in s_found and logs one warning
 * listing them. The OnSpawned postfix reads s_found, so the on-screen message appears only if Scan
 * ran before the local player spawned.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Says so when another installed mod looks like it overlaps with what this one does.
    internal static class OverlapNotice
    {
        static bool s_told;
        static readonly List<string> s_found = new List<string>();

        /// <summary>
        /// Lowercase substrings; stems such as "optimiz" and "optimis" catch both spellings and any
        /// ending.
        /// </summary>
        static readonly string[] Overlapping = { "communitypatch", "community patch", "community_patch",
            "betternetworking", "better networking", "better_networking", "networktweaks", "network tweaks",
            "valheimnetwork", "performance", "optimiz", "optimis", "fpsboost", "fps boost" };

        internal static void Scan()
        {
            // Any exception from the presence check is swallowed so that the plugin scan below
            // still runs.
            try
            {
                if (ValPerfPatcher.Present)
                    Plugin.Log.LogInfo("[OblaLin] ValPerfPatcher detected: OblaLin works alongside it. Where both fix the same thing, ours steps aside for ValPerfPatcher's (one line each in this log).");
            }
            catch (System.Exception) { }
            foreach (BepInEx.PluginInfo info in Chainloader.PluginInfos.Values)
            {
                string guid = info?.Metadata?.GUID ?? "";
                string name = info?.Metadata?.Name ?? "";
                if (guid.StartsWith("com.Fire.", System.StringComparison.OrdinalIgnoreCase)) continue; // our own line
                // Lowercased so that matching against the lowercase keywords ignores case.
                string hay = (guid + " " + name).ToLowerInvariant();
                foreach (string keyword in Overlapping)
                {
                    if (hay.Contains(keyword))
                    {
                        s_found.Add($"{name} {info.Metadata.Version} ({guid})");
                        // One entry per plugin, even when several keywords match.
                        break;
                    }
                }
            }
            if (s_found.Count == 0) return;
            Plugin.Log.LogWarning("[OblaLin] Also installed: " + string.Join(", ", s_found) +
                ". ValleNia + OblaLin already cover networking, performance and the common vanilla fixes; " +
                "stacking another optimizer or Valheim Community Patch on top patches the same code twice and can break both. " +
                "Nothing is turned off; if you see problems, remove the other one first (see the README).");
        }

        // A message in the world as well as the log line, shown once the local player has spawned.
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class TellOnSpawn
        {
            static void Postfix(Player __instance)
            {
                // The static flag limits the message to once per process, and it goes only to the
                // local player.
                if (s_told || s_found.Count == 0 || __instance != Player.m_localPlayer) return;
                s_told = true;
                __instance.Message(MessageHud.MessageType.TopLeft,
                    $"OblaLin: {s_found.Count} overlapping mod(s) installed (optimizer / Community Patch). FGN already covers this; see the log.");
            }
        }
    }
}
