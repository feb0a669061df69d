/*
 * Speeds up the Mistlands mist step by answering its point-in-mist questions from a per-step copy
 * of the misters instead of walking every mister for each question. The ParticleMist.Update patch
 * marks a step as running. Inside a step, the first InsideMister, IsInsideOtherMister,
 * IsCompletelyInsideOtherMister or IsInsideOtherDemister call takes the snapshot: each mister's
 * position, radius and mist top go into parallel arrays and into a square grid whose cell side is
 * the largest radius. Later questions in that step search only nearby cells, and calls made
 * outside a step go to the game's code. An optional verify mode reruns the game's test on a sample
 * and switches the feature off for the session on any difference, and an optional timer runs the
 * step every 0.1 s.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using UnityEngine;

namespace OblaLin.Fixes
{
    [FeatureGroup("Mist Checks From One Snapshot")]
    internal static class MistChecks
    {
        internal static ConfigEntry<bool> On;        // "Performance" / "Mist Checks From One Snapshot"
        internal static ConfigEntry<bool> Verify;    // "Performance" / "Verify Mist Checks" (testing aid)

        internal static ConfigEntry<bool> OwnRate;   // "Performance" / "Mist Step At Its Own Rate": the mist runs ten times a second at any fps

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Performance", "Mist Checks From One Snapshot", true,
                "Mistlands mist: each mist step looks up the mist areas once and answers its many 'is this point in the mist' " +
                "questions from a grid, instead of walking every mist area for every particle. Same answers, same mist.");
            Verify = c.Bind("Performance", "Verify Mist Checks", false,
                "Testing aid: also runs the game's own check beside ours (the first 500 questions, then 1 in 200) and turns Mist Checks off " +
                "for the session on the first difference (Warning).");
            OwnRate = c.Bind("Performance", "Mist Step At Its Own Rate", false,
                "Look change, off by default: the mist step runs 10 times a second at any frame rate (the game runs it every 5 frames, " +
                "so 24 times a second at 120 fps). Less mist work at high fps; the mist gets the particle count its designers set.");
            // Changing the setting lifts the session switch-off left by a verify mismatch, so the
            // feature is tried again.
            On.SettingChanged += (s, e) => s_disabled = false;
        }

        /// <summary>
        /// Questions are answered here only while a ParticleMist.Update that started with the
        /// feature on is running; otherwise the prefixes return true and the game answers.
        /// </summary>
        private static bool Active { get { return s_inStep && On.Value && !s_disabled; } }

        // ---------- the snapshot ----------
        private static void Snap()
        {
            // Setting the flag first makes every further question in this step reuse this
            // snapshot; StepPatch clears it at the start of each step.
            s_snapped = true;
            c_snaps++;

            var mists = Mister.GetMisters();
            int n = mists.Count;
            // The arrays grow to at least double their size and never shrink. Old contents are not
            // copied because the loop below rewrites slots 0 to n-1. Example: 64 slots and 70
            // misters gives 128.
            if (s_m.Length < n) { int c = Math.Max(n, s_m.Length * 2); s_m = new Mister[c]; s_mp = new Vector3[c]; s_mr = new float[c]; s_mt = new float[c]; }

            s_index.Clear();
            // The cell side starts at 1 and becomes the largest mister radius. Any point within a
            // mister's radius is then at most one cell from that mister's cell on each axis.
            float cell = 1f;
            for (int i = 0; i < n; i++)
            {
                var m = mists[i];
                s_m[i] = m;
                var p = m.transform.position;
                // s_mt holds the mist top, which is the mister's y plus its height; every height
                // test below compares against it.
                s_mp[i] = p; s_mr[i] = m.m_radius; s_mt[i] = p.y + m.m_height;
                s_index[m] = i;
                if (m.m_radius > cell) cell = m.m_radius;
            }
            s_mc = n;

            // Buckets from the last snapshot go back to the pool empty, so a rebuild reuses lists
            // instead of allocating one per occupied cell.
            foreach (var bucket in s_grid.Values) { bucket.Clear(); s_pool.Push(bucket); }
            s_grid.Clear();
            s_cell = cell;
            for (int i = 0; i < n; i++)
            {
                // Misters are filed by the cell of their x and z only; height plays no part in the
                // grid.
                long k = Key(Cell(s_mp[i].x), Cell(s_mp[i].z));
                if (!s_grid.TryGetValue(k, out var b)) { b = s_pool.Count > 0 ? s_pool.Pop() : new List<int>(4); s_grid[k] = b; }
                b.Add(i);
            }

            // Clearing the demister list reference makes DemisterPatch copy the demisters again
            // once per step.
            s_fieldsList = null;   // demisters keyed by their (fresh) list
            s_dc = 0;

            if (!s_said) { s_said = true; Plugin.Log.LogInfo("[OblaLin] Mist Checks From One Snapshot is on (mist steps answer from one mister snapshot + grid)"); }
        }

        /// <summary>
        /// Floors rather than truncates, so negative coordinates get their own cells: with a cell
        /// of 10, x = -0.5 is cell -1 and x = 0.5 is cell 0.
        /// </summary>
        private static int Cell(float v) { return Mathf.FloorToInt(v / s_cell); }
        /// <summary>
        /// x goes in the high 32 bits and z, taken as unsigned, in the low 32 bits, so every cell
        /// pair gets its own key. Negatives work too: (-1, 2) and (1, -2) give different keys.
        /// </summary>
        private static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        private static void SnapFields(List<Demister> fields)
        {
            s_fieldsList = fields;
            int n = fields.Count;
            if (s_d.Length < n) { int c = Math.Max(n, s_d.Length * 2); s_d = new Demister[c]; s_dp = new Vector3[c]; s_dr = new float[c]; }
            // The copy stays in use until a different list object or a different count arrives, or
            // a new mister snapshot clears it.
            for (int i = 0; i < n; i++) { var d = fields[i]; s_d[i] = d; s_dp[i] = d.transform.position; s_dr[i] = d.m_forceField.endRange; }
            s_dc = n;
        }

        private static bool CheckThis()
        {
            c_checks++;
            // The counter counts every answered question and is never reset. That means the first
            // 500 questions of the session are checked, then every 200th.
            return Verify.Value && (c_checks <= 500 || c_checks % 200 == 0);
        }

        private static void Mismatch(string what)
        {
            // Only the session flag is set. StepPatch stops opening steps until On is changed
            // again.
            s_disabled = true;
            Plugin.Log.LogWarning("[OblaLin] [Mist] verify mismatch in " + what + ": Mist Checks turned off for this session (cfg untouched). Please report.");
        }

        private static bool InsideMisterFast(Vector3 p, float radius)
        {
            // A match needs the 3D distance to be under the mister's radius plus the query radius,
            // and no radius exceeds s_cell. The search therefore reaches ceil((s_cell + radius) /
            // s_cell) cells each way. Example: s_cell 20 and radius 5 gives ceil(1.25) = 2, a 5 by
            // 5 block.
            int cells = Mathf.CeilToInt((s_cell + radius) / s_cell);
            int cx0 = Cell(p.x), cz0 = Cell(p.z);
            for (int x = cx0 - cells; x <= cx0 + cells; x++)
                for (int z = cz0 - cells; z <= cz0 + cells; z++)
                {
                    if (!s_grid.TryGetValue(Key(x, z), out var b)) continue;
                    for (int k = 0; k < b.Count; k++)
                    {
                        int i = b[k];
                        c_visits++;
                        if (Vector3.Distance(s_mp[i], p) < s_mr[i] + radius && p.y - radius < s_mt[i]) return true;
                    }
                }
            return false;
        }

        private static void Report()
        {
            float now = Time.unscaledTime;
            // The first call only schedules the next report, because s_nextLog starts at 0; every
            // logged line covers a full 30 s window.
            if (now < s_nextLog) return;
            if (s_nextLog > 0f && c_steps > 0 && FfLog.DebugOn)
                Plugin.Log.LogDebug($"[OblaLin] [Mist] last 30 s: {c_steps} mist step(s), {c_ms / c_steps:0.000} ms per step, {c_queries} point question(s), {(c_queries > 0 ? (double)c_visits / c_queries : 0):0.0} mister(s) visited per question (of {s_mc}), {c_snaps} snapshot(s){(OwnRate.Value ? ", own 0.1 s rate" : "")}{(s_disabled ? ", OFF after a verify mismatch" : "")}");
            s_nextLog = now + 30f;
            c_steps = c_queries = c_visits = c_snaps = 0; c_ms = 0;
        }

        // ---------- the step ----------
        [HarmonyPatch(typeof(ParticleMist), "Update")]
        private static class StepPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(ParticleMist __instance)
            {
                if (OwnRate.Value)
                {
                    // the game runs the step every 5th frame; here it runs every 0.1 s at any frame rate.
                    // One step per frame at most: a long stall does not pump the accumulator into a catch up burst.
                    s_ownTimer += Time.deltaTime;
                    // Returning false skips the game's Update for this frame. s_inStep was not
                    // set, so the finalizer does nothing.
                    if (s_ownTimer < 0.1f) return false;
                    s_ownTimer -= 0.1f;
                    // Whatever is still over 0.1 s after the subtraction is dropped. Example: a
                    // 0.35 s frame leaves 0.25, which resets to 0, so the next step waits a full
                    // 0.1 s.
                    if (s_ownTimer > 0.1f) s_ownTimer = 0f;
                    __instance.m_accumulator = 0.1f;
                }
                // Clearing s_snapped makes the first question take a fresh snapshot of the misters
                // as they are now. With the feature off or switched off, s_inStep stays false and
                // every question goes to the game.
                if (On.Value && !s_disabled) { s_inStep = true; s_snapped = false; s_step.Restart(); }
                return true;
            }
            [HarmonyFinalizer]
            private static void Finalizer()
            {
                // A Harmony finalizer runs even if the original throws, so the step flag is
                // cleared even then and no later question is answered from an old snapshot.
                if (!s_inStep) return;
                s_inStep = false; s_step.Stop();
                // Steps that asked no question took no snapshot, so they are left out of the
                // per-step time.
                if (s_snapped) { c_steps++; c_ms += s_step.Elapsed.TotalMilliseconds; }
                Report();
            }
        }

        // ---------- point checks ----------
        [HarmonyPatch(typeof(Mister), "InsideMister")]
        private static class InsideMisterPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Vector3 p, float radius, ref bool __result)
            {
                if (!Active) return true;
                if (!s_snapped) Snap();
                c_queries++;
                __result = InsideMisterFast(p, radius);

                // The game's own loop is rerun over the live misters. On a difference its answer
                // is returned and the feature is switched off.
                if (CheckThis())
                {
                    bool slow = false;
                    foreach (var m in Mister.GetMisters())
                        if (Vector3.Distance(m.transform.position, p) < m.m_radius + radius && p.y - radius < m.transform.position.y + m.m_height) { slow = true; break; }
                    if (slow != __result) { Mismatch("InsideMister"); __result = slow; }
                }
                // Returning false skips the game's method, so the caller receives __result as set
                // here.
                return false;
            }
        }

        [HarmonyPatch(typeof(Mister), "IsInsideOtherMister")]
        private static class IsInsideOtherMisterPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Vector3 p, Mister ignore, ref bool __result)
            {
                if (!Active) return true;
                if (!s_snapped) Snap();
                c_queries++;
                bool r = false;
                int cx0 = Cell(p.x), cz0 = Cell(p.z);
                // The test needs the distance to be under the other mister's radius alone, which
                // is at most s_cell. Every possible match therefore lies in the 3 by 3 block of
                // cells around the point.
                for (int x = cx0 - 1; x <= cx0 + 1 && !r; x++)
                    for (int z = cz0 - 1; z <= cz0 + 1 && !r; z++)
                    {
                        if (!s_grid.TryGetValue(Key(x, z), out var b)) continue;
                        for (int k = 0; k < b.Count; k++)
                        {
                            int i = b[k];
                            c_visits++;
                            if (s_m[i] == ignore) continue;   // game: other misters only
                            if (Vector3.Distance(p, s_mp[i]) < s_mr[i] && p.y < s_mt[i]) { r = true; break; }
                        }
                    }
                __result = r;

                if (CheckThis())
                {
                    bool slow = false;
                    foreach (var m in Mister.GetMisters())
                        if (m != ignore && Vector3.Distance(p, m.transform.position) < m.m_radius && p.y < m.transform.position.y + m.m_height) { slow = true; break; }
                    if (slow != __result) { Mismatch("IsInsideOtherMister"); __result = slow; }
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Mister), "IsCompletelyInsideOtherMister")]
        private static class CompletelyInsidePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Mister __instance, float thickness, ref bool __result)
            {
                if (!Active) return true;
                if (!s_snapped) Snap();
                // A mister missing from the snapshot, such as one added after it was taken, has no
                // slot, so the game answers for it.
                if (!s_index.TryGetValue(__instance, out int self)) return true;   // not a collected mister: vanilla answers
                c_queries++;
                Vector3 p = s_mp[self];
                float r0 = s_mr[self], h0 = s_mt[self];
                bool r = false;
                int cx0 = Cell(p.x), cz0 = Cell(p.z);
                // A containing mister's radius must exceed distance + r0 + thickness and is at
                // most s_cell. So when r0 + thickness is not negative, its centre lies within one
                // cell each way.
                for (int x = cx0 - 1; x <= cx0 + 1 && !r; x++)
                    for (int z = cz0 - 1; z <= cz0 + 1 && !r; z++)
                    {
                        if (!s_grid.TryGetValue(Key(x, z), out var b)) continue;
                        for (int k = 0; k < b.Count; k++)
                        {
                            int i = b[k];
                            if (i == self) continue;   // game: other misters only
                            c_visits++;
                            // Example: radius 5 at distance 3 from a mister of radius 10, with
                            // thickness 1, gives 3 + 5 + 1 = 9 < 10. That counts as inside if its
                            // mist top is also lower.
                            if (Vector3.Distance(p, s_mp[i]) + r0 + thickness < s_mr[i] && h0 < s_mt[i]) { r = true; break; }
                        }
                    }
                __result = r;

                if (CheckThis())
                {
                    bool slow = false;
                    Vector3 pp = __instance.transform.position;
                    foreach (var m in Mister.GetMisters())
                        if (m != __instance && Vector3.Distance(pp, m.transform.position) + __instance.m_radius + thickness < m.m_radius && pp.y + __instance.m_height < m.transform.position.y + m.m_height) { slow = true; break; }
                    if (slow != __result) { Mismatch("IsCompletelyInsideOtherMister"); __result = slow; }
                }
                return false;
            }
        }

        // ---------- demisters ----------
        [HarmonyPatch(typeof(ParticleMist), "IsInsideOtherDemister")]
        private static class DemisterPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(List<Demister> fields, Vector3 p, float radius, Demister ignore, ref bool __result)
            {
                if (!Active || fields == null) return true;
                if (!s_snapped) Snap();
                // The copy is rebuilt when a different list object arrives or the count has
                // changed; otherwise the copy made earlier in this step is reused.
                if (!ReferenceEquals(fields, s_fieldsList) || s_dc != fields.Count) SnapFields(fields);
                c_queries++;
                bool r = false;
                for (int i = 0; i < s_dc; i++)
                {
                    c_visits++;
                    if (s_d[i] == ignore) continue;   // game: other demisters only
                    // Inside means the whole sphere of the given radius lies within the demister's
                    // end range. Demisters are scanned one by one, with no grid.
                    if (Vector3.Distance(s_dp[i], p) + radius < s_dr[i]) { r = true; break; }
                }
                __result = r;

                if (CheckThis())
                {
                    bool slow = false;
                    foreach (var d in fields)
                        if (d != ignore && Vector3.Distance(d.transform.position, p) + radius < d.m_forceField.endRange) { slow = true; break; }
                    if (slow != __result) { Mismatch("IsInsideOtherDemister"); __result = slow; }
                }
                return false;
            }
        }

        // ---------- state ----------
        private static bool s_inStep;
        private static bool s_snapped;
        /// <summary>
        /// Session switch-off after a verify mismatch; it is cleared only when On changes.
        /// </summary>
        private static bool s_disabled;
        private static float s_ownTimer;
        /// <summary>
        /// Number of valid slots in the mister arrays; slots past it hold leftovers from earlier
        /// snapshots.
        /// </summary>
        private static int s_mc;
        private static List<Demister> s_fieldsList;
        /// <summary>
        /// Number of valid demister slots; it is 0 after each mister snapshot until SnapFields
        /// runs.
        /// </summary>
        private static int s_dc;
        private static int c_steps;
        private static int c_queries;
        private static int c_visits;
        private static int c_checks;
        private static int c_snaps;
        private static double c_ms;
        private static float s_nextLog;
        private static bool s_said;
        private static readonly Stopwatch s_step = new Stopwatch();
        private static Mister[] s_m = new Mister[64];
        private static Vector3[] s_mp = new Vector3[64];
        private static float[] s_mr = new float[64], s_mt = new float[64];
        /// <summary>
        /// Maps each snapshotted mister to its slot; CompletelyInsidePatch uses it to find the
        /// asking mister's own data.
        /// </summary>
        private static readonly Dictionary<Mister, int> s_index = new Dictionary<Mister, int>();
        private static float s_cell = 1f;
        /// <summary>
        /// Maps a packed cell key to the slots of misters whose centre lies in that cell; only
        /// occupied cells have an entry.
        /// </summary>
        private static readonly Dictionary<long, List<int>> s_grid = new Dictionary<long, List<int>>();
        private static readonly Stack<List<int>> s_pool = new Stack<List<int>>();
        private static Demister[] s_d = new Demister[16];
        private static Vector3[] s_dp = new Vector3[16];
        private static float[] s_dr = new float[16];
    }
}
