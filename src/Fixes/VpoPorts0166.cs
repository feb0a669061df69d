using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace OblaLin.Fixes;

/// <summary>
/// Settings for several client-side performance changes:
///  1. Reflection redraw scheduling: the world reflection (both probes of ReflectionUpdate)
///     is redrawn one face per frame instead of all at once, can leave out small things,
///     stop at a draw distance and be capped in resolution.
///  2. Location lookup by zone.
///  3. The physics catch-up step cap and the reuse of collision callback data; a change of
///     either is applied at once.
/// </summary>
internal static class VpoPorts0166
{
    internal static ConfigEntry<bool> ProbeSlicing = null!;
    internal static ConfigEntry<bool> ProbeSkipSmall = null!;
    internal static ConfigEntry<bool> ZoneLocations = null!;
    internal static ConfigEntry<bool> ReuseCallbacks = null!;
    internal static ConfigEntry<int> ProbeResolutionCap = null!;
    internal static ConfigEntry<int> MaxPhysicsSteps = null!;
    internal static ConfigEntry<float> ProbeFarClip = null!;

    internal static void Bind(ConfigFile c)
    {
        ProbeSlicing = c.Bind("Performance", "Reflection Redraw Spread Over Frames", true,
            "Vanilla redraws the world reflection (six views of everything around you) in one frame every 3 seconds, " +
            "a regular spike in big bases. With this on, Unity spreads each redraw over several frames. " +
            "Same reflections, finished a few frames later.");
        ProbeSkipSmall = c.Bind("Performance", "Reflection Leaves Out Small Things", true,
            "The world reflection leaves out characters, effects and dropped items (too small to see in it) " +
            "and stops at the distance below.");
        ProbeFarClip = c.Bind("Performance", "Reflection Draw Distance", 1000f,
            new ConfigDescription("How far the world reflection draws, in meters (only with 'Reflection Leaves Out Small Things').",
                new AcceptableValueRange<float>(100f, 10000f)));
        // Tune clamps this to 16..2048 and takes the closest power of two, e.g. 300 becomes 256.
        ProbeResolutionCap = c.Bind("Performance", "Reflection Resolution Cap", 0,
            new ConfigDescription("Largest size of each reflection view in pixels (power of two, e.g. 128). " +
                                  "0 keeps the game's own size.", new AcceptableValueRange<int>(0, 2048)));
        ZoneLocations = c.Bind("Performance", "Location Lookup By Zone", true,
            "Finding which location (dungeon, camp, village) a spot belongs to uses a table by zone " +
            "instead of checking every loaded location. Some objects ask this every frame. Same answers.");
        // 8 steps at 0.02 s each is the 0.16 s in the text.
        MaxPhysicsSteps = c.Bind("Performance", "Max Physics Steps Per Frame", 8,
            new ConfigDescription("After a very long frame the game runs physics many times to catch up, which makes the next frame long too. " +
                                  "This caps the catch-up at this many steps (8 = up to 0.16 s). 0 keeps the game's own limit. " +
                                  "Client only; a server keeps its own clock.", new AcceptableValueRange<int>(0, 15)));
        ReuseCallbacks = c.Bind("Performance", "Reuse Collision Callback Data", true,
            "Unity reuses one collision record for collision events instead of making a new one each time (less garbage).");
        // Both keys go to the same Apply, so a change to either reapplies both at once.
        MaxPhysicsSteps.SettingChanged += (_, _) => PhysicsAndCallbacks.Apply("setting changed");
        ReuseCallbacks.SettingChanged += (_, _) => PhysicsAndCallbacks.Apply("setting changed");
    }
}

/// <summary>
/// Reflection probe tuning, applied when the world reflection comes up (both probes of
/// the ReflectionUpdate instance): each redraw spread over frames, characters, effects
/// and dropped items left out, the draw distance limited and the resolution capped, each
/// by its own key. The probes' original values are kept, so a key change puts them back
/// and tunes again with the current keys.
/// </summary>
[HarmonyPatch(typeof(ReflectionUpdate), nameof(ReflectionUpdate.Start))]
internal static class ReflectionProbeSlicing
{
    // layer names looked up by name: indices can differ between game versions
    private static readonly string[] s_skipLayers =
        { "character", "character_net", "character_ghost", "character_noenv", "effect", "item", "TransparentFX" };

