using System;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Spreads a forced grass rebuild across frames, building as many patches a frame as the
    /// time budget allows (or a fixed number with the budget off).
    /// </summary>
    [HarmonyPatch]
    internal static class GrassRebuildSpread
    {
        // Fixed rate used when the time budget is off.
        internal const int FixedPerFrame = 4;

        internal static ConfigEntry<bool> BudgetOn;
        internal static ConfigEntry<float> BudgetMs;
        internal static ConfigEntry<int> MaxPerFrame;

        /// <summary>
        /// Runs from the UpdateGrass prefix to its postfix, so the walk itself is charged to the
        /// budget too.
        /// </summary>
        static readonly Stopwatch s_watch = new Stopwatch();

        // The silent rebuild in flight on this client.
        static bool s_spreading;
        // A patch in reach that was reset but not yet built this frame: the rebuild cannot
        // finish until it is.
        static bool s_resetLeft;
        static bool s_walkSeen;   // the walk reached at least one patch
        static int s_built;       // patch generations this rebuild

        // End-of-rebuild records only, so a session that ran for hours costs the same to report
        // as a few seconds.
        static int s_rebuilds, s_frames, s_framePatches, s_peak;
        static double s_spreadMs;

        // Milliseconds this frame's grass work may use, taken from the shared FrameHeadroom
        // budget; 0 while something outranks grass.
        static double s_allowMs;

        static Func<bool> s_fatEnabled;
        static bool s_fatLooked;
        static bool s_fatLogged;

        internal static void Bind(ConfigFile c)
        {
            BudgetOn = c.Bind("Performance", "Grass Rebuild Time Budget", true,
                "Spread Grass Rebuilds builds as many patches a frame as fit in a small time budget "
                    + "(instead of a fixed 4), nearest first. Same grass, finishes sooner on a fast PC.");
            BudgetMs = c.Bind("Performance", "Grass Rebuild Budget Ms", 1.5f, new ConfigDescription(
                "Milliseconds a frame the grass rebuild may use after a terrain edit (at least one "
                + "patch is always built).", new AcceptableValueRange<float>(0.25f, 8f)));
            MaxPerFrame = c.Bind("Performance", "Grass Rebuild Max Patches Per Frame", 16,
                new ConfigDescription("Upper limit of grass patches rebuilt in one frame, whatever the budget.",
                new AcceptableValueRange<int>(1, 64)));
        }

        // Harmony asks this before patching: without the grass patch accessors the rebuilds stay vanilla.
        static bool Prepare()
        {
            bool ready = GrassPatchAccess.Ready("GrassSpread");
            if (!ready)
            {
                Plugin.Log.LogWarning("[OblaLin] grass rebuild spread: vanilla grass rebuilds unchanged");
            }
            return ready;
        }

        /// <summary>
        /// Always false outside a spread. With the budget off, the cap is the fixed 4. Otherwise
        /// both the patch cap and the allowed time must still have room.
        /// </summary>
        internal static bool MayBuildAnother(int builtSoFar)
        {
            if (!s_spreading)
            {
                return false;
            }
            if (!PerfAbCommand.On("grassbudget", BudgetOn))
            {
                return builtSoFar < FixedPerFrame;
            }
            if (builtSoFar >= MaxPerFrame.Value)
            {
                return false;
            }
            return s_watch.Elapsed.TotalMilliseconds < s_allowMs;
        }

        internal static void NoteBuilds(int n)
        {
            if (s_spreading)
            {
                s_built += n;
            }
        }

        internal static void NoteResetLeft(bool left)
        {
            if (s_spreading)
            {
                s_walkSeen = true;
                s_resetLeft = left;
            }
        }

        // ---- control flow -------------------------------------------------------------------

        [HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.UpdateGrass))]
        [HarmonyPrefix]
        static void UpdateGrassPrefix(ClutterSystem __instance, ref bool rebuildAll)
        {
            // Cleared on every call, so only a rebuild started in this call is spread.
            s_spreading = false;
            if (!rebuildAll || !PerfAbCommand.On("grass", Plugin.GrassRebuildSpread) || FatSpreads())
            {
                return;
            }
            // No grass anywhere: nothing to spread.
            if (GrassPatchAccess.CountPatches(__instance) == 0)
            {
                return;
            }
            // The original no longer rebuilds every patch at once. The GeneratePatch prefix
            // decides patch by patch instead.
            rebuildAll = false;
            s_spreading = true;
            s_built = 0;
            s_resetLeft = false;
            s_walkSeen = false;

            // Grass gets whatever time the shared frame budget leaves; none while something else
            // outranks it.
            s_allowMs = FrameHeadroom.MayRun("grass")
                        ? FrameHeadroom.Take("grass", BudgetMs.Value, false) : 0f;

            // Reset before Start so the elapsed time covers this frame only.
            s_watch.Reset();
            s_watch.Start();
        }

        [HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.GeneratePatch))]
        [HarmonyPrefix]
        static void GeneratePatchPrefix(ClutterSystem __instance, Vector3 camPos, Vector2Int p,
                                        ref bool generated, out bool __state)
        {
            // __state keeps the incoming flag. The postfix counts a build only when the patch came
            // in ungenerated and left generated.
            __state = generated;
            if (!s_spreading)
            {
                return;
            }
            s_walkSeen = true;
            if (!generated)
            {
                return;
            }
            // While there is room, the patch is marked ungenerated so the original builds it now.
            if (MayBuildAnother(s_built))
            {
                generated = false;
                __state = false;
                return;
            }
            // A reset patch that has been skipped is outstanding only while it is in reach;
            // one out of reach leaves the rebuild alone.
            if (!s_resetLeft)
            {
                float dist = Utils.DistanceXZ(__instance.GetVegPatchCenter(p), camPos);
                if (dist <= __instance.m_distance && GrassPatchAccess.IsReset(__instance, p))
                {
                    s_resetLeft = true;
                }
            }
        }

        [HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.GeneratePatch))]
        [HarmonyPostfix]
        static void GeneratePatchPostfix(ref bool generated, bool __state)
        {
            // Only builds this spread asked for are counted.
            if (s_spreading && !__state && generated)
            {
                s_built++;
            }
        }

        [HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.UpdateGrass))]
        [HarmonyPostfix]
        static void UpdateGrassPostfix(ClutterSystem __instance)
        {
            if (!s_spreading)
            {
                return;
            }
            s_spreading = false;
            s_watch.Stop();
            // Actual time is handed back to the shared budget.
            FrameHeadroom.Used("grass", s_watch.ElapsedTicks);

            s_frames++;
            s_framePatches += s_built;
            s_spreadMs += s_watch.Elapsed.TotalMilliseconds;
            if (s_built > s_peak)
            {
                s_peak = s_built;
            }

            // A walk that reached no patch, or reset patches still left unbuilt: ask for another
            // forced rebuild next frame.
            if (!s_walkSeen || s_resetLeft)
            {
                // Frame and patch totals keep adding up until the rebuild finishes.
                GrassPatchAccess.ForceRebuildRef(__instance) = true;
                return;
            }
            s_rebuilds++;
            Plugin.Log.LogDebug(
                $"[OblaLin] grass rebuild spread: a forced grass rebuild finished over {s_frames} frame(s), {s_framePatches} patch(es), "
                + $"{s_spreadMs / s_frames:0.00} ms a frame avg, peak {s_peak} a frame "
                + (PerfAbCommand.On("grassbudget", BudgetOn)
                    ? $"(budget {BudgetMs.Value:0.##} ms, max {MaxPerFrame.Value})"
                    : $"(fixed {FixedPerFrame} a frame)")
                + $"; {s_rebuilds} this session");
            // Cleared only when a rebuild finishes, so one log line covers one whole rebuild.
            s_framePatches = s_frames = s_peak = 0;
            s_spreadMs = 0;
        }

        // When FAT's ClutterSpread is on it handles the rebuild itself and ours stands aside.
        // Its switch is looked up once per session.
        static bool FatSpreads()
        {
            if (!s_fatLooked)
            {
                s_fatLooked = true;
                s_fatEnabled = FatCompat.ClutterSpreadEnabled;
            }
            // With no switch found, this never stands aside.
            bool on = s_fatEnabled != null && s_fatEnabled();
            if (on && !s_fatLogged)
            {
                s_fatLogged = true;
                Plugin.Log.LogDebug(
                    "[OblaLin] grass rebuild spread: FAT's ClutterSpread is on, so ours stands aside");
            }
            return on;
        }
    }

    /// <summary>
    /// Detects another mod drawing the grass (one that patches InstanceRenderer) and stands
    /// OblaLin' grass rebuild features down for the session. Checked when ClutterSystem
    /// wakes.
    /// </summary>
    [HarmonyPatch]
    internal static class GrassForeignDraw
    {
        static bool s_stoodDown;

        [HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.Awake))]
        [HarmonyPostfix]
        static void AwakePostfix()
        {
            Check();
        }

        internal static void Check()
        {
            // Once stood down, the check does not run again, and the unpatching is never undone.
            if (s_stoodDown)
            {
                return;
            }
            try
            {
                string other = DrawOwner();
                if (other == null)
                {
                    return;
                }
                // Set before unpatching, so a throw partway through is not retried.
                s_stoodDown = true;
                GrassEdgeUpdatePatch.Invalidate();

                // Remove our own patches from the ClutterSystem grass methods.
                var h = new Harmony(Plugin.PluginGuid);
                foreach (string method in new[] { nameof(ClutterSystem.UpdateGrass),
                                                  nameof(ClutterSystem.GeneratePatch),
                                                  nameof(ClutterSystem.ResetGrass) })
                {
                    var m = AccessTools.Method(typeof(ClutterSystem), method);
                    if (m != null)
                    {
                        // The owner argument removes only this plugin's patches and leaves the
                        // other mod's in place.
                        h.Unpatch(m, HarmonyPatchType.All, Plugin.PluginGuid);
                    }
                }
                Plugin.Log.LogInfo("[OblaLin] grass: " + other + " draws the grass (it patches InstanceRenderer), "
                    + "so OblaLin' grass rebuild spread / edge update / census stand down for this session");
            }
            catch (Exception e)
            {
                // A failed check leaves every grass patch as it was.
                Plugin.Log.LogDebug("[OblaLin] grass draw-owner check threw: " + e.Message);
            }
        }

        static string DrawOwner()
        {
            // A patch on either method counts as drawing the grass.
            foreach (string name in new[] { "CustomUpdate", "OnEnable" })
            {
                var m = AccessTools.Method(typeof(InstanceRenderer), name);
                if (m == null)
                {
                    continue;
                }
                var info = Harmony.GetPatchInfo(m);
                if (info == null)
                {
                    continue;
                }
                foreach (string owner in info.Owners)
                {
                    // This plugin and the one listed ID are not treated as drawing the grass. The
                    // first other owner found is reported.
                    if (owner != Plugin.PluginGuid && owner != "com.Fire.BelriNia")
                    {
                        return owner;
                    }
                }
            }
            return null;
        }
    }
}
