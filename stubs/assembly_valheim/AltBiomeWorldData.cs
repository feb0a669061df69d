// Stand-in for the game's AltBiomeWorldData (assembly_valheim): only what OblaLin uses.
using System;
using System.IO;

public class AltBiomeWorldData
{
    public World m_world;
    public DateTime dt;
    public byte[,] PointBiomes;
    public float[,] PointHeights;
    public bool PointsGenerated;
    public bool IsReady;

    public AltBiomeWorldData(int size)
    {
        PointBiomes = new byte[size, size];
        PointHeights = new float[size, size];
    }

    public static float MapSpaceToWorldSpace(float mapPos)
    {
        return mapPos * 12f - 12282f;
    }

    public static int WorldSpaceToMapSpace(float worldPos)
    {
        return (int)((worldPos + 12282f) / 12f);
    }

    public static string GetFilePath(World world)
    {
        return Path.Combine(Path.GetTempPath(), world.m_name + ".biomes");
    }

    public static void VerifyBiomeData(World world)
    {
        if (!TryLoadCache(world))
        {
            GenerateBiomePoints(world);
        }
        world.m_biomeData.GenerateSectors();
    }

    public static void GenerateBiomePoints(World world)
    {
        world.m_biomeData = new AltBiomeWorldData(2048) { m_world = world, PointsGenerated = true };
    }

    // WorldLoad's biome cache: SaveCache writes the file that TryLoadCache reads back.
    public static bool TryLoadCache(World world)
    {
        if (!File.Exists(GetFilePath(world)))
        {
            return false;
        }
        world.m_biomeData = new AltBiomeWorldData(2048) { m_world = world, PointsGenerated = true };
        return true;
    }

    public static void RemoveCache(string worldName)
    {
    }

    public void GenerateSectors()
    {
        IsReady = true;
    }

    public void SaveCache()
    {
        File.WriteAllBytes(GetFilePath(m_world), new byte[1]);
    }
}
