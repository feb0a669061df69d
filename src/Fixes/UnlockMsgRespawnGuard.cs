using HarmonyLib;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace OblaLin.Fixes
{
    // MessageHud.UpdateUnlockMsg shows the summary of newly unlocked logs once its queue is empty; without a local
    // player (between death and respawn) vanilla throws. While there is no player, logs are waiting and the queue
    // is empty, the update is held until the player exists again.
    [HarmonyPatch(typeof(MessageHud), "UpdateUnlockMsg")]
    internal static class UnlockMsgRespawnGuard
    {
        private static readonly AccessTools.FieldRef<MessageHud, int> s_count =
            AccessTools.FieldRefAccess<MessageHud, int>("m_unlockMsgCount");
        private static readonly FieldInfo s_queueField = AccessTools.Field(typeof(MessageHud), "m_unlockMsgQueue");
        private static bool s_info;
        private static int s_skips;

        private static bool Prefix(MessageHud __instance)
        {
            // With a local player present, vanilla runs.
            if (Player.m_localPlayer != null || __instance == null) return true;
            // With no new logs waiting, vanilla runs too.
            if (s_count(__instance) <= 0) return true;
            ICollection queue = s_queueField != null
                ? s_queueField.GetValue(__instance) as ICollection
                : null;
            // The update is held only when no player exists and the queue is empty. A missing
            // field, a value that is not an ICollection, or a queued message lets vanilla run.
            if (queue == null || queue.Count > 0) return true;
            s_skips++;
            if (!s_info)
            {
                s_info = true;
                Plugin.Log.LogInfo("[OblaLin] unlock summary held until the player exists (respawn); vanilla would throw here");
            }
            else Plugin.Log.LogDebug("[OblaLin] unlock summary held: no local player, " + s_count(__instance) + " new log(s) waiting (" + s_skips + " frame(s) held this session)");
            return false;
        }
    }
}
