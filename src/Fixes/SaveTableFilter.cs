using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes;

/// <summary>
/// ZDOExtraData.PrepareSave copies the seven payload tables (floats, vectors, quaternions,
/// ints, longs, strings, byte arrays) and the connection hashes wholesale - the whole world -
/// while the game is frozen for the save.
///
/// What changes:
///  - During a world save (flag around ZDOMan.PrepareSave) the tables are copied entry by
///    entry, only for the objects of the chunks that get written.
///  - RegenerateConnectionHashData runs once, ahead of the copy.
///
/// A filter that throws falls back to the game's full copy.
/// </summary>
[HarmonyPatch]
internal static class SaveTableFilter
{
    internal static ConfigEntry<bool> Enabled = null!;

    /// <summary>
    /// True only between the ZDOMan.PrepareSave prefix and its finalizer. Any other call of
    /// ZDOExtraData.PrepareSave gets the game's copy.
    /// </summary>
    private static bool s_inWorldSave;
    /// <summary>
    /// Tells the postfix which path ran.
    /// </summary>
    private static bool s_filtered;
    private static int s_ids;
    /// <summary>
    /// Stopwatch timestamps in Stopwatch.Frequency units, not TimeSpan ticks.
    /// </summary>
    private static long s_regenStart;
    private static long s_regenTicks;
    private static long s_allStart;

    internal static void Bind(ConfigFile c) => Enabled = c.Bind("Performance", "Save Copies Only What It Writes", true,
        "A world save copies the data of the chunks it is writing instead of the whole world, " +
        "which shortens the save stall on big worlds.");

    // The flag is up while ZDOMan.PrepareSave runs: the ZDOExtraData.PrepareSave inside it
    // belongs to a world save.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
    [HarmonyPrefix]
    private static void WorldSaveStart() => s_inWorldSave = true;

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
    [HarmonyFinalizer] // the save can end with an exception: the flag must still come down
    private static void WorldSaveEnd() => s_inWorldSave = false;

    [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.RegenerateConnectionHashData))]
    [HarmonyPrefix]
    private static void RegenStart() => s_regenStart = Stopwatch.GetTimestamp();

    [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.RegenerateConnectionHashData))]
    [HarmonyPostfix]
    private static void RegenEnd() => s_regenTicks = Stopwatch.GetTimestamp() - s_regenStart;

    [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.PrepareSave))]
    [HarmonyPrefix]
    private static bool Prefix()
    {
        // The measurement starts before the regen, so the total includes the connection hashes.
        s_allStart = Stopwatch.GetTimestamp();
        // Reset on every call, so a disabled, outside or failed run logs as a full copy.
        s_filtered = false;
        if (!Enabled.Value || !s_inWorldSave)
        {
            return true;
        }
        // No manager or no save data: the game's copy runs.
        List<System.Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>? chunks = ZDOMan.instance?.m_saveData?.m_objectsByChunk;
        if (chunks == null)
        {
            Plugin.Log.LogDebug("[OblaLin] save tables: no chunk list, vanilla copy");
            return true;
        }
        try
        {
            // the connection hashes the copy reads, built from the live objects first
            ZDOExtraData.RegenerateConnectionHashData();

            // Example: chunks holding 120 and 80 objects give 200. This count is only logged.
            int ids = 0;
            foreach (System.Tuple<ZoneSystem.ChunkIndex, List<ZDO>> tuple in chunks)
            {
                ids += tuple.Item2.Count;
            }

            // The tables are filled in new dictionaries. If anything throws before they are
            // assigned, the s_save* tables are untouched and the game copies from scratch.
            Dictionary<ZDOID, BinarySearchDictionary<int, float>> floats = New<float>();
            Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> vec3s = New<Vector3>();
            Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> quats = New<Quaternion>();
            Dictionary<ZDOID, BinarySearchDictionary<int, int>> ints = New<int>();
            Dictionary<ZDOID, BinarySearchDictionary<int, long>> longs = New<long>();
            Dictionary<ZDOID, BinarySearchDictionary<int, string>> strings = New<string>();
            Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> byteArrays = New<byte[]>();
            Dictionary<ZDOID, ZDOConnectionHashData> hashes = new Dictionary<ZDOID, ZDOConnectionHashData>();

            foreach (System.Tuple<ZoneSystem.ChunkIndex, List<ZDO>> tuple in chunks)
            {
                foreach (ZDO zdo in tuple.Item2)
                {
                    // An object with no entry in a table gets none in the copy; Copy skips it.
                    ZDOID id = zdo.m_uid;
                    Copy(ZDOExtraData.s_floats, floats, id);
                    Copy(ZDOExtraData.s_vec3, vec3s, id);
                    Copy(ZDOExtraData.s_quats, quats, id);
                    Copy(ZDOExtraData.s_ints, ints, id);
                    Copy(ZDOExtraData.s_longs, longs, id);
                    Copy(ZDOExtraData.s_strings, strings, id);
                    Copy(ZDOExtraData.s_byteArrays, byteArrays, id);
                    if (ZDOExtraData.s_connectionsHashData.TryGetValue(id, out ZDOConnectionHashData? hash))
                    {
                        hashes[id] = hash;
                    }
                }
            }
            // Assigned only after every copy succeeded, so the save never reads a half-built set.
            ZDOExtraData.s_saveFloats = floats;
            ZDOExtraData.s_saveVec3s = vec3s;
            ZDOExtraData.s_saveQuats = quats;
            ZDOExtraData.s_saveInts = ints;
            ZDOExtraData.s_saveLongs = longs;
            ZDOExtraData.s_saveStrings = strings;
            ZDOExtraData.s_saveByteArrays = byteArrays;
            ZDOExtraData.s_saveConnections = hashes;
            s_ids = ids;
            s_filtered = true;
            // Skips the game's copy. Harmony still runs the postfix.
            return false;
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"[OblaLin] save table filter failed, this save uses vanilla's full copy: {ex.GetType().Name}: {ex.Message}");
            // The game's copy runs in full. Tables built here are dropped.
            return true;
        }
    }

    [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.PrepareSave))]
    [HarmonyPostfix]
    private static void Postfix()
    {
        // Example: Frequency 10,000,000 gives 10,000 ticks per ms, so 250,000 ticks read as 25 ms.
        double ticksPerMs = Stopwatch.Frequency / 1000.0;
        double all = (Stopwatch.GetTimestamp() - s_allStart) / ticksPerMs;
        double regen = s_regenTicks / ticksPerMs;
        Plugin.Log.LogDebug($"[OblaLin] save tables: {all:0} ms in all, connection hashes {regen:0} ms, table copy {all - regen:0} ms; " +
                             (s_filtered ? $"filtered to {s_ids} objects" : "vanilla full copy") + $"; world save {s_inWorldSave}");
    }

    private static Dictionary<ZDOID, BinarySearchDictionary<int, T>> New<T>()
        => new Dictionary<ZDOID, BinarySearchDictionary<int, T>>();

    private static void Copy<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> from,
                                Dictionary<ZDOID, BinarySearchDictionary<int, T>> to, ZDOID id)
    {
        if (from.TryGetValue(id, out BinarySearchDictionary<int, T>? inner))
        {
            // Each object's inner table is stored as its Clone, cast back from object, not as the
            // live reference.
            to[id] = (BinarySearchDictionary<int, T>)inner.Clone();
        }
    }
}
