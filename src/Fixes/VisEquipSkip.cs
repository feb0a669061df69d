using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Equipment Look Skip: a character's gear update is skipped when it would change nothing since
    /// that instance's last applied call. Only characters this client does not own are skipped:
    /// their gear comes from their saved data alone, so an unchanged data revision on the same save
    /// record, with the gear objects as the last applied call left them, means the same look.
    /// </summary>
    [HarmonyPatch]
    internal static class VisEquipSkip
    {
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Every call and every skipped call; both only grow (VisEquipProbe takes differences).
        /// </summary>
        internal static int Calls, Skipped;

        /// <summary>
        /// What the last applied call saw and left behind, per instance. The table lets go of an
        /// instance with it.
        /// </summary>
        internal sealed class Applied
        {
            public ZDO Zdo;
            public uint Rev;
            public int Hash;
        }
        private static readonly ConditionalWeakTable<VisEquipment, Applied> s_applied = new ConditionalWeakTable<VisEquipment, Applied>();

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Performance", "Equipment Look Skip", true,
                "Other players' and creatures' gear is not set up again when nothing about it changed since the last time. Same look.");
        }

        /// <summary>
        /// The save record of a character this client does not own, or null.
        /// </summary>
        internal static ZDO RemoteZdo(VisEquipment ve)
        {
            var nv = ve.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || nv.IsOwner()) return null;
            return nv.GetZDO();
        }

        /// <summary>
        /// Hash of the applied gear state: every object under the instance, by id and active flag.
        /// Reads only, so the probe may call it with the skip off.
        /// </summary>
        internal static int CurrentHash(VisEquipment ve)
        {
            if (ve == null) return 0;
            return Walk(ve.transform, 17);
        }

        private static int Walk(Transform t, int h)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                h = h * 31 + c.GetInstanceID();
                h = h * 31 + (c.gameObject.activeSelf ? 1 : 0);
                h = Walk(c, h);
            }
            return h;
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
        [HarmonyPrefix]
        private static bool Prefix(VisEquipment __instance)
        {
            Calls++;
            if (Enabled == null || !Enabled.Value || __instance == null) return true;
            ZDO zdo = RemoteZdo(__instance);
            if (zdo == null || !s_applied.TryGetValue(__instance, out Applied a)) return true;
            if ((object)a.Zdo != (object)zdo || a.Rev != zdo.DataRevision || a.Hash != CurrentHash(__instance)) return true;
            Skipped++;
            return false;
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
        [HarmonyPostfix]
        private static void Postfix(VisEquipment __instance, bool __runOriginal)
        {
            // Only an applied call is remembered; a skipped one changed nothing.
            if (!__runOriginal || Enabled == null || !Enabled.Value || __instance == null) return;
            ZDO zdo = RemoteZdo(__instance);
            if (zdo == null)
            {
                s_applied.Remove(__instance);
                return;
            }
            Applied a = s_applied.GetValue(__instance, _ => new Applied());
            a.Zdo = zdo;
            a.Rev = zdo.DataRevision;
            a.Hash = CurrentHash(__instance);
        }
    }
}
