using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;

namespace OblaLin.Fixes
{
    /// <summary>
    /// The colour update of a character's look is skipped when its colour inputs are unchanged
    /// since that instance's last applied call: for a character this client does not own, the same
    /// save record at the same data revision, and the same gear objects to colour.
    /// </summary>
    [HarmonyPatch]
    internal static class VisColourSkip
    {
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Only grow, like VisEquipSkip's.
        /// </summary>
        internal static int Calls, Skipped;

        /// <summary>
        /// The record VisEquipSkip keeps, in a table of this class's own.
        /// </summary>
        private static readonly ConditionalWeakTable<VisEquipment, VisEquipSkip.Applied> s_applied = new ConditionalWeakTable<VisEquipment, VisEquipSkip.Applied>();

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Performance", "Equipment Colour Skip", true,
                "Other players' and creatures' skin and hair colours are not applied again when nothing about them changed since the last time. Same look.");
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateColors))]
        [HarmonyPrefix]
        private static bool Prefix(VisEquipment __instance)
        {
            Calls++;
            if (Enabled == null || !Enabled.Value || __instance == null) return true;
            ZDO zdo = VisEquipSkip.RemoteZdo(__instance);
            if (zdo == null || !s_applied.TryGetValue(__instance, out VisEquipSkip.Applied a)) return true;
            // New gear objects need their colours, so the gear hash is an input too.
            if ((object)a.Zdo != (object)zdo || a.Rev != zdo.DataRevision || a.Hash != VisEquipSkip.CurrentHash(__instance)) return true;
            Skipped++;
            return false;
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateColors))]
        [HarmonyPostfix]
        private static void Postfix(VisEquipment __instance, bool __runOriginal)
        {
            if (!__runOriginal || Enabled == null || !Enabled.Value || __instance == null) return;
            ZDO zdo = VisEquipSkip.RemoteZdo(__instance);
            if (zdo == null)
            {
                s_applied.Remove(__instance);
                return;
            }
            VisEquipSkip.Applied a = s_applied.GetValue(__instance, _ => new VisEquipSkip.Applied());
            a.Zdo = zdo;
            a.Rev = zdo.DataRevision;
            a.Hash = VisEquipSkip.CurrentHash(__instance);
        }
    }
}
