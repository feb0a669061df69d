using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace OblaLin.Fixes;

// Records which Humanoid the patched equip / unequip methods are running for,
// and restores the previous one when they finish.
[HarmonyPatch]
internal static class AzuEpiPreviewOwnGearWho
{
    /// <summary>
    /// Without a successful Check the patch is never applied, so TargetMethods is not asked for the
    /// two methods.
    /// </summary>
    private static bool Prepare() => AzuEpiPreviewOwnGear.s_armed;

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AzuEpiPreviewOwnGear.s_equip;
        yield return AzuEpiPreviewOwnGear.s_unequip;
    }

    [HarmonyPriority(Priority.First)]
    private static void Prefix(Humanoid __instance, out Humanoid __state)
    {
        __state = AzuEpiPreviewOwnGear.s_current;
        AzuEpiPreviewOwnGear.s_current = __instance;
    }

    /// <summary>
    /// A finalizer runs even when the method throws, so s_current always unwinds to the caller's
    /// Humanoid, including for nested equip calls.
    /// </summary>
    private static void Finalizer(Humanoid __state) => AzuEpiPreviewOwnGear.s_current = __state;
}
