using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System;
using System.Reflection;

namespace OblaLin.Fixes
{
    // Fixes for other mods, each gated by its own config switch.
    //
    // AzuExtendedPlayerInventory: its inventory character preview is redrawn whenever ANY humanoid's
    // gear changes, so every monster that spawns with a weapon triggers a redraw.
    // Redraw it for your own character's changes only.
    internal static class OtherModFixes
    {
        internal static void AtStart(Harmony h)
        {
            AzuEpiPreviewOwnGear.Start(h);
            AzuEpiVanityCacheCap.Start(h);
            MultiUserChestBlockTrim.Start(h);
        }

        // A type from a loaded plugin's assembly, or null when the plugin is not loaded.
        internal static Type? ModType(string guid, string fullName)
        {
            if (!Chainloader.PluginInfos.TryGetValue(guid, out var pi) || pi.Instance == null)
            {
                return null;
            }
            return pi.Instance.GetType().Assembly.GetType(fullName, false);
        }

        // Shared shape: not installed => nothing; overlaps with an enabled VPP fix => stands down;
        // target shape unrecognized => logged, nothing patched. Patches whole classes (Harmony
        // attributes); a failure part-way rolls the patched classes back and disarms the fix.
        internal static void Run(Harmony h, string name, ConfigEntry<bool> key, string targetGuid, string vppKey, Func<string?> check, Action<bool> arm, params Type[] classes)
        {
            // When switched off, nothing is logged at all; a mod that is not installed is logged
            // at Debug only.
            if (!key.Value)
            {
                return;
            }
            if (!Chainloader.PluginInfos.ContainsKey(targetGuid))
            {
                Plugin.Log.LogDebug($"[OblaLin] {name}: {targetGuid} not installed, nothing to do");
                return;
            }
            if (ValPerfPatcher.StandDown(name, vppKey))
            {
                return;
            }
            string? err;
            try { err = check(); }
            catch (Exception e) { err = e.GetType().Name + ": " + e.Message; }
            if (err != null)
            {
                Plugin.Log.LogInfo($"[OblaLin] {name}: standing down, {err}");
                return;
            }
            // The fix is armed before patching because the classes' Prepare returns s_armed;
            // unarmed, they would be skipped.
            arm(true);
            int classesPatchedFully = 0;
            try
            {
                // This counts only classes whose Patch returned, so the catch knows how far it
                // got.
                foreach (var t in classes) { h.CreateClassProcessor(t).Patch(); ++classesPatchedFully; }
                Plugin.Log.LogInfo($"[OblaLin] {name}: applied");
            }
            catch (Exception e)
            {
                // This also rolls back the class that failed part-way (index equal to the count);
                // the bound on Length covers a failure after the last class. If the second of two
                // fails, the count is 1 and indexes 0 and 1 are rolled back.
                for (int i = 0; i <= classesPatchedFully && i < classes.Length; ++i) { SafePatching.RollBackClass(h, classes[i]); }
                // Disarmed so Prepare answers false if the classes are processed again.
                arm(false);
                Plugin.Log.LogWarning($"[OblaLin] {name}: could not patch ({e.GetType().Name}: {e.Message}), standing down");
            }
        }
    }

    [HarmonyPatch]
    internal static class AzuEpiPreviewOwnGear
    {
        internal const string Name = "AzuEPI preview refresh only for your own gear";
        private const string AzuGuid = "Azumatt.AzuExtendedPlayerInventory";
        private const string VppKey = "AzuExtendedPlayerInventory: refresh the character preview only for your own gear";

        internal static ConfigEntry<bool> On = null!;

        // Patch state, set by Check and Run before the classes are patched.
        internal static bool s_armed;
        internal static MethodInfo? s_equip, s_unequip, s_tryRefresh;
        internal static Humanoid? s_current;   // the humanoid whose gear is changing
        private static bool s_toldFirstSkip;

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Performance", "AzuEPI Preview Refreshes Only For Your Own Gear", true,
                "With AzuExtendedPlayerInventory installed: its inventory character preview is redrawn whenever ANY creature equips or unequips something (every monster that spawns holding a weapon). Redraw it only when your own character's gear changes. Stands down when ValPerfPatcher does the same. Takes effect at game start.");
        }

        internal static void Start(Harmony h)
        {
            // Both classes are patched, or rolled back, together.
            OtherModFixes.Run(h, Name, On, AzuGuid, VppKey, Check, a => s_armed = a,
                typeof(AzuEpiPreviewOwnGear), typeof(AzuEpiPreviewOwnGearWho));
        }

        private static string? Check()
        {
            // Only overloads declared on Humanoid itself with exactly (ItemData, bool) are
            // accepted.
            var itemAndBool = new[] { typeof(ItemDrop.ItemData), typeof(bool) };
            s_equip = AccessTools.DeclaredMethod(typeof(Humanoid), nameof(Humanoid.EquipItem), itemAndBool);
            s_unequip = AccessTools.DeclaredMethod(typeof(Humanoid), nameof(Humanoid.UnequipItem), itemAndBool);
            if (s_equip == null || s_unequip == null)
            {
                return "the game's Humanoid.EquipItem / UnequipItem(ItemData, bool) changed";
            }
            Type? manager = OtherModFixes.ModType(AzuGuid, "AzuEPI.Game.PlayerPreview.PlayerPreviewManager");
            s_tryRefresh = manager == null ? null : AccessTools.DeclaredMethod(manager, "TryRefresh", Type.EmptyTypes);
            // TryRefresh must be static, parameterless and void, because the prefix takes no
            // instance and returns only whether the refresh runs.
            if (s_tryRefresh == null || !s_tryRefresh.IsStatic || s_tryRefresh.ReturnType != typeof(void))
            {
                return "AzuExtendedPlayerInventory's preview refresh changed (expected static void PlayerPreviewManager.TryRefresh(), as in 2.6.6)";
            }
            return null;
        }

        // Only patched once armed by Run.
        private static bool Prepare() { return s_armed; }
        /// <summary>
        /// This is non-null here, since Prepare is true only after Check has found it.
        /// </summary>
        private static MethodBase TargetMethod() { return s_tryRefresh!; }

        // The humanoid whose gear just changed. Unity objects compare equal to null when destroyed,
        // so an unknown or gone humanoid lets the refresh run.
        private static bool Prefix()
        {
            Humanoid? who = s_current;
            if (who == null || who == Player.m_localPlayer)
            {
                return true;
            }
            // Only the first skip is logged, so spawning monsters do not flood the log.
            if (!s_toldFirstSkip)
            {
                s_toldFirstSkip = true;
                Plugin.Log.LogInfo($"[OblaLin] AzuEPI preview refresh only for your own gear: first refresh skipped this session ({who!.name} changed its gear)");
            }
            // Returning false skips TryRefresh for another humanoid's gear change.
            return false;
        }
    }
}
