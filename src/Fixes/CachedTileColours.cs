using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Every near terrain tile rebuilds its vertex colours (RebuildRenderMesh -> GetBiomeColor, once per
    // vertex), and the maths depends only on the tile width and the four biome corners. All tiles near a
    // boundary repeat the same inputs, so the first full evaluation of a combination is stored and reused;
    // anything incomplete falls back to the vanilla call it replaced (the transpiler swaps exactly one call
    // and leaves the method vanilla if it does not find exactly one).
    [HarmonyPatch]
    internal static class CachedTileColours
    {
        private struct Key : IEquatable<Key>
        {
            public Color32 A, B, C, D;
            public int W;
            public bool Equals(Key o) => W == o.W && Same(A, o.A) && Same(B, o.B) && Same(C, o.C) && Same(D, o.D);
            public override bool Equals(object o) => o is Key k && Equals(k);
            /// <summary>
            /// int arithmetic wraps silently. Only spread matters here, since Equals settles
            /// collisions.
            /// </summary>
            public override int GetHashCode() => ((Pack(A) * 31 + Pack(B)) * 31 + Pack(C)) * 31 + Pack(D) + W * 7919;
            private static bool Same(Color32 x, Color32 y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
            private static int Pack(Color32 c) => (c.r << 24) | (c.g << 16) | (c.b << 8) | c.a;
        }
        private sealed class Table { public Color[] Colors; public bool Filled; }

        // Keyed by the four corner colours and the tile width; when the limit is reached all tables are
        // dropped and refilled as tiles come.
        private const int MaxTables = 64;
        private static readonly Dictionary<Key, Table> s_tables = new Dictionary<Key, Table>();
        /// <summary>
        /// This calls the real GetBiomeColor. The call site inside RebuildRenderMesh is the one
        /// being replaced, and this path is unaffected.
        /// </summary>
        private static readonly Func<Heightmap, float, float, Color> s_vanilla =
            AccessTools.MethodDelegate<Func<Heightmap, float, float, Color>>(
                AccessTools.Method(typeof(Heightmap), "GetBiomeColor", new Type[] { typeof(float), typeof(float) }));

        /// <summary>
        /// Only one level of nesting is saved. Calls deeper than depth 2 run with no table and do
        /// not touch the saved one.
        /// </summary>
        private static Table s_cur, s_outer;
        private static int s_idx, s_depth, s_outerIdx;

        // Replaces the one GetBiomeColor(ix, iy) call in RebuildRenderMesh with Colour.
        [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo vanilla = AccessTools.Method(typeof(Heightmap), "GetBiomeColor", new Type[] { typeof(float), typeof(float) });
            MethodInfo mine = AccessTools.Method(typeof(CachedTileColours), nameof(Colour));
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            int hits = 0;
            foreach (CodeInstruction c in list) if (c.Calls(vanilla)) hits++;
            if (hits != 1)
            {
                Plugin.Log.LogWarning($"[OblaLin] Cached Terrain Tile Colours: expected one GetBiomeColor(ix, iy) call in RebuildRenderMesh, found {hits}; it stays vanilla");
                return list;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Calls(vanilla))
                {
                    // Keep the original call's labels and blocks
                    list[i] = new CodeInstruction(OpCodes.Call, mine) { labels = list[i].labels, blocks = list[i].blocks };
                    break;
                }
            }
            return list;
        }

        // Nested rebuilds are tracked by depth: the outermost call owns a table, an inner call saves it and
        // it is restored afterwards. A call that ends early or throws gives its table up.
        internal static void Before(Heightmap __instance, out long __state)
        {
            __state = 0;
            s_depth++;
            // An inner call runs with no table, so every colour comes from vanilla and the outer
            // index is not moved.
            if (s_depth != 1) { if (s_depth == 2) { s_outer = s_cur; s_outerIdx = s_idx; } s_cur = null; return; }
            s_cur = null; s_idx = 0;
            if (VpoStudy0174.TileColours == null || !VpoStudy0174.TileColours.Value || __instance == null || __instance.IsDistantLod) return;
            try
            {
                BiomeSector[] cb = __instance.m_cornerBiomes;
                if (cb == null || cb.Length < 4 || cb[0] == null || cb[1] == null || cb[2] == null || cb[3] == null) return;
                // A non-zero state marks a rebuild that had a table and is timed. It stays 0
                // otherwise.
                __state = Stopwatch.GetTimestamp();
                Key key = new Key
                {
                    A = Heightmap.GetBiomeColor(cb[0]), B = Heightmap.GetBiomeColor(cb[1]),
                    C = Heightmap.GetBiomeColor(cb[2]), D = Heightmap.GetBiomeColor(cb[3]),
                    W = __instance.m_width
                };
                if (!s_tables.TryGetValue(key, out Table t))
                {
                    // Dropping every table is safe here because only the outermost call, this one,
                    // ever holds a table.
                    if (s_tables.Count >= MaxTables) { s_tables.Clear(); }
                    // This is one slot per vertex, for example W 64 gives 65 × 65 = 4225. Replay
                    // by index relies on the calls coming in the same order for the same key.
                    int count = (key.W + 1) * (key.W + 1);
                    t = new Table { Colors = new Color[count] };
                    s_tables[key] = t;
                }
                s_cur = t;
                if (!s_said) { s_said = true; Plugin.Log.LogInfo("[OblaLin] Cached Terrain Tile Colours is on (tiles with the same biome corners share one colour table)"); }
            }
            catch { s_cur = null; }
        }

        private static Color Colour(Heightmap hm, float ix, float iy)
        {
            Table t = s_cur;
            if (t == null || s_idx >= t.Colors.Length) { s_vanillaRuns++; return s_vanilla(hm, ix, iy); }
            int i = s_idx++;
            if (t.Filled) return t.Colors[i];
            Color c = s_vanilla(hm, ix, iy);   // bit-identical to vanilla by construction
            t.Colors[i] = c;
            return c;
        }

        internal static Exception After(Exception __exception, long __state)
        {
            if (s_depth > 0) s_depth--;
            // Back at depth 1, the outer call's table and position are restored.
            if (s_depth == 1) { s_cur = s_outer; s_idx = s_outerIdx; s_outer = null; return __exception; }
            if (s_depth > 1) return __exception;
            Table t = s_cur;
            if (s_depth == 0 && t != null)
            {
                if (t.Filled) s_hits++;
                else if (__exception == null && s_idx == t.Colors.Length) { t.Filled = true; s_fills++; }
                else RemoveTable(t);   // early return or partial pass: never cache, next frame re-runs cleanly
                s_rebuilds++;
                if (__state != 0) s_ticks += Stopwatch.GetTimestamp() - __state;
                s_cur = null;
                Report();
            }
            return __exception;
        }

        /// <summary>
        /// This is a linear scan by reference, over at most MaxTables entries.
        /// </summary>
        private static void RemoveTable(Table t)
        {
            foreach (KeyValuePair<Key, Table> kv in s_tables)
            {
                if (ReferenceEquals(kv.Value, t)) { s_tables.Remove(kv.Key); break; }
            }
        }

        // Tables are dropped when the world is left
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
        [HarmonyPostfix]
        private static void Unload() { s_tables.Clear(); s_cur = null; s_depth = 0; }

        // --- logger ---
        private static int s_rebuilds, s_hits, s_fills, s_vanillaRuns;
        private static long s_ticks;
        private static float s_nextLog;
        private static bool s_said;
        private static void Report()
        {
            float now = Time.unscaledTime;
            if (now < s_nextLog) return;
            if (s_nextLog > 0f && s_rebuilds > 0)
                Plugin.Log.LogDebug($"[OblaLin] [TileColours] last 30 s: {s_rebuilds} near tile rebuild(s), {s_hits} from a cached table, {s_fills} table(s) filled ({s_tables.Count} kept); " +
                    $"RebuildRenderMesh avg {s_ticks * 1000.0 / Stopwatch.Frequency / s_rebuilds:0.000} ms; {s_vanillaRuns} vertex colour(s) left to vanilla");
            s_vanillaRuns = s_fills = s_hits = s_rebuilds = 0; s_ticks = 0; s_nextLog = now + 30f;
        }
    }
}
