using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Sign.UpdateText can still run after the sign's ZNetView was released during world teardown; vanilla then
    // throws a NullReferenceException. The guard skips the update when the sign's ZNetView is missing or no
    // longer valid, with one log line per session.
    [HarmonyPatch(typeof(Sign), "UpdateText")]
    internal static class SignTeardownGuard
    {
        private static bool s_logged;

        private static bool Prefix(Sign __instance)
        {
            // A null sign gives a null view, so it is skipped as well.
            ZNetView nview = __instance != null ? __instance.GetComponent<ZNetView>() : null;
            // IsValid turns false once the view has been released, even while the component still
            // exists.
            if (nview != null && nview.IsValid()) return true;
            // Logged once per session, since teardown can hit many signs.
            if (!s_logged)
            {
                s_logged = true;
                Plugin.Log.LogDebug("[OblaLin] sign text update skipped: its object was already released (world teardown); vanilla would throw here");
            }
            return false;
        }
    }
}
