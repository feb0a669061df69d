using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace OblaLin.Fixes;

// Ambient particle emitters (flies, swamp mist and the like): a ParticleSystemRenderer Unity cannot
// pause off screen is paused here; the rest are taken out of the scene while they are beyond the
// distance fog. Same look while visible.
internal static class AmbientEmitters
{
    /// <summary>
    /// Each switch is read through .Value on every Tick and ApplyOne call, so changing a setting
    /// takes effect on the next pass without a reload.
    /// </summary>
    internal static ConfigEntry<bool> OwnPause, OffBeyondFog, MistUnsorted, Verify;
    internal static ConfigEntry<float> FogRange, MistFarEmission;
    internal static ConfigEntry<int> MistNearest;
    /// <summary>
    /// Bind has to run before Picked or Tick, because both read these entries' .Value;
    /// HookMistUnsorted skips hooking while MistUnsorted is still null.
    /// </summary>
    internal static void Bind(ConfigFile c)
    {
        OwnPause = c.Bind("Performance", "Ambient Particles Own Off-Screen Pause", true,
            "Ambient particles that Unity cannot pause by itself (world-space swamp mist, flies) pause while off screen and carry on when seen. Same look.");
        OffBeyondFog = c.Bind("Performance", "Ambient Particles Off Beyond Fog", true,
            "Ambient particle emitters farther away than 'Ambient Particles Fog Range' (where the fog hides them anyway) are switched off and come back as you approach.");
        FogRange = c.Bind("Performance", "Ambient Particles Fog Range", 100f, new ConfigDescription(
            "Metres: ambient particle emitters beyond this are off (with 'Ambient Particles Off Beyond Fog'). The default sits inside the distance swamp fog fully hides them.",
            new AcceptableValueRange<float>(30f, 1000f)));
        MistUnsorted = c.Bind("Performance", "Swamp Mist Unsorted", false,
            "Look change, off by default: swamp mist particles are not depth-sorted (cheaper; overlapping mist puffs may draw in a different order).");
        MistNearest = c.Bind("Performance", "Swamp Mist Nearest Emitters", 0, new ConfigDescription(
            "Look change, 0 = off: only this many of the nearest swamp mist emitters run; farther ones are off.",
            new AcceptableValueRange<int>(0, 512)));
        MistFarEmission = c.Bind("Performance", "Swamp Mist Far Emission", 1f, new ConfigDescription(
            "Look change, 1 = vanilla: emission of swamp mist emitters past half the fog range is multiplied by this.",
            new AcceptableValueRange<float>(0f, 1f)));
        Verify = c.Bind("Debugging", "Verify Ambient Emitters", false,
            "Testing aid: every 200th pass re-checks every ambient emitter's on / paused state and logs a difference (Warning).");
    }
    /// <summary>
    /// Picked adds one Emitter to each ambient particle GameObject, and it registers itself in
    /// s_all while enabled. Off means SetOff has hidden the renderer and paused the system, Paused
    /// means the off-screen pause holds it, and WantOff is the target state that the current pass
    /// computes before ApplyOne acts on it.
    /// </summary>
    internal sealed class Emitter : MonoBehaviour
    {
        internal ParticleSystem Ps;
        internal ParticleSystemRenderer R;
        internal bool Procedural, Mist, Off, Paused, WantOff;
        internal float BaseRate, Dist;
        /// <summary>
        /// BaseRate is captured once here, so ApplyOne always scales from the original rate instead
        /// of compounding: with a BaseRate of 20 and a far emission of 0.5 it sets 10, and it sets
        /// 20 again once the emitter is near.
        /// </summary>
        private void Awake()
        {
            Ps = GetComponent<ParticleSystem>();
            R = GetComponent<ParticleSystemRenderer>();
            Procedural = Ps != null && Ps.proceduralSimulationSupported;
            // This is the same case-insensitive "mist" substring test on the GameObject name that
            // Picked uses, so both agree on which emitters count as mist.
            Mist = name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0;
            if (Ps != null) BaseRate = Ps.emission.rateOverTimeMultiplier;
        }
        /// <summary>
        /// Only emitters that have a ParticleSystem are registered, so the later null checks on Ps
        /// only catch systems destroyed after registration.
        /// </summary>
        private void OnEnable() { if (Ps != null) Add(this); }
        /// <summary>
        /// Remove does nothing if the emitter is not in the list, for example after Unload has
        /// cleared it.
        /// </summary>
        private void OnDisable() { Remove(this); }
    }
    /// <summary>
    /// The order is not stable, because Remove swaps the last entry into the removed slot.
    /// </summary>
    private static readonly List<Emitter> s_all = new List<Emitter>();
    private static int s_passes, s_verifyTick;
    private static float s_nextPass = 0f;
    private static bool s_dirty;
    /// <summary>
    /// Starting at int.MinValue means the first Tick never matches a real cell and always runs a
    /// pass; Unload resets them for the same reason.
    /// </summary>
    private static int s_cellX = int.MinValue, s_cellZ = int.MinValue;
    private const float CellMeters = 8f;
    private const float PassSeconds = 0.5f;
    /// <summary>
    /// These counters cover one 30-second report window and are zeroed in Report.
    /// </summary>
    private static int c_passes, c_skipped, c_paused, c_resumed, c_off, c_on, c_mism;
    private static int s_lines;
    private static float s_nextLog;
    private static bool s_said;
    /// <summary>
    /// This buffer is reused by Pass to sort the mist candidates for the nearest-N limit, to avoid
    /// allocating a list on every pass.
    /// </summary>
    private static readonly List<KeyValuePair<float, Emitter>> s_mistByDist =
        new List<KeyValuePair<float, Emitter>>();
    // 0.1.145 live switches: back to all off (nothing here runs unless a switch is on).
    private static bool s_allOffRestored;
    /// <summary>
    /// The map is keyed by prefab name and only the first sighting is stored, so it keeps the sort
    /// mode from before any change to None.
    /// </summary>
    private static readonly Dictionary<string, ParticleSystemSortMode> s_mistSortOrig =
        new Dictionary<string, ParticleSystemSortMode>();
    // 0.1.148: each mist prefab emitter's own original sort mode and renderer, so the switch flips
    //          the prefabs as well as the live clones.
    private static readonly List<ParticleSystemRenderer> s_mistPrefabRenderers = new List<ParticleSystemRenderer>();
    // 0.1.148: the per-pass emitter sweep, sliced: a full pass is a rotating window of 64
    //          emitters per frame, each applied emitter's cost is measured and the report carries
    //          the worst.
    private const int SliceSize = 64;
    /// <summary>
    /// s_sliceLeft counts the emitters still to visit in the current sweep, and s_sliceCursor is
    /// the index in s_all where the next slice starts.
    /// </summary>
    private static int s_sliceLeft, s_sliceCursor;
    /// <summary>
    /// The camera position is frozen at the start of a sweep, so every slice of that sweep measures
    /// distance to the same point.
    /// </summary>
    private static Vector3 s_sliceCam;
    private static bool s_mistHooked;
    private static int c_clockStops;
    private static long c_worstTicks;
    private static string c_worstName;
    private static bool c_worstOff, c_worstPaused;
    internal static void Picked(ParticleSystem ps, Dictionary<string, int[]> census)
    {
        string bundle = ps.transform.root.name;
        // cnt[0] counts procedural systems and cnt[1] non-procedural ones, per root object name;
        // two procedural systems and one other under the same root give {2, 1}.
        if (!census.TryGetValue(bundle, out int[] cnt)) { cnt = new int[2]; census[bundle] = cnt; }
        if (ps.proceduralSimulationSupported) cnt[0]++;
        else cnt[1]++;
        // Checking for an existing component keeps a repeated call from adding a second Emitter,
        // which would register the same object twice.
        if (ps.gameObject.GetComponent<Emitter>() == null) ps.gameObject.AddComponent<Emitter>();
        HookMistUnsorted();
        // 0.1.148: always note each mist prefab's own sort mode so the switch can flip the
        //          prefabs when 'Swamp Mist Unsorted' changes, not just the live clones.
        if (ps.name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            ParticleSystemRenderer r0 = ps.GetComponent<ParticleSystemRenderer>();
            if (r0 != null && !s_mistSortOrig.ContainsKey(ps.name))
            {
                s_mistSortOrig[ps.name] = r0.sortMode;
                s_mistPrefabRenderers.Add(r0);
            }
        }
        // With the switch off the renderer's sort mode is left as it is; the recorded original is
        // still kept for a later live switch-on.
        if (!MistUnsorted.Value) return;
        if (ps.name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) < 0) return;
        ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
        if (r != null) r.sortMode = ParticleSystemSortMode.None;
    }
    internal static void LogCensus(Dictionary<string, int[]> census)
    {
        int proc = 0, unp = 0; StringBuilder names = new StringBuilder();
        foreach (KeyValuePair<string, int[]> kv in census)
        {
            proc += kv.Value[0]; unp += kv.Value[1];
            // Only roots that have non-procedural systems are named, in the form "A 3, B 1".
            if (kv.Value[1] > 0) names.Append(names.Length > 0 ? ", " : "").Append(kv.Key).Append(' ').Append(kv.Value[1]);
        }
        Plugin.Log.LogInfo(string.Format("[OblaLin] [AmbientEmitters] {0} ambient system(s) Unity can pause off screen itself, {1} it cannot (world-space / non-procedural; our own pause handles those){2}", proc, unp, names.Length > 0 ? ": " + names : ""));
    }
    private static void Add(Emitter e) { s_all.Add(e); s_dirty = true; }
    /// <summary>
    /// Swap-remove: the last entry moves into slot i and the tail is dropped, which avoids shifting
    /// the list.
    /// </summary>
    private static void Remove(Emitter e) { int i = s_all.IndexOf(e); if (i >= 0) { int last = s_all.Count - 1; s_all[i] = s_all[last]; s_all.RemoveAt(last); } }
    /// <summary>
    /// Each call either restores everything once when all four switches are off, continues a sweep
    /// already in progress, skips the call while the camera stays in its 8 m cell within 0.5 s and
    /// nothing was added, or starts a new pass.
    /// </summary>
    internal static void Tick()
    {
        // 0.1.145: all four ambient switches off => restore every emitter once, then leave them alone.
        bool anyAmbient = OwnPause.Value || OffBeyondFog.Value || MistNearest.Value > 0
            || MistFarEmission.Value < 1f;
        // Once restored, the emitters are left alone until some switch is turned on again, which
        // clears the flag.
        if (anyAmbient) s_allOffRestored = false;
        else if (!s_allOffRestored && s_all.Count > 0) RestoreAll();
        if (s_all.Count == 0 || !(OwnPause.Value || OffBeyondFog.Value || MistNearest.Value > 0
            || MistFarEmission.Value < 1f)) return;
        Camera cam = Utils.GetMainCamera(); if (cam == null) return;
        Vector3 camPos = cam.transform.position;
        float now = Time.unscaledTime;
        // An unfinished sweep is continued regardless of the cell and time gates below, so every
        // emitter is visited before the next sweep starts.
        if (MistNearest.Value <= 0 && s_sliceLeft > 0)
        {
            // A sweep is in progress: this frame only applies the next slice.
            Slice(); Report(now); return;
        }
        // The camera cell is floor(position / 8): x = 17 gives 2, and x = -3 gives -1.
        int cx = Mathf.FloorToInt(camPos.x / CellMeters), cz = Mathf.FloorToInt(camPos.z / CellMeters);
        // A new cell or a newly registered emitter forces a pass even before the 0.5 s are up.
        if (!s_dirty && cx == s_cellX && cz == s_cellZ && now < s_nextPass) { c_skipped++; return; }
        s_cellX = cx; s_cellZ = cz; s_nextPass = now + PassSeconds; s_dirty = false;
        c_passes++;
        if (MistNearest.Value <= 0)
        {
            // The nearest-N count needs the whole list (one pass); otherwise a sweep is sliced.
            s_sliceCam = camPos; s_sliceLeft = s_all.Count; s_sliceCursor = 0;
            Slice();
        }
        else Pass(camPos);
        // Verification only runs between sweeps, on every 200th pass that reaches this line, so it
        // compares finished states.
        if (Verify.Value && s_sliceLeft == 0 && (++s_verifyTick % 200) == 0) VerifyAll(camPos);
        Report(now);
    }
    // 0.1.145: put back everything this fix can have changed.
    private static void RestoreAll()
    {
        s_allOffRestored = true;
        int npsOn = 0, npsRes = 0, nRates = 0;
        // The loop runs backwards so that RemoveAt on dead entries does not skip the entry after
        // them.
        for (int i = s_all.Count - 1; i >= 0; i--)
        {
            Emitter e = s_all[i];
            if (e == null || e.Ps == null) { s_all.RemoveAt(i); continue; }
            // SetOff clears Paused when it switches an emitter off, so an Off emitter is never
            // counted as both switched on and resumed.
            if (e.Off) { SetOff(e, false); npsOn++; }
            if (e.Paused) { e.Ps.Play(true); e.Paused = false; npsRes++; }
            if (e.Mist)
            {
                ParticleSystem.EmissionModule em = e.Ps.emission;
                if (em.rateOverTimeMultiplier != e.BaseRate) { em.rateOverTimeMultiplier = e.BaseRate; nRates++; }
            }
            e.WantOff = false;
        }
        // Any sweep in progress is cancelled, because the emitters it was working on have just
        // been reset.
        s_sliceLeft = s_sliceCursor = 0;
        s_dirty = true;   // re-check every emitter as the camera next passes (cheap at this count)
        Plugin.Log.LogInfo(string.Format("[OblaLin] Ambient emitter keys (Own Off-Screen Pause, Off Beyond Fog, Swamp Mist Nearest Emitters, Swamp Mist Far Emission) now all OFF, applied live: {0} emitter(s) switched back on, {1} resumed, {2} mist emission rate(s) restored", npsOn, npsRes, nRates));
    }
    // 0.1.148: the Swamp Mist Unsorted switch re-applies to the prefabs and the live clones, so the
    //          switch is live.
    private static void HookMistUnsorted()
    {
        // The flag ensures the SettingChanged handler is attached only once, although Picked calls
        // this method for every system.
        if (s_mistHooked || MistUnsorted == null) return;
        s_mistHooked = true;
        MistUnsorted.SettingChanged += (_, __) => ApplyMistUnsortedLive();
    }
    private static void ApplyMistUnsortedLive()
    {
        bool on = MistUnsorted.Value;
        int np = 0, nl = 0;
        // The loop runs backwards so that destroyed prefab renderers can be removed in place.
        for (int i = s_mistPrefabRenderers.Count - 1; i >= 0; i--)
        {
            ParticleSystemRenderer r = s_mistPrefabRenderers[i];
            if (r == null) { s_mistPrefabRenderers.RemoveAt(i); continue; }
            // The renderer's name equals the ParticleSystem name used as the key, because both
            // components sit on the same GameObject.
            if (s_mistSortOrig.TryGetValue(r.name, out ParticleSystemSortMode m)) { r.sortMode = on ? ParticleSystemSortMode.None : m; np++; }
        }
        for (int i = 0; i < s_all.Count; i++)
        {
            Emitter e = s_all[i];
            if (e == null || e.R == null || !e.Mist) continue;
            // Instantiated copies carry a "(Clone)" suffix, so "Mist_A(Clone)" is looked up as
            // "Mist_A"; a live emitter with no saved entry keeps its current sort mode.
            string nm = e.name.Replace("(Clone)", "").Trim();
            if (s_mistSortOrig.TryGetValue(nm, out ParticleSystemSortMode m)) { e.R.sortMode = on ? ParticleSystemSortMode.None : m; nl++; }
        }
        Plugin.Log.LogInfo(string.Format("[OblaLin] Swamp Mist Unsorted now {0}, applied live: sort mode {1} on {2} prefab renderer(s) and {3} live mist emitter(s)", on ? "ON" : "OFF", on ? "None" : "restored to the saved original", np, nl));
    }
    // An emitter is wanted off by distance only: beyond the fog range while that switch is on.
    private static bool WantOff(Emitter e, float d)
    {
        // The comparison is strict: with a range of 100, an emitter at 100 m stays on and one at
        // 100.1 m is switched off.
        return OffBeyondFog.Value && d > FogRange.Value;
    }
    // 0.1.148: a rotating slice of 64 emitters per frame; dead emitters are dropped at the cursor.
    private static void Slice()
    {
        float range = FogRange.Value, farEm = MistFarEmission.Value;
        long t0 = Stopwatch.GetTimestamp();
        for (int n = 0; n < SliceSize && s_sliceLeft > 0; n++)
        {
            // If the list has shrunk below the cursor, the sweep ends early instead of reading
            // past the end.
            if (s_sliceCursor >= s_all.Count) { s_sliceLeft = 0; break; }
            Emitter e = s_all[s_sliceCursor];
            // RemoveAt shifts the next emitter into the cursor slot, so the cursor stays where it
            // is but the removal still counts toward the sweep.
            if (e == null || e.Ps == null) { s_all.RemoveAt(s_sliceCursor); s_sliceLeft--; continue; }
            s_sliceCursor++; s_sliceLeft--;
            e.Dist = Vector3.Distance(e.transform.position, s_sliceCam);
            e.WantOff = WantOff(e, e.Dist);
            long t1 = Stopwatch.GetTimestamp();
            ApplyOne(e, range, farEm);
            NoteWorst(e, Stopwatch.GetTimestamp() - t1);
            // The timer covers the whole slice and is checked after each emitter, so every call
            // applies at least one emitter even when a single one exceeds 0.5 ms.
            if ((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency >= 0.5) { c_clockStops++; break; }   // 0.5 ms cap
        }
        if (!s_said) { s_said = true; Plugin.Log.LogInfo(string.Format("[OblaLin] [AmbientEmitters] on: {0} ambient emitter(s) tracked (own off-screen pause {1}, off beyond {2:0} m {3}, {4} a frame)", s_all.Count, OwnPause.Value ? "on" : "off", range, OffBeyondFog.Value ? "on" : "off", SliceSize)); }
    }
    private static void NoteWorst(Emitter e, long ticks)
    {
        // Only a strictly slower emitter replaces the recorded one; Report resets the record every
        // 30 s.
        if (ticks <= c_worstTicks) return;
        c_worstTicks = ticks; c_worstName = e.name; c_worstOff = e.Off; c_worstPaused = e.Paused;
    }
    private static string WorstText()
    {
        // Ticks are converted to microseconds: at 10,000,000 ticks per second, 2,500 ticks show as
        // 250 us.
        return c_worstTicks > 0 ? string.Format("{0:0} us ('{1}', now {2})", c_worstTicks * 1e6 / Stopwatch.Frequency, c_worstName, c_worstOff ? "off" : c_worstPaused ? "paused" : "playing") : "none";
    }
    private static void ApplyOne(Emitter e, float range, float farEm)
    {
        // backOn has to be read before SetOff changes Off.
        bool backOn = e.Off && !e.WantOff;
        SetOff(e, e.WantOff);
        // Emitters that are off get no emission or pause changes until they come back.
        if (e.Off) return;
        if (e.Mist && farEm < 1f)
        {
            ParticleSystem.EmissionModule em = e.Ps.emission;
            // With a range of 100 and farEm 0.5, an emitter at 60 m (past 50) emits BaseRate ×
            // 0.5, while one at 40 m gets the full BaseRate.
            em.rateOverTimeMultiplier = e.Dist > range * 0.5f ? e.BaseRate * farEm : e.BaseRate;
        }
        // Just switched back on: the pause check waits for the next pass.
        if (backOn) return;
        // Only non-procedural systems with a renderer use this pause; isVisible is Unity's flag
        // for whether the renderer is seen by any camera.
        if (OwnPause.Value && !e.Procedural && e.R != null)
        {
            bool seen = e.R.isVisible;
            if (!seen && !e.Paused) { e.Ps.Pause(true); e.Paused = true; c_paused++; }
            else if (seen && e.Paused) { e.Ps.Play(true); e.Paused = false; c_resumed++; }
        }
        else if (e.Paused) { e.Ps.Play(true); e.Paused = false; c_resumed++; }
    }
    /// <summary>
    /// This is the full single-frame pass, used when a nearest-mist limit is set, because ranking
    /// by distance needs every distance first. The first loop measures distances and collects the
    /// mist emitters still wanted on, the sort marks those beyond the limit as off, and the second
    /// loop applies everything.
    /// </summary>
    private static void Pass(Vector3 cam)
    {
        float range = FogRange.Value;
        int nearest = MistNearest.Value;
        float farEm = MistFarEmission.Value;
        if (nearest > 0) s_mistByDist.Clear();
        for (int i = s_all.Count - 1; i >= 0; i--)
        {
            Emitter e = s_all[i];
            if (e == null || e.Ps == null) { s_all.RemoveAt(i); continue; }
            e.Dist = Vector3.Distance(e.transform.position, cam);
            e.WantOff = WantOff(e, e.Dist);
            if (nearest > 0 && e.Mist && !e.WantOff) s_mistByDist.Add(new KeyValuePair<float, Emitter>(e.Dist, e));
        }
        if (nearest > 0 && s_mistByDist.Count > nearest)
        {
            s_mistByDist.Sort((a, b) => a.Key.CompareTo(b.Key));
            // With a limit of 3 and 5 candidates sorted by distance, the entries at indices 3 and
            // 4 (the two farthest) are marked off.
            for (int i = nearest; i < s_mistByDist.Count; i++) s_mistByDist[i].Value.WantOff = true;
        }
        // Dead entries were removed in the first loop, so this loop needs no null check.
        for (int i = 0; i < s_all.Count; i++)
        {
            Emitter e = s_all[i];
            long t0 = Stopwatch.GetTimestamp();
            ApplyOne(e, range, farEm);
            NoteWorst(e, Stopwatch.GetTimestamp() - t0);
        }
        if (!s_said) { s_said = true; Plugin.Log.LogInfo(string.Format("[OblaLin] [AmbientEmitters] on: {0} ambient emitter(s) tracked (own off-screen pause {1}, off beyond {2:0} m {3})", s_all.Count, OwnPause.Value ? "on" : "off", range, OffBeyondFog.Value ? "on" : "off")); }
    }
    private static void SetOff(Emitter e, bool off)
    {
        // Returning when nothing changes means c_off and c_on count only real transitions.
        if (off == e.Off) return;
        e.Off = off;
        if (e.R != null) e.R.enabled = !off;
        // Clearing Paused when switching off means that switching back on plays the system, and
        // the off-screen pause check starts over from a playing state.
        if (off) { e.Ps.Pause(true); e.Paused = false; c_off++; }
        else { e.Ps.Play(true); c_on++; }
    }
    private static void VerifyAll(Vector3 cam)
    {
        for (int i = 0; i < s_all.Count; i++)
        {
            Emitter e = s_all[i];
            if (e == null || e.Ps == null) continue;
            // The nearest-N choice cannot be recomputed here, so for mist emitters the stored
            // WantOff is trusted while that limit is on.
            bool wantOff = WantOff(e, Vector3.Distance(e.transform.position, cam)) || (e.WantOff && MistNearest.Value > 0 && e.Mist);
            bool rendOn = e.R == null || e.R.enabled;
            // A mismatch is any of three cases: the off state disagrees with the recomputed
            // target, the renderer's enabled flag does not match the off state, or an on emitter
            // is visible yet paused.
            if (wantOff != e.Off || rendOn == e.Off || (!e.Off && OwnPause.Value && !e.Procedural && e.R != null && e.R.isVisible && e.Paused))
            {
                c_mism++;
                // s_lines is never reset, so at most ten mismatch warnings are logged in a run,
                // while c_mism still counts them all.
                if (s_lines++ < 10) Plugin.Log.LogWarning(string.Format("[OblaLin] [AmbientEmitters] verify mismatch: '{0}' at {1}: off={2} (want {3}), renderer {4}, paused={5}, visible={6}", e.name, e.transform.position, e.Off, wantOff, rendOn ? "on" : "off", e.Paused, e.R != null && e.R.isVisible));
            }
        }
    }
    private static void Report(float now)   // the same every-30-s block as the other fixes (0.1.144)
    {
        // s_nextLog starts at 0, so the first call only opens a window; the s_nextLog > 0 checks
        // skip logging for that call.
        if (now < s_nextLog) return;
        FfMarkers.Ensure();
        using (FfMarkers.ReportAmbient.Auto())
        {
        if (s_nextLog > 0f && c_passes > 0 && FfLog.DebugOn)
            Plugin.Log.LogDebug(string.Format("[OblaLin] [AmbientEmitters] last 30 s: {0} pass(es), {1} frame(s) skipped (camera in the same 8 m cell); {2} paused off screen, {3} resumed, {4} switched off beyond range, {5} back on; {6} tracked{7}", c_passes, c_skipped, c_paused, c_resumed, c_off, c_on, s_all.Count, Verify.Value ? string.Format(", verify mismatches {0}", c_mism) : ""));
        if (s_nextLog > 0f && c_passes > 0 && FfLog.DebugOn)
            Plugin.Log.LogDebug(string.Format("[OblaLin] [AmbientEmitters] 0.1.146: {0} slice(s) stopped at the 0.5 ms clock; slowest single emitter {1}", c_clockStops, WorstText()));
        // The next window opens 30 s from now, and all per-window counters start again from zero.
        s_nextLog = now + 30f; c_passes = c_skipped = c_paused = c_resumed = c_off = c_on = c_mism = 0;
        c_clockStops = 0; c_worstTicks = 0; c_worstName = null;
        }
    }
    // Scene left (0.1.151 memory pass): forget the emitter registrations so their GameObjects are
    // collected with the scene rather than held by this list.
    internal static void Unload()
    {
        // The emitters' later OnDisable calls find nothing in the cleared list and do nothing;
        // resetting the cell forces a full pass in the next scene.
        s_all.Clear();
        s_cellX = s_cellZ = int.MinValue;
        s_sliceLeft = s_sliceCursor = 0;
    }
}
