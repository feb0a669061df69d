using BepInEx.Configuration;
using HarmonyLib;

namespace OblaLin.Moved
{
    // An AI component that is switched off (its behaviour disabled) can still be handed an
    // AI update. With the setting on, that update is skipped instead of run, and said once
    // (Debug). An enabled AI runs as before. Sibling of Fixes/AiUpdateGuards (destroyed creatures).
    [HarmonyPatch]
    internal static class AiDisabledGuard
    {
        internal static ConfigEntry<bool> Enabled;
        private static bool s_said;

        internal static void InitConfig(ConfigFile config)
        {
            Enabled = config.Bind("12 - Advanced", "Skip Disabled AI Updates", true,
                Cfg.Adv("A creature whose AI is switched off gets no AI update, instead of running one anyway."));
        }

        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool MonsterGuard(MonsterAI __instance) => Guard(__instance);

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool BaseGuard(BaseAI __instance) => Guard(__instance);

        private static bool Guard(BaseAI ai)
        {
            // A destroyed AI is left to AiUpdateGuards.
            if (Enabled == null || !Enabled.Value || ai == null || ai.enabled) return true;
            if (!s_said)
            {
                s_said = true;
                Plugin.Log.LogDebug($"[OblaLin] AI disabled guard: skipped the AI update of {ai.name}, whose AI is switched off (logged once)");
            }
            return false;
        }
    }
}
