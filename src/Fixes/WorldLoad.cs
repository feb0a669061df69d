/*
 * Cuts repeated work out of world loading with Harmony patches, each gated by a config entry that
 * Bind registers and On checks against a short switch name. The biome map and the lake and river
 * layout are written to disk after they are computed, and on later loads they are read back when a
 * key file matches an identity built from the seed, world-gen version, game module id, cache
 * format and map-size suffix. When the biome map must be computed, its columns are shared out over
 * pool threads. While objects load, a prefix replays the game's ZDO.Load body with reader and
 * adder delegates kept in static fields. LoadChunks starts workers that fill a lock-guarded
 * dictionary, and the chunk reader prefix serves files from it. After ZNetScene wakes, a hidden
 * persistent component loads the prefabs of nearby locations, two at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx.Configuration;
using OblaLin.Moved;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using static OblaLin.Plugin;

namespace OblaLin.Fixes;

/// <summary>
///     World loading: things that are computed the same way, from the same world, every single time, and
///     vanilla does them all over again.
///     The biome map is computed on every load and does not depend on the player: same world, same numbers.
///     It is cached, and when it has to be computed it is divided over the cores.
///     The lakes and rivers are laid out on every load as well. Same world, same layout: it is saved once,
///     and read back the next time.
///     The world's objects are read through a path that allocates fourteen delegates per object.
///     The world's save chunk files are read from disk in the background while earlier ones are parsed.
///     And after the world is up, the models of the locations around the player are loaded in the background,
///     so that the first visit to a place does not stall for the assets to stream in.
/// </summary>
internal static class WorldLoad
{
    /// <summary>
    /// Null until Bind runs. Each feature check goes through On with its own switch name, except
    /// VerifyCaches and PrewarmZones, which are read through .Value directly.
    /// </summary>
    internal static ConfigEntry<bool> BiomeCache;
    internal static ConfigEntry<bool> BiomeParallel;
    internal static ConfigEntry<bool> RiverCache;
    internal static ConfigEntry<bool> ZdoNoGarbage;
    internal static ConfigEntry<bool> ChunkPrefetch;
    internal static ConfigEntry<bool> LocationPrewarm;
    internal static ConfigEntry<bool> VerifyCaches;
    internal static ConfigEntry<int> PrewarmZones;
    /// <summary>
    /// Written as the first int of the river file and folded into Identity, so raising it fails
    /// every existing key and makes the river prefix reject older files.
    /// </summary>
    private const int CacheFormat = 1;
    /// <summary>
    /// Set while VerifyRivers reruns Pregenerate, so the river prefix lets the game's body run.
    /// Because __state stays false then, the postfix does not rewrite the file.
    /// </summary>
    private static bool s_verifyingRivers;
    /// <summary>
    /// Keeps the dedicated-server step-aside message to one per session.
    /// </summary>
    private static bool s_saidRenderRivers;

    /// <summary>
    /// Registers every entry on the given config file. Until this runs, the static fields are null
    /// and any patch that reads them would throw.
    /// </summary>
    internal static void Bind(ConfigFile c)
    {
        BiomeCache =
            c.Bind("Performance", "Biome Data Cache", true,
                "Reuse the biome map the game computed last time for this world instead of recomputing it on every load (about 4 seconds). Same world.");
        BiomeParallel =
            c.Bind("Performance", "Parallel Biome Points", true,
                "When the biome map has to be computed, use all CPU cores. Same world.");
        RiverCache =
            c.Bind("Performance", "River Cache", true,
                "Reuse the lakes and rivers the game laid out last time for this world instead of recomputing them on every load (about 2.5 seconds). Same world.");
        ZdoNoGarbage =
            c.Bind("Performance", "ZDO Load Without Delegate Garbage", true,
                "Loading the world's objects stops creating 14 throw-away delegates per object (tens of millions per load). Same objects.");
        ChunkPrefetch =
            c.Bind("Performance", "Chunk File Prefetch", true,
                "The world's save chunks are read from disk in the background while earlier ones are being parsed. Same data; the save's size in memory during the load.");
        LocationPrewarm =
            c.Bind("Performance", "Location Asset Prewarm", true,
                "After the world loads, the models of nearby locations are loaded in the background so the first visit does not stall. Same locations; a little more memory.");
        // Counted in zones on each axis around the player's zone, so 3 covers a 7 by 7 square of
        // zones and 8 covers 17 by 17.
        PrewarmZones =
            c.Bind("Performance", "Location Prewarm Zones", 3,
                new ConfigDescription("How many zones around the player to prewarm location models for.",
                    new AcceptableValueRange<int>(1, 8)));
        VerifyCaches =
            c.Bind("Debugging", "Verify Load Caches", false,
                "Diagnostic: also regenerate the biome map and rivers the vanilla way and log whether every value matches the cached ones. Costs the full vanilla time.");
    }

    /// <summary>
    /// Hands the switch name and the entry to PerfAbCommand.On, whose answer decides whether a
    /// patch acts at all.
    /// </summary>
    private static bool On(string ab, ConfigEntry<bool> e)
    {
        return PerfAbCommand.On(ab, e);
    }

    // ---------------------------------------------------------------------------------------- biome data

    /// <summary>
    ///     The game's build identity: the id of the game's module, which changes with every build.
    /// </summary>
    private static string BuildId
    {
        // The "N" format gives 32 hex digits with no hyphens. Because this value is part of
        // Identity, any change to it makes both caches rebuild.
        get => typeof(WorldGenerator).Assembly.ManifestModule.ModuleVersionId.ToString("N");
    }

    private static string CacheDir(World w)
    {
        // A "cache" folder under the local save-data path. River files for different worlds sit
        // together here, and PathFor tells them apart by world name.
        return Path.Combine(global::Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "cache");
    }

    /// <summary>
    ///     What a cached result is valid for: this world (seed and the game's version of the world), this game
    ///     build, the cache format and the map size this mod adapts to.
    /// </summary>
    private static string Identity(World w)
    {
        // Seed 12345 with world-gen version 2 gives a string that starts "12345|2|", followed by
        // the build id, "fmt=1" and the size suffix. If any part differs from what the key file
        // holds, KeyMatches fails and the data is rebuilt.
        return
            $"{w.m_seed}|{w.m_worldGenVersion}|{BuildId}|fmt={CacheFormat}{WorldGenGuard.SizeSuffix}";
    }

    private static bool WriteKey(string keyPath, string dataPath, World w)
    {
        // Both callers reach this only after the data file has been written without an exception,
        // so a key is never written for data that failed to save.
        return DiskCacheKey.Write(keyPath, dataPath, Identity(w));
    }

    private static bool KeyMatches(string keyPath, string dataPath, World w)
    {
        // Returns DiskCacheKey's verdict on whether the key at keyPath still matches this world's
        // identity for dataPath. A false result sends the caller to regeneration.
        return DiskCacheKey.Matches(keyPath, dataPath, Identity(w), "WorldLoad");
    }

    /// <summary>
    ///     Workers: the processors, with one left for the game, at most 32.
    /// </summary>
    private static int Threads
    {
        // For example, 8 processors give 7 workers, 1 processor gives 0, which is raised to 1, and
        // 64 processors are capped at 32.
        get => Mathf.Clamp(SystemInfo.processorCount - 1, 1, 32);
    }

    /// <summary>
    ///     The map, split into 2048 bands of 2048: every point is independent of every other, so the bands are
    ///     handed out to the workers one at a time.
    /// </summary>
    private static void GenerateBiomePointsParallel(World world)
    {
        // The buffer is built off to the side and is attached to the world only after every worker
        // has succeeded.
        var data = new AltBiomeWorldData(2048);
        data.dt = DateTime.Now;
        var gen = WorldGenerator.instance;
        // Shared column counter. Interlocked.Increment returns the new value, so subtracting 1
        // hands each worker a distinct column 0, 1, 2 and so on, and a worker stops once it draws
        // 2048 or more.
        var next = 0;
        // Holds an exception from any worker. If one is set, the whole parallel result is
        // discarded.
        Exception err = null;
        // One signal per worker. Each signal sits in a finally block, so Wait returns even when a
        // worker throws, and the using disposes the event only after every worker is done.
        using (var done = new CountdownEvent(Threads))
        {
            for (var t = 0; t < Threads; t++)
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        int x;
                        // Each column is written by exactly one worker and no cell is shared, so
                        // the arrays are filled without locks.
                        while ((x = Interlocked.Increment(ref next) - 1) < 2048)
                        {
                            var worldX = AltBiomeWorldData.MapSpaceToWorldSpace(x);
                            for (var z = 0; z < 2048; z++)
                            {
                                var worldZ = AltBiomeWorldData.MapSpaceToWorldSpace(z);
                                // Points whose squared distance from the world centre exceeds the
                                // fixed bound are stored as ocean at height -1000 without calling
                                // the generator.
                                if (worldX * worldX + worldZ * worldZ > 1.1025E+08f)
                                {
                                    data.PointBiomes[z, x] = BiomeHelpers.ToBiomeIndex(Heightmap.Biome.Ocean);
                                    data.PointHeights[z, x] = -1000f;
                                }
                                else
                                {
                                    // The generator is called with (worldZ, worldX) while the
                                    // arrays are indexed [z, x]. These two go together, and
                                    // changing one without the other would transpose the map.
                                    var biome = gen.GetBiome(worldZ, worldX, 0.02f, false);
                                    data.PointBiomes[z, x] = BiomeHelpers.ToBiomeIndex(biome);
                                    data.PointHeights[z, x] = gen.GetBiomeHeight(biome, worldZ, worldX, out Color _, false, true);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        err = e;
                    }
                    finally
                    {
                        done.Signal();
                    }
                });
            done.Wait();
        }

        // On failure the game's single-threaded builder runs instead. The code after this relies
        // on it to fill world.m_biomeData.
        if (err != null)
        {
            Log.LogWarning($"[OblaLin] [WorldLoad] parallel biome points failed, vanilla path: {err.Message}");
            AltBiomeWorldData.GenerateBiomePoints(world);
            return;
        }

        // Marked generated and attached only after a complete run, so a partly filled map is never
        // left on the world.
        data.PointsGenerated = true;
        world.m_biomeData = data;
        data.m_world = world;
    }

    /// <summary>
    ///     Diagnostic: regenerate the vanilla way and compare, point by point, against what this instance
    ///     already has.
    /// </summary>
    private static void VerifyBiomePoints(World world)
    {
        // Holds the instance from the parallel or serial build. GenerateBiomePoints then puts a
        // fresh vanilla instance on the world, and that fresh instance is the one that stays.
        var have = world.m_biomeData;
        AltBiomeWorldData.GenerateBiomePoints(world);
        var n = 0;
        var fresh = world.m_biomeData;
        // Compares all 2048 × 2048 = 4,194,304 points with exact equality on both the biome index
        // and the float height, so even a tiny float difference counts.
        for (var x = 0; x < 2048; x++)
        for (var z = 0; z < 2048; z++)
            if (have.PointBiomes[z, x] != fresh.PointBiomes[z, x] || have.PointHeights[z, x] != fresh.PointHeights[z, x])
                n++;
        Log.LogInfo(
            $"[OblaLin] [WorldLoad] biome points verify: {n} of {2048 * 2048} point(s) differ from the vanilla build");
    }

    /// <summary>
    ///     Another mod patching <c>RenderRivers</c> needs the river pass to actually run.
    /// </summary>
    private static bool OtherModPatchesRenderRivers(out string owners)
    {
        // ForeignOwners gives a description of other mods' patches on RenderRivers, or null. The
        // pattern binds a non-null result, and both branches assign owners, returning true only
        // when a description came back.
        return WorldGenGuard.ForeignOwners(
                   new[] {AccessTools.Method(typeof(WorldGenerator), "RenderRivers")}, false,
                   out _)
               is { } o
            ? (owners = o) == o
            : (owners = null) != null;
    }

    // ----------------------------------------------------------------------------------- ZDO reader delegates

    /// <summary>
    ///     <c>ZDOExtraData.Read</c> takes its reader as <c>Func{T}</c> and its caller as
    ///     <c>Action{ZDOID,int,T}</c>, so the vanilla path allocates both for every typed value on disk. These
    ///     bind to the stream once per package; the game's own statics do the work.
    /// </summary>
    private static ZPackage s_pkg;

    /// <summary>
    /// Bound to the instance methods of s_pkg, so they read from that package only. BindReaders
    /// replaces all seven when a different package arrives.
    /// </summary>
    private static Func<float> s_rf;
    private static Func<Vector3> s_rv;
    private static Func<Quaternion> s_rq;
    private static Func<int> s_ri;
    private static Func<long> s_rl;
    private static Func<string> s_rs;
    private static Func<byte[]> s_rb;

    /// <summary>
    /// Because of the reference check, every object after the first in the same package reuses the
    /// delegates, so they are allocated once per package instead of once per object.
    /// </summary>
    private static void BindReaders(ZPackage pkg)
    {
        if (ReferenceEquals(pkg, s_pkg))
            return;
        s_pkg = pkg;
        s_rf = pkg.ReadSingle;
        s_rv = pkg.ReadVector3;
        s_rq = pkg.ReadQuaternion;
        s_ri = pkg.ReadInt;
        s_rl = pkg.ReadLong;
        s_rs = pkg.ReadString;
        s_rb = pkg.ReadByteArray;
    }

    /// <summary>Whether a patch takes <c>__runOriginal</c>, i.e. waits for the prefixes' decision.</summary>
    private static bool TakesRunOriginal(Patch p)
    {
        try
        {
            // Matched by parameter name only, so a patch that takes the original's result in some
            // other way is not detected here.
            foreach (var a in p.PatchMethod.GetParameters())
                if (a.Name == "__runOriginal")
                    return true;
            return false;
        }
        catch
        {
            // A patch that cannot be inspected counts as waiting on the original, which pushes the
            // ZDO check toward standing down.
            return true;
        }
    }

    /// <summary>Whether a patch takes the package (a parameter of type ZPackage, or named pkg).</summary>
    private static bool TakesPkg(Patch p)
    {
        try
        {
            foreach (var a in p.PatchMethod.GetParameters())
                if (a.Name == "pkg" || a.ParameterType == typeof(ZPackage))
                    return true;
            return false;
        }
        catch
        {
            // A failure here only removes the "reads pkg" note from the log line. The stand-down
            // decision does not use this method.
            return false;
        }
    }

    /// <summary>
    /// Declaring type and method name, used only for log lines. Gives "?" when reflection on the
    /// patch throws.
    /// </summary>
    private static string PatchName(Patch p)
    {
        try
        {
            return $"{p.PatchMethod.DeclaringType?.Name}.{p.PatchMethod.Name}";
        }
        catch
        {
            return "?";
        }
    }

    // Static method references, bound once for the session.
    private static readonly Action<ZDOID, int, float> s_af = ZDOExtraData.Add;
    /// <summary>
    /// Overload resolution picks each typed ZDOExtraData.Add from the delegate's parameter types.
    /// Keep each adder paired with its matching reader in the ReadFromDisk calls.
    /// </summary>
    private static readonly Action<ZDOID, int, Vector3> s_av = ZDOExtraData.Add;
    private static readonly Action<ZDOID, int, Quaternion> s_aq = ZDOExtraData.Add;
    private static readonly Action<ZDOID, int, int> s_ai = ZDOExtraData.Add;
    private static readonly Action<ZDOID, int, long> s_al = ZDOExtraData.Add;
    private static readonly Action<ZDOID, int, string> s_as = ZDOExtraData.Add;
    private static readonly Action<ZDOID, int, byte[]> s_ab = ZDOExtraData.Add;
    /// <summary>
    /// Counts objects loaded through the replayed body. LoadChunks' prefix resets it and its
    /// postfix reports it.
    /// </summary>
    private static long c_zdos;
    /// <summary>
    /// Settled on the first ZDO.Load call of the session. While true, every later call returns to
    /// the game's own body.
    /// </summary>
    private static bool s_zdoStandDown;
    private static bool s_zdoChecked;

    // ----------------------------------------------------------------------------------- chunk prefetch

    /// <summary>
    ///     Chunk file path to the bytes a worker read ahead. Cleared when the load ends.
    /// </summary>
    private static readonly Dictionary<string, byte[]> s_prefetched =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Written by the chunk reader prefix (hits and misses) and by the workers under the dictionary
    /// lock (bytes). Reset at the start of each LoadChunks.
    /// </summary>
    private static int c_prefetchHits, c_prefetchMisses;
    private static long c_prefetchBytes;
    /// <summary>
    /// Non-null only between LoadChunks' prefix and postfix. The chunk reader prefix reads null as
    /// "no prefetch running" and IsSet as "every worker has finished".
    /// </summary>
    private static CountdownEvent s_prefetchDone;

    /// <summary>
    /// Takes over VerifyBiomeData entirely: once the early exits are passed, returning false skips
    /// the game's body, so this prefix loads or builds the points, builds the sectors and writes
    /// the cache itself.
    /// </summary>
    [HarmonyPatch(typeof(AltBiomeWorldData), nameof(AltBiomeWorldData.VerifyBiomeData))]
    private static class BiomeDataPatch
    {
        /// <summary>
        /// Keeps the step-aside message to one per session.
        /// </summary>
        private static bool s_saidStoodDown;

        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(World world, bool __runOriginal)
        {
            // Last: another mod's prefix that already supplied the biome data is seen through __runOriginal.
            if (!__runOriginal)
            {
                if (!s_saidStoodDown)
                {
                    s_saidStoodDown = true;
                    Log.LogInfo(
                        "[OblaLin] [WorldLoad] Biome Data Cache steps aside: another mod's VerifyBiomeData prefix already supplied the biome data");
                }

                // Returning false keeps the original skipped, which honours the earlier prefix's
                // decision. Nothing of this mod's biome work runs then.
                return false;
            }

            var cache = On("biomecache", BiomeCache);
            var parallel = On("biomeparallel", BiomeParallel);
            // With both switches off, the game's body runs unchanged.
            if (!cache && !parallel)
                return true;
            if (WorldGenGuard.StandsDown(WorldGenGuard.Part.Biome, true))
                return true;
            // Needs a world, a running generator and local storage. If any one is missing the
            // game's body runs, even when only the parallel builder is enabled.
            if (world == null || WorldGenerator.instance == null || !FileHelpers.LocalStorageSupportedAndAllowed)
                return true;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The key file sits beside the game's biome cache file with ".fires" appended and ties
            // that file to Identity.
            var marker = AltBiomeWorldData.GetFilePath(world) + ".fires";
            // A stale cache (different build or map size, or another mod's file in the slot) is regenerated and
            // rewritten, exactly as a missing one is.
            var loaded = false;
            // The game's cache loader is tried only when the key matches. With the cache off,
            // loaded stays false and the map is always built.
            if (cache && KeyMatches(marker,
                    AltBiomeWorldData.GetFilePath(world), world))
                try
                {
                    // A false return or an exception leads to the same rebuild as a missing file.
                    loaded = AltBiomeWorldData.TryLoadCache(world);
                }
                catch (Exception e)
                {
                    Log.LogWarning($"[OblaLin] [WorldLoad] biome cache read failed, regenerating: {e.Message}");
                    loaded = false;
                }

            if (!loaded)
            {
                // Calls the game's RemoveCache for this world name before rebuilding. A new file
                // and key are written further down when the cache is on.
                AltBiomeWorldData.RemoveCache(world.m_name);
                if (parallel)
                    GenerateBiomePointsParallel(world);
                else
                    AltBiomeWorldData.GenerateBiomePoints(world);
                // Runs only on the build path, comparing the build just made with a second vanilla
                // build. That second build is the one left on the world.
                if (VerifyCaches.Value)
                    VerifyBiomePoints(world);
            }

            // Runs in both paths, after the points are in place and before SaveCache.
            world.m_biomeData.GenerateSectors();
            // Written only when this call built the map and the cache is on, so a successful cache
            // load never rewrites its own file.
            if (!loaded && cache)
                try
                {
                    world.m_biomeData.SaveCache();
                    // The key goes after the data file. If SaveCache throws, no key is written and
                    // the next load rebuilds.
                    WriteKey(marker, AltBiomeWorldData.GetFilePath(world), world);
                }
                catch (Exception e)
                {
                    Log.LogDebug($"[OblaLin] [WorldLoad] biome cache not written: {e.Message}");
                }

            Log.LogInfo(
                $"[OblaLin] [WorldLoad] biome data {(loaded ? "loaded from cache" : parallel ? $"generated on {Threads} threads" : "generated")} in {sw.ElapsedMilliseconds} ms (vanilla: regenerate every load, ~4 s on today's rig)");
            // From here on the game's VerifyBiomeData body is always skipped.
            return false;
        }
    }

    // --------------------------------------------------------------------------- lakes, rivers, rivers points

    /// <summary>
    ///     Lakes, rivers, streams and river points, read from the cache file instead of laid out again; when
    ///     they are laid out, the postfix writes them for the next load.
    /// </summary>
    [HarmonyPatch(typeof(WorldGenerator), "Pregenerate")]
    private static class RiverCachePatch
    {
        private static string PathFor(WorldGenerator g)
        {
            // For a world named "Alpha" this gives "Alpha_rivers.fires" in the cache folder. The
            // key file is this path plus ".key".
            return Path.Combine(CacheDir(g.m_world), g.m_world.m_name + "_rivers.fires");
        }

        private static bool Prefix(WorldGenerator __instance, out bool __state, bool __runOriginal)
        {
            // __state tells the postfix to write the file. It is set only where the game's body
            // runs because no usable cache was found.
            __state = false;
            // Checked before __runOriginal, so the verification rerun always reaches the game's
            // body.
            if (s_verifyingRivers)
                return true;
            // Another prefix already skipped the original. This one skips too and writes nothing.
            if (!__runOriginal)
                return false;
            // Menu worlds, a disabled switch or missing local storage leave the job to the game
            // without writing a cache.
            if (!On("rivercache", RiverCache) || __instance.m_world == null || __instance.m_world.m_menu ||
                !FileHelpers.LocalStorageSupportedAndAllowed)
                return true;
            if (WorldGenGuard.StandsDown(WorldGenGuard.Part.Rivers, true))
                return true;
            // Here __state is set, so the game lays the rivers out and the postfix still refreshes
            // the file for later starts.
            if (ServerClientUtils.IsDedicatedProcess && OtherModPatchesRenderRivers(out var owners))
            {
                if (!s_saidRenderRivers)
                {
                    s_saidRenderRivers = true;
                    Log.LogInfo(
                        $"[OblaLin] [WorldLoad] River Cache steps aside on this dedicated server: {owners} patch(es) WorldGenerator.RenderRivers (it records the river pass to send it to clients), so vanilla lays out the rivers this start (~2.4 s)");
                }

                __state = true;
                return true;
            }

            var path = PathFor(__instance);
            // A key that does not match, or a missing data file, means a rebuild, and the postfix
            // writes a new file.
            if (!KeyMatches(path + ".key", path, __instance.m_world) || !File.Exists(path))
            {
                __state = true;
                return true;
            }

            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                using (var br = new BinaryReader(File.OpenRead(path)))
                {
                    // A file whose leading format int differs from CacheFormat is rebuilt instead
                    // of being parsed.
                    if (br.ReadInt32() != CacheFormat)
                    {
                        __state = true;
                        return true;
                    }

                    // The read order must match the postfix's write order exactly: lakes, rivers,
                    // streams, the cell count, then for each cell x, y, the point count and four
                    // floats per point. A cell with 3 points takes 12 + 3 × 16 = 60 bytes.
                    __instance.m_lakes = ReadV2List(br);
                    __instance.m_rivers = ReadRivers(br);
                    __instance.m_streams = ReadRivers(br);
                    var cells = br.ReadInt32();
                    // The capacity comes from the count in the file, so the dictionary does not
                    // grow while it is being filled.
                    var riverPoints = new Dictionary<Vector2i, WorldGenerator.RiverPoint[]>(cells);
                    for (var i = 0; i < cells; i++)
                    {
                        var key = new Vector2i(br.ReadInt32(), br.ReadInt32());
                        var count = br.ReadInt32();
                        var points = new WorldGenerator.RiverPoint[count];
                        for (var j = 0; j < count; j++)
                        {
                            points[j].p = new Vector2(br.ReadSingle(), br.ReadSingle());
                            points[j].w = br.ReadSingle();
                            points[j].w2 = br.ReadSingle();
                        }

                        riverPoints[key] = points;
                    }

                    __instance.m_riverPoints = riverPoints;
                }

                // Verification runs only on this cache-load path.
                if (VerifyCaches.Value)
                    VerifyRivers(__instance);
                Log.LogInfo(
                    $"[OblaLin] [WorldLoad] lakes and rivers loaded from cache in {sw.ElapsedMilliseconds} ms ({__instance.m_lakes.Count} lakes, {__instance.m_rivers.Count} rivers, {__instance.m_streams.Count} streams, {__instance.m_riverPoints.Count} river cells; vanilla recomputes them every load, ~2.4 s on today's rig)");
                // Skips the game's Pregenerate. The postfix still runs, but with __state false it
                // does not write.
                return false;
            }
            catch (Exception e)
            {
                Log.LogWarning($"[OblaLin] [WorldLoad] river cache read failed, regenerating: {e.Message}");
                // Gives the game's body empty river, stream and river-point collections to fill,
                // instead of whatever a partial read left behind.
                __instance.m_riverPoints = new Dictionary<Vector2i, WorldGenerator.RiverPoint[]>();
                __instance.m_rivers = new List<WorldGenerator.River>();
                __instance.m_streams = new List<WorldGenerator.River>();
                __state = true;
                return true;
            }
        }

        /// <summary>
        /// Runs after every Pregenerate. It writes only when the prefix let the game's body run in
        /// place of a usable cache.
        /// </summary>
        private static void Postfix(WorldGenerator __instance, bool __state)
        {
            if (!__state)
                return;
            try
            {
                var path = PathFor(__instance);
                // Creates the cache folder on first use. CreateDirectory does nothing when the
                // folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var bw = new BinaryWriter(File.Create(path)))
                {
                    bw.Write(CacheFormat);
                    WriteV2List(bw, __instance.m_lakes);
                    WriteRivers(bw, __instance.m_rivers);
                    WriteRivers(bw, __instance.m_streams);
                    // Dictionary enumeration order sets the order of cells in the file. The reader
                    // keys each cell by its coordinates, so that order does not matter.
                    bw.Write(__instance.m_riverPoints.Count);
                    foreach (var kv in __instance.m_riverPoints)
                    {
                        bw.Write(kv.Key.x);
                        bw.Write(kv.Key.y);
                        bw.Write(kv.Value.Length);
                        foreach (var point in kv.Value)
                        {
                            bw.Write(point.p.x);
                            bw.Write(point.p.y);
                            bw.Write(point.w);
                            bw.Write(point.w2);
                        }
                    }
                }

                // The key is written after the data file is closed. If writing the data fails, the
                // catch skips this line and no key is written.
                WriteKey(path + ".key", path, __instance.m_world);
                Log.LogDebug("[OblaLin] [WorldLoad] lakes and rivers cached for the next load");
            }
            catch (Exception e)
            {
                // A failed write is logged at debug level only, and the load goes on with the
                // rivers already laid out.
                Log.LogDebug($"[OblaLin] [WorldLoad] river cache not written: {e.Message}");
            }
        }

        private static void WriteV2List(BinaryWriter bw, List<Vector2> l)
        {
            // A null list is written as count 0 and reads back as an empty list, not null. Two
            // lakes take 4 + 2 × 8 = 20 bytes.
            bw.Write(l?.Count ?? 0);
            if (l == null)
                return;
            foreach (var v in l)
            {
                bw.Write(v.x);
                bw.Write(v.y);
            }
        }

        private static List<Vector2> ReadV2List(BinaryReader br)
        {
            var count = br.ReadInt32();
            var list = new List<Vector2>(count);
            for (var i = 0; i < count; i++)
                list.Add(new Vector2(br.ReadSingle(), br.ReadSingle()));
            return list;
        }

        private static void WriteRivers(BinaryWriter bw, List<WorldGenerator.River> l)
        {
            // Ten floats per river, 40 bytes each. The field order must match ReadRivers.
            bw.Write(l?.Count ?? 0);
            if (l == null)
                return;
            foreach (var r in l)
            {
                bw.Write(r.p0.x);
                bw.Write(r.p0.y);
                bw.Write(r.p1.x);
                bw.Write(r.p1.y);
                bw.Write(r.center.x);
                bw.Write(r.center.y);
                bw.Write(r.widthMin);
                bw.Write(r.widthMax);
                bw.Write(r.curveWidth);
                bw.Write(r.curveWavelength);
            }
        }

        private static List<WorldGenerator.River> ReadRivers(BinaryReader br)
        {
            var count = br.ReadInt32();
            var list = new List<WorldGenerator.River>(count);
            for (var i = 0; i < count; i++)
            {
                // The three vectors are read inside the initializer in the same order that
                // WriteRivers wrote them.
                var r = new WorldGenerator.River
                {
                    p0 = new Vector2(br.ReadSingle(), br.ReadSingle()),
                    p1 = new Vector2(br.ReadSingle(), br.ReadSingle()),
                    center = new Vector2(br.ReadSingle(), br.ReadSingle())
                };
                r.widthMin = br.ReadSingle();
                r.widthMax = br.ReadSingle();
                r.curveWidth = br.ReadSingle();
                r.curveWavelength = br.ReadSingle();
                list.Add(r);
            }

            return list;
        }

        /// <summary>
        ///     Diagnostic: lay the rivers out the vanilla way and compare against the cached ones, then put the
        ///     cached ones back.
        /// </summary>
        private static void VerifyRivers(WorldGenerator g)
        {
            // Keeps references to the cached collections so they can be put back after the vanilla
            // rerun.
            var lakes = g.m_lakes;
            var rivers = g.m_rivers;
            var streams = g.m_streams;
            var riverPoints = g.m_riverPoints;
            g.m_rivers = new List<WorldGenerator.River>();
            g.m_streams = new List<WorldGenerator.River>();
            g.m_riverPoints = new Dictionary<Vector2i, WorldGenerator.RiverPoint[]>();
            // The random state is saved before the rerun and restored after it, in the finally
            // block, so the rerun leaves UnityEngine.Random where it was for the rest of the load.
            var randomState = UnityEngine.Random.state;
            s_verifyingRivers = true;
            try
            {
                // Invoked through reflection on the patched method, so the prefix runs, sees
                // s_verifyingRivers and lets the game's body run.
                AccessTools.Method(typeof(WorldGenerator), "Pregenerate").Invoke(g, null);
            }
            finally
            {
                s_verifyingRivers = false;
                UnityEngine.Random.state = randomState;
            }

            var n = 0;
            // A difference in any list count is reported as -1 and no points are compared.
            if (g.m_lakes.Count != lakes.Count || g.m_rivers.Count != rivers.Count ||
                g.m_streams.Count != streams.Count || g.m_riverPoints.Count != riverPoints.Count)
            {
                n = -1;
            }
            else
            {
                // Compares only river points, by position and w. A missing cell or a length
                // difference counts once, and otherwise each point that differs counts once.
                foreach (var kv in riverPoints)
                    if (!g.m_riverPoints.TryGetValue(kv.Key, out var fresh) || fresh.Length != kv.Value.Length)
                        n++;
                    else
                        for (var i = 0; i < fresh.Length; i++)
                            if (fresh[i].p != kv.Value[i].p || fresh[i].w != kv.Value[i].w)
                                n++;
            }

            Log.LogInfo(
                $"[OblaLin] [WorldLoad] river cache verify: {(n < 0 ? "list counts differ" : $"{n} river point(s) differ")} against the vanilla build");
            // Puts the cached collections back, so the vanilla rerun's output is discarded
            // whatever the result.
            g.m_lakes = lakes;
            g.m_rivers = rivers;
            g.m_streams = streams;
            g.m_riverPoints = riverPoints;
        }
    }

    // ----------------------------------------------------------------------------------- ZDO load

    /// <summary>
    ///     The game's own <c>ZDO.Load</c>, with the typed-value readers and adders bound once instead of
    ///     allocated for every object. Stands down when another mod patches <c>ZDO.Load</c> in a way that
    ///     depends on the original body running.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Load))]
    private static class ZdoLoadPatch
    {
        /// <summary>
        /// Runs once per object. The GC hold tick comes first, so it counts every object even when
        /// the replay is off or has stood down.
        /// </summary>
        private static bool Prefix(ZDO __instance, ZPackage pkg, Version.World version)
        {
            GcMoments.LoadHoldZdoTick();
            if (!On("zdonogarbage", ZdoNoGarbage))
                return true;
            // The inspection of the patch list runs once per session, on the first object.
            if (!s_zdoChecked)
            {
                s_zdoChecked = true;
                var loadInfo = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZDO), nameof(ZDO.Load)));
                var foreign = 0;
                var feeding = new List<string>();
                var after = new List<string>();
                if (loadInfo is not null)
                {
                    // Every prefix from another owner counts as relying on the original body.
                    foreach (var p in loadInfo.Prefixes)
                        if (p.owner != Plugin.PluginGuid)
                        {
                            foreign++;
                            feeding.Add($"{p.owner} prefix");
                        }

                    // A postfix or finalizer that waits for the prefixes ("__runOriginal") depends on the
                    // original body; the rest read the loaded object after the load.
                    foreach (var p in loadInfo.Postfixes)
                        if (p.owner != Plugin.PluginGuid)
                        {
                            if (TakesRunOriginal(p))
                            {
                                foreign++;
                                feeding.Add($"{p.owner} postfix (reads __runOriginal)");
                            }
                            else
                            {
                                after.Add(
                                    $"{p.owner} postfix {PatchName(p)}{(TakesPkg(p) ? " (reads pkg: same read position as the game's own load)" : "")}");
                            }
                        }

                    foreach (var p in loadInfo.Finalizers)
                        if (p.owner != Plugin.PluginGuid)
                        {
                            if (TakesRunOriginal(p))
                            {
                                foreign++;
                                feeding.Add($"{p.owner} finalizer (reads __runOriginal)");
                            }
                            else
                            {
                                after.Add(
                                    $"{p.owner} finalizer {PatchName(p)}{(TakesPkg(p) ? " (reads pkg: same read position as the game's own load)" : "")}");
                            }
                        }

                    // Each transpiler counts, whoever owns it.
                    foreach (var p in loadInfo.Transpilers)
                    {
                        foreign++;
                        feeding.Add($"{p.owner} transpiler");
                    }
                }

                // Stand down only when some other mod depends on the original ZDO.Load body.
                s_zdoStandDown = foreign > 0;
                if (s_zdoStandDown)
                    Log.LogInfo($"[OblaLin] [WorldLoad] another mod patches ZDO.Load ({foreign} patch(es): {string.Join(", ", feeding)}); 'ZDO Load Without Delegate Garbage' stands down");
                else if (after.Count > 0)
                    Log.LogInfo(
                        $"[OblaLin] [WorldLoad] 'ZDO Load Without Delegate Garbage' stays on with {after.Count} other patch(es) that run after the load: {string.Join(", ", after)} (they get the same loaded object as after the game's own load)");
            }

            if (s_zdoStandDown)
                return true;
            var z = __instance;
            var hasRevision = version >= Version.World.ZDOHasRevisionAndOwner;
            // Pre-increment, so the first object of a session gets one more than the counter's
            // previous value.
            z.m_uid.SetID(++ZDOID.m_loadID);
            z.OwnerRevision = 0;
            z.DataRevision = 0U;
            z.Owned = false;
            z.Owner = false;
            z.SaveClone = false;
            // Bits 0 to 7 say which extra-data sections follow, 256 marks persistent, 512 distant,
            // bits 10 and 11 hold the type, 4096 a rotation and 8192 a packed position. For
            // example 8464 (8192 + 256 + 16) reads a packed position, marks the object persistent,
            // leaves type 0, skips the rotation and reads only the int section.
            var flags = pkg.ReadUShort();
            z.Persistent = (flags & 256) != 0;
            z.Distant = (flags & 512) != 0;
            z.Type = (ZDO.ObjectType)((flags >> 10) & 3);
            var packedPosition = (flags & 8192) != 0;
            var hasRotation = (flags & 4096) != 0;
            // Saves without a revision carry an extra Vector2s that is read and dropped, which
            // keeps the read position aligned with the fields after it.
            if (!hasRevision)
                pkg.ReadVector2s();
            if (packedPosition)
            {
                var packed = pkg.ReadVector2s();
                z.m_position = new Vector3(packed.x, 0.0f, packed.y);
            }
            else
            {
                z.m_position = pkg.ReadVector3();
            }

            z.m_prefab = pkg.ReadInt();
            if (hasRotation)
                z.m_rotation = hasRevision ? pkg.ReadSmallRotation() : pkg.ReadVector3();
            // With the low byte clear there is no extra data, so the readers are not bound at all.
            if ((flags & 255 /*0xFF*/) != 0)
            {
                BindReaders(pkg);
                if ((flags & 1) != 0)
                {
                    var type = (ZDOExtraData.ConnectionType)pkg.ReadByte();
                    var connectionHash = pkg.ReadInt();
                    ZDOExtraData.SetConnectionData(z.m_uid, type, connectionHash);
                }

                // The sections are read float, Vector3, quaternion, int, long, string, byte array.
                // This order has to match the order of the data in the package.
                ZDODataHelper.ReadFromDisk((flags & 2) != 0, pkg, version, ZDOExtraData.Type.Float, z.m_uid, s_rf, s_af);
                ZDODataHelper.ReadFromDisk((flags & 4) != 0, pkg, version, ZDOExtraData.Type.Vec3, z.m_uid, s_rv, s_av);
                ZDODataHelper.ReadFromDisk((flags & 8) != 0, pkg, version, ZDOExtraData.Type.Quat, z.m_uid, s_rq, s_aq);
                ZDODataHelper.ReadFromDisk((flags & 16) != 0, pkg, version, ZDOExtraData.Type.Int, z.m_uid, s_ri, s_ai);
                ZDODataHelper.ReadFromDisk((flags & 32) != 0, pkg, version, ZDOExtraData.Type.Long, z.m_uid, s_rl, s_al);
                ZDODataHelper.ReadFromDisk((flags & 64) != 0, pkg, version, ZDOExtraData.Type.String, z.m_uid, s_rs, s_as);
                ZDODataHelper.ReadFromDisk((flags & 128) != 0, pkg, version, ZDOExtraData.Type.ByteArray, z.m_uid, s_rb, s_ab);
            }

            c_zdos++;
            // Skips the game's ZDO.Load. Postfixes still run on the object filled here.
            return false;
        }
    }

    [HarmonyPatch(typeof(ZDOMan), "LoadChunks")]
    private static class LoadChunksPatch
    {
        private static void Prefix(string saveDirectory, FileHelpers.FileSource fileSource)
        {
            // The counters are reset for every load, local or not, so the postfix reports only
            // this load.
            GcMoments.LoadHoldBegin();
            c_zdos = 0;
            c_prefetchHits = c_prefetchMisses = 0;
            c_prefetchBytes = 0;
            // Prefetch covers local saves only. Any other source reads through the game's own
            // path.
            if (!On("chunkprefetch", ChunkPrefetch) || fileSource != FileHelpers.FileSource.Local)
                return;
            List<string> files;
            try
            {
                // If the file list cannot be had, prefetch stays off for this load.
                files = SaveSystem.GetChunkFilesForSave(saveDirectory);
            }
            catch
            {
                return;
            }

            if (files == null || files.Count == 0)
                return;

            // Read ahead: the worker pool pulls the chunk files from disk in order while the game parses the
            // earlier ones.
            lock (s_prefetched)
            {
                s_prefetched.Clear();
            }

            var next = 0;
            // Not disposed here. It is published in s_prefetchDone and dropped by the postfix.
            var done = new CountdownEvent(Threads);
            for (var t = 0; t < Threads; t++)
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        int x;
                        // Same shared-counter scheme as the biome workers: files are claimed in
                        // list order, each by one worker.
                        while ((x = Interlocked.Increment(ref next) - 1) < files.Count)
                        {
                            var f = files[x];
                            try
                            {
                                // A read failure is swallowed, so that file simply is not in the
                                // dictionary and the reader falls back to disk.
                                var bytes = File.ReadAllBytes(f);
                                lock (s_prefetched)
                                {
                                    s_prefetched[f] = bytes;
                                    c_prefetchBytes += bytes.Length;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    finally
                    {
                        done.Signal();
                    }
                });

            s_prefetchDone = done;
        }

        private static void Postfix()
        {
            GcMoments.LoadHoldChunksEnd();
            // The summary goes to info only when one of the two features did something in this
            // load, and to debug otherwise.
            var worked = (On("zdonogarbage", ZdoNoGarbage) && !s_zdoStandDown) || c_prefetchHits + c_prefetchMisses > 0;
            var info =
                $"[OblaLin] [WorldLoad] ZDOs loaded: {c_zdos:N0}{(On("zdonogarbage", ZdoNoGarbage) && !s_zdoStandDown ? " without delegate garbage" : "")}; chunk prefetch {(c_prefetchHits + c_prefetchMisses > 0 ? $"{c_prefetchHits} file(s) from memory, {c_prefetchMisses} from disk, {c_prefetchBytes >> 20} MB" : "off")}";
            if (worked)
                Log.LogInfo(info);
            else
                Log.LogDebug(info);
            // Clearing the dictionary drops this module's references to every prefetched byte
            // array. Nulling s_prefetchDone turns the reader prefix off until the next load.
            lock (s_prefetched)
            {
                s_prefetched.Clear();
            }

            s_prefetchDone = null;
        }
    }

    /// <summary>
    ///     Serves the prefetched bytes, or falls through to vanilla. <c>SaveReader</c> is the game's own
    ///     package + binary reader pair, and the stream is positioned at 0 exactly as a fresh
    ///     <c>File.Open</c> would leave it.
    /// </summary>
    [HarmonyPatch(typeof(SaveFileHelper), "CreateZPackageForReading")]
    private static class ChunkReaderPatch
    {
        /// <summary>
        /// Returning false hands the game a reader over bytes already in memory. Returning true
        /// lets the game open the file itself.
        /// </summary>
        private static bool Prefix(string path, FileHelpers.FileSource fileSource, ref SaveFileHelper.SaveReader __result)
        {
            if (s_prefetchDone == null || fileSource != FileHelpers.FileSource.Local)
                return true;
            // Accept the path with and without ensured slashes.
            var key = path.EnsureSlashes();
            byte[] bytes = null;
            // Wait for the workers, but never past the moment they are all done.
            for (var spin = 0; spin < 20000; spin++)
            {
                lock (s_prefetched)
                {
                    // Tries both the slash-ensured form and the raw path, under the same lock the
                    // workers write with.
                    if (s_prefetched.TryGetValue(key, out bytes) || s_prefetched.TryGetValue(path, out bytes)) break;
                }

                // Once every worker has signalled, an absent file will not arrive, so the game
                // reads it from disk.
                if (s_prefetchDone.IsSet)
                    break;
                Thread.Sleep(1);
            }

            if (bytes == null)
            {
                // Counted as a miss and read through the game's own path.
                c_prefetchMisses++;
                return true;
            }

            c_prefetchHits++;
            // A read-only stream over the prefetched array. The array stays in the dictionary
            // until the postfix clears it.
            var stream = new MemoryStream(bytes, false);
            var binaryReader = new BinaryReader(stream);
            var zpackage = new ZPackage();
            zpackage.SetReader(binaryReader);
            __result = new SaveFileHelper.SaveReader(binaryReader, zpackage);
            return false;
        }
    }

    // ----------------------------------------------------------------------------- location prewarm

    /// <summary>
    ///     Loads the prefabs of the locations around the player and keeps them referenced for the session.
    /// </summary>
    private sealed class PrewarmHost : MonoBehaviour
    {
        /// <summary>
        /// Names of prefabs already requested. A name is added before the load, so a prefab whose
        /// load throws is not tried again.
        /// </summary>
        private readonly HashSet<string> _warm = new();
        private readonly List<SoftReference<GameObject>> _held = new();
        /// <summary>
        /// Unscaled time of the next tick, so pausing or changing the time scale does not stop the
        /// work.
        /// </summary>
        private float _next;

        private void Update()
        {
            // Turning the switch off releases everything and clears the sets, so turning it back
            // on starts from nothing.
            if (!On("locprewarm", LocationPrewarm))
            {
                Release();
                return;
            }

            if (Time.unscaledTime < _next)
                return;
            // One pass every 2 seconds of real time.
            _next = Time.unscaledTime + 2f;
            var player = Player.m_localPlayer;
            var zs = ZoneSystem.instance;
            // Runs only with a local player on a process that is the server, since the location
            // instances are read from the local ZoneSystem.
            if (player == null || zs == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            var centre = ZoneSystem.GetZone(player.transform.position);
            var radius = PrewarmZones.Value;
            // Two locations per tick.
            var n = 0;
            foreach (var kv in zs.m_locationInstances)
            {
                // A square of zones, not a circle: |dx| and |dy| must both be within the radius.
                if (Mathf.Abs(kv.Key.x - centre.x) > radius || Mathf.Abs(kv.Key.y - centre.y) > radius)
                    continue;
                var loc = kv.Value.m_location;
                if (loc == null || !loc.m_enable)
                    continue;
                var prefab = loc.m_prefabName;
                // Duplicate prefab names among instances are loaded only once.
                if (prefab == null || !_warm.Add(prefab))
                    continue;
                try
                {
                    loc.m_prefab.Load();
                    _held.Add(loc.m_prefab);
                    n++;
                }
                catch (Exception e)
                {
                    Log.LogDebug($"[OblaLin] [WorldLoad] prewarm skipped {prefab}: {e.Message}");
                }

                // At most two loads per tick, which spreads the work over frames.
                if (n >= 2)
                    break;
            }

            if (n > 0)
                Log.LogDebug(
                    $"[OblaLin] [WorldLoad] prewarmed {n} location prefab(s) within {radius} zone(s) ({_warm.Count} warm, {_held.Count} held)");
            // Bounded: past 64 held prefabs, the oldest is released.
            if (_held.Count > 64)
            {
                // The released prefab's name stays in _warm, so this host does not load it again
                // until Release clears the set.
                _held[0].Release();
                _held.RemoveAt(0);
            }
        }

        private void Release()
        {
            // Each release has its own try, so one failure does not stop the others.
            foreach (var r in _held)
                try
                {
                    r.Release();
                }
                catch
                {
                }

            _held.Clear();
            _warm.Clear();
        }

        private void OnDestroy()
        {
            // Releases the held prefabs when the host object is destroyed.
            Release();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class PrewarmStart
    {
        private static void Postfix()
        {
            // One host per session. DontDestroyOnLoad keeps it across scene changes, and the hide
            // flags keep it out of the hierarchy and out of saved scenes.
            if (s_prewarm == null)
            {
                var go = new GameObject("OblaLin_LocationPrewarm");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                s_prewarm = go.AddComponent<PrewarmHost>();
            }
        }
    }

    /// <summary>
    /// Set by the first ZNetScene.Awake postfix and never reset by this class, so later Awake calls
    /// reuse the same host.
    /// </summary>
    private static PrewarmHost s_prewarm;
}
