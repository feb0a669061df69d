// Stand-in for the game's ZDOExtraData (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public static class ZDOExtraData
{
    public enum Type
    {
        Float,
        Vec3,
        Quat,
        Int,
        Long,
        String,
        ByteArray,
    }

    public enum ConnectionType : byte
    {
        None,
        Portal,
    }

    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    public static Dictionary<ZDOID, ZDOConnectionHashData> s_connectionsHashData = new Dictionary<ZDOID, ZDOConnectionHashData>();
    // The object each object is connected to (a portal's other end), read by GetConnectionZDOID.
    public static Dictionary<ZDOID, ZDOID> s_connections = new Dictionary<ZDOID, ZDOID>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_saveFloats;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_saveVec3s;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_saveQuats;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_saveInts;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_saveLongs;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_saveStrings;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_saveByteArrays;
    public static Dictionary<ZDOID, ZDOConnectionHashData> s_saveConnections;

    public static void Add(ZDOID zid, int hash, float value) { Put(s_floats, zid, hash, value); }
    public static void Add(ZDOID zid, int hash, Vector3 value) { Put(s_vec3, zid, hash, value); }
    public static void Add(ZDOID zid, int hash, Quaternion value) { Put(s_quats, zid, hash, value); }
    public static void Add(ZDOID zid, int hash, int value) { Put(s_ints, zid, hash, value); }
    public static void Add(ZDOID zid, int hash, long value) { Put(s_longs, zid, hash, value); }
    public static void Add(ZDOID zid, int hash, string value) { Put(s_strings, zid, hash, value); }
    public static void Add(ZDOID zid, int hash, byte[] value) { Put(s_byteArrays, zid, hash, value); }

    private static void Put<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID zid, int hash, T value)
    {
        if (!table.TryGetValue(zid, out BinarySearchDictionary<int, T> values))
        {
            values = table[zid] = new BinarySearchDictionary<int, T>();
        }
        values[hash] = value;
    }

    public static T Get<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID zid, int hash, T defaultValue)
    {
        return table.TryGetValue(zid, out BinarySearchDictionary<int, T> values) && values.TryGetValue(hash, out T value) ? value : defaultValue;
    }

    public static bool Remove<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID zid, int hash)
    {
        return table.TryGetValue(zid, out BinarySearchDictionary<int, T> values) && values.Remove(hash);
    }

    /// <summary>
    /// Reserves nothing here; the game sizes the object's table for the count ahead, while Add
    /// still fills it either way.
    /// </summary>
    public static void Reserve(ZDOID zid, Type type, int size)
    {
    }

    public static void Release(ZDOID zid)
    {
        s_floats.Remove(zid);
        s_vec3.Remove(zid);
        s_quats.Remove(zid);
        s_ints.Remove(zid);
        s_longs.Remove(zid);
        s_strings.Remove(zid);
        s_byteArrays.Remove(zid);
        s_connectionsHashData.Remove(zid);
    }

    public static void SetConnectionData(ZDOID zid, ConnectionType type, int hash)
    {
        s_connectionsHashData[zid] = new ZDOConnectionHashData(type, hash);
    }

    /// <summary>
    /// Empty here, so PrepareSave copies s_connectionsHashData as it stands; the game rebuilds that
    /// table from the live connections first.
    /// </summary>
    public static void RegenerateConnectionHashData()
    {
    }

    public static void PrepareSave()
    {
        RegenerateConnectionHashData();
        s_saveFloats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>(s_floats);
        s_saveVec3s = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>(s_vec3);
        s_saveQuats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>(s_quats);
        s_saveInts = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>(s_ints);
        s_saveLongs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>(s_longs);
        s_saveStrings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>(s_strings);
        s_saveByteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>(s_byteArrays);
        s_saveConnections = new Dictionary<ZDOID, ZDOConnectionHashData>(s_connectionsHashData);
    }

    // Called by the save writer once per saved object: whether the object has data to write.
    public static bool GetSaveData(ZDOID zid)
    {
        return s_saveFloats != null && (s_saveFloats.ContainsKey(zid) || s_saveVec3s.ContainsKey(zid) || s_saveQuats.ContainsKey(zid)
            || s_saveInts.ContainsKey(zid) || s_saveLongs.ContainsKey(zid) || s_saveStrings.ContainsKey(zid)
            || s_saveByteArrays.ContainsKey(zid) || s_saveConnections.ContainsKey(zid));
    }

    public static void ClearSave()
    {
        s_saveFloats = null;
        s_saveVec3s = null;
        s_saveQuats = null;
        s_saveInts = null;
        s_saveLongs = null;
        s_saveStrings = null;
        s_saveByteArrays = null;
        s_saveConnections = null;
    }
}
