/*
 * Takes over TerrainComp.DoOperation so each edit is applied at once through InternalDoOperation
 * while its save is put off. The component waits in s_pending and is saved once by Flush: from its
 * next Update, when its ZNetView resets the ZDO, or when the component is destroyed. In the Deep
 * North, edits that only paint cultivate can also be held for SnowInterval seconds per tile, for
 * as long as the tile stays owned and unchanged from elsewhere. Repeats of such edits that leave
 * the paint mask unchanged skip the heightmap refresh. Private game members are reached through
 * Harmony field refs and method delegates.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using OblaLin.Api;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    [HarmonyPatch]
    internal static class TerrainSaveBatch
    {
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// The value is the flag handed to Save. It stays true only if every edit since the last
        /// flush was paint-only.
        /// </summary>
        private static readonly Dictionary<TerrainComp, bool> s_pending = new Dictionary<TerrainComp, bool>();
        private static readonly AccessTools.FieldRef<TerrainComp, bool> s_initialized =
            AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
        private static readonly System.Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings> s_internalDo =
            AccessTools.MethodDelegate<System.Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings>>(
                AccessTools.Method(typeof(TerrainComp), "InternalDoOperation"));
        private static readonly System.Action<TerrainComp, bool> s_save =
            AccessTools.MethodDelegate<System.Action<TerrainComp, bool>>(
                AccessTools.Method(typeof(TerrainComp), "Save", new System.Type[] { typeof(bool) }));

        private static int s_ops, s_saves;
        private static float s_nextLog;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Performance", "Batch Terrain Saves", true,
                "Save a terrain area once per frame instead of after every single edit in a burst " +
                "(same result, less stutter when many edits land at once).");
        }

        internal static void BindSnow(ConfigFile cfg)
        {
            SnowInterval = cfg.Bind("Terrain", "Snow Paint Save Interval", 0f,
                new ConfigDescription("Deep North only: seconds a tile's snow edits (fires, footsteps) wait before being saved, " +
                    "one save per tile per interval. 0 = off. Other players see the snow that much later.",
                    new AcceptableValueRange<float>(0f, 30f)));
        }

        [HarmonyPatch(typeof(TerrainComp), "DoOperation")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool DoOperationPrefix(TerrainComp __instance, Vector3 pos, Vector3 rot, TerrainOp.Settings modifier)
        {
            // The original method runs whenever the feature is off or a reflected method could not
            // be bound.
            if (Enabled == null || !Enabled.Value || __instance == null || modifier == null
                || s_internalDo == null || s_save == null)
                return true;
            // On an uninitialized component the edit is dropped: returning false skips the
            // original as well.
            if (!s_initialized(__instance)) return false;

            s_internalDo(__instance, pos, rot, modifier);
            bool cleared = modifier.m_paintCleared && !modifier.m_level && !modifier.m_raise && !modifier.m_smooth;
            bool prev;
            // The values are combined with AND. Example: a paint-only edit gives true, then a
            // raise gives true & false = false. The flag stays false until the next flush.
            s_pending[__instance] = s_pending.TryGetValue(__instance, out prev) ? (prev & cleared) : cleared;
            s_ops++;

            if (IsSnowOp(pos, modifier, cleared))
            {
                // First edit of the interval arms the timer; later ones ride along until it runs out.
                if (s_pending[__instance] && !s_holdUntil.ContainsKey(__instance))
                {
                    // The deadline is set only while the pending batch is still paint-only and no
                    // deadline exists, so later edits ride along without pushing it back.
                    s_holdUntil[__instance] = Time.realtimeSinceStartup + SnowInterval.Value;
                    s_snowHeld++;
                }
                // A repeat edit that changed what the player sees goes on like any other edit;
                // one that changed nothing is finished now.
                if (LooksTheSame(__instance))
                {
                    // Returning here skips both the heightmap poke and the grass reset. The edit
                    // is still pending a save.
                    s_snowRefreshSkipped++;
                    return false;
                }
            }
            else s_holdUntil.Remove(__instance);

            // Asks for a delayed heightmap refresh and resets the grass inside the edit's radius.
            // Returning false then skips the original DoOperation and its immediate save.
            __instance.m_hmap.Poke(delayed: true, cleared);
            if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(pos, modifier.GetRadius());
            return false;
        }

        /// <summary>
        /// Flush returns at once for a component that has nothing pending.
        /// </summary>
        [HarmonyPatch(typeof(TerrainComp), "Update")]
        [HarmonyPrefix]
        private static void UpdatePrefix(TerrainComp __instance)
        {
            // Most frames nothing is pending. Only the snow interval keeps one around long,
            // and only in the Deep North.
            if (s_pending.Count > 0 && !Held(__instance)) Flush(__instance);
        }

        /// <summary>
        /// A hold continues only before its deadline, while this peer owns the tile and the ZDO's
        /// data revision still matches the last revision the component read. Any newer data, lost
        /// ownership or expiry ends it, and the save goes out.
        /// </summary>
        private static bool Held(TerrainComp comp)
        {
            float until;
            if (!s_holdUntil.TryGetValue(comp, out until)) return false;
            ZNetView nv = s_view(comp);
            return Time.realtimeSinceStartup < until && nv != null && nv.IsValid() && nv.IsOwner()
                && nv.GetZDO().DataRevision == s_lastRevision(comp);
        }

        /// <summary>
        /// Saves a pending edit before the ZDO is released, so the edit is not lost when the area
        /// unloads. This is logged once per session.
        /// </summary>
        [HarmonyPatch(typeof(ZNetView), "ResetZDO")]
        [HarmonyPrefix]
        private static void ResetZdoPrefix(ZNetView __instance)
        {
            if (s_pending.Count == 0) return;
            TerrainComp comp = __instance.GetComponent<TerrainComp>();
            if (comp != null && s_pending.ContainsKey(comp))
            {
                Flush(comp);
                if (!s_loggedResetFlush)
                {
                    s_loggedResetFlush = true;
                    Plugin.Log.LogDebug("[OblaLin] terrain saves batched: a terrain area left while an edit was pending; saved before its ZDO was released");
                }
            }
        }
        /// <summary>
        /// Makes sure the reset-flush message is written only the first time it happens.
        /// </summary>
        private static bool s_loggedResetFlush;

        [HarmonyPatch(typeof(TerrainComp), "OnDestroy")]
        [HarmonyPrefix]
        private static void OnDestroyPrefix(TerrainComp __instance)
        {
            // Saves any edit still pending so it is not lost when the component is destroyed.
            if (s_pending.Count > 0) Flush(__instance);
        }

        /// <summary>
        /// The entry is removed before saving, so the component is no longer pending once Save
        /// runs. The statistics print at most once per 30 s of real time and reset only when
        /// printed. Saves avoided is the number of ops minus the number of saves.
        /// </summary>
        private static void Flush(TerrainComp comp)
        {
            bool poke;
            if (comp == null || !s_pending.TryGetValue(comp, out poke)) return;
            s_pending.Remove(comp);
            s_holdUntil.Remove(comp);
            s_save(comp, poke);
            s_saves++;

            float t = Time.realtimeSinceStartup;
            if (t < s_nextLog) return;
            s_nextLog = t + 30f;
            if (FfLog.DebugOn) Plugin.Log.LogDebug(
                $"[OblaLin] terrain saves batched (last 30 s): {s_ops} terrain op(s), {s_saves} save(s), "
                + $"{s_ops - s_saves} save(s) avoided"
                + (s_snowHeld + s_snowRefreshSkipped > 0
                    ? $"; snow: {s_snowHeld} save(s) held for the interval, {s_snowRefreshSkipped} refresh(es) skipped (nothing visible changed)"
                    : ""));
            s_ops = s_saves = s_snowHeld = s_snowRefreshSkipped = 0;
        }

        internal static int PendingCount { get { return s_pending.Count; } }

        /// <summary>
        /// Iterates over a copy of the keys, because Flush removes entries from s_pending as it
        /// goes.
        /// </summary>
        internal static void Reset()
        {
            foreach (TerrainComp c in new List<TerrainComp>(s_pending.Keys))
                if (c != null) Flush(c);
            s_pending.Clear();
            s_holdUntil.Clear();
        }

        // Deep North only: what edits a tiles snow saves held back before they go out, in
        // seconds. 0 turns it off.
        internal static ConfigEntry<float> SnowInterval;

        /// <summary>
        /// Deadlines are in realtimeSinceStartup seconds, and there is one per held component.
        /// </summary>
        private static readonly Dictionary<TerrainComp, float> s_holdUntil = new Dictionary<TerrainComp, float>();
        private static int s_snowHeld;
        private static int s_snowRefreshSkipped;

        /// <summary>
        /// True only for a paint-only edit of type Cultivate while SnowInterval is above 0, at a
        /// position WorldGenerator puts in the Deep North.
        /// </summary>
        private static bool IsSnowOp(Vector3 pos, TerrainOp.Settings op, bool paintOnly)
        {
            if (!paintOnly || SnowInterval == null || SnowInterval.Value <= 0f
                || op.m_paintType != TerrainModifier.PaintType.Cultivate) return false;
            // The edit's footprint is offset by half a mask pixel when m_halfOffset is set.
            float h = op.m_halfOffset ? 0.5f : 0f;
            return WorldGenerator.IsDeepnorth(pos.x - h, pos.z - h);
        }
        /// <summary>
        /// Holds the last paint-mask hash for each component. The ConditionalWeakTable does not
        /// keep a component alive once it is gone.
        /// </summary>
        private sealed class SeenPaint { public ulong Hash; public bool Valid; }
        private static readonly ConditionalWeakTable<TerrainComp, SeenPaint> s_seen =
            new ConditionalWeakTable<TerrainComp, SeenPaint>();
        private static readonly AccessTools.FieldRef<TerrainComp, Color[]> s_mask =
            AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");
        private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> s_view =
            AccessTools.FieldRefAccess<TerrainComp, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<TerrainComp, uint> s_lastRevision =
            AccessTools.FieldRefAccess<TerrainComp, uint>("m_lastDataRevision");
        /// <summary>
        /// Rounds each colour channel to a byte (0.5 × 255 + 0.5 = 128) and packs the four channels
        /// into a uint, then folds the values into a 64-bit xor-multiply hash. It always stores the
        /// new hash. It returns true only when an earlier hash exists and matches, so the first
        /// call for a component always returns false.
        /// </summary>
        private static bool LooksTheSame(TerrainComp comp)
        {
            Color[] mask = s_mask(comp);
            if (mask == null) return false;
            ulong hash = 14695981039346656037UL;
            foreach (Color c in mask)
            {
                uint packed = (uint)((int)(c.r * 255f + 0.5f) | (int)(c.g * 255f + 0.5f) << 8
                    | (int)(c.b * 255f + 0.5f) << 16 | (int)(c.a * 255f + 0.5f) << 24);
                hash = (hash ^ packed) * 1099511628211UL;
            }
            SeenPaint seen = s_seen.GetOrCreateValue(comp);
            bool same = seen.Valid && seen.Hash == hash;
            seen.Hash = hash;
            seen.Valid = true;
            return same;
        }
     }
}
