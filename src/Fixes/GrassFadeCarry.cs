using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// When a grass patch is regenerated while an older one is still stored under its id, the new
    /// LOD renderers take over the old ones' fade progress. Main-thread Harmony hooks only.
    /// </summary>
    [HarmonyPatch]
    internal static class GrassFadeCarry
    {
        internal static ConfigEntry<bool> Enabled;

        private static AccessTools.FieldRef<InstanceRenderer, float> s_lodCount;
        private static AccessTools.FieldRef<InstanceRenderer, int> s_count;
        private static AccessTools.FieldRef<InstanceRenderer, bool> s_firstFrame;

        private static readonly List<InstanceRenderer> s_old = new List<InstanceRenderer>();
        private static bool s_broken, s_said;
        private static int s_patches, s_carried, s_unmatched;
        private static float s_nextLog;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Performance", "Keep Grass Fade Through Rebuilds", true,
                "When something re-rolls grass you are already looking at (snow trails, terrain edits), the new grass carries on from what was drawn instead of fading in from nothing. Stops grass flickering as you walk through Deep North snow. Same grass.");
        }

        /// <summary>
        /// Patch init: needs the shared grass accessors and the InstanceRenderer fields; if any is missing
        /// the patch is not applied.
        /// </summary>
        private static bool Prepare()
        {
            if (!GrassPatchAccess.Ready("GrassFade")) return false;
            try
            {
                s_lodCount = AccessTools.FieldRefAccess<InstanceRenderer, float>("m_lodCount");
                s_count = AccessTools.FieldRefAccess<InstanceRenderer, int>("m_instanceCount");
                s_firstFrame = AccessTools.FieldRefAccess<InstanceRenderer, bool>("m_firstFrame");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[OblaLin] [GrassFade] an InstanceRenderer field is missing on this game version (" + e.Message + "); vanilla grass fade unchanged");
                return false;
            }
        }

        /// <summary>
        /// After a patch is generated: when a different patch is already stored for the same id, the new
        /// renderers carry on the old ones' fade. An error turns this off for the session.
        /// </summary>
        [HarmonyPatch(typeof(ClutterSystem), "GenerateVegPatch")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void GenerateVegPatchPostfix(ClutterSystem __instance, Vector2Int patchID, object __result)
        {
            // Once s_broken is set, the patch stays inert until the game restarts.
            if (s_broken || __result == null || !PerfAbCommand.On("grassfade", Enabled)) return;
            try
            {
                var old = GrassPatchAccess.GetPatch(__instance, patchID);
                // No stored patch means a first build, and the same object means nothing was
                // replaced. Either way there is no fade to carry.
                if (old == null || old == __result) return;
                Carry(GrassPatchAccess.GetObjects(old), GrassPatchAccess.GetObjects(__result));
                Report();
            }
            catch (Exception e)
            {
                s_broken = true;
                Plugin.Log.LogError("[OblaLin] [GrassFade] turned off for this session after an error (vanilla grass fade; cfg untouched): " + e);
            }
        }

        /// <summary>
        /// Pairs each new LOD renderer with the first unclaimed old LOD renderer that has drawn something
        /// and uses the same mesh and material, and starts the new one's fade at the same fraction of its
        /// own count. New renderers without a partner keep the vanilla fade-in.
        /// </summary>
        private static void Carry(List<GameObject> oldObjects, List<GameObject> newObjects)
        {
            // Nothing to carry when the new patch has no objects.
            if (newObjects.Count == 0) return;
            s_old.Clear();
            for (int i = 0; i < oldObjects.Count; i++)
            {
                if (oldObjects[i] == null) continue;
                var r = oldObjects[i].GetComponent<InstanceRenderer>();
                // Only renderers that have drawn a frame and hold instances are candidates. A
                // count above 0 also keeps the division in the ratio away from zero.
                if (r != null && r.m_useLod && !s_firstFrame(r) && s_count(r) > 0) s_old.Add(r);
            }
            if (s_old.Count == 0) return;
            s_patches++;
            for (int i = 0; i < newObjects.Count; i++)
            {
                if (newObjects[i] == null) continue;
                var nr = newObjects[i].GetComponent<InstanceRenderer>();
                if (nr == null || !nr.m_useLod) continue;
                int pick = -1;
                // The first match by mesh and material wins.
                for (int j = 0; j < s_old.Count; j++) if (s_old[j].m_mesh == nr.m_mesh && s_old[j].m_material == nr.m_material) { pick = j; break; }
                if (pick < 0) { s_unmatched++; continue; }
                var o = s_old[pick];
                // Removing the match means each old renderer feeds at most one new renderer.
                s_old.RemoveAt(pick);
                // The fade is carried as a fraction. For example, the old renderer had 300 of 1200
                // shown, which is 0.25, so a new renderer with 800 instances starts at 200.
                // Clamp01 keeps the ratio within 0..1.
                s_lodCount(nr) = Mathf.Clamp01(s_lodCount(o) / s_count(o)) * s_count(nr);
                s_carried++;
            }
            // The list is cleared so it holds no renderer references between calls.
            s_old.Clear();
        }

        private static void Report()
        {
            // This info line is written only once per session.
            if (s_carried > 0 && !s_said) { s_said = true; Plugin.Log.LogInfo("[OblaLin] [GrassFade] a re-rolled grass patch carried on from what was drawn instead of fading in from nothing (acted: its ground was reset while it was on show)"); }
            float now = Time.realtimeSinceStartup;
            if (now < s_nextLog) return;
            s_nextLog = now + 30f;
            if (s_patches > 0 && FfLog.DebugOn) Plugin.Log.LogDebug("[OblaLin] [GrassFade] last 30 s: " + s_patches + " rebuilt patch(es), " + s_carried + " renderer(s) carried on, " + s_unmatched + " new kind(s) with no predecessor (vanilla fade-in)");
            // The counters reset every 30 s whether or not the debug line was written.
            s_patches = s_carried = s_unmatched = 0;
        }
    }
}
