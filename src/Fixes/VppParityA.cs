/*
 * Four optional creature fixes, each a Harmony patch class whose prefix or transpiler acts only
 * while its own setting from Bind is on. Procreate is skipped for creatures with no Tameable, and
 * the one LookRotation call in Character.UpdateWalking is routed through SlideRotation. Fish and
 * sea creatures whose ZDO this game does not own are hidden in their SetVisible prefixes once
 * their data has not changed for StaleSeconds and they sit above the water. Both hide patches
 * share the Stale record and IsStale, keeping one record per object in a ConditionalWeakTable, so
 * a record goes away with its object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// A batch of smaller creature and character fixes, each behind its own setting.
    /// </summary>
    internal static class VppParityA
    {
        internal static ConfigEntry<bool> UntameableBreeding;
        internal static ConfigEntry<bool> IceStandStill;
        internal static ConfigEntry<bool> StuckFish;
        internal static ConfigEntry<bool> StuckSeaCreatures;

        /// <summary>A fish or sea creature is hidden after its data has not changed for this long while it is above the water.</summary>
        internal const float StaleSeconds = 3f;

        internal static void Bind(ConfigFile config)
        {
            // On by default: a creature with breeding but no Tameable is usually a mod's creature.
            UntameableBreeding = config.Bind("Fixes", "No Breeding Error For Untameable Creatures", true,
                "A creature that has breeding but cannot be tamed (usually a mod's creature) no longer throws an error every few seconds; its breeding timer is stopped. One line per creature type.");
            // Off by default until tested.
            IceStandStill = config.Bind("Fixes", "No Log Flood Standing On Ice", false,
                "(Off by default until it is tested on our rig.) Standing still on ice no longer writes \"Look rotation viewing vector is zero\" to the log every frame (the character just keeps facing the way it faced).");
            StuckFish = config.Bind("Fixes", "Hide Fish Stuck In The Air", false,
                "(Off by default until it is tested on our rig.) A fish another player's game runs that has not moved for 3 s while floating in the air (above the water, not lying on the ground) is hidden on your screen until it moves again.");
            StuckSeaCreatures = config.Bind("Fixes", "Hide Sea Creatures Stuck Above The Water", false,
                "(Off by default until it is tested on our rig.) A sea creature (one that never goes on land, e.g. a serpent) another player's game runs that has not moved for 3 s while hanging above the water is hidden on your screen until it moves again.");
        }

        /// <summary>
        /// A new revision counts as movement: the clock restarts and the ground check is cleared.
        /// For example, with a change seen at t=10, the result is false at 12.9 and true from 13,
        /// since 13-10 &gt;= 3.
        /// </summary>
        internal static bool IsStale(ZDO zdo, Stale s)
        {
            if (zdo.DataRevision != s.Revision) { s.Revision = zdo.DataRevision; s.Since = Time.time; s.GroundChecked = false; return false; }
            return Time.time - s.Since >= StaleSeconds;
        }

        /// <summary>
        /// Revision and Since mark the last seen data change; GroundChecked and OnGround cache one
        /// raycast for each still period.
        /// </summary>
        internal sealed class Stale { public uint Revision; public float Since; public bool GroundChecked, OnGround; }
    }

    [HarmonyPatch]
    internal static class UntameableBreedingFix
    {
        [HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate)), HarmonyPrefix]
        private static bool Prefix(Procreation __instance, bool __runOriginal)
        {
            // When an earlier prefix already skipped the original, this one keeps it skipped.
            if (!__runOriginal) { return false; }
            if (VppParityA.UntameableBreeding == null || !VppParityA.UntameableBreeding.Value ||
                __instance == null || __instance.m_tameable != null) { return true; }
            var t = __instance.GetComponent<Tameable>();
            // A Tameable that exists but was not cached is stored so the original runs with it.
            if (t != null) { __instance.m_tameable = t; return true; }
            // Cancelling the repeating invoke stops later calls, and returning false skips this
            // one.
            __instance.CancelInvoke("Procreate");
            string name = Utils.GetPrefabName(__instance.gameObject);
            // s_said limits the log to one line per prefab name.
            if (s_said.Add(name))
            {
                Plugin.Log.LogInfo($"[OblaLin] {name} has breeding but cannot be tamed: its breeding timer is stopped (vanilla threw an error every time it ran).");
            }
            return false;
        }

        private static readonly HashSet<string> s_said = new HashSet<string>();
    }

    [HarmonyPatch]
    internal static class IceStandStillFix
    {
        /// <summary>
        /// A squared length under 1e-6 means a slide shorter than 0.001.
        /// </summary>
        private const float MinSqr = 1e-6f;
        /// <summary>The rotation to apply: the character's own when there is nothing to look at, otherwise exactly what the game computes.</summary>
        internal static Quaternion SlideRotation(Vector3 slide, Character self)
        {
            // Only a near-zero slide is diverted, and only while the setting is on; every other
            // case returns the same LookRotation the game would.
            if (VppParityA.IceStandStill != null && VppParityA.IceStandStill.Value && slide.sqrMagnitude < MinSqr && self != null)
            {
                return self.transform.rotation;
            }
            return Quaternion.LookRotation(slide);
        }

        /// <summary>
        /// The single-Vector3 overload, which is the call the transpiler looks for.
        /// </summary>
        private static readonly MethodInfo s_lookRotation = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.LookRotation), new Type[] { typeof(Vector3) });

        private static bool Prepare()
        {
            // When FixOn returns false the patch applies; otherwise it is skipped, and StandDown
            // is called first if this setting is on.
            if (!ValPerfPatcher.FixOn("Base game: no log flood when standing still on ice")) { return true; }
            if (VppParityA.IceStandStill != null && VppParityA.IceStandStill.Value)
            {
                ValPerfPatcher.StandDown("No Log Flood Standing On Ice", "Base game: no log flood when standing still on ice");
            }
            return false;
        }

        /// <summary>
        /// Runs last and after the named mod, so it sees the method as other transpilers left it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "UpdateWalking"), HarmonyTranspiler, HarmonyPriority(Priority.Last), HarmonyAfter("shudnal.Seasons")]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            var hits = new List<int>();
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Calls(s_lookRotation)) { hits.Add(i); }
            }
            // Zero or several matches leave the method as it is rather than rewrite a call that
            // may not be the slide rotation.
            if (hits.Count != 1)
            {
                Plugin.Log.LogInfo($"[OblaLin] No Log Flood Standing On Ice: found {hits.Count} LookRotation call(s) in Character.UpdateWalking (expected 1; another mod may have fixed it already): left as it is");
                return list;
            }
            list[hits[0]] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(IceStandStillFix), nameof(SlideRotation))).MoveLabelsFrom(list[hits[0]]);
            // The slide vector is already on the stack; Ldarg_0 pushes the character, giving the
            // (Vector3, Character) order that SlideRotation takes.
            list.Insert(hits[0], new CodeInstruction(OpCodes.Ldarg_0));
            return list;
        }
    }

    [HarmonyPatch]
    internal static class StuckFishHide
    {
        /// <summary>Fish swim at or a little below the water surface; more above it means stuck in the air.</summary>
        private const float AboveWater = 0.5f;
        /// <summary>Added to the sea level when the fish's own water level is unknown.</summary>
        private const float UnknownWaterWave = 3f;
        /// <summary>How far below a fish to look for ground (a fish lying on the ground is not stuck in the air).</summary>
        private const float GroundProbe = 1.1f;
        /// <summary>
        /// One Stale record per fish, released when the fish is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Fish, VppParityA.Stale> s_state = new ConditionalWeakTable<Fish, VppParityA.Stale>();
        /// <summary>
        /// Zero means the layer mask has not been built yet; it is built on first use.
        /// </summary>
        private static int s_mask;

        private static bool Prepare()
        {
            // The patch applies when the setting is missing or off, or when StandDown returns
            // false.
            return VppParityA.StuckFish == null || !VppParityA.StuckFish.Value ||
                   !ValPerfPatcher.StandDown("Hide Fish Stuck In The Air", "Base game: hide fish stuck in the air");
        }

        [HarmonyPatch(typeof(Fish), nameof(Fish.SetVisible)), HarmonyPrefix]
        private static void Prefix(Fish __instance, ref bool visible)
        {
            // Only requests to show are examined; a request to hide passes through unchanged.
            if (!visible || VppParityA.StuckFish == null || !VppParityA.StuckFish.Value || __instance == null) { return; }
            ZNetView view = __instance.m_nview;
            if (view == null || view.IsOwner()) { return; }
            ZDO zdo = view.GetZDO();
            if (zdo == null) { return; }
            // The first sighting starts the clock at the current revision.
            VppParityA.Stale s = s_state.GetValue(__instance, _ => new VppParityA.Stale { Revision = zdo.DataRevision, Since = Time.time });
            if (!VppParityA.IsStale(zdo, s)) { return; }
            Vector3 p = __instance.transform.position;
            float water = __instance.m_inWater;
            // A level of -10000 or lower is taken as unknown, and sea level plus 3 is used
            // instead. For example, with a water level of 30 the limit is 33, so the fish's bottom
            // (p.y - m_height) must be above 33.5 to count as in the air.
            if (water <= -10000f)
            {
                if (ZoneSystem.instance == null) { return; }
                water = ZoneSystem.instance.m_waterLevel + UnknownWaterWave;
            }
            if (p.y - __instance.m_height <= water + AboveWater) { return; }
            // The raycast runs once per still period, because IsStale clears GroundChecked on each
            // data change.
            if (!s.GroundChecked)
            {
                if (s_mask == 0) { s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"); }
                s.GroundChecked = true;
                // The ray starts 0.1 above the position and reaches 1.1 down, so it finds ground
                // up to 1.0 below it; triggers are ignored.
                s.OnGround = Physics.Raycast(p + Vector3.up * 0.1f, Vector3.down, GroundProbe, s_mask, QueryTriggerInteraction.Ignore);
            }
            // Only this call is changed, so each later SetVisible checks again and the fish
            // reappears once its data changes.
            if (!s.OnGround) { visible = false; }
        }
    }

    [HarmonyPatch]
    internal static class StuckSeaCreatureHide
    {
        /// <summary>Sea creatures swim at their swim depth; more above the water than this means stuck.</summary>
        private const float AboveSwimHeight = 0.75f;
        private static readonly ConditionalWeakTable<Character, VppParityA.Stale> s_state = new ConditionalWeakTable<Character, VppParityA.Stale>();
        /// <summary>
        /// Only negative results are cached, all sharing s_mark as the value; a sea creature
        /// repeats the GetComponent lookup on every call.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, object> s_notSea = new ConditionalWeakTable<Character, object>();
        private static readonly object s_mark = new object();

        /// <summary>Sea creature = a MonsterAI that avoids land and does not avoid water (serpents).</summary>
        private static bool IsSeaCreature(Character c)
        {
            if (s_notSea.TryGetValue(c, out _)) { return false; }
            var ai = c.GetComponent<MonsterAI>();
            bool sea = ai != null && ai.m_avoidLand && !ai.m_avoidWater;
            if (!sea) { s_notSea.Add(c, s_mark); }
            return sea;
        }

        private static bool Prepare()
        {
            return VppParityA.StuckSeaCreatures == null || !VppParityA.StuckSeaCreatures.Value ||
                   !ValPerfPatcher.StandDown("Hide Sea Creatures Stuck Above The Water", "Base game: hide sea creatures stuck above the water");
        }

        [HarmonyPatch(typeof(Character), nameof(Character.SetVisible)), HarmonyPrefix]
        private static void Prefix(Character __instance, ref bool visible)
        {
            if (!visible || VppParityA.StuckSeaCreatures == null || !VppParityA.StuckSeaCreatures.Value || __instance == null) { return; }
            ZNetView view = __instance.m_nview;
            // The local owner, players and tamed creatures are never hidden.
            if (view == null || view.IsOwner() || __instance.IsPlayer() || __instance.IsTamed() || !IsSeaCreature(__instance)) { return; }
            ZDO zdo = view.GetZDO();
            if (zdo == null) { return; }
            VppParityA.Stale s = s_state.GetValue(__instance, _ => new VppParityA.Stale { Revision = zdo.DataRevision, Since = Time.time });
            if (!VppParityA.IsStale(zdo, s)) { return; }
            float water = __instance.GetLiquidLevel();
            // With no known liquid level the creature stays visible.
            if (water <= -10000f) { return; }
            // For example, with water at 30 and a swim depth of 2 the limit is 28.75, so a
            // creature at 29 is hidden.
            if (__instance.transform.position.y > water - __instance.m_swimDepth + AboveSwimHeight) { visible = false; }
        }
    }
}
