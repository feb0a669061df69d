// Stand-in for the game's Utils (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static float LengthXZ(Vector3 v)
    {
        return Mathf.Sqrt(v.x * v.x + v.z * v.z);
    }

    public static float DistanceSqr(Vector3 v0, Vector3 v1)
    {
        return (v1 - v0).sqrMagnitude;
    }

    public static float ChebyshevDistance(Vector3 a, Vector3 b)
    {
        return Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Max(Mathf.Abs(a.y - b.y), Mathf.Abs(a.z - b.z)));
    }

    public static Camera GetMainCamera()
    {
        return Camera.main;
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        return GetPrefabName(gameObject.name);
    }

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return cut >= 0 ? name.Substring(0, cut).TrimEnd() : name;
    }

    /// <summary>
    /// The fileSource argument is ignored, so the path is always SaveData under the working
    /// directory; the game picks the folder by source.
    /// </summary>
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource)
    {
        return Path.Combine(Directory.GetCurrentDirectory(), "SaveData");
    }

    public static void IncrementOrSet<T>(Dictionary<T, float> dict, T key, float amount)
    {
        dict.TryGetValue(key, out float value);
        dict[key] = value + amount;
    }

    public static bool CustomStartsWith(string str, string prefix)
    {
        return str.StartsWith(prefix, System.StringComparison.Ordinal);
    }

    public static Color32[] CompressedBufferToColors(byte[] data)
    {
        // Returns an empty array without reading data, unlike the game, which decompresses the
        // buffer into colors.
        return new Color32[0];
    }

    public static Color[] CompressedHalfBufferToRedChannel(byte[] data)
    {
        // Returns an empty array without reading data, unlike the game, which decompresses the
        // buffer.
        return new Color[0];
    }
}
