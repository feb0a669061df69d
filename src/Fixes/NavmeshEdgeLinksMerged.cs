using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace OblaLin.Fixes
{
    // [Pathing opt-in] Pathfinding connects the two sides of a navmesh edge by sampling ground every step along it and putting one link on every ground point it finds. Merged links joins same-floor points along the edge into fewer, longer links with the same across direction, cost and area. A run takes the next sample's point when that point is within the agent's climb height of the run's last point. A run closes when its height span would exceed the climb height, when it reaches 8 m, at a sample with no ground and at the edge end. An edge whose raw ground samples match those of its last rebuild is skipped and keeps its links. The patch stands down when another mod patches the game's link code.
    [HarmonyPatch]
    internal static class NavmeshEdgeLinksMerged
    {
        /// <summary>
        /// Returns whether the merged links replace the game's method on this call. The scan for
        /// other mods' patches runs once, on the first call with the option on, so patches added
        /// later are not seen. Owners starting "com.Fire." are treated as this mod's own, and a
        /// null owner counts as foreign.
        /// </summary>
        static bool On()
        {
            if (Pathing.EdgeLinksMerged == null || !Pathing.EdgeLinksMerged.Value) return false;
            if (s_standDown < 0)
            {
                // This is set before the scan so the scan never repeats, even when nothing foreign
                // turns up.
                s_standDown = 0;
                var foreign = new List<string>();
                foreach (string m in new string[] { "ConnectAlongEdge", "RebuildLinks", "CompareLinks" })
                {
                    var orig = AccessTools.Method(typeof(Pathfinding), m);
                    var info = orig != null ? Harmony.GetPatchInfo(orig) : null;
                    if (info == null) continue;
                    foreach (string owner in info.Owners)
                        if (owner != Plugin.PluginGuid && (owner == null || !owner.StartsWith("com.Fire.", StringComparison.Ordinal)))
                            foreign.Add(m + " by " + owner);
                }
                if (foreign.Count > 0)
                {
                    s_standDown = 1;
                    Plugin.Log.LogInfo("[OblaLin] [Pathing] Navmesh Edge Links Merged stands down: another mod patches the game's link code (" + string.Join(", ", foreign.ToArray()) + "); links stay vanilla");
                }
            }
            return s_standDown == 0;
        }

        // The raw ground samples of an edge's last rebuild, compared by exact floats to the current ones.
        sealed class Cache
        {
            public bool Valid;
            public readonly List<Vector3> Raw = new List<Vector3>(128);
        }

        // One floor's run: first point, last point, height range and count; per sample, whether it took a point, had a point within climb height, or closed at its height span or the length cap.
        const float MaxRun = 8f;
        /// <summary>
        /// This is keyed by the links list object itself, so each edge's cache lives as long as its
        /// list and goes away with it.
        /// </summary>
        static readonly ConditionalWeakTable<List<KeyValuePair<Vector3, NavMeshLinkInstance>>, Cache> s_cache = new ConditionalWeakTable<List<KeyValuePair<Vector3, NavMeshLinkInstance>>, Cache>();
        static float s_nextLog;
        /// <summary>
        /// These are the runs still open after the previous sample. s_next collects the runs for
        /// the sample being matched.
        /// </summary>
        static readonly List<Chain> s_open = new List<Chain>(8);
        static readonly List<Chain> s_next = new List<Chain>(8);
        /// <summary>
        /// Chains come back here from Emit and NewChain reuses them, so once the pool has grown,
        /// building runs allocates nothing.
        /// </summary>
        static readonly List<Chain> s_pool = new List<Chain>(16);
        static readonly List<int> s_perSample = new List<int>(64);
        /// <summary>
        /// -1 means not yet checked, 0 means active, and 1 means stood down. It never changes again
        /// after the first check.
        /// </summary>
        static int s_standDown = -1;
        sealed class Chain
        {
            public Vector3 First, Last;
            public float MinY, MaxY;
            public int Count;
            public bool Claimed, HadCandidate, SpanOrCap, Cap;
        }
        /// <summary>
        /// Every field is reset here because a pooled chain still holds its last run.
        /// </summary>
        static Chain NewChain(Vector3 p)
        {
            Chain c;
            if (s_pool.Count > 0)
            {
                c = s_pool[s_pool.Count - 1];
                s_pool.RemoveAt(s_pool.Count - 1);
            }
            else c = new Chain();
            c.First = c.Last = p;
            c.MinY = c.MaxY = p.y;
            c.Count = 1;
            c.Claimed = c.HadCandidate = c.SpanOrCap = c.Cap = false;
            return c;
        }

        [HarmonyPatch(typeof(Pathfinding), "ConnectAlongEdge")]
        [HarmonyPrefix]
        static bool Prefix(Pathfinding __instance, List<KeyValuePair<Vector3, NavMeshLinkInstance>> links, Vector3 p0, Vector3 p1, float step, Pathfinding.AgentSettings settings)
        {
            // Returning true lets the game's own method run unchanged.
            if (!On()) return true;
            try
            {
                // across is the horizontal perpendicular of the edge, and links are laid along it.
                // When p0 equals p1, dist is 0 and no sample is taken.
                Vector3 along, across = Vector3.Cross(Vector3.up, along = (p1 - p0).normalized);
                float dist = Vector3.Distance(p0, p1);
                bool swim = settings.m_canSwim;
                List<Vector3> pts = __instance.tempStitchPoints;
                pts.Clear();
                // The game's sampling along the edge, remembering how many ground points each step found.
                s_perSample.Clear();
                // Samples sit at half a step, then every step up to dist. Example: dist 5 and step
                // 2 give samples at 1, 3 and 5.
                for (float s = step / 2f; s <= dist; s += step)
                {
                    int before = pts.Count;
                    __instance.FindGround(p0 + along * s, swim, pts, settings);
                    // A sample's points are consecutive in pts, and these counts add up to
                    // pts.Count. idx below relies on both.
                    s_perSample.Add(pts.Count - before);
                }
                // A list seen for the first time gets a cache with Valid false, so it always
                // rebuilds.
                var cached = s_cache.GetOrCreateValue(links);
                //Unchanged ground: the existing links are the ones this call would make again, so nothing is rewritten. Counted apart from real rebuilds.
                if (cached.Valid && cached.Raw.Count == pts.Count)
                {
                    bool same = true;
                    for (int i = 0; i < pts.Count; i++)
                    {
                        // Unity's Vector3 == counts points less than about 1e-5 apart as equal.
                        // Count and order must both match for a skip.
                        if (pts[i] == cached.Raw[i]) continue;
                        same = false;
                        break;
                    }
                    if (same)
                    {
                        c_skips++;
                        c_skipPoints += pts.Count;
                        Report();
                        // Returning false keeps the game's method from running as well, so the old
                        // links stay in place.
                        return false;
                    }
                }
                // The cache takes the new samples before any link is built, so they stay recorded
                // even if building throws.
                cached.Raw.Clear();
                cached.Raw.AddRange(pts);
                cached.Valid = true;
                c_edges++;
                c_points += pts.Count;
                //Old links go through the game's removal queue.
                foreach (var old in links) __instance.m_linkRemoveQueue.Enqueue(old.Value);
                links.Clear();
                bool perFloor = Pathing.EdgeLinksPerFloor != null && Pathing.EdgeLinksPerFloor.Value;
                float climb = settings.m_build.agentClimb;
                // This is the number of samples per run, chosen so that count times step stays
                // within 8 m. Example: step 2 gives 4, and step 3 gives 2 (6 m). The 0.001 keeps a
                // quotient just under a whole number from flooring one lower. A step over 8 m
                // still allows 1.
                int cap = Mathf.Max(1, Mathf.FloorToInt(MaxRun / step + 0.001f));
                s_open.Clear();
                // This is the index in pts of the current sample's first point. A sample with no
                // points leaves it unchanged.
                int idx = 0;
                for (int si = 0; si < s_perSample.Count; si++)
                {
                    int n = s_perSample[si];
                    c_hits[n >= 3 ? 3 : n]++;
                    // This is statistics only and does not change which links are made.
                    if (n >= 2) CountLayers(__instance, pts, idx, n, settings);
                    if (n == 0)
                    {
                        //Nothing under this point: every run ends here and the next starts fresh.
                        CloseAll(__instance, links, across, step, settings, ref e_gap);
                    }
                    else if (!perFloor && n != 1)
                    {
                        //Per-floor merging off (EdgeLinksPerFloor = false): a sample with several points closes every run and links each of its points on its own, as vanilla does.
                        CloseAll(__instance, links, across, step, settings, ref e_multi);
                        // Each point gets a step-wide link, counted as a run of 1.
                        for (int run = 0; run < n; run++)
                        {
                            AddLink(__instance, links, pts[idx + run], across, step, settings);
                            c_runLen[0]++;
                        }
                        idx += n;
                    }
                    else
                    {
                        s_next.Clear();
                        // These flags describe one sample only, so they are cleared before its
                        // points are matched.
                        foreach (var c in s_open) { c.Claimed = false; c.HadCandidate = false; c.SpanOrCap = false; c.Cap = false; }
                        // Points are matched in pts order, so an earlier point can claim a run
                        // that a later point of the same sample was nearer to.
                        for (int i = 0; i < n; i++)
                        {
                            Vector3 p = pts[idx + i];
                            Chain best = null;
                            //The unclaimed run closest in height within climb takes the point; ties go to the earlier-opened run.
                            float bestDy = float.MaxValue;
                            foreach (var c in s_open)
                            {
                                // Height is compared with the run's last point. The span check
                                // below limits drift over the whole run.
                                float dy = Mathf.Abs(p.y - c.Last.y);
                                if (dy > climb) continue;
                                c.HadCandidate = true;
                                // HadCandidate is set even on a claimed run, so a run that loses
                                // every point in reach closes as taken rather than as step >
                                // climb.
                                if (!c.Claimed && dy < bestDy) { bestDy = dy; best = c; }
                            }
                            if (best != null)
                            {
                                float lo = Mathf.Min(best.MinY, p.y), hi = Mathf.Max(best.MaxY, p.y);
                                // A run at its cap, or one this point would push past climb,
                                // closes. The point then opens a new run rather than trying
                                // another run in reach. Example with climb 1: heights 0, 0.8 and
                                // 1.6 are each 0.8 apart, but the third would span 1.6, so it
                                // starts a new run. Cap is checked first, so a run failing both
                                // counts as cap.
                                if (best.Count + 1 > cap) { best.SpanOrCap = true; best.Cap = true; best = null; }
                                else if (hi - lo > climb) { best.SpanOrCap = true; best = null; }
                                else { best.Claimed = true; best.Last = p; best.MinY = lo; best.MaxY = hi; best.Count++; s_next.Add(best); }
                            }
                            if (best == null) s_next.Add(NewChain(p));
                        }
                        // Every open run that no point claimed ends at this sample. The reason is
                        // counted in this order of precedence: cap, span, taken, step.
                        foreach (var c in s_open)
                        {
                            if (c.Claimed) continue;
                            if (c.SpanOrCap) { if (c.Cap) e_cap++; else e_span++; }
                            else if (c.HadCandidate) e_taken++;
                            else e_step++;
                            Emit(__instance, links, c, across, step, settings);
                        }
                        s_open.Clear();
                        // Only runs claimed or opened in this sample stay open.
                        s_open.AddRange(s_next);
                        idx += n;
                    }
                }
                CloseAll(__instance, links, across, step, settings, ref e_edgeEnd);
                Report();
                return false;
            }
            catch (Exception e)
            {
                // Open runs are dropped, not pooled. Returning true lets the game build this
                // edge's links, although the cache already holds the new samples.
                s_open.Clear();
                Plugin.Log.LogWarning("[OblaLin] [Pathing] Navmesh Edge Links Merged threw, vanilla links this call: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Emits every open run, counting each one under the given reason, and leaves none open.
        /// </summary>
        static void CloseAll(Pathfinding pf, List<KeyValuePair<Vector3, NavMeshLinkInstance>> links, Vector3 across, float step, Pathfinding.AgentSettings settings, ref int reason)
        {
            foreach (var c in s_open)
            {
                reason++;
                Emit(pf, links, c, across, step, settings);
            }
            s_open.Clear();
        }

        /// <summary>
        /// Example: a 4-sample run with step 2 gets one link 8 m wide at the midpoint of its first
        /// and last points. Those points lie 6 m apart, so the link reaches 1 m past each, and its
        /// height is the average of theirs. The chain goes back to the pool here and must not be
        /// used afterwards.
        /// </summary>
        static void Emit(Pathfinding pf, List<KeyValuePair<Vector3, NavMeshLinkInstance>> links, Chain c, Vector3 across, float step, Pathfinding.AgentSettings settings)
        {
            int n = c.Count;
            // The buckets are 1, 2, 3-4, 5-7, and 8 or more points.
            c_runLen[n <= 1 ? 0 : n == 2 ? 1 : n <= 4 ? 2 : n <= 7 ? 3 : 4]++;
            if (n == 1) AddLink(pf, links, c.First, across, step, settings);
            else AddLink(pf, links, (c.First + c.Last) * 0.5f, across, n * step, settings);
            s_pool.Add(c);
        }

        // One bidirectional link across the edge at p, as wide along the edge as the run it stands for.
        static void AddLink(Pathfinding pf, List<KeyValuePair<Vector3, NavMeshLinkInstance>> links, Vector3 p, Vector3 across, float width, Pathfinding.AgentSettings settings)
        {
            // The link is 0.2 m long, reaching 0.1 m to each side of p across the edge.
            var linkData = new NavMeshLinkData
            {
                startPosition = p - across * 0.1f,
                endPosition = p + across * 0.1f,
                width = width,
                costModifier = pf.m_linkCost,
                bidirectional = true,
                agentTypeID = settings.m_build.agentTypeID,
                area = 2
            };
            var link = NavMesh.AddLink(linkData);
            // A link Unity refuses is neither kept in the list nor counted.
            if (link.valid)
            {
                links.Add(new KeyValuePair<Vector3, NavMeshLinkInstance>(p, link));
                c_links++;
            }
        }

        /// <summary>
        /// This is statistics only. It tallies the layer under each point of a multi-point sample.
        /// A hit matches only when x and z are exactly equal, and a point with no match counts as
        /// unmatched.
        /// </summary>
        static void CountLayers(Pathfinding pf, List<Vector3> pts, int idx, int n, Pathfinding.AgentSettings settings)
        {
            //Looks up each point's layer in the game's last raycast hits; a water hit counts at its surface minus the swim depth.
            var hits = pf.tempHitArray;
            int water = pf.m_waterLayers.value;
            for (int k = 0; k < n; k++)
            {
                Vector3 p = pts[idx + k];
                int layer = -1;
                for (int h = 0; h < hits.Length; h++)
                {
                    Vector3 hp = hits[h].point;
                    if (hp.x != p.x || hp.z != p.z) continue;
                    Collider col = hits[h].collider;
                    if (col == null) continue;
                    int hl = col.gameObject.layer;
                    if ((((1 << hl) & water) != 0 ? hp.y - settings.m_swimDepth : hp.y) != p.y) continue;
                    layer = hl;
                    break;
                }
                if (layer < 0) { c_layerUnknown++; continue; }
                // Unity layers run from 0 to 31, one per slot.
                c_layer[layer]++;
            }
        }

        /// <summary>
        /// Logs and clears the counters at most once per 30 s of unscaled time. The first call only
        /// starts the clock, so its partial window is cleared without a line.
        /// </summary>
        static void Report()
        {
            float now = Time.unscaledTime;
            if (now < s_nextLog) return;
            bool first = s_nextLog == 0f;
            s_nextLog = now + 30f;
            // A window with nothing rebuilt or skipped writes no line but is still cleared.
            if (!first && (c_edges > 0 || c_skips > 0))
            {
                var sb = new StringBuilder(512);
                bool perFloor = Pathing.EdgeLinksPerFloor != null && Pathing.EdgeLinksPerFloor.Value;
                sb.Append("[OblaLin] [Pathing] edge links merged (last 30 s, ").Append(perFloor ? "per floor" : "single-floor samples only").Append("): ").Append(c_edges).Append(" edge(s) rebuilt, ").Append(c_points).Append(" ground point(s) -> ").Append(c_links).Append(" link(s) (")
                    .Append(c_points > 0 ? ((float)c_links / c_points).ToString("P0") : "-").Append(" of vanilla's count); ")
                    .Append(c_skips).Append(" unchanged edge(s) skipped (").Append(c_skipPoints).Append(" point(s), no links touched)");
                sb.Append(" | samples by points 0/1/2/3+: ").Append(c_hits[0]).Append('/').Append(c_hits[1]).Append('/').Append(c_hits[2]).Append('/').Append(c_hits[3]);
                sb.Append(" | multi-floor points by layer:");
                bool any = false;
                for (int i = 0; i < 32; i++)
                {
                    if (c_layer[i] <= 0) continue;
                    string name = LayerMask.LayerToName(i);
                    sb.Append(' ').Append(string.IsNullOrEmpty(name) ? i.ToString() : name).Append(' ').Append(c_layer[i]);
                    any = true;
                }
                if (c_layerUnknown > 0) { sb.Append(" unmatched ").Append(c_layerUnknown); any = true; }
                if (!any) sb.Append(" none");
                sb.Append(" | links by run length 1/2/3-4/5-7/8: ").Append(c_runLen[0]).Append('/').Append(c_runLen[1]).Append('/').Append(c_runLen[2]).Append('/').Append(c_runLen[3]).Append('/').Append(c_runLen[4]);
                sb.Append(" | runs ended by: no ground ").Append(e_gap).Append(", multi-floor sample ").Append(e_multi).Append(", step > climb ").Append(e_step).Append(", span > climb ").Append(e_span).Append(", 8 m cap ").Append(e_cap).Append(", floor taken by a nearer run ").Append(e_taken).Append(", edge end ").Append(e_edgeEnd);
                Plugin.Log.LogInfo(sb.ToString());
            }
            //Counters cover one 30 s window.
            c_edges = c_points = c_links = c_skips = c_skipPoints = 0;
            Array.Clear(c_hits, 0, c_hits.Length);
            Array.Clear(c_runLen, 0, c_runLen.Length);
            Array.Clear(c_layer, 0, c_layer.Length);
            e_gap = e_multi = e_step = e_span = e_cap = e_taken = e_edgeEnd = 0;
            c_layerUnknown = 0;
        }
        static readonly int[] c_hits = new int[4], c_runLen = new int[5], c_layer = new int[32];
        static int c_edges, c_points, c_links, c_skips, c_skipPoints;
        static int e_gap, e_multi, e_step, e_span, e_cap, e_taken, e_edgeEnd, c_layerUnknown;
    }
}
