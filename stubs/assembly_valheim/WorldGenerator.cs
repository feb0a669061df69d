// Stand-in for the game's WorldGenerator (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class WorldGenerator
{
    public struct RiverPoint
    {
        public Vector2 p;
        public float w;
        public float w2;
    }

    public class River
    {
        public Vector2 p0;
        public Vector2 p1;
        public Vector2 center;
        public float widthMin;
        public float widthMax;
        public float curveWidth;
        public float curveWavelength;
    }

    public static WorldGenerator instance;

    public World m_world;
    public List<Vector2> m_lakes = new List<Vector2>();
    public List<River> m_rivers = new List<River>();
    public List<River> m_streams = new List<River>();
    public Dictionary<Vector2i, RiverPoint[]> m_riverPoints = new Dictionary<Vector2i, RiverPoint[]>();

    public WorldGenerator(World world)
    {
        m_world = world;
    }

    public static void Initialize(World world)
    {
        instance = new WorldGenerator(world);
        if (world != null)
        {
            AltBiomeWorldData.VerifyBiomeData(world);
        }
        instance.Pregenerate();
    }


    public void Pregenerate()
    {
        RenderRivers();
    }

    /// <summary>
    /// Empty here, so m_riverPoints stays empty; the game builds the river points from the rivers
    /// and streams.
    /// </summary>
    public void RenderRivers()
    {
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        return GetBiome(point.x, point.z, 0.02f, false);
    }

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel, bool waterAlwaysOcean)
    {
        // Always None here, for any point; the game derives the biome from the position.
        return Heightmap.Biome.None;
    }

    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration, bool noRivers)
    {
        mask = default;
        // Always 0 with a default mask here; the game computes the terrain height for the biome.
        return 0f;
    }

    public BiomeSector GetBiomeSector(float wx, float wy, bool preGeneration)
    {
        return null;
    }

    public static bool IsDeepnorth(float x, float y)
    {
        return y > 12000f;
    }
}
