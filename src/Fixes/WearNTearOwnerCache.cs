using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// Cheap answers to "which building piece does this collider belong to", so support code
// can read a remembered answer instead of walking the parents again.
namespace OblaLin.Fixes
{
    internal static class WearNTearOwnerCache
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Slots;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Performance", "Piece Support Owner Cache", true,
                "Structural support checks remember which building piece each collider belongs to instead of searching the object's parents every time. Same support values.");
            Slots = c.Bind("Performance", "Piece Support Owner Slots", true,
                "Lets 'Support Short-Circuit By Revision' read the pieces that hold each building piece up (the game's own list). Same support values.");
        }

        // Hard cap on distinct colliders remembered; past it the cache is cleared whole
        // and rebuilds as checks run.
        private const int Cap = 200000;
        // Collider instance id -> owning piece (null when it has none). Inactive colliders
        // are never remembered.
        private static readonly Dictionary<int, WearNTear> s_owner = new Dictionary<int, WearNTear>(4096);
        private static int s_hits;
        private static int s_misses;
        private static bool s_saidOn;

        /// <summary>
        /// Reads Enabled.Value, so Bind must run before the first call. A null component always
        /// gives null.
        /// </summary>
        public static WearNTear OwnerOf(Component c)
        {
            if (!Enabled.Value || c == null) return c == null ? null : c.GetComponentInParent<WearNTear>();
            if (!s_saidOn) { s_saidOn = true; Plugin.Log.LogInfo("[OblaLin] piece support owner cache: on"); }
            // An answer taken while the collider is inactive is not kept.
            if (!c.gameObject.activeInHierarchy) // inactive: walked every time, nothing booked
            {
                s_misses++;
                return c.GetComponentInParent<WearNTear>();
            }
            // Keyed by Unity instance id, not by the component reference.
            int id = c.GetInstanceID();
            if (s_owner.TryGetValue(id, out WearNTear w))
            {
                // Remembered as having no owner.
                if (ReferenceEquals(w, null)) { s_hits++; return null; }
                // A destroyed or now-inactive owner falls through and the fresh walk overwrites
                // the entry.
                if (w && w.gameObject.activeInHierarchy) // a destroyed or now-inactive owner is looked up again
                {
                    s_hits++;
                    return w;
                }
            }
            s_misses++;
            w = c.GetComponentInParent<WearNTear>();
            // At the cap the whole map is cleared before the add, leaving one entry; the hit and
            // miss counts go on.
            if (s_owner.Count >= Cap)
            {
                Plugin.Log.LogDebug($"[OblaLin] piece support owner cache: {Cap} entries, cleared (hits {s_hits}, misses {s_misses})");
                s_owner.Clear();
            }
            s_owner[id] = w;
            return w;
        }

        /// <summary>
        /// Unlike the cap clear in OwnerOf, this also resets the hit and miss counts.
        /// </summary>
        internal static void Clear(string why)
        {
            if (s_owner.Count > 0)
                Plugin.Log.LogDebug($"[OblaLin] piece support owner cache cleared ({why}): {s_owner.Count} entries, hits {s_hits}, misses {s_misses}");
            s_owner.Clear();
            s_hits = s_misses = 0;
        }
    }
}
