/*
 * Replaces two kinds of vanilla look-ups with cheaper ones that return the same values.
 * Cooking-station slot reads and writes use ZDO keys hashed once into fixed tables, and
 * crafting-station and extension range checks compare squared distances. Each prefix returns true
 * to let vanilla run and false to replace it. Vanilla runs whenever its config entry is off or the
 * input is outside what the cache covers.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Two caches, each keeping vanilla's results.
    internal static class PerfPorts0170
    {
        internal static ConfigEntry<bool> CookingKeys;
        internal static ConfigEntry<bool> StationRange;

        /// <summary>
        /// Must run before any patched method is called, since the prefixes read these entries'
        /// Value without a null check.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            CookingKeys = c.Bind("Performance", "Cache Cooking Slot Keys", true,
                "Cooking stations look up their slot data with keys built once, instead of building and hashing two text keys for every slot on every check. Same data.");
            StationRange = c.Bind("Performance", "Station Range Checks Without Square Root", true,
                "Finding crafting stations and station extensions in range compares squared distances (no square root per station). Same results.");
        }
    }

    // CookingStation.GetSlot/SetSlot build "slot"+i and "slotstatus"+i text keys and hash
    // them on every look-up. Same keys, hashed once.
    [HarmonyPatch]
    internal static class CookingSlotKeys
    {
        /// <summary>
        /// Only slots 0 to 15 have precomputed keys; a slot of 16 or more goes through vanilla's
        /// own key building.
        /// </summary>
        private const int MaxSlots = 16;
        private static readonly int[] s_slot = new int[MaxSlots];
        private static readonly int[] s_status = new int[MaxSlots];
        private static readonly int[] s_cheated = new int[MaxSlots];
        private static bool s_ready;

        /// <summary>
        /// Fills the key tables on first use and sets s_ready last, so later calls return at once.
        /// </summary>
        private static void Ready()
        {
            if (s_ready) return;
            for (int i = 0; i < MaxSlots; i++)
            {
                s_slot[i] = ("slot" + i).GetStableHashCode();
                s_status[i] = ("slotstatus" + i).GetStableHashCode();
                // This key is an integer offset from a stored hash, not a hashed text, so it is
                // added rather than hashed.
                s_cheated[i] = ZDOVars.s_cheatedQueued + i;
            }
            s_ready = true;
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetSlot))]
        [HarmonyPrefix]
        private static bool GetSlot(CookingStation __instance, int slot, ref string itemName, ref float cookedTime,
            ref CookingStation.Status status, ref bool cheated)
        {
            // With an invalid view vanilla runs here, so whatever vanilla does for a missing ZDO
            // still happens.
            if (slot < 0 || slot >= MaxSlots || !PerfPorts0170.CookingKeys.Value || !__instance.m_nview.IsValid()) return true;
            Ready();
            ZDO zdo = __instance.m_nview.GetZDO();
            // The same slot key serves both the name and the cooked time; they are read with
            // separate string and float calls.
            itemName = zdo.GetString(s_slot[slot], "");
            cookedTime = zdo.GetFloat(s_slot[slot], 0f);
            status = (CookingStation.Status)zdo.GetInt(s_status[slot], 0);
            cheated = zdo.GetBool(s_cheated[slot], false);
            return false;
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.SetSlot))]
        [HarmonyPrefix]
        private static bool SetSlot(CookingStation __instance, int slot, string itemName, float cookedTime,
            CookingStation.Status status, bool cheated)
        {
            if (slot < 0 || slot >= MaxSlots || !PerfPorts0170.CookingKeys.Value) return true;
            // Unlike GetSlot, an invalid view skips vanilla as well, so nothing is written.
            if (!__instance.m_nview.IsValid()) return false;
            Ready();
            ZDO zdo = __instance.m_nview.GetZDO();
            zdo.Set(s_slot[slot], itemName);
            zdo.Set(s_slot[slot], cookedTime);
            zdo.Set(s_status[slot], (int)status, false);
            zdo.Set(s_cheated[slot], cheated);
            return false;
        }
    }

    // Range checks on squared distances instead of Vector3.Distance: no square root per
    // station (range < 0 stays vanilla).
    [HarmonyPatch]
    internal static class StationRangeSquared
    {
        /// <summary>
        /// Squared distance: for a station 3, 0, 4 units away this gives 25, the square of
        /// vanilla's distance 5.
        /// </summary>
        private static float Sqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return dx * dx + dy * dy + dz * dz;
        }

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.FindStationsInRange))]
        [HarmonyPrefix]
        private static bool FindStations(string name, Vector3 point, float range, List<CraftingStation> stations)
        {
            // A negative range stays with vanilla because squaring would lose its sign: -5 becomes
            // 25 and would match stations vanilla rejects. For range 5, r2 is 25, so a station 4
            // away (16) is added and one exactly 5 away (25) is not.
            if (range < 0f || !PerfPorts0170.StationRange.Value) return true;
            float r2 = range * range;
            foreach (CraftingStation station in CraftingStation.m_allStations)
                if (station.m_name == name && Sqr(station.transform.position, point) < r2) stations.Add(station);
            return false;
        }

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.FindClosestStationInRange))]
        [HarmonyPrefix]
        private static bool FindClosest(string name, Vector3 point, float range, ref CraftingStation __result)
        {
            if (range < 0f || !PerfPorts0170.StationRange.Value) return true;
            float r2 = range * range;
            float best = float.MaxValue;
            CraftingStation closest = null;
            foreach (CraftingStation station in CraftingStation.m_allStations)
            {
                if (station.m_name != name) continue;
                float d = Sqr(station.transform.position, point);
                // Skips anything at or beyond the range and anything not strictly nearer, so of
                // two equally near stations the first one listed is kept.
                if (d >= r2 || !(d < best || closest == null)) continue;
                closest = station;
                best = d;
            }
            __result = closest;
            return false;
        }

        [HarmonyPatch(typeof(StationExtension), nameof(StationExtension.OtherExtensionInRange))]
        [HarmonyPrefix]
        private static bool OtherExtension(StationExtension __instance, float radius, ref bool __result)
        {
            // Returns true as soon as any other extension is in range; the extension is never
            // counted against itself.
            if (radius < 0f || !PerfPorts0170.StationRange.Value) return true;
            float r2 = radius * radius;
            Vector3 p = __instance.transform.position;
            __result = false;
            foreach (StationExtension ext in StationExtension.m_allExtensions)
                if (ext != __instance && Sqr(ext.transform.position, p) < r2) { __result = true; break; }
            return false;
        }
    }
}
