// Stand-in for the game's Heightmap (assembly_valheim): only what OblaLin uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Ocean = 256,
        DeepNorth = 64,
        AshLands = 32
    }

    public enum BiomeArea
    {
        Everything = 3
    }

    public enum RegenRequest
    {
        None,
        Full,
        All
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 32;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    public List<float> m_heights = new List<float>();
    public HeightmapBuilder.HMBuildData m_buildData;
    public BiomeSector[] m_cornerBiomes = new BiomeSector[4];
    public Mesh m_renderMesh;
    public Mesh m_collisionMesh;
    public MeshFilter m_meshFilter;
    public MeshCollider m_collider;
    public RegenRequest m_regenRequest;
    private bool m_delayedPoke;
    public GameObject m_terrainCompilerPrefab;
    public float[] m_oceanDepth = new float[4];
    public event Action m_clearConnectedWearNTearCache;

    public bool IsDistantLod
    {
        get { return m_isDistantLod; }
        set { m_isDistantLod = value; }
    }

    private void Awake()
    {
        if (!m_isDistantLod)
        {
            s_heightmaps.Add(this);
        }
        m_collider = GetComponent<MeshCollider>();
        m_meshFilter = GetComponent<MeshFilter>();
    }

    public void OnEnable()
    {
        Regenerate();
    }

    // TerrainSaveBatch: a delayed poke rebuilds the tile on its next update.
    private void Update()
    {
        if (m_delayedPoke)
        {
            m_delayedPoke = false;
            Regenerate();
        }
    }

    public void OnDestroy()
    {
        s_heightmaps.Remove(this);
        Clear();
    }

    public void Clear()
    {
        m_heights.Clear();
        m_clearConnectedWearNTearCache?.Invoke();
    }

    public static void ForceGenerateAll()
    {
        foreach (Heightmap hmap in s_heightmaps)
        {
            hmap.Regenerate();
        }
    }

    public void Poke(bool delayed, bool paintOnly)
    {
        if (!paintOnly)
        {
            m_regenRequest = RegenRequest.Full;
        }
        if (!delayed)
        {
            Regenerate();
        }
        else
        {
            m_delayedPoke = true;
        }
    }

    // TerrainHooks and RegenerateSplitProbe: Regenerate runs Initialize, Generate, ApplyModifiers and the two mesh rebuilds.
    public void Regenerate()
    {
        if (m_regenRequest == RegenRequest.None)
        {
            m_regenRequest = RegenRequest.All;
        }
        Initialize();
        if (Generate())
        {
            ApplyModifiers();
            UpdateCornerDepths();
            RebuildCollisionMesh();
            RebuildRenderMesh();
        }
        m_regenRequest = RegenRequest.None;
    }

    public void Initialize()
    {
        int n = (m_width + 1) * (m_width + 1);
        while (m_heights.Count < n)
        {
            m_heights.Add(0f);
        }
    }

    // HeightmapGenerateFast transpiler: one List<float> set_Item, in a loop whose counter starts at 0.
    public bool Generate()
    {
        if (HeightmapBuilder.instance == null)
        {
            return false;
        }
        m_buildData = HeightmapBuilder.instance.RequestTerrainSync(transform.position, m_width, m_scale, IsDistantLod, WorldGenerator.instance);
        for (int i = 0; i < m_buildData.m_baseHeights.Count && i < m_heights.Count; i++)
        {
            m_heights[i] = m_buildData.m_baseHeights[i];
        }
        return true;
    }

    // HeightmapGenerateFast transpiler: four List<float>.ToArray calls.
    public void ApplyModifiers()
    {
        // The copies go unused here; the game's applies terrain modifications to the heights.
        float[] heights = m_heights.ToArray();
        float[] levels = m_heights.ToArray();
        float[] smooth = m_heights.ToArray();
        float[] paint = m_heights.ToArray();
    }

    public void UpdateCornerDepths()
    {
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler == null && m_terrainCompilerPrefab != null)
        {
            compiler = Instantiate(m_terrainCompilerPrefab, transform.position, Quaternion.identity).GetComponent<TerrainComp>();
        }
        return compiler;
    }

    public float[] GetOceanDepth()
    {
        return m_oceanDepth;
    }

    // TerrainColliderBake transpiler: exactly one MeshCollider.sharedMesh assign.
    public void RebuildCollisionMesh()
    {
        if (m_collisionMesh == null)
        {
            m_collisionMesh = new Mesh();
        }
        // TerrainRenderShortcuts: the collision mesh holds the tile's local vertices, centred, from its heights,
        // and two triangles per cell, (bl, tl, br) and (br, tl, tr), as its worker lays them out.
        int n = m_width + 1;
        float half = (float)(m_width * (double)m_scale * -0.5);
        List<Vector3> vertices = new List<Vector3>(n * n);
        List<int> indices = new List<int>(m_width * m_width * 6);
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                vertices.Add(new Vector3(half + (float)(x * (double)m_scale), GetHeight(x, y), half + (float)(y * (double)m_scale)));
                if (x < m_width && y < m_width)
                {
                    int bl = y * n + x;
                    indices.AddRange(new int[] { bl, bl + n, bl + 1, bl + 1, bl + n, bl + n + 1 });
                }
            }
        }
        m_collisionMesh.SetVertices(vertices);
        m_collisionMesh.SetIndices(indices, MeshTopology.Triangles, 0, true, 0);
        if (m_collider != null)
        {
            m_collider.sharedMesh = m_collisionMesh;
        }
    }

    // CachedTileColours transpiler: exactly one GetBiomeColor(float, float) call, (m_width + 1)^2 times in a fixed order.
    public void RebuildRenderMesh()
    {
        if (m_renderMesh == null)
        {
            m_renderMesh = new Mesh();
        }
        // TerrainRenderShortcuts: the render mesh takes the collision mesh's vertices and triangles, a colour and a
        // uv per vertex, and normals from its own triangles (TerrainSeamNormals: one per vertex).
        int n = m_width + 1;
        List<Vector3> vertices = new List<Vector3>(n * n);
        List<int> indices = new List<int>();
        m_collisionMesh.GetVertices(vertices);
        m_collisionMesh.GetIndices(indices, 0);
        Color32[] colors = new Color32[n * n];
        Vector2[] uvs = new Vector2[n * n];
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                uvs[y * n + x] = new Vector2((float)(x / (double)m_width), (float)(y / (double)m_width));
                colors[y * n + x] = GetBiomeColor(uvs[y * n + x].x, uvs[y * n + x].y);
            }
        }
        m_renderMesh.Clear();
        m_renderMesh.SetVertices(vertices);
        m_renderMesh.SetColors(colors);
        m_renderMesh.SetUVs(0, uvs);
        m_renderMesh.SetIndices(indices, MeshTopology.Triangles, 0, true, 0);
        m_renderMesh.RecalculateNormals();
        if (m_meshFilter != null)
        {
            m_meshFilter.sharedMesh = m_renderMesh;
        }
    }

    // CachedTileColours, TerrainRenderShortcuts: the four corner colours blended over the tile, as the worker blends them.
    public Color GetBiomeColor(float ix, float iy)
    {
        float a = DUtils.SmoothStep(0f, 1f, iy);
        float a2 = DUtils.SmoothStep(0f, 1f, ix);
        Color32 c0 = GetBiomeColor(m_cornerBiomes[0]);
        Color32 c1 = GetBiomeColor(m_cornerBiomes[1]);
        Color32 c2 = GetBiomeColor(m_cornerBiomes[2]);
        Color32 c3 = GetBiomeColor(m_cornerBiomes[3]);
        return Color32.Lerp(Color32.Lerp(c0, c1, a2), Color32.Lerp(c2, c3, a2), a);
    }

    // The sector's biome flags, one byte a channel.
    public static Color32 GetBiomeColor(BiomeSector biome)
    {
        if (biome == null)
        {
            return new Color32(0, 0, 0, 0);
        }
        int bits = (int)biome.m_biome;
        return new Color32((byte)bits, (byte)(bits >> 8), (byte)(bits >> 16), 255);
    }

    public float GetHeight(int x, int y)
    {
        int i = y * (m_width + 1) + x;
        return i >= 0 && i < m_heights.Count ? m_heights[i] : 0f;
    }

    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        WorldToVertex(worldPos, out int x, out int y);
        height = transform.position.y + GetHeight(x, y);
        return x >= 0 && y >= 0 && x <= m_width && y <= m_width;
    }

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2;
    }

    public Color GetPaintMask(int x, int y)
    {
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        int i = y * (m_width + 1) + x;
        return compiler != null && compiler.m_paintMask != null && i >= 0 && i < compiler.m_paintMask.Length ? compiler.m_paintMask[i] : Color.black;
    }

    /// <summary>
    /// Always true here, unlike the game, which checks the tile's corner biomes.
    /// </summary>
    public bool HaveBiome(Biome biome)
    {
        return true;
    }

    private bool IsPointInside(Vector3 point, float radius)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        return point.x + radius >= p.x - half && point.x - radius <= p.x + half && point.z + radius >= p.z - half && point.z - radius <= p.z + half;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hmap in s_heightmaps)
        {
            if (hmap.IsPointInside(point, 0f))
            {
                return hmap;
            }
        }
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap hmap in s_heightmaps)
        {
            if (hmap.IsPointInside(point, radius))
            {
                heightmaps.Add(hmap);
            }
        }
    }

    public static List<Heightmap> GetAllHeightmaps()
    {
        return s_heightmaps;
    }

    /// <summary>
    /// Always None here; the game's returns the clutter biome at the point.
    /// </summary>
    public static Biome FindBiomeClutter(Vector3 point)
    {
        return Biome.None;
    }
}
