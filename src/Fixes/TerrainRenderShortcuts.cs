/*
 * Patches the game's terrain-tile render rebuild so it can either keep an unchanged mesh or fill
 * it from arrays computed on a thread-pool thread. A postfix on Heightmap.Generate copies the
 * tile's width, scale, origin, heights and corner biome colours (or its world generator) into a
 * pooled Job, files it in s_jobs and queues Work. The render prefix later takes that job out and
 * first checks the per-tile skip hash kept in s_last. It then returns false for a skip or for an
 * applied, still-valid job, or it lets the game's build run. Two postfixes record hashes and
 * colours for the next skip and run the optional proof comparisons, while Census logs counters
 * every 30 s. An audit of the other Harmony owners on the rebuild, at most once a minute, decides
 * whether each shortcut stands down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Configuration;
using OblaLin.Terrain;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Shortcuts for Heightmap.RebuildRenderMesh, a terrain tile's render rebuild. Two switches.
    //
    // Skip unchanged: keep a hash of the inputs at the last rebuild (the collision mesh's vertices
    // and indices, the tile's width, its corner biomes and their colours; for distant-lod tiles the
    // origin, scale and world generator). A rebuild asks first. Same inputs and the tile's mesh is
    // still the one shown, and the rebuild does nothing. With colour-only postfix owners on the
    // method, the tile's recorded colours are written back first, so their postfix overlays the
    // same base vanilla would have made.
    //
    // Off main: after Heightmap.Generate, the tile's per-vertex colours, uvs and (optionally)
    // normals are computed on a thread-pool thread from a snapshot taken on the main thread; the
    // rebuild then writes those arrays through the same Mesh calls, or runs vanilla when the job
    // is not done, failed, or anything the snapshot covered changed (origin, width, scale, corner
    // biomes, distant-lod flag, world generator). A foreign transpiler, or a foreign postfix that
    // is neither colour-only nor a known body reader, stands this down; known body readers stand
    // it down only with Beside Readers off. It also stands down while the world-gen guard's
    // terrain sector does. Verify switches rebuild anyway and compare (Debug census).
    [HarmonyPatch]
    internal static class TerrainRenderShortcuts
    {
        /// <summary>
        /// RenderPrefix and the postfixes read these entries' values directly, so Bind must run
        /// before any patched method fires; OffMainBlocked, AnyOn and the Generate postfix test for
        /// null instead.
        /// </summary>
        internal static ConfigEntry<bool> SkipUnchanged;
        internal static ConfigEntry<bool> VerifySkips;
        internal static ConfigEntry<bool> OffMain;
        internal static ConfigEntry<bool> NormalsOffMain;
        internal static ConfigEntry<bool> VerifyOffMain;
        internal static ConfigEntry<bool> OffMainBesideReaders;
        internal static ConfigEntry<bool> SeamNormalsOffMain;

        /// <summary>
        /// Binds every switch under the Performance section; only Skip Unchanged and Data Off Main
        /// are plain entries, and the rest are flagged advanced through Adv.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            SkipUnchanged = c.Bind("Performance", "Skip Unchanged Terrain Render", true,
                "A terrain tile whose render inputs (heights, biome colours) did not change since its last render rebuild keeps its mesh instead of rebuilding an identical one. Off = as before.");
            VerifySkips = c.Bind("Performance", "Verify Terrain Render Skips", false,
                Adv("Proof mode for Skip Unchanged Terrain Render: a tile that would be skipped is rebuilt anyway and the result compared with its last rebuild; differences are counted in the Debug census. Costs what the skip saves."));
            OffMain = c.Bind("Performance", "Terrain Render Data Off Main", true,
                "A terrain tile's render colours and texture coordinates are worked out on a background thread while the game builds its collision, then handed to the same mesh calls as before. Same mesh. Off = as before.");
            NormalsOffMain = c.Bind("Performance", "Terrain Render Normals Off Main", true,
                Adv("With Terrain Render Data Off Main: the tile's normals are worked out on the background thread too. Turn on only after Verify Terrain Render Off Main reports no differences."));
            VerifyOffMain = c.Bind("Performance", "Verify Terrain Render Off Main", false,
                Adv("Proof mode for Terrain Render Data Off Main: some rebuilds compute the background result and also run the game's own build, then compare them value by value (Debug census)."));
            OffMainBesideReaders = c.Bind("Performance", "Terrain Render Off Main Beside Readers", true,
                Adv("Terrain Render Data Off Main also runs when Vedr or GarleRia read the finished terrain mesh (they get the same mesh). Off = it stands down for them, as before."));
            SeamNormalsOffMain = c.Bind("Performance", "Terrain Seam Normals Off Main", true,
                Adv("With Terrain Render Data Off Main and the 64 m crease fix on: the background thread also works out the tile's inner normals the crease fix would compute, so the main thread only fixes the tile's border. Same normals; Verify Terrain Render Off Main compares them."));
            // The crease fix gets a delegate rather than a value, so it reads the Verify Off Main
            // switch live each time it asks, and it reads false while the entry is unbound.
            TerrainSeamNormals.VerifyInterior = () =>
                VerifyOffMain != null && VerifyOffMain.Value;
        }

        /// <summary>
        /// Marks the entry as advanced through ConfigurationManagerAttributes; no acceptable-value
        /// range is attached.
        /// </summary>
        private static ConfigDescription Adv(string text) =>
            new ConfigDescription(text, null, new ConfigurationManagerAttributes { IsAdvanced = true });

        /// <summary>
        /// True when either shortcut is switched on; Census uses it only to print its one-time line
        /// saying the shortcuts are on.
        /// </summary>
        private static bool AnyOn =>
            (SkipUnchanged != null && SkipUnchanged.Value) ||
            (OffMain != null && OffMain.Value);

        /// <summary>
        /// Decides whether data off main may be used right now. Calling StandingDown first keeps
        /// the audit flags read below no more than 60 s old. Off main is blocked when the world-gen
        /// guard's terrain sector stands down, when a foreign transpiler or an unknown postfix
        /// owner is present, or when known body readers are present and Beside Readers is off or
        /// unbound.
        /// </summary>
        private static bool OffMainBlocked()
        {
            StandingDown();       // refreshes s_readers / s_offMainBlocked
            if (WorldGenGuard.StandsDown(WorldGenGuard.Part.TerrainSector, false))
            {
                return true;      // the world-gen guard's terrain sector stands down:
            }                     // data off main does too
            return s_offMainBlocked || (s_readers &&
                (OffMainBesideReaders == null || !OffMainBesideReaders.Value));
        }

        // Postfix or transpiler owners other than this mod on Heightmap.RebuildRenderMesh:
        // skip-unchanged stands down (a postfix might recolour after vanilla, or a
        // transpiler alters the colour code path). Colour-only postfix owners
        // (BrilaDor) do not count: a skipped tile gets its recorded colours
        // back before the rebuild returns, so the colour postfix overlays the same base
        // vanilla would have made. Audited again every 60 s, so a late install still
        // switches on without a restart.
        private static float s_nextAudit = -1f;
        /// <summary>
        /// These owners' postfixes only rewrite vertex colours. They never count as foreign and
        /// never block off main, but while one is present every skipped tile must restore its
        /// recorded colours first.
        /// </summary>
        private static readonly HashSet<string> ColourOnlyOwners = new HashSet<string>
        {
            "com.Fire.BrilaDor"
        };

        // Non-transpiler owners the background build works beside: they read the
        // finished mesh, which equals the vanilla build.
        private static readonly HashSet<string> BodyReaders = new HashSet<string>
        {
            "Norger.Vedr",
            "com.Fire.GarleRia"
        };

        /// <summary>
        /// True when the last audit found any foreign owner that is not colour-only: a body reader,
        /// another postfix or a transpiler. Skip-unchanged stays off while it holds.
        /// </summary>
        private static bool s_foreign;
        /// <summary>
        /// Set by the audit when a colour-only owner is present; it switches on colour recording in
        /// RenderPostfix and colour restoring on a skip.
        /// </summary>
        private static bool s_colourPostfixes;
        /// <summary>
        /// Comma-joined owner list from the previous audit, so the stand-down message is logged
        /// again only when the set of owners changes.
        /// </summary>
        private static string s_foreignOwners;
        /// <summary>
        /// A known body reader is present; by itself this blocks only data off main, and only while
        /// Beside Readers is off.
        /// </summary>
        private static bool s_readers;
        /// <summary>
        /// An unknown postfix owner or any foreign transpiler is present, so data off main stands
        /// down whatever the Beside Readers key says.
        /// </summary>
        private static bool s_offMainBlocked;

        /// <summary>
        /// 64-bit FNV offset basis and prime. Mix applies the FNV-1a step to whole 32-bit words
        /// rather than single bytes, so each float or packed colour costs one step. A collision
        /// would make a changed tile look unchanged.
        /// </summary>
        private const ulong FnvOffset = 14695981039346656037UL;
        private const ulong FnvPrime = 1099511628211UL;

        /// <summary>
        /// Audits the patch owners on the rebuild at most once per 60 s of real time and returns
        /// whether skip-unchanged must stand down; between audits it returns the cached answer.
        /// Only postfixes and transpilers are examined, not prefixes, and this mod's own patches
        /// are ignored by GUID. The first call always audits, because s_nextAudit starts at -1 and
        /// real time never goes below 0.
        /// </summary>
        private static bool StandingDown()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_nextAudit)
            {
                return s_foreign;
            }
            s_nextAudit = now + 60f;

            // Null when nothing has patched the method; the audit then finds no owners and every
            // flag below comes out false.
            Patches p = Harmony.GetPatchInfo(
                AccessTools.Method(typeof(Heightmap), "RebuildRenderMesh"));
            List<string> owners = new List<string>();
            bool colourPostfixes = false;
            bool readers = false;
            bool offMainBlocked = false;
            if (p != null)
            {
                foreach (Patch pf in p.Postfixes)
                {
                    if (pf.owner == Plugin.PluginGuid)
                    {
                        continue;
                    }
                    // Colour-only owners are kept out of the owner list, so they never make
                    // s_foreign true.
                    if (ColourOnlyOwners.Contains(pf.owner))
                    {
                        colourPostfixes = true;
                    }
                    else
                    {
                        if (BodyReaders.Contains(pf.owner))
                        {
                            readers = true;                  // known: skip-unchanged stands down
                        }
                        else
                        {
                            offMainBlocked = true;           // off main stands down too
                        }
                        // An owner with several postfixes is listed once.
                        if (!owners.Contains(pf.owner))
                        {
                            owners.Add(pf.owner);
                        }
                    }
                }
                // A foreign transpiler changes the method body itself, so it blocks off main
                // whoever owns it.
                foreach (Patch pf in p.Transpilers)
                {
                    if (pf.owner != Plugin.PluginGuid)
                    {
                        offMainBlocked = true;
                    }
                }
            }
            // Logs only when the readers flag changes, so repeated audits stay quiet while nothing
            // changes.
            if (readers != s_readers)
            {
                Plugin.Log.LogDebug(
                    readers
                        ? "[OblaLin] [TerrainRender] body readers on RebuildRenderMesh (Vedr / Core snow raise, Core material capture): skip-unchanged stands down for them; data off main " +
                          (OffMainBesideReaders != null && OffMainBesideReaders.Value
                              ? "runs beside them (same mesh)" : "stands down too (key off)") +
                          " (0.1.110)"
                        : "[OblaLin] [TerrainRender] no body readers on RebuildRenderMesh");
            }
            s_readers = readers;
            s_offMainBlocked = offMainBlocked;
            // Transpiler owners join the list after the flags are stored; the list only feeds
            // s_foreign and the message below.
            if (p != null)
            {
                foreach (Patch pf in p.Transpilers)
                {
                    if (pf.owner != Plugin.PluginGuid && !owners.Contains(pf.owner))
                    {
                        owners.Add(pf.owner);
                    }
                }
            }
            if (colourPostfixes != s_colourPostfixes)
            {
                Plugin.Log.LogDebug(colourPostfixes
                    ? "[OblaLin] [TerrainRender] FAT's colour postfixes are on RebuildRenderMesh: a skipped tile gets vanilla's colours back first, so FAT overlays the same base"
                    : "[OblaLin] [TerrainRender] no colour-only postfix owners on RebuildRenderMesh");
            }
            s_colourPostfixes = colourPostfixes;
            // The previous state is kept so that the message saying the shortcuts are active fires
            // only when foreign owners go away.
            bool was = s_foreign;
            s_foreign = owners.Count > 0;
            string names = string.Join(", ", owners.ToArray());
            if (s_foreign)
            {
                if (!was || names != s_foreignOwners)
                {
                    Plugin.Log.LogDebug("[OblaLin] [TerrainRender] other mods have postfixes / transpilers on Heightmap.RebuildRenderMesh (" + names +
                        "): skip-unchanged stands down; data off main " +
                        (s_offMainBlocked ? "stands down too (an owner that is not a known body reader)"
                            : (s_readers && (OffMainBesideReaders == null || !OffMainBesideReaders.Value))
                                ? "stands down (Beside Readers key off)" : "runs (only body readers: they get vanilla's exact mesh)"));
                }
            }
            else if (was)
            {
                Plugin.Log.LogDebug("[OblaLin] [TerrainRender] no foreign postfix / transpiler on RebuildRenderMesh any more: shortcuts active");
            }
            s_foreignOwners = names;
            return s_foreign;
        }

        // ---- Skip-unchanged plumbing ------------------------------------------

        private sealed class Last
        {
            /// <summary>
            /// Hash of the render inputs at the last recorded rebuild; the prefix compares it with
            /// a fresh hash to decide a skip.
            /// </summary>
            public ulong Inputs;
            /// <summary>
            /// Hash of the mesh as RenderPostfix saw it. It counts only when OutputValid is set,
            /// which happens only if Verify Skips was on at that rebuild, so switching the proof on
            /// verifies only tiles rebuilt after that.
            /// </summary>
            public ulong Output;
            /// <summary>
            /// Hash of the mesh after every postfix ran, kept by RenderAfterPostfixes for the same
            /// proof.
            /// </summary>
            public ulong After;
            /// <summary>
            /// False until a first rebuild has been recorded, so a fresh entry can never match.
            /// </summary>
            public bool Valid;
            public bool OutputValid;
            public bool AfterValid;
            /// <summary>
            /// Copy of the mesh colours, captured after a rebuild while colour-only owners are
            /// present and written back into the mesh on a skip; null otherwise.
            /// </summary>
            public Color32[] Colors;
            public bool ColorsValid;
        }

        /// <summary>
        /// Keyed weakly on the tile object, so an entry disappears with its Heightmap and needs no
        /// destroy hook, unlike s_jobs.
        /// </summary>
        private static readonly ConditionalWeakTable<Heightmap, Last> s_last =
            new ConditionalWeakTable<Heightmap, Last>();

        /// <summary>
        /// Direct accessors to the tile's private render and collision meshes, mesh filter,
        /// heights, corner biomes and distant-lod flag; Apply also assigns through f_render.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, Mesh> f_render =
            AccessTools.FieldRefAccess<Heightmap, Mesh>("m_renderMesh");
        private static readonly AccessTools.FieldRef<Heightmap, Mesh> f_collision =
            AccessTools.FieldRefAccess<Heightmap, Mesh>("m_collisionMesh");
        private static readonly AccessTools.FieldRef<Heightmap, MeshFilter> f_filter =
            AccessTools.FieldRefAccess<Heightmap, MeshFilter>("m_meshFilter");
        private static readonly AccessTools.FieldRef<Heightmap, List<float>> f_heights =
            AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");
        private static readonly AccessTools.FieldRef<Heightmap, BiomeSector[]> f_corners =
            AccessTools.FieldRefAccess<Heightmap, BiomeSector[]>("m_cornerBiomes");
        private static readonly AccessTools.FieldRef<Heightmap, bool> f_distant =
            AccessTools.FieldRefAccess<Heightmap, bool>("m_isDistantLod");

        /// <summary>
        /// Scratch buffers shared by InputsOf, OutputOf, Apply, VertsMatch and Compare. They are
        /// sized for a 64-wide tile: 65 × 65 = 4225 vertices and 64 × 64 cells × 2 triangles × 3 =
        /// 24576 indices. Each holds one call's data at a time: Apply fills s_verts and VertsMatch
        /// reads it straight after, so nothing may refill the buffer in between.
        /// </summary>
        private static readonly List<Vector3> s_verts = new List<Vector3>(65 * 65);
        private static readonly List<int> s_idx = new List<int>(64 * 64 * 6);
        private static readonly List<Color32> s_cols = new List<Color32>(65 * 65);
        private static readonly List<Vector2> s_uvs = new List<Vector2>(65 * 65);
        private static readonly List<Vector3> s_norms = new List<Vector3>(65 * 65);
        private static readonly List<Vector4> s_tans = new List<Vector4>(65 * 65);

        // A bitwise reinterpretation of the float: to feed its four bytes to the hash. Explicit layout.
        [StructLayout(LayoutKind.Explicit)]
        private struct Bits
        {
            /// <summary>
            /// Both fields start at byte 0, so writing F and reading U yields the float's raw bits;
            /// as a result -0 and +0, or two different NaN patterns, hash differently.
            /// </summary>
            [FieldOffset(0)] public float F;
            [FieldOffset(0)] public uint U;
        }

        /// <summary>
        /// One FNV-1a step on a 32-bit word. For example, starting from the offset basis, Mix(h,
        /// 4225) xors the vertex count into the low bits and then multiplies by the prime modulo
        /// 2^64.
        /// </summary>
        private static ulong Mix(ulong h, uint v) { return (h ^ v) * FnvPrime; }

        private static ulong MixF(ulong h, float f)
        {
            Bits b = new Bits { F = f };
            return Mix(h, b.U);
        }

        /// <summary>
        /// Packs r, g, b and a into one word with r in the lowest byte, so two colours hash alike
        /// only when all four bytes are equal.
        /// </summary>
        private static uint Pack(Color32 c) { return c.r | (uint)c.g << 8 | (uint)c.b << 16 | (uint)c.a << 24; }

        /// <summary>
        /// Hashes everything the render build reads: collision vertices and submesh-0 indices, the
        /// width, the distant-lod flag, and then either the four corner colours with the all-same
        /// flag or the distant tile's placement and generator. It returns false, meaning the tile
        /// cannot be skipped, when the collision mesh or any corner biome is missing; h is then not
        /// usable.
        /// </summary>
        private static bool InputsOf(Heightmap hm, out ulong h)
        {
            h = FnvOffset;
            Mesh col = f_collision(hm);
            if (col == null)
            {
                return false;
            }
            s_verts.Clear();
            col.GetVertices(s_verts);
            s_idx.Clear();
            col.GetIndices(s_idx, 0);
            // Counts go in before the elements, so lists of different lengths also differ in what
            // they feed the hash.
            h = Mix(h, (uint)s_verts.Count);
            for (int i = 0; i < s_verts.Count; i++)
            {
                Vector3 v = s_verts[i];
                h = MixF(MixF(MixF(h, v.x), v.y), v.z);
            }
            h = Mix(h, (uint)s_idx.Count);
            for (int i = 0; i < s_idx.Count; i++)
            {
                h = Mix(h, (uint)s_idx[i]);
            }
            h = Mix(h, (uint)hm.m_width);

            bool distant = f_distant(hm);
            h = Mix(h, distant ? 1u : 0u);
            if (!distant)
            {
                BiomeSector[] c = f_corners(hm);
                if (c == null || c.Length < 4 || c[0] == null || c[1] == null || c[2] == null || c[3] == null)
                {
                    return false;
                }
                // The all-same flag is hashed alongside the colours because Work picks its colour
                // path on biome identity, not on colour.
                bool same = c[0] == c[1] && c[0] == c[2] && c[0] == c[3];
                h = Mix(h, same ? 1u : 0u);
                for (int i = 0; i < 4; i++)
                {
                    h = Mix(h, Pack(Heightmap.GetBiomeColor(c[i])));
                }
            }
            else
            {
                // Distant-lod tiles take their biome by world coordinate through the
                // world generator and have no corner biomes: hash the tile's origin
                // and scale, the generator and its biome data (by identity) and
                // whether that data is ready.
                WorldGenerator gen = WorldGenerator.instance;
                AltBiomeWorldData data = gen?.m_world?.m_biomeData;
                Vector3 origin = hm.transform.position;
                h = MixF(MixF(MixF(MixF(h, origin.x), origin.y), origin.z), hm.m_scale);
                // RuntimeHelpers.GetHashCode gives the identity hash, so a replaced generator or
                // biome data object changes the tile's hash even when its contents match.
                h = Mix(h, (uint)(gen != null ? RuntimeHelpers.GetHashCode(gen) : 0));
                h = Mix(h, (uint)(data != null ? RuntimeHelpers.GetHashCode(data) : 0));
                // Readiness is hashed, so a tile built before the biome data was ready does not
                // count as unchanged once the data becomes ready.
                h = Mix(h, data != null && data.IsReady ? 1u : 0u);
            }
            return true;
        }

        // One tile's render output (vertices, every per-vertex array, indices), hashed.
        private static ulong OutputOf(Mesh m)
        {
            // Unlike InputsOf, no counts are mixed in; it reads uv channel 0 and submesh 0
            // indices, and it overwrites every scratch list it uses.
            ulong h = FnvOffset;
            s_verts.Clear();
            m.GetVertices(s_verts);
            for (int i = 0; i < s_verts.Count; i++)
            {
                Vector3 v = s_verts[i];
                h = MixF(MixF(MixF(h, v.x), v.y), v.z);
            }
            s_cols.Clear();
            m.GetColors(s_cols);
            for (int i = 0; i < s_cols.Count; i++)
            {
                h = Mix(h, Pack(s_cols[i]));
            }
            s_uvs.Clear();
            m.GetUVs(0, s_uvs);
            for (int i = 0; i < s_uvs.Count; i++)
            {
                h = MixF(MixF(h, s_uvs[i].x), s_uvs[i].y);
            }
            s_norms.Clear();
            m.GetNormals(s_norms);
            for (int i = 0; i < s_norms.Count; i++)
            {
                Vector3 v = s_norms[i];
                h = MixF(MixF(MixF(h, v.x), v.y), v.z);
            }
            s_tans.Clear();
            m.GetTangents(s_tans);
            for (int i = 0; i < s_tans.Count; i++)
            {
                Vector4 v = s_tans[i];
                h = MixF(MixF(MixF(MixF(h, v.x), v.y), v.z), v.w);
            }
            s_idx.Clear();
            m.GetIndices(s_idx, 0);
            for (int i = 0; i < s_idx.Count; i++)
            {
                h = Mix(h, (uint)s_idx[i]);
            }
            return h;
        }

        // The tile's render mesh exists, the filter still shows it, and it has a full
        // tile's vertex count.
        private static bool StillShows(Heightmap hm)
        {
            Mesh m = f_render(hm);
            MeshFilter f = f_filter(hm);
            // For width 64 this is 65 × 65 = 4225; any other vertex count means the mesh is not a
            // full render of this tile, so it is not skipped.
            int expected = (hm.m_width + 1) * (hm.m_width + 1);
            return m != null && f != null && f.sharedMesh == m && m.vertexCount == expected;
        }

        /// <summary>
        /// Carries the prefix's decision to both postfixes through Harmony's __state. Measure means
        /// the inputs were hashed and the tile was not skipped, so the rebuild gets recorded.
        /// Verifying means the tile qualified for a skip but is rebuilt for the proof. Job with
        /// SelfTest holds a finished background job for comparison with the game's build. Recorded
        /// means the background result was applied with hashed inputs, so it is recorded although
        /// the game's build never ran. T0 is the stopwatch start for the timing average.
        /// </summary>
        internal struct State
        {
            public bool Measure;
            public bool Verifying;
            public bool SelfTest;
            public bool Recorded;
            public ulong Inputs;
            public Job Job;
            public long T0;
        }

        // ---- Off main: Heightmap.Generate -------------------------------------

        // Per-tile snapshot + result. The background thread reads the snapshot and
        // writes the result arrays; the rebuild reads the arrays only after Done is
        // observed (volatile). Pool-recycled: a finished job returns to the pool for
        // the next tile; a job still running is not pooled again.
        internal sealed class Job
        {
            public Heightmap Map;             // identity
            public int Width;
            public float Scale;
            public Vector3 Origin;
            public bool Distant;
            public bool Same;
            public Color32 C0, C1, C2, C3;
            public WorldGenerator World;      // for distant-lod tiles
            public bool Normals;              // with RebuildRenderMesh off main too
            public bool SeamInterior;         // inner normals for the crease fix's interior
            public float[] Heights;           // the tile's heights, for the normals
            public Color32[] Colors;
            public Vector2[] Uvs;
            public Vector3[] Verts;
            public Vector3[] Norms;
            /// <summary>
            /// Written last by the worker, inside a finally, so it is set after an error too. The
            /// volatile write makes the array writes before it visible to the main thread once that
            /// thread reads Done as true.
            /// </summary>
            public volatile bool Done;
            /// <summary>
            /// Any exception from Work; a job carrying one is counted stale and the game's build
            /// runs.
            /// </summary>
            public Exception Error;
        }

        /// <summary>
        /// Holds at most one job per tile. The Generate postfix adds it and the render prefix, Drop
        /// or OnDestroy removes it; the worker never touches this table.
        /// </summary>
        private static readonly Dictionary<Heightmap, Job> s_jobs =
            new Dictionary<Heightmap, Job>();

        private static readonly Stack<Job> s_pool = new Stack<Job>();
        /// <summary>
        /// PoolMax bounds idle jobs kept for reuse. InFlightMax bounds the entries in s_jobs,
        /// finished but unused ones included, so at most 16 tiles hold snapshots at once.
        /// </summary>
        private const int PoolMax = 8;
        private const int InFlightMax = 16;

        /// <summary>
        /// Hands out a job whose five arrays have length n, reusing a pooled job when its length
        /// matches and reallocating all five otherwise; a 64-wide tile needs n = 4225. Only Done,
        /// Error, Map and World are reset here, because AfterGenerate overwrites every other field
        /// and Normals zeroes Norms before use.
        /// </summary>
        private static Job Rent(int n)
        {
            Job j = s_pool.Count > 0 ? s_pool.Pop() : new Job();
            if (j.Colors == null || j.Colors.Length != n)
            {
                j.Colors = new Color32[n];
                j.Uvs = new Vector2[n];
                j.Verts = new Vector3[n];
                j.Norms = new Vector3[n];
                j.Heights = new float[n];
            }
            j.Done = false;
            j.Error = null;
            j.Map = null;
            j.World = null;
            return j;
        }

        /// <summary>
        /// A job whose worker has not finished is simply let go: the worker keeps its own reference
        /// and the job is never pooled again, so Rent cannot hand out arrays still being written.
        /// Finished jobs beyond PoolMax are left to the collector.
        /// </summary>
        private static void Return(Job j)
        {
            if (!j.Done)
            {
                return;     // the worker may still be writing this job's arrays
            }
            j.Map = null;
            j.World = null;
            if (s_pool.Count < PoolMax)
            {
                s_pool.Push(j);
            }
        }

        /// <summary>
        /// Removes and returns any pending job for the tile. It runs before a new snapshot, so a
        /// regenerated tile never consumes an older job, and again when the tile is destroyed.
        /// </summary>
        private static void Drop(Heightmap hm)
        {
            Job j;
            if (s_jobs.TryGetValue(hm, out j))
            {
                s_jobs.Remove(hm);
                Return(j);
            }
        }

        /// <summary>
        /// Starts the background work right after a successful Generate, so it overlaps whatever
        /// the game does before the render rebuild. Priority.Last places this postfix after the
        /// others on Generate, so the snapshot sees the state they left.
        /// </summary>
        [HarmonyPatch(typeof(Heightmap), "Generate")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterGenerate(Heightmap __instance, bool __result)
        {
            // Only full regenerations (RegenRequest.All) get a job, and only when Generate
            // returned true and Off Main is on; every other case goes the vanilla way.
            if (!__result || __instance == null || OffMain == null || !OffMain.Value ||
                __instance.m_regenRequest != Heightmap.RegenRequest.All)
            {
                return;
            }
            try
            {
                if (OffMainBlocked())
                {
                    return;
                }
                // An earlier job for this tile is dropped before the cap check, so a tile that
                // regenerates frees its own slot first.
                Drop(__instance);
                if (s_jobs.Count >= InFlightMax)
                {
                    s_notStarted++;      // too many in flight: this tile's
                    return;              // rebuild runs the vanilla way
                }

                int w = __instance.m_width;
                // For width 64, n = 4225, and the heights list must hold exactly that many entries
                // or no job is made.
                int n = (w + 1) * (w + 1);
                List<float> heights = f_heights(__instance);
                if (heights == null || heights.Count != n)
                {
                    return;               // wrong-shaped heightmap: vanilla
                }
                Job j = Rent(n);
                j.Map = __instance;
                j.Width = w;
                j.Scale = __instance.m_scale;
                j.Origin = __instance.transform.position;
                j.Distant = f_distant(__instance);
                j.Normals = NormalsOffMain != null && NormalsOffMain.Value;
                // Seam interiors are computed only for tiles that are not distant, with the crease
                // fix enabled and HaloSoft inactive; Apply checks the last two conditions again
                // before using the result.
                j.SeamInterior = SeamNormalsOffMain != null && SeamNormalsOffMain.Value &&
                    !j.Distant && TerrainSeamNormals.Enabled() && !HaloSoft.Active;
                if (j.Distant)
                {
                    // The worker reads a distant tile's biomes through the generator, so biome
                    // data that is not ready means no job; the tile builds the vanilla way and is
                    // counted as not started.
                    AltBiomeWorldData data = WorldGenerator.instance?.m_world?.m_biomeData;
                    if (data == null || !data.IsReady)
                    {
                        Return(j);
                        s_notStarted++;
                        return;
                    }
                    j.World = WorldGenerator.instance;
                }
                else
                {
                    BiomeSector[] c = f_corners(__instance);
                    if (c == null || c.Length < 4 || c[0] == null || c[1] == null || c[2] == null || c[3] == null)
                    {
                        // With a corner biome missing, the job goes back unused and uncounted, and
                        // the rebuild runs the game's build.
                        Return(j);
                        return;
                    }
                    j.Same = c[0] == c[1] && c[0] == c[2] && c[0] == c[3];
                    j.C0 = Heightmap.GetBiomeColor(c[0]);
                    j.C1 = Heightmap.GetBiomeColor(c[1]);
                    j.C2 = Heightmap.GetBiomeColor(c[2]);
                    j.C3 = Heightmap.GetBiomeColor(c[3]);
                }
                // The heights are copied into the job's own array, so the worker reads only that
                // copy.
                heights.CopyTo(j.Heights);
                // The job is filed before it is queued, so the render prefix finds it whatever the
                // worker's progress.
                s_jobs[__instance] = j;
                ThreadPool.QueueUserWorkItem(Work, j);
                s_started++;
            }
            catch (Exception ex)
            {
                // Any failure is only logged at Debug; the rebuild then runs the game's build
                // unless a finished job was filed.
                Plugin.Log.LogDebug("[OblaLin] [TerrainRender] job not started: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and touches only its job. It fills Uvs and Colors for every
        /// vertex in row-major order, index = y × (width + 1) + x, then the normals when asked. A
        /// distant tile calls the world generator's biome lookup from this thread.
        /// </summary>
        private static void Work(object state)
        {
            Job j = (Job)state;
            try
            {
                int width = j.Width;
                int num = width + 1;
                // Bottom-left corner of the tile in world space, since the origin is its centre.
                // With width 64, scale 1 and origin (1000, 0, 2000), the offset is (968, 0, 1968),
                // so vertex x = 64 lies at world x 1032.
                Vector3 offset = j.Origin + new Vector3((float)(width * (double)j.Scale * -0.5), 0f, (float)(width * (double)j.Scale * -0.5));
                // Uniform tiles reuse one colour for every vertex instead of interpolating.
                Color same = j.Same ? (Color)j.C0 : default(Color);
                int i = 0;
                for (int y = 0; y < num; y++)
                {
                    // Row weight for the corner blend, taken from y / width, which runs from 0 on
                    // the first row to 1 on the last before smoothing.
                    float a = DUtils.SmoothStep(0f, 1f, (float)(y / (double)width));
                    for (int x = 0; x < num; x++)
                    {
                        float a2 = DUtils.SmoothStep(0f, 1f, (float)(x / (double)width));
                        // Uvs run from 0 to 1 across the tile; with width 64, vertex (32, 16) gets
                        // (0.5, 0.25).
                        j.Uvs[i] = new Vector2((float)(x / (double)width), (float)(y / (double)width));
                        if (j.Distant)
                        {
                            // Each vertex's world position comes from the snapshot's origin and
                            // scale; distant tiles take each vertex's own biome rather than
                            // blending corners.
                            float wx = (float)(offset.x + x * (double)j.Scale);
                            float wz = (float)(offset.z + y * (double)j.Scale);
                            j.Colors[i] = Heightmap.GetBiomeColor(j.World.GetBiomeSector(wx, wz, false));
                        }
                        else
                        {
                            // A bilinear corner blend on bytes: C0 to C1 and C2 to C3 along x by
                            // a2, then between those two results by a. At a2 = 0 and a = 1 the
                            // colour is C2; at a2 = 1 and a = 0 it is C1.
                            Color col = j.Same ? same :
                                (Color)Color32.Lerp(Color32.Lerp(j.C0, j.C1, a2), Color32.Lerp(j.C2, j.C3, a2), a);
                            j.Colors[i] = col;
                        }
                        i++;
                    }
                }

                // Normals also runs when only the seam interior is asked for, because it fills
                // Verts, which Apply's gate compares, and the border normals that the interior
                // loop leaves alone.
                if (j.Normals || j.SeamInterior)
                {
                    Normals(j, width, num);
                }
                if (j.SeamInterior)
                {
                    // Interior rows/columns only (the border stays the crease fix's
                    // job on the main thread): the normal the crease fix would
                    // compute for each vertex from the tile's heights.
                    float scale = j.Scale;
                    for (int yy = 1; yy < width; yy++)
                    {
                        for (int xx = 1; xx < width; xx++)
                        {
                            // k is the vertex index; k ± 1 are its left and right neighbours and k
                            // ± num are the rows below and above. With width 64 (num 65), vertex
                            // (1, 1) is k = 66 with neighbours 65, 67, 1 and 131, and the loop
                            // bounds keep all four inside the tile.
                            int k = yy * num + xx;
                            j.Norms[k] = TerrainSeamNormals.InteriorNormal(
                                j.Heights[k - 1], j.Heights[k + 1],
                                j.Heights[k - num], j.Heights[k + num], scale);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                j.Error = ex;
            }
            finally
            {
                // Set even on failure, so Return can pool the job and the prefix can see Error.
                j.Done = true;
            }
        }

        // The tile's local vertex positions from its heights, then smooth normals
        // accumulated over its two triangles per cell and normalised.
        private static void Normals(Job j, int w, int num)
        {
            // Positions are local, with no origin term, because VertsMatch compares them with the
            // collision mesh's vertices. With width 64 and scale 1, vertex (0, 0) sits at (-32,
            // height, -32).
            Vector3 offset = new Vector3((float)(w * (double)j.Scale * -0.5), 0f, (float)(w * (double)j.Scale * -0.5));
            for (int y = 0; y < num; y++)
            {
                for (int x = 0; x < num; x++)
                {
                    j.Verts[y * num + x] = offset + new Vector3((float)(x * (double)j.Scale), j.Heights[y * num + x], (float)(y * (double)j.Scale));
                }
            }
            // Pooled arrays still hold the previous tile's sums, so they are zeroed before
            // accumulating.
            System.Array.Clear(j.Norms, 0, j.Norms.Length);
            for (int y = 0; y < num - 1; y++)
            {
                for (int x = 0; x < num - 1; x++)
                {
                    // Each cell's two triangles, (bl, tl, br) and (br, tl, tr), add their
                    // unnormalised cross products to their three corners, so larger triangles
                    // weigh more. An interior vertex touches six triangles and gets six
                    // contributions.
                    int bl = y * num + x;
                    int br = y * num + x + 1;
                    int tr = (y + 1) * num + x + 1;
                    int tl = (y + 1) * num + x;
                    Face(j, bl, tl, br);
                    Face(j, br, tl, tr);
                }
            }
            for (int i = 0; i < j.Norms.Length; i++)
            {
                // Unity's normalized returns a zero vector for a near-zero one, so a vertex whose
                // triangles are all degenerate ends with a zero normal.
                j.Norms[i] = j.Norms[i].normalized;
            }
        }

        /// <summary>
        /// The winding a, b, c sets the normal's sign. On a flat tile with positive scale, (tl −
        /// bl) = (0, 0, s) crossed with (br − bl) = (s, 0, 0) gives (0, s², 0), pointing up.
        /// </summary>
        private static void Face(Job j, int a, int b, int c)
        {
            Vector3 n = Vector3.Cross(j.Verts[b] - j.Verts[a], j.Verts[c] - j.Verts[a]);
            j.Norms[a] += n;
            j.Norms[b] += n;
            j.Norms[c] += n;
        }

        // ---- Render -----------------------------------------------------------

        // The crease fix's interior: any vanilla-restore path below clears first.
        internal static bool RenderPrefix(Heightmap __instance, bool __runOriginal, out State __state)
        {
            // Harmony passes __runOriginal as false when an earlier prefix already cancelled the
            // rebuild; nothing is then measured and any job is returned.
            __state = default(State);
            if (__instance == null)
            {
                return __runOriginal;
            }
            TerrainSeamNormals.ClearInterior(__instance);

            Job j = null;
            if (s_jobs.TryGetValue(__instance, out j))
            {
                s_jobs.Remove(__instance);      // every path below is this call's
            }

            // Each shortcut is checked against its own condition: skip needs no foreign owner at
            // all, while off main needs only no owner that blocks it.
            bool skip = SkipUnchanged.Value && !StandingDown();
            bool off = OffMain.Value && !OffMainBlocked();
            if (!__runOriginal || !(skip || off))
            {
                if (j != null)
                {
                    Return(j);
                }
                return __runOriginal;
            }

            __state.T0 = Stopwatch.GetTimestamp();
            s_asked++;

            try
            {
                // canSkip also means the inputs hash is in __state for the postfix to record; it
                // is false when InputsOf could not hash the tile.
                bool canSkip = skip && InputsOf(__instance, out __state.Inputs);
                if (canSkip)
                {
                    __state.Measure = true;
                    Last last = s_last.GetOrCreateValue(__instance);
                    // While colour-only owners are present, a skip is allowed only if a full-size
                    // colour copy was recorded, so the restore below never writes an array of the
                    // wrong length.
                    bool colourKept = !s_colourPostfixes ||
                        (last.ColorsValid && last.Colors != null && last.Colors.Length == (__instance.m_width + 1) * (__instance.m_width + 1));
                    // The crease probe's rebuilds (TerrainSeamNormals.Immediate) are real rebuilds, never skipped.
                    if (last.Valid && last.Inputs == __state.Inputs && colourKept && StillShows(__instance) && !TerrainSeamNormals.Immediate)
                    {
                        // Verification needs an output hash to compare against; without one the
                        // skip goes ahead even with Verify on.
                        if (VerifySkips.Value && last.OutputValid)
                        {
                            __state.Verifying = true;     // rebuild anyway; compare after
                        }
                        else
                        {
                            if (s_colourPostfixes)
                            {
                                f_render(__instance).SetColors(last.Colors);  // vanilla's colours back, so the colour postfix overlays again
                                s_colourRestores++;
                            }
                            s_skipped++;
                            if (j != null)
                            {
                                Return(j);
                            }
                            // Measure is cleared so RenderPostfix returns at once and records
                            // nothing, which is why the census runs here instead.
                            __state.Measure = false;
                            Census();
                            return false;
                        }
                    }
                }

                // From here the tile is rebuilt. With no job, or with off main blocked, the game's
                // build runs, and a skip that is being verified also ends up here.
                if (j == null || !off)
                {
                    if (j != null)
                    {
                        Return(j);
                    }
                    return true;                  // vanilla build
                }
                if (!j.Done)
                {
                    // The worker has not finished, so the job is let go (Return keeps it out of
                    // the pool) and the game's build runs.
                    s_late++;
                    Return(j);
                    return true;
                }
                // SnapshotStillHolds catches inputs that changed between Generate and this
                // rebuild.
                if (j.Error != null || !SnapshotStillHolds(__instance, j))
                {
                    s_stale++;
                    Return(j);
                    return true;
                }

                // The first three self-tests happen after load, because s_selfTests is never
                // cleared. After that, a rebuild is tested whenever the window's used plus
                // compared count is a multiple of 50: 47 used and 3 compared gives 50, and so does
                // the window's first rebuild, where both counts are 0.
                bool selfTest = VerifyOffMain.Value &&
                    (s_selfTests < 3 || (s_offMainUsed + s_selfTestRuns) % 50 == 0);
                if (selfTest || __state.Verifying)
                {
                    __state.Job = j;              // build normally, compare after
                    __state.SelfTest = selfTest;
                    return true;
                }

                Apply(__instance, j);
                Return(j);
                s_offMainUsed++;
                // Recorded lets RenderPostfix store the inputs hash for a later skip although the
                // game's build never ran; it is set only when the inputs were hashed.
                __state.Recorded = canSkip;
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("[OblaLin] [TerrainRender] fell back to vanilla for a tile: " + ex.Message);
                if (j != null)
                {
                    Return(j);
                }
                // State is cleared so both postfixes do nothing for this tile; any job was
                // returned just above.
                __state = default(State);
                return true;
            }
        }

        // ---- Off main: apply into the mesh the game expects -------------------

        // Everything the snapshot covered still matches the tile.
        private static bool SnapshotStillHolds(Heightmap hm, Job j)
        {
            // Heights are not compared, because colours and uvs depend only on the fields checked
            // here and Apply's VertsMatch gates the background normals. Scale is compared exactly,
            // while Unity's Vector3 != treats positions closer than about 1e-5 as equal.
            if (hm.m_width != j.Width || hm.m_scale != j.Scale || f_distant(hm) != j.Distant ||
                hm.transform.position != j.Origin)
            {
                return false;
            }
            if (j.Distant)
            {
                // A distant tile's colours came from this generator, so a different instance makes
                // them stale.
                return WorldGenerator.instance == j.World;
            }
            BiomeSector[] c = f_corners(hm);
            if (c == null || c.Length < 4 || c[0] == null || c[1] == null || c[2] == null || c[3] == null)
            {
                return false;
            }
            // Corners are compared by colour bytes plus the all-same flag, which is exactly what
            // Work consumed.
            bool same = c[0] == c[1] && c[0] == c[2] && c[0] == c[3];
            return same == j.Same && Eq(Heightmap.GetBiomeColor(c[0]), j.C0) &&
                Eq(Heightmap.GetBiomeColor(c[1]), j.C1) && Eq(Heightmap.GetBiomeColor(c[2]), j.C2) && Eq(Heightmap.GetBiomeColor(c[3]), j.C3);
        }

        private static bool Eq(Color32 a, Color32 b)
        {
            // Compares all four bytes exactly.
            return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        }

        /// <summary>
        /// Builds the render mesh from the collision mesh's vertices and indices plus the
        /// background colours and uvs, then sets normals, tangents and bounds. A named mesh is
        /// created and stored when the tile has none yet.
        /// </summary>
        private static void Apply(Heightmap hm, Job j)
        {
            Mesh m = f_render(hm);
            if (m == null)
            {
                m = new Mesh();
                m.name = "___Heightmap m_renderMesh";
                f_render(hm) = m;
            }
            Mesh col = f_collision(hm);
            s_verts.Clear();
            col.GetVertices(s_verts);
            s_idx.Clear();
            col.GetIndices(s_idx, 0);
            // Cleared first, so arrays from the previous build of any length are gone before the
            // new vertices are set.
            m.Clear();
            m.SetVertices(s_verts);
            m.SetColors(j.Colors);
            m.SetUVs(0, j.Uvs);
            m.SetIndices(s_idx, MeshTopology.Triangles, 0, true, 0);
            // The background thread's normals only where its vertices equal the
            // ones this method just set. The seam interior rides the same gate:
            // marked only when these background normals were set, so the crease
            // fix never skips a vertex its half did not compute.
            bool doSeam = j.SeamInterior && TerrainSeamNormals.Enabled() && !HaloSoft.Active;
            if ((j.Normals || doSeam) && VertsMatch(j))
            {
                m.SetNormals(j.Norms);
                s_normalsOurs++;
                if (doSeam)
                {
                    TerrainSeamNormals.MarkInteriorDone(hm);
                    s_seamInterior++;
                }
            }
            else
            {
                // Otherwise the mesh computes its own normals, and the crease fix's interior stays
                // unmarked so it handles every vertex itself.
                m.RecalculateNormals();
            }
            // Tangents are recalculated after the normals and uvs they are derived from, and
            // bounds come last.
            m.RecalculateTangents();
            m.RecalculateBounds();
            // The filter is pointed at this mesh, which is what StillShows checks before a later
            // skip.
            f_filter(hm).mesh = m;
        }

        /// <summary>
        /// Compares s_verts, which the caller must have just filled from the mesh, with the
        /// worker's Verts. Unity's Vector3 != is approximate, so differences below about 1e-5 still
        /// count as a match.
        /// </summary>
        private static bool VertsMatch(Job j)
        {
            if (s_verts.Count != j.Verts.Length)
            {
                return false;
            }
            for (int i = 0; i < s_verts.Count; i++)
            {
                if (s_verts[i] != j.Verts[i])
                {
                    return false;
                }
            }
            return true;
        }

        internal static void RenderPostfix(Heightmap __instance, State __state, bool __runOriginal)
        {
            // There is nothing to do for a skipped tile, a tile the prefix left alone, or a prefix
            // that failed.
            if (__instance == null || (!__state.Measure && __state.Job == null && !__state.Recorded))
            {
                return;
            }
            try
            {
                Mesh m = f_render(__instance);
                // Either the game's build ran or the background result was applied; a cancelled
                // rebuild records nothing.
                if ((__runOriginal || __state.Recorded) && m != null)
                {
                    s_rebuilt++;
                    // The time from the prefix to here is summed for the census average.
                    s_rebuildTicks += Stopwatch.GetTimestamp() - __state.T0;
                    if (__state.Job != null && __state.SelfTest)
                    {
                        Compare(m, __state.Job);
                    }

                    if (__state.Measure || __state.Recorded)
                    {
                        Last last = s_last.GetOrCreateValue(__instance);
                        bool after = VerifySkips.Value;
                        ulong h = after ? OutputOf(m) : 0;        // hashed only when the proof is on
                        if (__state.Verifying)
                        {
                            s_verified++;
                            // A verified skip compares the fresh hash with the one from the tile's
                            // last rebuild; only the first differing tile's position is kept per
                            // window.
                            if (h != last.Output)
                            {
                                s_verifyMismatch++;
                                if (s_firstVerify == null)
                                {
                                    Vector3 p = __instance.transform.position;
                                    s_firstVerify = "tile at (" + p.x.ToString("0") + ", " + p.z.ToString("0") + ")";
                                }
                            }
                        }
                        // Stored after the proof, so the comparison above sees the previous
                        // rebuild's hash.
                        last.Inputs = __state.Inputs;
                        last.Valid = true;
                        last.Output = h;
                        last.OutputValid = after;
                        if (s_colourPostfixes)
                        {
                            // Colours are captured as they stand when this postfix runs. A count
                            // that does not match the vertices leaves ColorsValid false, which
                            // blocks the next skip while colour-only owners are present.
                            int vertexCount = m.vertexCount;
                            if (last.Colors == null || last.Colors.Length != vertexCount)
                            {
                                last.Colors = new Color32[vertexCount];
                            }
                            s_cols.Clear();
                            m.GetColors(s_cols);
                            last.ColorsValid = s_cols.Count == vertexCount;
                            if (last.ColorsValid)
                            {
                                s_cols.CopyTo(last.Colors);
                            }
                        }
                        else
                        {
                            // With no colour-only owners, no copy is kept, so if a later audit
                            // finds one, the tile rebuilds once before it can be skipped.
                            last.Colors = null;
                            last.ColorsValid = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("[OblaLin] [TerrainRender] postfix check skipped: " + ex.Message);
            }
            finally
            {
                // A job held for a self-test is returned whatever happened above, and the census
                // runs after every measured rebuild.
                if (__state.Job != null)
                {
                    Return(__state.Job);
                }
                Census();
            }
        }

        // Hashes the tile's mesh after every postfix ran; a verified skip compares it
        // with the hash recorded after the tile's last rebuild.
        internal static void RenderAfterPostfixes(Heightmap __instance, State __state, bool __runOriginal)
        {
            // Runs only for measured rebuilds with Verify Skips on; skipped tiles have Measure
            // cleared, so they are never hashed here.
            if (__instance == null || !__state.Measure || VerifySkips == null || !VerifySkips.Value)
            {
                return;
            }
            try
            {
                Mesh m = f_render(__instance);
                if (m == null)
                {
                    return;
                }
                // A cancelled rebuild that the background result did not replace leaves the mesh
                // unchanged, so its hash is not kept.
                if (!__runOriginal && !__state.Recorded)
                {
                    return;
                }
                Last last = s_last.GetOrCreateValue(__instance);
                ulong h = OutputOf(m);
                // The comparison happens only on a verifying rebuild with an earlier after-hash,
                // but every measured rebuild stores its own hash for next time.
                if (__state.Verifying && last.AfterValid)
                {
                    s_afterCompared++;
                    if (h != last.After)
                    {
                        s_afterMismatch++;
                        if (s_firstAfter == null)
                        {
                            Vector3 p = __instance.transform.position;
                            s_firstAfter = "tile at (" + p.x.ToString("0") + ", " + p.z.ToString("0") + ")";
                        }
                    }
                }
                last.After = h;
                last.AfterValid = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("[OblaLin] [TerrainRender] after-postfix check skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks the game's build against the background arrays: colour bytes exactly, uvs with
        /// Unity's approximate Vector2 equality, each mismatch counted once per channel. Normals
        /// are compared only when no seam interior was computed, because those interior values
        /// replace the accumulated ones.
        /// </summary>
        private static void Compare(Mesh rebuilt, Job j)
        {
            if (!SelfTestUsable(j))
            {
                return;
            }
            s_selfTestRuns++;
            s_selfTests++;
            int n = j.Colors.Length;
            int bad = 0;
            string first = null;
            s_cols.Clear();
            rebuilt.GetColors(s_cols);
            s_uvs.Clear();
            rebuilt.GetUVs(0, s_uvs);
            // A length mismatch counts as one failure and skips the per-vertex loop.
            if (s_cols.Count != n || s_uvs.Count != n)
            {
                bad++;
                first = "counts " + s_cols.Count + "/" + s_uvs.Count + " vs " + n;
            }
            else
            {
                for (int i = 0; i < n; i++)
                {
                    if (!Eq(s_cols[i], j.Colors[i]))
                    {
                        bad++;
                        first = first ?? ("colour at " + i);
                    }
                    if (s_uvs[i] != j.Uvs[i])
                    {
                        bad++;
                        first = first ?? ("uv at " + i);
                    }
                }
            }
            if (j.Normals && !j.SeamInterior)
            {
                // The rebuilt mesh's normals against the background ones: exact
                // matches counted, the worst angle of the others kept.
                s_norms.Clear();
                rebuilt.GetNormals(s_norms);
                s_verts.Clear();
                rebuilt.GetVertices(s_verts);
                // s_verts was refilled just above, so VertsMatch compares the rebuilt vertices,
                // and a differing vertex set is counted separately.
                bool sameVerts = VertsMatch(j);
                int exact = 0;
                float worst = 0f;
                // An exact match here uses Unity's approximate Vector3 equality, and the other
                // normals feed the worst angle. The total adds all n even when the mesh returned
                // fewer normals.
                for (int i = 0; i < n && i < s_norms.Count; i++)
                {
                    if (s_norms[i] == j.Norms[i])
                    {
                        exact++;
                    }
                    else
                    {
                        worst = Mathf.Max(worst, Vector3.Angle(s_norms[i], j.Norms[i]));
                    }
                }
                s_normalExact += exact;
                s_normalTotal += n;
                s_normalWorst = Mathf.Max(s_normalWorst, worst);
                if (!sameVerts)
                {
                    s_normalVertsDiffer++;
                }
            }
            if (bad > 0)
            {
                s_selfTestMismatch++;
                s_firstSelfTest = s_firstSelfTest ?? first;
            }
        }

        /// <summary>
        /// A job is compared only while the proof is still on and the job finished without error.
        /// </summary>
        private static bool SelfTestUsable(Job j)
        {
            return VerifyOffMain != null && VerifyOffMain.Value && j != null && j.Done && j.Error == null;
        }

        // ---- Census -----------------------------------------------------------

        private static bool s_saidOn;
        /// <summary>
        /// -1 means not yet armed: the first Census call only schedules the first log 30 s of
        /// unscaled time ahead.
        /// </summary>
        private static float s_logAt = -1f;

        /// <summary>
        /// These counters cover one 30 s window and are cleared after each log; s_selfTests,
        /// declared with them, is never cleared.
        /// </summary>
        private static int s_afterCompared;
        private static int s_afterMismatch;
        private static string s_firstAfter;
        private static int s_colourRestores;
        private static int s_seamInterior;
        private static int s_asked;
        private static int s_skipped;
        private static int s_rebuilt;
        private static int s_verified;
        private static int s_verifyMismatch;
        private static int s_started;
        private static int s_notStarted;
        private static int s_late;
        private static int s_stale;
        private static int s_offMainUsed;
        private static int s_normalsOurs;
        private static int s_selfTests;
        private static int s_selfTestRuns;
        private static int s_selfTestMismatch;
        private static int s_normalVertsDiffer;
        private static long s_normalExact;
        private static long s_normalTotal;
        private static long s_rebuildTicks;
        private static float s_normalWorst;
        private static string s_firstVerify;
        private static string s_firstSelfTest;

        /// <summary>
        /// Prints a one-time Info line once either shortcut is on, then at most every 30 s a Debug
        /// summary of the window's counters before clearing them. When no rebuild was asked in a
        /// window it neither logs nor clears, so Generate-side counts such as started jobs carry
        /// into the next window.
        /// </summary>
        private static void Census()
        {
            if (!s_saidOn && AnyOn)
            {
                s_saidOn = true;
                Plugin.Log.LogInfo("[OblaLin] terrain render shortcuts on: skip unchanged " +
                    (SkipUnchanged.Value ? "on" : "off") + ", data off main " + (OffMain.Value ? "on" : "off") +
                    "; proof at Debug every 30 s");
            }
            float now = Time.unscaledTime;
            if (s_logAt < 0f)
            {
                s_logAt = now + 30f;
                return;
            }
            if (now < s_logAt)
            {
                return;
            }
            s_logAt = now + 30f;
            if (s_asked == 0)
            {
                return;
            }
            // For example, 20 rebuilds whose ticks sum to one hundredth of Stopwatch.Frequency (10
            // ms) average 0.50 ms.
            double avgMs = s_rebuilt > 0 ? s_rebuildTicks * 1000.0 / Stopwatch.Frequency / s_rebuilt : 0;
            // The summary is built only when debug logging is on, but the counters are cleared
            // either way.
            if (FfLog.DebugOn)
            {
                Plugin.Log.LogDebug("[OblaLin] [TerrainRender] last 30 s: " + s_asked + " render rebuild(s) asked, " + s_skipped + " skipped (unchanged" + (s_colourRestores > 0 ? ", " + s_colourRestores + " with vanilla colours restored for FAT" : "") + "), " +
                    s_rebuilt + " built (avg " + avgMs.ToString("0.00") + " ms)" +
                    (VerifySkips.Value
                        ? "; skip verify: " + s_verified + " compared, " + s_verifyMismatch + " differed" +
                            (s_firstVerify != null ? " (first: " + s_firstVerify + ")" : "") + "; after our postfixes: " +
                            s_afterCompared + " compared, " + s_afterMismatch + " differed" +
                            (s_firstAfter != null ? " (first: " + s_firstAfter + ")" : "")
                        : "") +
                    (OffMain.Value
                        ? "; off main: " + s_started + " job(s) started, " + s_offMainUsed + " used, " + s_late +
                            " not ready in time, " + s_stale + " stale (inputs changed after Generate), " + s_notStarted +
                            " not started (cap / biome data not ready), normals ours " + s_normalsOurs +
                            ", crease interior ours " + s_seamInterior + (s_readers ? " (beside Vedr / Core body readers, 0.1.110)" : "")
                        : "") +
                    (VerifyOffMain.Value
                        ? "; self-test: " + s_selfTestRuns + " compared, " + s_selfTestMismatch + " differed" +
                            (s_firstSelfTest != null ? " (first: " + s_firstSelfTest + ")" : "") +
                            (s_normalTotal > 0
                                ? ", normals exact " + s_normalExact + "/" + s_normalTotal + ", worst " + s_normalWorst.ToString("0.0000") + " deg, vertex sets differing " + s_normalVertsDiffer
                                : "")
                        : ""));
            }
            s_colourRestores = s_seamInterior = s_normalsOurs = s_offMainUsed = s_stale = s_late = s_notStarted = s_started = s_verifyMismatch = s_verified = s_rebuilt = s_skipped = s_asked = 0;
            s_normalVertsDiffer = s_selfTestMismatch = s_selfTestRuns = 0;
            s_normalExact = s_normalTotal = 0;
            s_normalWorst = 0;
            s_rebuildTicks = 0;
            s_firstSelfTest = null;
            s_firstVerify = null;
            s_afterCompared = s_afterMismatch = 0;
            s_firstAfter = null;
        }

        // ---- Map destruction: a job keyed by a dead Heightmap must not survive it ----

        [HarmonyPatch(typeof(Heightmap), "OnDestroy")]
        [HarmonyPrefix]
        private static void OnDestroy(Heightmap __instance)
        {
            // The tile's entry in s_jobs is removed so the table does not keep the destroyed tile;
            // a job still running is let go rather than pooled.
            if (__instance != null)
            {
                Drop(__instance);
            }
        }
    }
}
