// Stand-in for the game's SpawnSystem (assembly_valheim): only what OblaLin uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_levelUpMinCenterDistance;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 35f;
        public bool m_canSpawnCloseToPlayer;
        public bool m_insidePlayerBase;
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public bool m_spawnAtDay = true;
        public bool m_spawnAtNight = true;
        public bool m_huntPlayer;
    }

    public static bool m_nospawn;
    public static List<Player> m_tempNearPlayers = new List<Player>();

    public List<SpawnData> m_spawnList = new List<SpawnData>();
    public ZNetView m_nview;
    public Heightmap m_heightmap;
    private readonly List<ZDO> m_nearObjects = new List<ZDO>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_heightmap = Heightmap.FindHeightmap(transform.position);
    }

    private void Update()
    {
        UpdateSpawning();
    }

    public void UpdateSpawning()
    {
        if (m_nospawn || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null)
        {
            return;
        }
        UpdateSpawnList(m_spawnList, ZNet.instance.GetTime(), false, "b_");
    }

    // SpawnCountsOnce and LovePotionSpawns: UpdateSpawnList scans the sector, counts, checks the point and spawns.
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners, string keyPrefix)
    {
        m_nearObjects.Clear();
        if (ZDOMan.instance != null)
        {
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(transform.position), SimulationDistance.OriginalDistance, m_nearObjects, null);
        }
        // The game also skips a spawner until its interval, stored under keyPrefix, has passed,
        // and checks biome and time of day; this stub ignores currentTime and keyPrefix.
        foreach (SpawnData critter in spawners)
        {
            if (!critter.m_enabled || critter.m_prefab == null)
            {
                continue;
            }
            if (GetNrOfZDOInstances(critter.m_prefab, m_nearObjects, eventSpawners) >= critter.m_maxSpawned)
            {
                continue;
            }
            if (UnityEngine.Random.value * 100f > critter.m_spawnChance)
            {
                continue;
            }
            Vector3 spawnPoint = transform.position;
            if (IsSpawnPointGood(critter, ref spawnPoint))
            {
                Spawn(critter, spawnPoint, eventSpawners);
            }
        }
    }

    public static int GetNrOfZDOInstances(GameObject prefab, List<ZDO> ZDOs, bool eventCreaturesOnly)
    {
        int hash = prefab.name.GetStableHashCode();
        int count = 0;
        foreach (ZDO zdo in ZDOs)
        {
            // eventCreaturesOnly is ignored; the game then counts only event creatures.
            if (zdo.GetPrefab() == hash)
            {
                count++;
            }
        }
        return count;
    }

    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        // Always true; the game tests altitude, tilt, forest and distance to players.
        return true;
    }

    public GameObject Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject go = Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        // LovePotionSpawns raises m_minLevel for the call.
        go.GetComponent<Character>()?.SetLevel(critter.m_minLevel);
        GetLevelUpChance(spawnPoint, critter);
        return go;
    }

    public static float GetLevelUpChance(Vector3 position, SpawnData critter)
    {
        return 10f;
    }
}
