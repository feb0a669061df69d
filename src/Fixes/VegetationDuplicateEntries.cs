using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// New zones skip a vegetation row that is enabled, has a prefab and is in a biome the zone
    /// has, when an earlier such row has the same prefab and the same placement settings, instead
    /// of placing the copies inside each other.
    /// A row that places a group of more than one with no group radius puts every member on the
    /// same spot; new zones place one per group instead. Only new zones change.
    /// </summary>
    [HarmonyPatch]
    internal static class VegetationDuplicateEntries
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> GroupsKey;

        // "m_name" is what the list shows, not a placement knob: two rows named differently
        // with the same settings are the same placement. "m_foldout" is editor state only.
        private static readonly HashSet<string> s_skipFields = new HashSet<string>(StringComparer.Ordinal)
        { "m_name", "m_prefab", "m_enable", "m_biome", "m_biomeArea", "m_foldout" };

        private static FieldInfo[] s_keyFields;
        private static readonly Dictionary<string, int> s_reported = new Dictionary<string, int>();
        private static readonly HashSet<string> s_groupSaid = new HashSet<string>();
        private static readonly HashSet<string> s_seen = new HashSet<string>();
        /// <summary>
        /// One builder is shared by every call, so Key and Filtered must not run on two threads at
        /// once.
        /// </summary>
        private static readonly StringBuilder s_sb = new StringBuilder();

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("World", "Remove Duplicate Vegetation Entries", true,
                "When the vegetation list has the same object twice with the same placement settings " +
                "(the game's list or a mod adding one again), new zones place it only once instead of " +
                "putting the copies exactly inside each other. Only new zones change.");
            GroupsKey = config.Bind("World", "Place One Of A Spot-Less Vegetation Group", true,
                "When a vegetation entry places a group of an object with no spread between them (usually a mod's " +
                "entry), every member lands on the same spot; new zones place one instead. Only new zones " +
                "change. Works with Remove Duplicate Vegetation Entries on.");
        }

        /// <summary>
        /// The row's placement settings, field by field: rows with the same values are the same
        /// placement. Public number, flag and enum fields only (names are ids, not placement).
        /// </summary>
        private static FieldInfo[] KeyFields()
        {
            if (s_keyFields != null)
            {
                return s_keyFields;
            }
            var list = new List<FieldInfo>();
            foreach (FieldInfo f in typeof(ZoneSystem.ZoneVegetation).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (s_skipFields.Contains(f.Name))
            {
                continue;
            }
                Type t = f.FieldType;
                // Only these types count. Rows that differ only in a field of another type, such
                // as a string or reference, are treated as duplicates.
                if (t == typeof(float) || t == typeof(int) || t == typeof(bool) || t.IsEnum)
                {
                    list.Add(f);
                }
            }
            // The field list is computed once and cached for the session.
            return s_keyFields = list.ToArray();
        }

        internal static string Key(ZoneSystem.ZoneVegetation v)
        {
            // Key is the prefab name, then each field value after '|', e.g. "Pine|1|3|True". "?"
            // never reaches a comparison, because rows without a prefab are not keyed.
            _ = s_sb.Clear().Append(v.m_prefab != null ? v.m_prefab.name : "?");
            foreach (FieldInfo f in KeyFields())
            {
                _ = s_sb.Append('|').Append(f.GetValue(v));
            }
            return s_sb.ToString();
        }

        // ---------------- the filter itself: unit-testable ----------------

        /// <summary>
        /// `haveBiome` is Heightmap.HaveBiome(Biome); passed in so the rule runs off the game.
        /// `dropped`: the prefab name of each dropped row, in list order (the log's one line each).
        /// Null when nothing changed (the common, free result).
        /// </summary>
        internal static List<ZoneSystem.ZoneVegetation> Filtered(List<ZoneSystem.ZoneVegetation> all,
            Func<Heightmap.Biome, bool> haveBiome, out List<string> dropped)
        {
            return Filtered(all, haveBiome, out dropped, out _);
        }

        /// <summary>
        /// `grouped`: the prefab name of each spread-less group line given one placement, in
        /// list order (one log line each, like every drop in this class). Null when nothing changed.
        /// </summary>
        internal static List<ZoneSystem.ZoneVegetation> Filtered(List<ZoneSystem.ZoneVegetation> all,
            Func<Heightmap.Biome, bool> haveBiome, out List<string> dropped, out List<string> grouped)
        {
            dropped = null;
            grouped = null;
            List<ZoneSystem.ZoneVegetation> kept = null;
            // Duplicates are judged per call, within this one list.
            s_seen.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                ZoneSystem.ZoneVegetation v = all[i];
                // A disabled, prefab-less or absent-biome row is never dropped and never makes a
                // later row a duplicate.
                bool usable = v != null && v.m_enable && v.m_prefab != null && haveBiome(v.m_biome);
                // The first occurrence is kept; only later matches drop.
                if (usable && !s_seen.Add(Key(v)))
                {
                    // The new list is only built once something changes
                    if (kept == null)
                    {
                        kept = new List<ZoneSystem.ZoneVegetation>(all.Count);
                        // On the first change, every earlier row is copied over unchanged.
                        for (int j = 0; j < i; j++)
                        {
                            kept.Add(all[j]);
                        }
                    }
                    (dropped ??= new List<string>()).Add(v.m_prefab.name);
                    continue;
                }
                // A group of an object with no spread between the members puts every one on the
                // same spot: it places one per group instead. A radius above 0 is a group meant
                // to be a little group, so it keeps its size.
                if (usable && Groups && v.m_groupSizeMax > 1 && !(v.m_groupRadius > 0f))
                {
                    if (kept == null)
                    {
                        kept = new List<ZoneSystem.ZoneVegetation>(all.Count);
                        for (int j = 0; j < i; j++)
                        {
                            kept.Add(all[j]);
                        }
                    }
                    var one = v.Clone();
                    one.m_groupSizeMin = 1;
                    one.m_groupSizeMax = 1;
                    (grouped ??= new List<string>()).Add(v.m_prefab.name);
                    kept.Add(one);
                    continue;
                }
                // Until something changes, nothing is copied.
                kept?.Add(v);
            }
            // Null means the original list is used as it is.
            return kept;
        }

        /// <summary>
        /// With no bound setting, as in a test, grouping counts as on.
        /// </summary>
        private static bool Groups => GroupsKey == null || GroupsKey.Value;

        // ---------------- the wrap ----------------

        /// <summary>
        /// Highest priority, so every other PlaceVegetation patch sees the filtered list; the
        /// finalizer puts the original list back.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceVegetation)), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Prefix(ZoneSystem __instance, Heightmap hmap, out List<ZoneSystem.ZoneVegetation> __state)
        {
            __state = null;
            if (Enabled == null || !Enabled.Value || __instance?.m_vegetation == null || hmap == null)
            {
                return;
            }
            List<ZoneSystem.ZoneVegetation> kept = Filtered(__instance.m_vegetation, hmap.HaveBiome,
                out List<string> dropped, out List<string> grouped);
            if (kept == null)
            {
                return;
            }
            // The original list is kept for the finalizer to put back.
            __state = __instance.m_vegetation;
            __instance.m_vegetation = kept;
            if (grouped != null)
            {
                foreach (string name in grouped)
                {
                    // One line per prefab per session.
                    if (!s_groupSaid.Add(name))
                    {
                        continue;
                    }
                    Plugin.Log.LogInfo($"[OblaLin] [Vegetation] '{name}' places a group with no spread, all on one spot: " +
                        "new zones place one per group (Place One Of A Spot-Less Vegetation Group).");
                }
            }
            if (dropped == null)
            {
                return;
            }
            // One line the first time each vegetation type is dropped in a session.
            foreach (string name in dropped)
            {
                // Every drop is counted, but only the first for a name is logged.
                s_reported.TryGetValue(name, out int rows);
                if (rows == 0)
                {
                    Plugin.Log.LogInfo($"[OblaLin] [Vegetation] '{name}' is in the vegetation list again with the " +
                        "same placement settings: new zones place it once (Remove Duplicate Vegetation Entries).");
                }
                s_reported[name] = rows + 1;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceVegetation)), HarmonyFinalizer, HarmonyPriority(Priority.First)]
        private static Exception Finalizer(ZoneSystem __instance, List<ZoneSystem.ZoneVegetation> __state, Exception __exception)
        {
            // The original list is put back even when PlaceVegetation threw, and the exception is
            // passed on unchanged.
            if (__state != null && __instance != null)
            {
                __instance.m_vegetation = __state;
            }
            return __exception;
        }
    }
}
