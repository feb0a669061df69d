/*
 * Steps in front of the ore-adding RPC on a smelter-type station, acting only on the owning peer.
 * A name the station rejects is spawned as an item at the output, and the original still runs.
 * With the overfill guard on and the queue at capacity, the item goes to
 * StationOverfillGuard.Refund and the original is skipped. The whole patch stands down once a
 * plugin matching a known fuel mod is found; that scan result is cached.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // On the station's owner, an item the station doesn't allow is dropped back at the station output, and with the overfill guard
    // on, ore added to a full queue is refunded instead of queued. Stands down when a station fuel mod is loaded.
    [HarmonyPatch(typeof(Smelter), "RPC_AddOre")]
    internal static class StationRefund
    {
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> NView = AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
        private static readonly System.Reflection.MethodInfo Allowed = AccessTools.Method(typeof(Smelter), "IsItemAllowed", new[] { typeof(string) });
        private static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Null means not yet scanned; after the first scan it holds true or false for the rest of
        /// the run.
        /// </summary>
        internal static bool? s_fuelMod; // cached result of the fuel mod scan

        // Scanned once, on first use.
        internal static bool FuelModLoaded()
        {
            if (s_fuelMod != null) return s_fuelMod.Value;
            bool found = false;
            foreach (var kv in Chainloader.PluginInfos)
            {
                // The key and display name are joined, lowercased and stripped of spaces, so a
                // name like "Eternal Fire" becomes "eternalfire" and matches from either field.
                string s = (kv.Key + "|" + kv.Value?.Metadata?.Name).ToLowerInvariant().Replace(" ", "");
                if (s.Contains("automaticfuel") || s.Contains("eternalfire")) { found = true; break; }
            }
            s_fuelMod = found;
            if (found) Plugin.Log.LogDebug("[OblaLin] AutomaticFuel or Eternal Fire is loaded; station refund stands down");
            return found;
        }

        [HarmonyPrefix]
        private static bool Prefix(Smelter __instance, string name)
        {
            if (FuelModLoaded()) return true;
            ZNetView nv = NView(__instance);
            // Only the owner acts, so the item is spawned once; any missing piece leaves the
            // original alone.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || Allowed == null) return true;
            if (!(bool)Allowed.Invoke(__instance, new object[] { name }))
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                // If the name has no item prefab, nothing is dropped and the original runs.
                if (prefab == null) return true;
                Transform output = __instance.m_outputPoint != null ? __instance.m_outputPoint : __instance.transform;
                // Spawns at the output point, or at the station's own transform when it has none.
                Object.Instantiate(prefab, output.position, output.rotation);
                if (Logged.Add(nv.GetZDO().m_uid + ":" + name))
                    Plugin.Log.LogDebug($"[OblaLin] {__instance.name} rejected {name} (not allowed); dropped it back at the station output");
                // Returning true means the original RPC still runs after the drop.
                return true;
            }

            // A full queue: refund the ore at the station output instead of adding it.
            if (StationOverfillGuard.On && __instance.m_maxOre > 0 && nv.GetZDO().GetInt(ZDOVars.s_queued) >= __instance.m_maxOre)
            {
                // The queue count is read from the station's ZDO. For example, with m_maxOre 10,
                // 10 queued is refunded and 9 queued goes through; an m_maxOre of 0 or less skips
                // this check.
                StationOverfillGuard.Refund(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null,
                    __instance.m_outputPoint != null ? __instance.m_outputPoint : __instance.transform, __instance.name, name);
                // Skipping the original keeps the ore out of the queue.
                return false;
            }
            return true;
        }
    }
}
