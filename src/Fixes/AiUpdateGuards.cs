using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Two AI update steps can be called on a creature whose object is already destroyed or
    // whose ZNetView is gone, and vanilla then throws inside UpdateAI. These prefixes skip
    // that update for such an object and say so once (Debug). For anything still alive
    // both let vanilla run as before.
    [HarmonyPatch]
    internal static class AiUpdateGuards
    {
        /// <summary>
        /// Shared by both guards: one log line in total per session.
        /// </summary>
        private static bool s_said;

        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool MonsterGuard(MonsterAI __instance)
        {
            // A destroyed Unity object tests false, so only a living creature reaches vanilla.
            if (__instance != null && __instance.gameObject) return true; // alive
            Said("MonsterAI.UpdateAI on a destroyed creature");
            return false;
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool BaseGuard(BaseAI __instance)
        {
            // The private m_nview is read through the field ref below; a missing view skips the
            // update as well.
            if (__instance != null && __instance && s_nview(__instance) != null) return true;
            Said("BaseAI.UpdateAI with no ZNetView");
            return false;
        }

        private static void Said(string what)
        {
            if (s_said) return;
            s_said = true;
            Plugin.Log.LogDebug($"[OblaLin] AI update guard: skipped {what} (vanilla would throw; logged once)");
        }

        /// <summary>
        /// Bound once by name when the class first loads.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> s_nview =
            AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
    }
}
