/*
 * Guards the local player's stamina at two points. A prefix vetoes bad amounts before
 * Player.UseStamina runs, and a postfix repairs the stored value after the frame's stat update.
 * Other players pass through untouched. Messages go through a shared key set, so each kind of bad
 * value is reported once.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Keeps the local player's stamina from going negative or NaN: a non-finite or negative debit is skipped in Player.UseStamina,
    // and a negative or NaN stamina value left after Player.UpdateStats is pulled back to zero.
    [HarmonyPatch]
    internal static class StaminaFloor
    {
        private static readonly AccessTools.FieldRef<Player, float> Stamina = AccessTools.FieldRefAccess<Player, float>("m_stamina");
        /// <summary>
        /// Keys such as "use:nan" or "neg"; a key already in the set suppresses its message.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        private static void Once(string key, string msg)
        {
            if (Logged.Add(key)) Plugin.Log.LogInfo($"[OblaLin] {msg}");
        }

        // Drops a non-finite or negative debit before it reaches the bar.
        [HarmonyPatch(typeof(Player), "UseStamina")]
        [HarmonyPrefix]
        private static bool UseStaminaPrefix(Player __instance, float v)
        {
            if (__instance != Player.m_localPlayer) return true;
            // Finite, non-negative amounts, zero included, reach the original unchanged.
            if (!float.IsNaN(v) && !float.IsInfinity(v) && v >= 0f) return true;
            // For example, v = -3 is classed as "neg", so its log key is "use:neg".
            string kind = float.IsNaN(v) ? "nan" : float.IsInfinity(v) ? "inf" : "neg";
            Once("use:" + kind, $"UseStamina({v}) on the local player skipped (bad amount: {kind})");
            return false;
        }

        // Runs after the per-frame update; values in [0, max] are left untouched.
        [HarmonyPatch(typeof(Player), "UpdateStats", new System.Type[] { typeof(float) })]
        [HarmonyPostfix]
        private static void UpdateStatsPostfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            float s = Stamina(__instance);
            // NaN compares false with everything, so s >= 0f is false for NaN and it falls through
            // as well.
            if (s >= 0f) return; // only a negative or NaN read is repaired
            if (float.IsNaN(s)) Stamina(__instance) = 0f;
            else __instance.AddStamina(-s);
            Once(float.IsNaN(s) ? "nan" : "neg", $"local player stamina was {s}; set to 0");
        }
    }
}
