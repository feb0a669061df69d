/*
 * Repairs characters stuck at non-positive health but not marked dead, when handed to Check. The
 * private CheckDeath is wrapped once in a delegate at type initialization and reused for every
 * call. Only the owning peer acts, and each character instance is logged once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // A character whose recorded health is zero, negative or NaN but which is not dead gets killed through vanilla's own path
    // while its owner has it loaded: a NaN record is set to 0 via SetHealth, any other record runs Character.CheckDeath.
    internal static class UnkillableCreatures
    {
        private static readonly AccessTools.FieldRef<Character, ZNetView> NView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly MethodInfo CheckDeath = AccessTools.Method(typeof(Character), "CheckDeath");
        /// <summary>
        /// This is declared after CheckDeath, because static initializers run in textual order and
        /// MakeCheckDeath reads CheckDeath.
        /// </summary>
        private static readonly Action<Character> CheckDeathCall = MakeCheckDeath();
        private static readonly HashSet<int> Logged = new HashSet<int>();

        // Fast call for Valheim's internal CheckDeath, falling back to a reflection call if the delegate can't be built.
        private static Action<Character> MakeCheckDeath()
        {
            try
            {
                // Builds an open-instance delegate with a null target and a virtual call, so any
                // Character can be passed.
                if (CheckDeath != null) return AccessTools.MethodDelegate<Action<Character>>(CheckDeath, null, true);
            }
            catch { }
            // If CheckDeath wasn't found, this fallback does nothing.
            return c => CheckDeath?.Invoke(c, null);
        }

        internal static void Check(Character __instance)
        {
            // Each character is checked on one frame in four. For example, id 6 at frame 2 gives 8
            // & 3 = 0 and runs, while frame 3 gives 9 & 3 = 1 and skips.
            if (((Time.frameCount + __instance.GetInstanceID()) & 3) != 0) return; // evenly staggered; bad-health corpses are rare
            ZNetView nview = NView(__instance);
            if (nview is null || !nview.IsValid()) return;
            float health = __instance.GetHealth();
            // NaN fails > 0f, so a NaN health falls through to the repair.
            if (health > 0f) return;
            if (!nview.IsOwner() || __instance.IsDead()) return;

            bool broken = float.IsNaN(health); // only a NaN record gets scrubbed
            if (broken) __instance.SetHealth(0f);
            else CheckDeathCall(__instance);

            // Keyed by instance ID, so each character is logged once.
            if (Logged.Add(__instance.GetInstanceID()))
                Plugin.Log.LogDebug($"[OblaLin] {__instance.name}: health {(broken ? "NaN" : health.ToString("0.##"))} but not dead; {(broken ? "set health 0 via SetHealth so vanilla CheckDeath kills it" : "ran vanilla CheckDeath")}");
        }
    }
}
