using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    internal static class WearNTearVanilla0163
    {
        internal static ConfigEntry<bool> QueueSet;
        internal static ConfigEntry<bool> SupportContains;

        internal static void Bind(ConfigFile c)
        {
            // BepInEx keys user values by section and key, so renaming either resets saved
            // settings.
            QueueSet = c.Bind("Performance", "Material Update Queue Without Linear Search", true,
                "Pieces that change their look (snow level, damage) are queued for a material update without searching the whole queue each time. Same updates, same order.");
            SupportContains = c.Bind("Performance", "Piece Support Check Without LINQ", true,
                "When a building piece works out what holds it up, it skips its own colliders with a plain loop instead of a LINQ search. Same support values.");
        }
    }

    // MaterialMan.QueuePropertyUpdate only queues a container that is not already in its list, which vanilla finds by searching the whole list. A HashSet mirrors the queued containers so the test is a set lookup; the list keeps the same entries in the same order. The set is rebuilt from the list whenever the MaterialMan changes or the counts differ, and vanilla takes over if the list holds duplicates.
    [HarmonyPatch]
    internal static class MaterialQueueSet
    {
        /// <summary>
        /// Only one MaterialMan is mirrored at a time. Switching between instances rebuilds the set
        /// each time.
        /// </summary>
        private static MaterialMan s_owner;
        private static int s_resyncs;
        private static bool s_logged;
        private static readonly HashSet<MaterialMan.PropertyContainer> s_queued = new HashSet<MaterialMan.PropertyContainer>();

        [HarmonyPatch(typeof(MaterialMan), "QueuePropertyUpdate")]
        [HarmonyPrefix]
        private static bool Prefix(MaterialMan __instance, MaterialMan.PropertyContainer p)
        {
            if (!WearNTearVanilla0163.QueueSet.Value)
            {
                // The set is cleared while the option is off, so turning it back on always resyncs
                // from the list.
                if (s_queued.Count > 0)
                {
                    s_queued.Clear();
                }
                s_owner = null;
                return true;
            }
            List<MaterialMan.PropertyContainer> list = __instance.m_containersToUpdate;
            if (list == null)
            {
                return true;
            }
            // A count mismatch means the list changed outside this prefix. The set is rebuilt from
            // the list.
            if (s_owner != __instance || list.Count != s_queued.Count)
            {
                s_owner = __instance;
                s_queued.Clear();
                for (int i = 0; i < list.Count; i++)
                {
                    s_queued.Add(list[i]);
                }
                // If the set is smaller than the list, the list has duplicates. Vanilla handles
                // this call, and s_owner=null forces another resync on the next one.
                if (list.Count != s_queued.Count)
                {
                    s_queued.Clear();
                    s_owner = null;
                    return true;
                }
                s_resyncs++;
            }
            if (!s_logged)
            {
                s_logged = true;
                Plugin.Log.LogInfo("[OblaLin] Material Update Queue Without Linear Search is on (MaterialMan dirty queue tested through a set).");
            }
            // Add fails when p is already queued. The list is then left alone, matching vanilla's
            // contains check, and false skips the vanilla method.
            if (s_queued.Add(p))
            {
                list.Add(p);
            }
            return false;
        }

    }
}