    /// <summary>
    /// Vanilla baselines per probe: a key turned off puts the vanilla value back.
    /// Per probe rather than per instance: ReflectionUpdate keeps two probes.
    /// </summary>
    private static readonly Dictionary<ReflectionProbe, Orig> s_orig = new Dictionary<ReflectionProbe, Orig>();
    /// <summary>Every live ReflectionUpdate, so a key change reaches both probes.</summary>
    private static readonly List<ReflectionUpdate> s_updates = new List<ReflectionUpdate>();

    /// <summary>
    /// The four values Tune may change. Putting these back undoes every change.
    /// </summary>
    private sealed class Orig
    {
        public int Resolution;
        public int Mask;
        public ReflectionProbeTimeSlicingMode Slicing;
        public float Far;
    }

    /// <summary>
    /// Handlers are added once, not per ReflectionUpdate. Otherwise each Start would add another
    /// handler and a key change would run ApplyLive several times.
    /// </summary>
    private static bool s_liveHooked;

    [HarmonyPostfix]
    private static void Postfix(ReflectionUpdate __instance)
    {
        // 'Reflection Drawn One Face Per Frame' owns the probes while it is on
        if (ReflectionCubeRenderer.Enabled != null && ReflectionCubeRenderer.Enabled.Value)
        {
            // Nothing is recorded here, so a later key change leaves these probes alone.
            Plugin.Log.LogDebug("[OblaLin] reflection probe tuning: left to 'Reflection Drawn One Face Per Frame'");
            return;
        }
        try
        {
            // Recorded before Tune, so the baseline holds the game's values.
            SaveOriginal(__instance.m_probe1);
            SaveOriginal(__instance.m_probe2);
            // A duplicate entry would restore and tune the same probes twice per key change.
            if (!s_updates.Contains(__instance))
            {
                s_updates.Add(__instance);
            }
            HookLive();
            Tune(__instance.m_probe1, "probe 1");
            Tune(__instance.m_probe2, "probe 2");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"[OblaLin] reflection probe tuning threw, left as vanilla: {ex.GetType().Name}: {ex.Message}");
        }
    }

    // A reloaded scene brings new instances; the destroyed ones are dropped in ApplyLive.
    private static void SaveOriginal(ReflectionProbe p)
    {
        // The first record wins, so a second Start on the same probe does not take tuned values as
        // its baseline.
        if (p == null || s_orig.ContainsKey(p))
        {
            return;
        }
        s_orig[p] = new Orig
        {
            Resolution = p.resolution,
            Mask = p.cullingMask,
            Slicing = p.timeSlicingMode,
            Far = p.farClipPlane
        };
    }

    private static void HookLive()
    {
        if (s_liveHooked)
        {
            return;
        }
        s_liveHooked = true;
        VpoPorts0166.ProbeSlicing.SettingChanged += (_, _) =>
            ApplyLive("Reflection Redraw Spread Over Frames", VpoPorts0166.ProbeSlicing.Value);
        VpoPorts0166.ProbeSkipSmall.SettingChanged += (_, _) =>
            ApplyLive("Reflection Leaves Out Small Things", VpoPorts0166.ProbeSkipSmall.Value);
        VpoPorts0166.ProbeFarClip.SettingChanged += (_, _) =>
            ApplyLive("Reflection Draw Distance", VpoPorts0166.ProbeFarClip.Value > 0);
        VpoPorts0166.ProbeResolutionCap.SettingChanged += (_, _) =>
            ApplyLive("Reflection Resolution Cap", VpoPorts0166.ProbeResolutionCap.Value > 0);
    }

    /// <summary>Any of the four keys changed: restore the vanilla baselines, then tune again with the new keys.</summary>
    private static void ApplyLive(string key, bool on)
    {
        // 'Reflection Drawn One Face Per Frame' owns the probes while it is on
        if (ReflectionCubeRenderer.Enabled != null && ReflectionCubeRenderer.Enabled.Value)
        {
            Plugin.Log.LogInfo($"[OblaLin] {key} now " + (on ? "ON" : "OFF") +
                               ", applied live: nothing ('Reflection Drawn One Face Per Frame' owns the probes)");
            return;
        }
        int applied = 0;
        try
        {
            // Walks backwards, so RemoveAt does not skip the next entry.
            for (int i = s_updates.Count - 1; i >= 0; i--)
            {
                ReflectionUpdate inst = s_updates[i];
                if (inst == null) // UnityEngine.Object null: the scene reloaded
                {
                    s_updates.RemoveAt(i);
                    continue;
                }
                foreach (ReflectionProbe p in new[] { inst.m_probe1, inst.m_probe2 })
                {
                    if (p == null || !s_orig.TryGetValue(p, out Orig? o))
                    {
                        continue;
                    }
                    // Restored before tuning because Tune only lowers distance and resolution and
                    // only clears mask bits. Without it, a cap raised from 128 to 512 would leave
                    // the probe at 128.
                    p.resolution = o.Resolution;
                    p.cullingMask = o.Mask;
                    p.timeSlicingMode = o.Slicing;
                    p.farClipPlane = o.Far;
                    Tune(p, "probe", true);
                    applied++;
                }
            }
            // destroyed probes out of the store too: a reloaded scene's Start postfix
            // records its own probes afresh
            foreach (ReflectionProbe p in new List<ReflectionProbe>(s_orig.Keys))
            {
                // Unity's null test for a destroyed probe. The entry is removed by its reference.
                if (p == null)
                {
                    s_orig.Remove(p);
                }
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"[OblaLin] reflection probe live change threw: {ex.GetType().Name}: {ex.Message}");
        }
        // Logged even after an exception, with the count reached so far.
        Plugin.Log.LogInfo($"[OblaLin] {key} now " + (on ? "ON" : "OFF") +
                           $", applied live: {applied} reflection probe(s) restored to their originals and tuned again with the current keys");
    }

    private static void Tune(ReflectionProbe? p, string which)
    {
        Tune(p, which, false);
    }

    private static void Tune(ReflectionProbe? p, string which, bool quiet)
    {
        if (p == null)
        {
            Plugin.Log.LogDebug($"[OblaLin] reflection {which}: none on this ReflectionUpdate, nothing to tune");
            return;
        }
        // Captured before any change, for the log.
        string before = $"resolution {p.resolution}, slicing {p.timeSlicingMode}, far {p.farClipPlane:0} m, mask 0x{p.cullingMask:X8}, mode {p.mode}/{p.refreshMode}";
        List<string> changes = new List<string>();
        // Checked first, so the change list names only real changes.
        if (VpoPorts0166.ProbeSlicing.Value && p.timeSlicingMode != ReflectionProbeTimeSlicingMode.IndividualFaces)
        {
            // each of the six faces lands in its own frame instead of all in one
            p.timeSlicingMode = ReflectionProbeTimeSlicingMode.IndividualFaces;
            changes.Add("redraw spread over frames");
        }
        if (VpoPorts0166.ProbeSkipSmall.Value)
        {
            int skip = 0;
            foreach (string name in s_skipLayers)
            {
                // NameToLayer gives -1 for an unknown name, and such names are skipped.
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0)
                {
                    // Example: layers 9 and 12 give 0x200 | 0x1000 = 0x1200.
                    skip |= 1 << layer;
                }
            }
            if ((p.cullingMask & skip) != 0)
            {
                p.cullingMask &= ~skip;
                changes.Add("characters/effects/items left out");
            }
            float far = VpoPorts0166.ProbeFarClip.Value;
            // Only lowers; a shorter distance from the game stays. The distance applies only while
            // small things are left out.
            if (p.farClipPlane > far)
            {
                p.farClipPlane = far;
                changes.Add($"draw distance {far:0} m");
            }
        }
        int cap = VpoPorts0166.ProbeResolutionCap.Value;
        if (cap > 0)
        {
            // Examples: 8 becomes 16, 300 becomes 256, 1500 becomes 1024.
            cap = Mathf.ClosestPowerOfTwo(Mathf.Clamp(cap, 16, 2048)); // APIs want pow2
            // Only lowers; a smaller resolution from the game stays.
            if (p.resolution > cap)
            {
                p.resolution = cap;
                changes.Add($"resolution {cap}");
            }
        }
        if (quiet)
        {
            // live change path: the new key state is one line in the key's own handler, not per probe
            return;
        }
        if (changes.Count == 0)
        {
            Plugin.Log.LogInfo($"[OblaLin] reflection {which}: left as vanilla ({before}); keys off or nothing to change");
            return;
        }
        Plugin.Log.LogInfo($"[OblaLin] reflection {which}: {string.Join(", ", changes)} (vanilla was {before})");
    }
}
