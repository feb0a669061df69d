// Stand-in for the game's Pathfinding (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        Humanoid = 1,
        TrollSize,
        HorseSize
    }

    public class AgentSettings
    {
        public AgentType m_agentType;
        public NavMeshBuildSettings m_build;
        public bool m_canSwim = true;
        public float m_swimDepth;
        public int m_areaMask = -1;

        public AgentSettings(AgentType type)
        {
            m_agentType = type;
        }
    }

    public class NavMeshTile
    {
        public Vector3Int m_tile;
        public Vector3 m_center;
        public float m_pokeTime = -1000f;
        public NavMeshData m_data;
        public NavMeshLinkInstance m_instance;
        public List<KeyValuePair<Vector3, NavMeshLinkInstance>> m_links1 = new List<KeyValuePair<Vector3, NavMeshLinkInstance>>();
        public List<KeyValuePair<Vector3, NavMeshLinkInstance>> m_links2 = new List<KeyValuePair<Vector3, NavMeshLinkInstance>>();
    }

    public static Pathfinding instance;

    public float m_tileSize = 64f;
    public float m_tileTimeout = 30f;
    public float m_linkCost = 10f;
    public LayerMask m_waterLayers;
    public Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
    public Queue<NavMeshTile> m_queuedAreas = new Queue<NavMeshTile>();
    public Queue<NavMeshLinkInstance> m_linkRemoveQueue = new Queue<NavMeshLinkInstance>();
    public Queue<NavMeshLinkInstance> m_tileRemoveQueue = new Queue<NavMeshLinkInstance>();
    public AsyncOperation m_buildOperation;
    public NavMeshTile m_buildTile;
    public Dictionary<AgentType, AgentSettings> m_agentSettings = new Dictionary<AgentType, AgentSettings>();
    public List<Vector3> tempStitchPoints = new List<Vector3>();
    public RaycastHit[] tempHitArray = new RaycastHit[255];
    private NavMeshPath m_path = new NavMeshPath();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        UpdateAsyncBuild();
        TimeoutTiles();
    }

    public void UpdateAsyncBuild()
    {
        if (m_buildOperation != null)
        {
            if (!m_buildOperation.isDone)
            {
                return;
            }
            m_buildOperation = null;
            m_buildTile = null;
        }
        if (m_queuedAreas.Count > 0)
        {
            m_buildTile = m_queuedAreas.Dequeue();
            BuildTile(m_buildTile);
        }
    }

    // Pathing transpiler: one NavMeshBuilder.UpdateNavMeshDataAsync call, three new source lists and one new markup list.
    public void BuildTile(NavMeshTile tile)
    {
        List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>();
        List<NavMeshBuildSource> terrainSources = new List<NavMeshBuildSource>();
        List<NavMeshBuildSource> waterSources = new List<NavMeshBuildSource>();
        List<NavMeshBuildMarkup> markups = new List<NavMeshBuildMarkup>();
        // The tile box is m_tileSize wide on x and z and 6000 tall, so every mesh filter in the
        // tile's column counts as inside it, whatever its height. Only the filter's position is
        // tested: a mesh that reaches into the tile from a transform outside it is left out.
        Bounds bounds = new Bounds(tile.m_center, new Vector3(m_tileSize, 6000f, m_tileSize));
        // The tile's meshes: every mesh filter standing within its bounds.
        foreach (MeshFilter filter in Object.FindObjectsOfType<MeshFilter>())
        {
            Vector3 d = filter.transform.position - bounds.center;
            if (filter.sharedMesh != null && Mathf.Abs(d.x) <= bounds.extents.x && Mathf.Abs(d.y) <= bounds.extents.y && Mathf.Abs(d.z) <= bounds.extents.z)
            {
                sources.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, sourceObject = filter.sharedMesh, component = filter });
            }
        }
        // The terrain and water lists stay empty in this stub, so the build sees only the mesh
        // filters gathered above; the game fills them from the terrain and water in the tile.
        sources.AddRange(terrainSources);
        sources.AddRange(waterSources);
        AgentSettings settings = GetSettings((AgentType)tile.m_tile.z);
        if (tile.m_data == null)
        {
            tile.m_data = new NavMeshData();
        }
        m_buildOperation = NavMeshBuilder.UpdateNavMeshDataAsync(tile.m_data, settings.m_build, sources, bounds);
    }

    public void TimeoutTiles()
    {
        float now = Time.time;
        List<Vector3Int> stale = new List<Vector3Int>();
        foreach (KeyValuePair<Vector3Int, NavMeshTile> kv in m_tiles)
        {
            if (now - kv.Value.m_pokeTime > m_tileTimeout)
            {
                stale.Add(kv.Key);
            }
        }
        foreach (Vector3Int key in stale)
        {
            NavMeshTile tile = m_tiles[key];
            ClearLinks(tile);
            if (tile.m_instance.valid)
            {
                m_tileRemoveQueue.Enqueue(tile.m_instance);
            }
            m_tiles.Remove(key);
        }
    }

    public void ClearLinks(NavMeshTile tile)
    {
        foreach (KeyValuePair<Vector3, NavMeshLinkInstance> link in tile.m_links1)
        {
            m_linkRemoveQueue.Enqueue(link.Value);
        }
        foreach (KeyValuePair<Vector3, NavMeshLinkInstance> link in tile.m_links2)
        {
            m_linkRemoveQueue.Enqueue(link.Value);
        }
        tile.m_links1.Clear();
        tile.m_links2.Clear();
    }

    // NavmeshEdgeLinksMerged replaces this: ground is sampled at half a step, then every step along the edge, one link per ground point.
    public void ConnectAlongEdge(List<KeyValuePair<Vector3, NavMeshLinkInstance>> links, Vector3 p0, Vector3 p1, float step, AgentSettings settings)
    {
        Vector3 along = (p1 - p0).normalized;
        Vector3 across = Vector3.Cross(Vector3.up, along);
        float dist = Vector3.Distance(p0, p1);
        tempStitchPoints.Clear();
        for (float s = step / 2f; s <= dist; s += step)
        {
            FindGround(p0 + along * s, settings.m_canSwim, tempStitchPoints, settings);
        }
        foreach (Vector3 p in tempStitchPoints)
        {
            NavMeshLinkInstance link = NavMesh.AddLink(new NavMeshLinkData { startPosition = p - across * 0.1f, endPosition = p + across * 0.1f, width = step });
            if (link.valid)
            {
                links.Add(new KeyValuePair<Vector3, NavMeshLinkInstance>(p, link));
            }
        }
    }

    // NavmeshEdgeLinksMerged reads the ground points and the raycast hits they came from (tempHitArray).
    public void FindGround(Vector3 p, bool testWater, List<Vector3> hits, AgentSettings settings)
    {
        int n = Physics.RaycastNonAlloc(p + Vector3.up * 1000f, Vector3.down, tempHitArray, 2000f, -1);
        for (int i = 0; i < n; i++)
        {
            hits.Add(tempHitArray[i].point);
        }
    }

    public AgentSettings GetSettings(AgentType agentType)
    {
        if (!m_agentSettings.TryGetValue(agentType, out AgentSettings settings))
        {
            settings = new AgentSettings(agentType);
            m_agentSettings[agentType] = settings;
        }
        return settings;
    }

    public void PokeArea(Vector3 point, AgentType agentType)
    {
        // Points are rounded to the nearest tile center. For example, with m_tileSize 64, x = 100
        // gives floor(100 / 64 + 0.5) = 2, a tile centered at x = 128. The agent type goes into z,
        // so each agent type gets its own tile and build settings.
        Vector3Int key = new Vector3Int(Mathf.FloorToInt(point.x / m_tileSize + 0.5f), Mathf.FloorToInt(point.z / m_tileSize + 0.5f), (int)agentType);
        if (!m_tiles.TryGetValue(key, out NavMeshTile tile))
        {
            tile = new NavMeshTile { m_tile = key, m_center = new Vector3(key.x * m_tileSize, 0f, key.y * m_tileSize) };
            m_tiles[key] = tile;
            m_queuedAreas.Enqueue(tile);
        }
        tile.m_pokeTime = Time.time;
    }

    /// <summary>
    /// Always false in this stub and the point is never moved; the game samples the navmesh near
    /// the point and moves it onto the mesh when it finds a spot.
    /// </summary>
    public bool SnapToNavMesh(ref Vector3 point, bool extendedSearchArea, AgentSettings settings)
    {
        return false;
    }

    // Pathing transpiler: reads NavMeshPath.corners.
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool havePath)
    {
        path.Clear();
        AgentSettings settings = GetSettings(agentType);
        NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask };
        if (!NavMesh.CalculatePath(from, to, filter, m_path))
        {
            return false;
        }
        path.AddRange(m_path.corners);
        return path.Count > 0;
    }
}
