// Stand-in for the game's ZoneSystem (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

/// <summary>
/// PlaceVegetation here makes exactly one object per enabled entry that has a prefab, placed at the
/// zone's corner point. It ignores biome, area, group size and radius, whereas the game scatters
/// vegetation across the zone by those settings.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    public struct SectorIndex
    {
        public uint Sector;

        public SectorIndex(uint sector)
        {
            Sector = sector;
        }
    }

    public struct ChunkIndex
    {
        public uint X;
        public uint Y;
        public byte Size;
    }

    public class ZoneData
    {
        public GameObject m_root;
        public float m_ttl;
    }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius;

        public ZoneVegetation Clone()
        {
            return (ZoneVegetation)MemberwiseClone();
        }
    }

    public class ClearArea
    {
    }

    public class LocationPrefabLoadData
    {
        public string PrefabAssetID;
        public bool IsLoaded;

        public void OnPrefabLoaded()
        {
        }

        public void OnRoomLoaded()
        {
        }
    }

    private const int c_sectorsPerSide = 512;

    public static ZoneSystem instance;
    public static readonly ChunkIndex ChunkPortal = new ChunkIndex { X = uint.MaxValue, Y = uint.MaxValue, Size = byte.MaxValue };
    public static readonly SectorIndex SectorZero = default(SectorIndex);

    public Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<GameObject> m_tempSpawnedObjects = new List<GameObject>();
    public List<ClearArea> m_tempClearAreas = new List<ClearArea>();
    public Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public GameObject m_zonePrefab;
    public float m_zoneSize = 64f;
    public float m_zoneTTL = 4f;
    public float m_waterLevel = 30f;
    public int m_solidRayMask;
    public SimulationDistance m_simulationDistance;
    public bool LocationsGenerated;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Update()
    {
        UpdateTTL(Time.deltaTime);
        if (ZNet.instance != null)
        {
            CreateLocalZones(ZNet.instance.GetReferencePosition());
        }
    }

    public void UpdateTTL(float dt)
    {
        foreach (ZoneData zone in m_zones.Values)
        {
            zone.m_ttl += dt;
        }
    }

    public bool CreateLocalZones(Vector3 refPoint)
    {
        return PokeLocalZone(GetZone(refPoint));
    }

    public bool PokeLocalZone(Vector2s zoneID)
    {
        if (m_zones.TryGetValue(zoneID, out ZoneData data))
        {
            data.m_ttl = 0f;
            return false;
        }
        SpawnMode mode = ZNet.instance != null && ZNet.instance.IsServer() && !IsZoneGenerated(zoneID) ? SpawnMode.Full : SpawnMode.Client;
        if (!SpawnZone(zoneID, mode, out GameObject root))
        {
            return false;
        }
        m_zones[zoneID] = new ZoneData { m_root = root };
        return true;
    }

    // ZoneSpawnTransaction: SpawnZone creates the zone's objects (ZDOMan.CreateNewZDO) and calls PlaceVegetation.
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        Vector3 pos = GetZonePos(zoneID);
        root = null;
        Heightmap hmap = null;
        if (m_zonePrefab != null)
        {
            root = Instantiate(m_zonePrefab, pos, Quaternion.identity);
            hmap = root.GetComponentInChildren<Heightmap>();
        }
        if (mode == SpawnMode.Full || mode == SpawnMode.Ghost)
        {
            // ZoneSpawnMarkers: a refused location leaves the zone unspawned, to be tried again.
            if (!PlaceLocations(zoneID))
            {
                Destroy(root);
                root = null;
                return false;
            }
            PlaceVegetation(zoneID, hmap);
            PlaceZoneCtrl(zoneID);
            m_generatedZones.Add(zoneID);
        }
        return true;
    }

    public bool PlaceLocations(Vector2s zoneID)
    {
        if (m_locationInstances.TryGetValue(zoneID, out LocationInstance location) && !location.m_placed)
        {
            if (!PokeCanSpawnLocation(location.m_location))
            {
                return false;
            }
            location.m_placed = true;
            m_locationInstances[zoneID] = location;
            SpawnLocation(location.m_location, location.m_position);
        }
        return true;
    }

    public void PlaceVegetation(Vector2s zoneID, Heightmap hmap)
    {
        foreach (ZoneVegetation veg in m_vegetation)
        {
            if (veg.m_enable && veg.m_prefab != null && ZDOMan.instance != null)
            {
                ZDOMan.instance.CreateNewZDO(GetZonePos(zoneID), veg.m_prefab.name.GetStableHashCode());
            }
        }
    }

    /// <summary>
    /// Does nothing here, while the game creates the zone's controller object when it generates a
    /// zone.
    /// </summary>
    public void PlaceZoneCtrl(Vector2s zoneID)
    {
    }

    // LocationDeadChildren: reads the spawned location's children.
    public GameObject SpawnLocation(ZoneLocation location, Vector3 pos)
    {
        return location.m_prefab.Asset != null ? Instantiate(location.m_prefab.Asset, pos, Quaternion.identity) : null;
    }

    public bool ShouldDelayProxyLocationSpawning()
    {
        return false;
    }

    /// <summary>
    /// Always null here, while the game spawns a proxy object that later loads the location.
    /// </summary>
    public GameObject SpawnProxyLocation(ZoneLocation location, Vector3 pos)
    {
        return null;
    }

    public bool PokeCanSpawnLocation(ZoneLocation location)
    {
        return location != null;
    }

    public void PrepareSave()
    {
    }

    // TerrainCompilerZoneGate, TerrainRebuildSpread, TerrainColliderBake: their postfixes only narrow a ready answer.
    public bool IsZoneReadyForType(Vector2s zoneID, ZDO.ObjectType objectType)
    {
        return true;
    }

    public bool IsZoneLoaded(Vector2s zoneID)
    {
        return m_zones.ContainsKey(zoneID);
    }

    public bool IsZoneGenerated(Vector2s zoneID)
    {
        return m_generatedZones.Contains(zoneID);
    }

    // ZoneBudgetPatch: the active area is every zone of the near simulation distance around the reference zone.
    public bool IsActiveAreaLoaded()
    {
        if (ZNet.instance == null)
        {
            return true;
        }
        Vector2s center = GetZone(ZNet.instance.GetReferencePosition());
        int near = m_simulationDistance.NearSimulationDistance;
        for (int dy = -near; dy <= near; dy++)
        {
            for (int dx = -near; dx <= near; dx++)
            {
                if (ZonesWithinRadius(center, new Vector2s(dx, dy), near, false) && !IsZoneLoaded(new Vector2s(center.x + dx, center.y + dy)))
                {
                    return false;
                }
            }
        }
        return true;
    }

    public bool ZonesWithinRadius(Vector2s center, Vector2s offset, int radius, bool distant)
    {
        return Mathf.Abs(offset.x) <= radius && Mathf.Abs(offset.y) <= radius;
    }

    public bool GetGlobalKey(GlobalKeys key, out string value)
    {
        return m_globalKeysValues.TryGetValue(key.ToString().ToLower(), out value);
    }

    public void GetGroundData(ref Vector3 p)
    {
    }

    /// <summary>
    /// Takes the height from the heightmap under the point; with no heightmap the result is false
    /// and height stays p.y. The game instead casts a ray down onto the terrain.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = p.y;
        Heightmap hmap = Heightmap.FindHeightmap(p);
        return hmap != null && hmap.GetWorldHeight(p, out height);
    }

    /// <summary>
    /// Solid height is plain ground height here, so objects and buildings never raise it, unlike
    /// the game, which casts against solid layers.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height)
    {
        return GetGroundHeight(p, out height);
    }

    public bool FindFloor(Vector3 p, out float height)
    {
        return GetGroundHeight(p, out height);
    }

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    }

    public static Vector3 GetZonePos(Vector2s id)
    {
        return new Vector3(id.x * 64f, 0f, id.y * 64f);
    }

    public static SectorIndex IndicesToIndex(uint x, uint y)
    {
        return x < c_sectorsPerSide && y < c_sectorsPerSide ? new SectorIndex(y * c_sectorsPerSide + x) : new SectorIndex(uint.MaxValue);
    }

    public static SectorIndex SectorToIndex(int x, int y)
    {
        return IndicesToIndex((uint)(x + c_sectorsPerSide / 2), (uint)(y + c_sectorsPerSide / 2));
    }

    public static SectorIndex SectorToIndex(Vector2s sector)
    {
        return SectorToIndex(sector.x, sector.y);
    }

    public static SectorIndex GetSectorIndex(Vector3 point)
    {
        return SectorToIndex(GetZone(point));
    }

    public static ChunkIndex ChunkIndexFromXY(uint x, uint y, byte size)
    {
        return new ChunkIndex { X = x, Y = y, Size = size };
    }

    public static ChunkIndex GetZonesChunk(SectorIndex sector)
    {
        return ChunkIndexFromXY(sector.Sector % c_sectorsPerSide / 8, sector.Sector / c_sectorsPerSide / 8, 0);
    }

    public static (int, int) GetZoneFromChunk(ChunkIndex chunk)
    {
        return ((int)chunk.X * 8 - c_sectorsPerSide / 2, (int)chunk.Y * 8 - c_sectorsPerSide / 2);
    }
}
