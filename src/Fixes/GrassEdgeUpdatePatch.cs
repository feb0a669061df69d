/*
 * Replaces ClutterSystem.UpdateGrass with an incremental update while a cached picture of the
 * patch dictionary stays valid. When the feature is off, another mod patches the watched methods,
 * quality is zero or the cache no longer matches, the prefix lets vanilla run and arms the
 * postfix, which calls Record to sort every patch into in-range, outside, missing and rebuild
 * sets. On later frames EdgeFrame runs instead of vanilla. It re-tests only the cells in Rewatch's
 * watch list, builds pending cells through BuildFirst in Order, and ages and drops outside
 * patches. All state is static and tied to s_owner. Invalidate or ClearState empties it, and Break
 * turns the feature off for the session after any exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Edge-only grass update: after a vanilla pass the patch cells in range are remembered, and each
    // frame only the cells near the view-distance border are re-tested; pending cells are built
    // nearest first within the spread budget. Anything unexpected hands the frame back to vanilla.

    [HarmonyPatch]
    internal static class GrassEdgeUpdatePatch
    {
        /// <summary>
        /// Harmony skips patching the whole class when Prepare returns false.
        /// </summary>
        static bool Prepare() => GrassPatchAccess.Ready("GrassEdge");
        /// <summary>
        /// Once Break sets s_broken this stays false for the session; otherwise PerfAbCommand
        /// decides, with the config value as its default.
        /// </summary>
        static bool KeyOn => !s_broken && PerfAbCommand.On("grassedge", GrassEdgeUpdate.Enabled);
        // Another mod's patch on UpdateGrass or on anything it runs stands us down while it lasts;
        // the patch owners are re-read every 30 s.
        static bool ForeignPatches()
        {
            // Between scans the cached answer is returned; s_nextForeignCheck starts at 0, so the
            // first call always scans.
            float now = Time.realtimeSinceStartup;
            if (now < s_nextForeignCheck) return s_foreign;
            s_nextForeignCheck = now + 30f;
            string found = null;
            foreach (string name in WatchedMethods)
            {
                MethodBase m = AccessTools.Method(typeof(ClutterSystem), name);
                // Names that don't resolve, and methods with no patches, add nothing to the
                // result.
                Patches info = m != null ? Harmony.GetPatchInfo(m) : null;
                if (info == null) continue;
                // Our own GUID is excluded so these prefixes and postfixes don't stand themselves
                // down; found grows as "owner on method" pairs joined by commas.
                foreach (string owner in info.Owners)
                    if (owner != Plugin.PluginGuid)
                        found = found == null ? owner + " on " + name : found + ", " + owner + " on " + name;
            }
            // Logs only on a change of state, so a lasting foreign patch is reported once, not
            // every 30 s.
            bool was = s_foreign;
            s_foreign = found != null;
            if (s_foreign && !was)
                Plugin.Log.LogInfo($"[OblaLin] [GrassEdge] another mod patches the grass update ({found}); edge-only grass update stands down, vanilla runs");
            else if (!s_foreign && was)
                Plugin.Log.LogInfo("[OblaLin] [GrassEdge] no other mod patches the grass update any more; edge-only grass update back on");
            return s_foreign;
        }
        /// <summary>
        /// LowerThanNormal makes this prefix run after prefixes of normal priority.
        /// </summary>
        [HarmonyPatch(typeof(ClutterSystem), "UpdateGrass")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.LowerThanNormal)]
        static bool UpdateGrassPrefix(ClutterSystem __instance, float dt, bool rebuildAll, Vector3 center)
        {
            // Harmony still runs postfixes when a prefix returns false, so clearing the flag here
            // keeps the postfix from recording after an edge frame or an early return.
            s_record = false;
            if (!KeyOn)
            {
                // A cache kept while vanilla changes the dictionary would no longer match it.
                if (s_valid) Invalidate();
                return true;
            }
            try
            {
                // Report may log the last 10 s and reset the counters.
                Report();
                if (ForeignPatches()) { if (s_valid) Invalidate(); return true; }
                // Quality 0 always goes to vanilla, and the cache is dropped.
                if ((int)GrassPatchAccess.QualityRef(__instance) == 0) { if (s_valid) Invalidate(); return true; }
                // Fast path: the set of patch slots in range cannot have changed
                if (s_valid && !rebuildAll && !__instance.m_menuHack && __instance == s_owner
                    && __instance.m_distance == s_dist && __instance.m_grassPatchSize == s_size
                    && Utils.DistanceXZ(center, s_c0) < s_band
                    && GrassPatchAccess.CountPatches(__instance) == s_in.Count + s_out.Count)
                {
                    // The count check catches patches added or removed by anything but this class.
                    // Returning false skips vanilla's UpdateGrass for this frame.
                    EdgeFrame(__instance, dt, center);
                    return false;
                }
                // Slow path: the cache is dropped, vanilla does a full pass and the postfix then
                // records its result.
                if (s_valid) Invalidate();
                s_record = true;
                r_fullFrames++;
                return true;
            }
            catch (Exception ex) { Break(ex); return true; }
        }
        [HarmonyPatch(typeof(ClutterSystem), "UpdateGrass")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.VeryLow)]
        static void UpdateGrassPostfix(ClutterSystem __instance, float dt, Vector3 center)
        {
            // Records only after a frame where the prefix handed control to vanilla. VeryLow
            // priority runs this after other postfixes, so their changes are already in the
            // dictionary.
            if (!s_record) return;
            s_record = false;
            try { Record(__instance, dt, center); }
            catch (Exception ex) { Break(ex); }
        }
        // Forced rebuilds mark the held cells in range for rebuild and restart their timeout
        [HarmonyPatch(typeof(ClutterSystem), "ResetGrass")]
        [HarmonyPostfix]
        static void ResetGrassPostfix(ClutterSystem __instance)
        {
            if (!s_valid) return;
            try
            {
                // A reset on another ClutterSystem means the cache describes a different instance.
                if (__instance != s_owner) { Invalidate(); return; }
                foreach (Vector2Int k in s_in)
                    if (!s_rebuild.Contains(k))
                    {
                        object p = GrassPatchAccess.GetPatch(__instance, k);
                        // A key in s_in with no patch means the cache and the dictionary disagree.
                        if (p == null) { Invalidate(); return; }
                        // Keys already queued are skipped above, so their running timers are not
                        // restarted a second time.
                        if (GrassPatchAccess.GetReset(p)) { s_rebuild.Add(k); GrassPatchAccess.SetTimer(p, s_prevDt); }
                    }
            }
            catch (Exception ex) { Break(ex); }
        }
        // No-grass cells are remembered per land layout; a heightmap's Awake or a heightmap
        // leaving the distant LOD clears the memory.
        [HarmonyPatch(typeof(Heightmap), "Awake")]
        [HarmonyPostfix]
        static void HeightmapAwakePostfix() => s_barren.Clear();
        /// <summary>
        /// The setter postfix receives the assigned value, so only a switch away from the distant
        /// LOD clears the memory.
        /// </summary>
        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.IsDistantLod), MethodType.Setter)]
        [HarmonyPostfix]
        static void HeightmapLodPostfix(bool value) { if (!value) s_barren.Clear(); }

        // ---- Rebuild and maintenance ----

        static void Record(ClutterSystem cs, float dt, Vector3 center)
        {
            // Every set, s_barren included, is rebuilt from the dictionary vanilla has just
            // produced.
            s_in.Clear(); s_rebuild.Clear(); s_missing.Clear(); s_out.Clear(); s_barren.Clear();
            float dist = cs.m_distance, size = cs.m_grassPatchSize;
            // n is the ring count that covers dist. For example, dist 40 and size 10 give ceil(35
            // / 10) = 4, so the window is 9x9 cells and the scan, one ring wider, is 11x11.
            int n = Mathf.CeilToInt((dist - size / 2f) / size);
            Vector2Int c = cs.GetVegPatch(center);
            int held = 0;
            for (int x = c.x - n - 1; x <= c.x + n + 1; x++)
                for (int y = c.y - n - 1; y <= c.y + n + 1; y++)
                {
                    var k = new Vector2Int(x, y);
                    // A cell is inside only if it is within n rings and its patch centre lies
                    // within dist on XZ, so the round view distance is clipped to the square.
                    bool inside = Mathf.Max(Mathf.Abs(x - c.x), Mathf.Abs(y - c.y)) <= n
                        && Utils.DistanceXZ(cs.GetVegPatchCenter(k), center) <= dist;
                    object p = GrassPatchAccess.GetPatch(cs, k);
                    if (p != null)
                    {
                        held++;
                        // Held patches outside the window keep their patch object so EdgeFrame can
                        // age it and drop it.
                        if (!inside) s_out[k] = p;
                        else { s_in.Add(k); if (GrassPatchAccess.GetReset(p)) s_rebuild.Add(k); }
                    }
                    else if (inside) s_missing.Add(k);
                }
            // Patches held outside the scanned square time out with the rest
            if (GrassPatchAccess.CountPatches(cs) != held)
            {
                // Dictionary entries beyond the scanned square go into s_out. If the counts still
                // differ, ClearState leaves s_valid false and the next frame is again a vanilla
                // pass.
                foreach (DictionaryEntry e in (IDictionary)GrassPatchAccess.PatchesField.GetValue(cs))
                {
                    var k = (Vector2Int)e.Key;
                    if (!s_in.Contains(k) && !s_out.ContainsKey(k)) s_out[k] = e.Value;
                }
                if (GrassPatchAccess.CountPatches(cs) != s_in.Count + s_out.Count) { ClearState(); return; }
            }
            // s_band is half a patch; the fast path holds only while the centre stays less than
            // s_band from s_c0.
            s_owner = cs; s_num = n; s_dist = dist; s_size = size; s_band = size / 2f;
            s_prevDt = dt;
            // The square's cell count is used only in the log lines.
            s_squareCells = (2 * n + 1) * (2 * n + 1);
            // With check false the watch list is only built, not verified.
            Rewatch(cs, center, false);
            s_valid = true;
            if (!s_infoLogged)
            {
                s_infoLogged = true;
                Plugin.Log.LogInfo($"[OblaLin] [GrassEdge] edge-only grass update on (v2): {s_squareCells} cells per vanilla pass, {s_watchCount} re-tested per frame, re-centre every {s_band / 2f:0.#} m");
            }
        }

        // The band around the window border (±half a patch, ±0.01 m of slack) and the outer ring,
        // the rest are remembered far inside or far outside already. check re-walks and verifies the memory.
        static bool Rewatch(ClutterSystem cs, Vector3 center, bool check)
        {
            // A cell's distance changes by at most the centre's movement, and the centre moves
            // less than s_band before the fast path fails. A cell one ring in and more than band
            // inside the radius therefore stays inside, and one more than band outside stays
            // outside; only the cells between are watched.
            s_watchCount = 0;
            float dist = s_dist, band = s_band;
            int n = s_num;
            Vector2Int c = cs.GetVegPatch(center);
            for (int x = c.x - n - 1; x <= c.x + n + 1; x++)
                for (int y = c.y - n - 1; y <= c.y + n + 1; y++)
                {
                    var k = new Vector2Int(x, y);
                    int ring = Mathf.Max(Mathf.Abs(x - c.x), Mathf.Abs(y - c.y));
                    float d = Utils.DistanceXZ(cs.GetVegPatchCenter(k), center);
                    bool inside = ring <= n && d <= dist;
                    // In check mode every scanned cell's inside state must match s_in or
                    // s_missing. The first disagreement returns false with the watch list half
                    // built, and the caller invalidates.
                    if (check && inside != (s_in.Contains(k) || s_missing.Contains(k))) return false;
                    // Example: dist 40 and band 5 skip inner cells nearer than 34.99 m and any
                    // cell beyond 45.01 m.
                    if (ring <= n - 1 && d < dist - band - Eps) continue;
                    if (d > dist + band + Eps) continue;
                    if (s_watchCount == s_watchKey.Length)
                    {
                        // Both arrays double together, so they always have the same length.
                        Array.Resize(ref s_watchKey, s_watchCount * 2);
                        Array.Resize(ref s_watchIn, s_watchCount * 2);
                    }
                    s_watchKey[s_watchCount] = k; s_watchIn[s_watchCount] = inside; s_watchCount++;
                }
            // s_c0 is the centre the watch list belongs to; both the fast-path test and the
            // re-centre test measure from it.
            s_c0 = center;
            return true;
        }

        // Watched cells that cross the border move between the sets; then the nearest pending cells
        // are built within the spread budget and timeouts run as vanilla had them
        static void EdgeFrame(ClutterSystem cs, float dt, Vector3 center)
        {
            float dist = s_dist;
            Vector2Int c = cs.GetVegPatch(center);
            for (int i = 0; i < s_watchCount; i++)
            {
                Vector2Int k = s_watchKey[i];
                // The same inside test as Record, but applied only to watched cells.
                bool inside = Mathf.Max(Mathf.Abs(k.x - c.x), Mathf.Abs(k.y - c.y)) <= s_num
                    && Utils.DistanceXZ(cs.GetVegPatchCenter(k), center) <= dist;
                // s_watchIn holds each cell's last state, so only crossings do work.
                if (inside == s_watchIn[i]) continue;
                s_watchIn[i] = inside;
                if (inside)
                {
                    // A cell coming back while its old patch is still timing out takes that patch
                    // back instead of building a new one; if the patch carries the reset flag it
                    // joins the rebuild queue.
                    if (s_out.TryGetValue(k, out object p)) { s_out.Remove(k); s_in.Add(k); if (GrassPatchAccess.GetReset(p)) s_rebuild.Add(k); }
                    else s_missing.Add(k);
                }
                else
                {
                    // A pending cell that leaves simply stops being pending.
                    if (s_missing.Remove(k)) continue;
                    object p = GrassPatchAccess.GetPatch(cs, k);
                    // A leaving cell must hold a patch and be in s_in; otherwise the cache is
                    // wrong and is dropped.
                    if (p == null || !s_in.Remove(k)) { Invalidate(); return; }
                    // A cell queued for rebuild keeps its running timer; any other cell starts
                    // ageing from the last frame's dt.
                    if (!s_rebuild.Remove(k)) GrassPatchAccess.SetTimer(p, s_prevDt);
                    s_out[k] = p;
                }
            }
            if (GrassEdgeUpdate.SelfCheck.Value) SelfCheck(cs, center, c);
            // One build a frame, more while the spread budget allows
            int built = 0;
            while (s_missing.Count + s_rebuild.Count > 0)
            {
                // The first build is unconditional; each further build needs the spread budget's
                // consent for the count built so far.
                if (built > 0 && !GrassRebuildSpread.MayBuildAnother(built)) break;
                // Stops when every pending cell is barren.
                if (!BuildFirst(cs, c)) break;
                built++;
            }
            GrassRebuildSpread.NoteBuilds(built);
            // The overload is over once the last marked cell is rebuilt
            GrassRebuildSpread.NoteResetLeft(s_rebuild.Count > 0);
            s_tmp.Clear();
            foreach (KeyValuePair<Vector2Int, object> e in s_out)
            {
                // Timers accumulate dt and expire at 2 s. Expired keys are collected first because
                // the dictionary can't change during enumeration.
                float timer = GrassPatchAccess.GetTimer(e.Value) + dt;
                GrassPatchAccess.SetTimer(e.Value, timer);
                if (timer >= 2f) s_tmp.Add(e.Key);
            }
            for (int i = 0; i < s_tmp.Count; i++) { Vector2Int k = s_tmp[i]; object p = s_out[k]; Drop(cs, k, p); s_out.Remove(k); }
            // Queued rebuilds age too. After 2 s the old patch is dropped and the cell becomes
            // missing, so it is generated fresh instead of rebuilt.
            if (s_rebuild.Count > 0)
            {
                s_tmp.Clear();
                foreach (Vector2Int k in s_rebuild)
                {
                    object p = GrassPatchAccess.GetPatch(cs, k);
                    float timer = GrassPatchAccess.GetTimer(p) + dt;
                    GrassPatchAccess.SetTimer(p, timer);
                    if (timer >= 2f) s_tmp.Add(k);
                }
                for (int i = 0; i < s_tmp.Count; i++) { Vector2Int k = s_tmp[i]; Drop(cs, k, GrassPatchAccess.GetPatch(cs, k)); s_rebuild.Remove(k); s_in.Remove(k); s_missing.Add(k); }
            }
            // Kept so that timer resets on later frames use the previous frame's dt.
            s_prevDt = dt;
            r_edgeFrames++;
            r_watchSum += s_watchCount;
            // The list is re-centred after half a band, a quarter patch, well before the fast
            // path's full-band limit. The check pass verifies the sets, and a mismatch sends the
            // next frame to vanilla.
            if (Utils.DistanceXZ(center, s_c0) >= s_band * 0.5f)
            {
                r_recentres++;
                if (!Rewatch(cs, center, true)) { r_recentreMismatch++; Invalidate(); }
            }
        }

        /// <summary>
        /// Destroys the patch's objects, removes it from the dictionary and frees it; every call
        /// counts as a timeout.
        /// </summary>
        static void Drop(ClutterSystem cs, Vector2Int key, object p)
        {
            foreach (GameObject o in GrassPatchAccess.GetObjects(p)) UnityEngine.Object.Destroy(o);
            GrassPatchAccess.RemovePatch(cs, key);
            GrassPatchAccess.FreePatch(cs, p);
            r_timedOut++;
        }

        // Builds the nearest cell that has anything to do; a cell that yields no patch is
        // remembered as barren and the next one is tried.
        static bool BuildFirst(ClutterSystem cs, Vector2Int c)
        {
            // When GenerateVegPatch returns null the key is marked barren and the next candidate
            // is tried; the method returns false once no candidate is left.
            while (FirstCandidate(c, out Vector2Int k, out bool rebuild))
            {
                object made = GrassPatchAccess.GenerateVegPatch(cs, k, s_size);
                if (made == null) { s_barren.Add(k); continue; }
                if (rebuild)
                {
                    // The old patch's objects are destroyed and the patch is freed and removed
                    // before the new one is added under the same key.
                    object old = GrassPatchAccess.GetPatch(cs, k);
                    if (old != null)
                    {
                        foreach (GameObject o in GrassPatchAccess.GetObjects(old)) UnityEngine.Object.Destroy(o);
                        GrassPatchAccess.FreePatch(cs, old);
                        GrassPatchAccess.RemovePatch(cs, k);
                    }
                    s_rebuild.Remove(k); r_rebuilt++;
                }
                else { s_missing.Remove(k); s_in.Add(k); r_generated++; }
                GrassPatchAccess.AddPatch(cs, k, made);
                return true;
            }
            return false;
        }

        // The nearest missing or marked cell in Order; barren keys are passed over, so the
        // build budget stays with vegetated cells.
        static bool FirstCandidate(Vector2Int c, out Vector2Int best, out bool rebuild)
        {
            // br and bi hold the best ring and index so far. The strict comparisons keep the first
            // key seen, and since every position has its own (r, idx) a tie can only come from the
            // same key.
            best = default;
            rebuild = false;
            int br = int.MaxValue, bi = int.MaxValue;
            bool found = false;
            foreach (Vector2Int k in s_missing)
            {
                if (s_barren.Count > 0 && s_barren.Contains(k)) { r_barrenSkips++; continue; }
                Order(k, c, out int r, out int idx);
                if ((r < br) || (r == br && idx < bi)) { br = r; bi = idx; best = k; found = true; rebuild = false; }
            }
            foreach (Vector2Int k in s_rebuild)
            {
                if (s_barren.Count > 0 && s_barren.Contains(k)) { r_barrenSkips++; continue; }
                Order(k, c, out int r, out int idx);
                if ((r < br) || (r == br && idx < bi)) { br = r; bi = idx; best = k; found = true; rebuild = true; }
            }
            return found;
        }

        // Ring around the centre cell first, then a fixed position along that ring
        static void Order(Vector2Int k, Vector2Int c, out int r, out int idx)
        {
            // r is the Chebyshev ring. The top and bottom rows come first, interleaved by dx, then
            // the side columns interleaved by dy, giving indices 0 to 8r-1. Examples: an offset of
            // (1,-1) gives r 1 and idx (1+1)*2 = 4; an offset of (-1,0) gives idx 2*3 + 0 = 6.
            int dx = k.x - c.x, dy = k.y - c.y;
            r = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy));
            if (r == 0) { idx = 0; return; }
            if (Mathf.Abs(dy) == r) idx = (dx + r) * 2 + (dy >= 0 ? 1 : 0);
            else idx = 2 * (2 * r + 1) + (dy + r - 1) * 2 + (dx >= 0 ? 1 : 0);
        }

        static readonly HashSet<Vector2Int> s_checkKeep = new HashSet<Vector2Int>();
        static readonly HashSet<Vector2Int> s_checkOurs = new HashSet<Vector2Int>();
        static void SelfCheck(ClutterSystem cs, Vector3 center, Vector2Int c)
        {
            s_checkKeep.Clear();
            // What vanilla would keep and build next at this frame, computed from scratch
            bool anyV = false;
            int brV = int.MaxValue, biV = int.MaxValue;
            var vk = default(Vector2Int);
            // Covers only the n-ring square with no outer ring. Vanilla's keep set is the in-range
            // patches without the reset flag, and its next build is the first cell in Order that
            // has no kept patch and has grass data.
            for (int x = c.x - s_num; x <= c.x + s_num; x++)
                for (int y = c.y - s_num; y <= c.y + s_num; y++)
                {
                    var k = new Vector2Int(x, y);
                    if (Utils.DistanceXZ(cs.GetVegPatchCenter(k), center) > s_dist) continue;
                    object p = GrassPatchAccess.GetPatch(cs, k);
                    if (p != null && !GrassPatchAccess.GetReset(p)) { s_checkKeep.Add(k); continue; }
                    if (NoGrassData(cs, k)) continue;
                    Order(k, c, out int r, out int idx);
                    if ((r < brV) || (r == brV && idx < biV)) { brV = r; biV = idx; vk = k; anyV = true; }
                }
            s_checkOurs.Clear();
            s_checkOurs.UnionWith(s_in);
            // Our keep set is the in-range cells minus those queued for rebuild.
            s_checkOurs.ExceptWith(s_rebuild);
            // The planned candidate, without counting the same skips twice
            int save = r_barrenSkips;
            bool any = FirstCandidate(c, out Vector2Int k2, out bool rb);
            r_barrenSkips = save;
            // Both sides must keep the same cells, agree on whether anything is pending, and pick
            // the same next key.
            bool ok = s_checkKeep.SetEquals(s_checkOurs) && anyV == any && (!anyV || vk == k2);
            r_checked++;
            if (ok) return;
            r_mismatches++;
            // Only the first mismatch is logged in a session; later ones are only counted.
            if (s_mismatchLogged) return;
            s_mismatchLogged = true;
            Plugin.Log.LogDebug($"[OblaLin] [GrassEdge] self-check MISMATCH at {center:F1} (c0 {s_c0:F1}): vanilla keeps {s_checkKeep.Count}, ours {s_checkOurs.Count}; " +
                                $"vanilla next {(anyV ? vk.ToString() : "none")}, ours {(any ? k2.ToString() : "none")}");
        }
        static bool NoGrassData(ClutterSystem cs, Vector2Int key)
        {
            Vector3 cPos = cs.GetVegPatchCenter(key);
            float h = s_size / 2f;
            // True if any corner of the patch square has no biome clutter. For example, size 10 at
            // centre (100, 200) tests (95,195), (105,195), (95,205) and (105,205).
            return Heightmap.FindBiomeClutter(new Vector3(cPos.x - h, 0f, cPos.z - h)) == Heightmap.Biome.None
                || Heightmap.FindBiomeClutter(new Vector3(cPos.x + h, 0f, cPos.z - h)) == Heightmap.Biome.None
                || Heightmap.FindBiomeClutter(new Vector3(cPos.x - h, 0f, cPos.z + h)) == Heightmap.Biome.None
                || Heightmap.FindBiomeClutter(new Vector3(cPos.x + h, 0f, cPos.z + h)) == Heightmap.Biome.None;
        }

        // ---- Report, reset ----

        static void Report()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_nextReport) return;
            // The first call only sets the schedule, and nothing is logged without frames or with
            // debug off; the counters reset every 10 s either way.
            if (s_nextReport > 0f && r_edgeFrames + r_fullFrames > 0 && FfLog.DebugOn)
                Plugin.Log.LogDebug($"[OblaLin] [GrassEdge] last 10 s: frames {r_edgeFrames + r_fullFrames}, vanilla passes {r_fullFrames}, re-centres {r_recentres} " +
                                    $"(mismatches {r_recentreMismatch}), edge cells avg {(r_edgeFrames > 0 ? (float)r_watchSum / r_edgeFrames : 0f):0} of {s_squareCells}, generated {r_generated}, " +
                                    $"rebuilt {r_rebuilt}, no-data cells skipped {r_barrenSkips} (held {s_barren.Count}), timed out {r_timedOut}, " +
                                    (GrassEdgeUpdate.SelfCheck.Value ? $"self-check mismatches {r_mismatches} of {r_checked}" : "self-check off"));
            r_checked = r_mismatches = r_timedOut = r_barrenSkips = r_rebuilt = r_generated = r_recentreMismatch = r_recentres = r_fullFrames = r_edgeFrames = 0;
            r_watchSum = 0;
            s_nextReport = now + 10f;
        }

        internal static void Invalidate()
        {
            // Before the sets are dropped, each held in-range patch not queued for rebuild gets
            // the last frame's dt as its timer.
            if (s_valid && s_owner != null)
                foreach (Vector2Int k in s_in)
                    if (!s_rebuild.Contains(k))
                    {
                        object p = GrassPatchAccess.GetPatch(s_owner, k);
                        if (p != null) GrassPatchAccess.SetTimer(p, s_prevDt);
                    }
            ClearState();
        }

        /// <summary>
        /// Only the bookkeeping is cleared; patches stay, and the watch arrays keep their capacity.
        /// </summary>
        static void ClearState()
        {
            s_valid = false;
            s_in.Clear(); s_rebuild.Clear(); s_missing.Clear(); s_out.Clear(); s_barren.Clear();
            s_watchCount = 0;
        }

        static void Break(Exception ex)
        {
            // s_broken keeps KeyOn false from now on. If Invalidate throws as well, ClearState
            // still drops the cache.
            s_broken = true;
            s_record = false;
            try { Invalidate(); }
            catch { ClearState(); }
            Plugin.Log.LogError($"[OblaLin] [GrassEdge] turned off for this session after an error (vanilla grass runs; cfg untouched): {ex}");
        }

        /// <summary>
        /// Slack on the watch band, so cells sitting right at its edge stay watched.
        /// </summary>
        const float Eps = 0.01f;

        /// <summary>
        /// Resolved on ClutterSystem with AccessTools whenever ForeignPatches scans.
        /// </summary>
        static readonly string[] WatchedMethods = { "UpdateGrass", "GeneratePatches", "GeneratePatch", "TimeoutPatches" };

        static bool s_valid, s_broken, s_record, s_foreign, s_infoLogged, s_mismatchLogged;
        static float s_nextForeignCheck;
        static ClutterSystem s_owner;
        static Vector3 s_c0;
        static int s_num;
        static float s_dist, s_size, s_band, s_prevDt;
        static int s_watchCount;
        static int s_squareCells;
        /// <summary>
        /// Starts at 256 entries; Rewatch doubles the arrays when needed.
        /// </summary>
        static Vector2Int[] s_watchKey = new Vector2Int[256];
        static bool[] s_watchIn = new bool[256];
        /// <summary>
        /// s_in holds in-range cells with a patch, and s_rebuild is the subset of them queued for
        /// rebuild.
        /// </summary>
        static readonly HashSet<Vector2Int> s_in = new HashSet<Vector2Int>();
        static readonly HashSet<Vector2Int> s_rebuild = new HashSet<Vector2Int>();
        /// <summary>
        /// In-range cells with no patch, waiting to be built.
        /// </summary>
        static readonly HashSet<Vector2Int> s_missing = new HashSet<Vector2Int>();
        // Keys found without any grass data this land layout; cleared at each vanilla pass
        static readonly HashSet<Vector2Int> s_barren = new HashSet<Vector2Int>();
        /// <summary>
        /// Held patches outside the window, each aged by EdgeFrame until it is dropped at 2 s.
        /// </summary>
        static readonly Dictionary<Vector2Int, object> s_out = new Dictionary<Vector2Int, object>();
        /// <summary>
        /// Reused scratch list for keys to drop.
        /// </summary>
        static readonly List<Vector2Int> s_tmp = new List<Vector2Int>();
        static float s_nextReport;

        /// <summary>
        /// Report resets these counters every 10 s.
        /// </summary>
        static int r_edgeFrames, r_fullFrames, r_recentres, r_recentreMismatch, r_generated, r_rebuilt, r_barrenSkips, r_timedOut, r_mismatches, r_checked;
        static long r_watchSum;
    }
}
