// Stand-in for the game's ZDOMan (assembly_valheim): only what OblaLin uses.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZDOMan
{
    public enum SaveState
    {
        NotSaving,
        Saving,
    }

    public class SaveData
    {
        public List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> m_objectsByChunk = new List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>();
        public int m_numFiles;
        public int m_dirtyFiles;
    }

    public class ZDOPeer
    {
        public ZNetPeer m_peer;

        /// <summary>
        /// Always false in this stub, so no object is ever queued for any peer; the game's version
        /// compares the object's revisions with what that peer was last sent.
        /// </summary>
        public bool ShouldSend(ZDO zdo)
        {
            return false;
        }
    }

    public static ZDOMan instance;
    public static long s_sessionID = 1;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[262144];
    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    public HashSet<ZoneSystem.ChunkIndex>[] m_dirtyChunks = { new HashSet<ZoneSystem.ChunkIndex>(), new HashSet<ZoneSystem.ChunkIndex>() };
    public bool[] m_dirtyPortalObjects = new bool[2];
    public ChunkSaveMapping m_chunkSaveMapping = new ChunkSaveMapping();
    public SaveData m_saveData;
    public SaveState m_currentSaveState;
    public DateTime? m_endSave;
    public List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private uint m_nextUid = 1;
    private float m_releaseZDOTimer;

    public ZDOMan()
    {
        instance = this;
    }

    // Whether the next save writes the portals: by this one's successor while a save runs.
    public bool DirtyPortalObjects
    {
        get { return m_dirtyPortalObjects[m_currentSaveState == SaveState.Saving ? 1 : 0]; }
        set { m_dirtyPortalObjects[m_currentSaveState == SaveState.Saving ? 1 : 0] = value; }
    }

    public static long GetSessionID()
    {
        return s_sessionID;
    }

    public void Update(float dt)
    {
        m_releaseZDOTimer += dt;
        if (m_releaseZDOTimer >= 2f)
        {
            m_releaseZDOTimer = 0f;
            ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), s_sessionID);
        }
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        return CreateNewZDO(new ZDOID(s_sessionID, m_nextUid++), position, prefabHash);
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO();
        zdo.m_uid = uid;
        zdo.m_prefab = prefabHash;
        zdo.m_position = position;
        m_objectsByID[uid] = zdo;
        AddToSector(zdo, zdo.GetSectorIndex());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        m_objectsByID.TryGetValue(id, out ZDO zdo);
        return zdo;
    }

    public ZDOPeer GetPeer(long uid)
    {
        return m_peers.Find(p => p.m_peer != null && p.m_peer.m_uid == uid);
    }

    public void DestroyZDO(ZDO zdo)
    {
        RemoveFromSector(zdo, zdo.GetSectorIndex());
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Reset();
    }

    // The chunk is written by the next save: by this one's successor while a save runs.
    public void SetDirtySector(ZDO zdo)
    {
        m_dirtyChunks[m_currentSaveState == SaveState.Saving ? 1 : 0].Add(ZoneSystem.GetZonesChunk(zdo.GetSectorIndex()));
    }

    public void InitialAddToSector(ZDO zdo)
    {
        AddToSector(zdo, zdo.GetSectorIndex());
    }

    public void AddToSector(ZDO zdo, ZoneSystem.SectorIndex sectorIndex)
    {
        if (sectorIndex.Sector >= m_objectsBySector.Length)
        {
            return;
        }
        List<ZDO> list = m_objectsBySector[sectorIndex.Sector];
        if (list == null)
        {
            list = m_objectsBySector[sectorIndex.Sector] = new List<ZDO>();
        }
        list.Add(zdo);
    }

    public void RemoveFromSector(ZDO zdo, ZoneSystem.SectorIndex sectorIndex)
    {
        if (sectorIndex.Sector < m_objectsBySector.Length)
        {
            m_objectsBySector[sectorIndex.Sector]?.Remove(zdo);
        }
    }

    public void ResetSectorArray()
    {
        m_objectsBySector = new List<ZDO>[262144];
    }

    public void FindSectorObjects(Vector2s sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int area = simulationDistance.NearSimulationDistance;
        for (int y = sector.y - area; y <= sector.y + area; y++)
        {
            for (int x = sector.x - area; x <= sector.x + area; x++)
            {
                FindObjects(new Vector2s(x, y), sectorObjects);
            }
        }
        if (distantSectorObjects != null)
        {
            FindDistantObjects(sector, new HashSet<ZoneSystem.SectorIndex>(), distantSectorObjects);
        }
    }

    private void FindObjects(Vector2s sector, List<ZDO> objects)
    {
        uint index = ZoneSystem.SectorToIndex(sector).Sector;
        if (index < m_objectsBySector.Length && m_objectsBySector[index] != null)
        {
            objects.AddRange(m_objectsBySector[index]);
        }
    }

    public void FindDistantObjects(Vector2s sector, HashSet<ZoneSystem.SectorIndex> visitedSectorIndices, List<ZDO> objects)
    {
        ZoneSystem.SectorIndex index = ZoneSystem.SectorToIndex(sector);
        visitedSectorIndices.Add(index);
        if (index.Sector < m_objectsBySector.Length && m_objectsBySector[index.Sector] != null)
        {
            objects.AddRange(m_objectsBySector[index.Sector].FindAll(zdo => zdo.Distant));
        }
    }

    // FastActiveArea's transpiler looks for ZNetScene.InActiveArea calls in these two methods.
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        // Only hands back objects this peer owns that have left the active area, and only over a
        // fixed one-sector radius; the game's version also takes ownership of persistent objects
        // in the area that have no owner or whose owner is out of range.
        List<ZDO> near = new List<ZDO>();
        FindSectorObjects(ZoneSystem.GetZone(refPosition), new SimulationDistance(1, 0, false), near, null);
        foreach (ZDO zdo in near)
        {
            if (zdo.GetOwner() == uid && !ZNetScene.InActiveArea(zdo.GetPosition(), refPosition))
            {
                zdo.SetOwner(0L);
            }
        }
    }

    public bool IsInPeerActiveArea(Vector2s sector, long uid)
    {
        // Ignores uid and tests the sector against this machine's own reference position; the
        // game's version looks up the reference position of the peer with that uid.
        return ZNetScene.InActiveArea(ZNet.instance.GetReferencePosition(), sector);
    }

    public void LoadChunks(string saveDirectory, FileHelpers.FileSource fileSource)
    {
        foreach (string file in SaveSystem.GetChunkFilesForSave(saveDirectory))
        {
            using (SaveFileHelper.SaveReader reader = SaveFileHelper.CreateZPackageForReading(file, fileSource))
            {
                ZPackage pkg = reader.Pkg;
                Version.World version = (Version.World)pkg.ReadShort();
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    ZDO zdo = new ZDO();
                    zdo.Load(pkg, version);
                    m_objectsByID[zdo.m_uid] = zdo;
                    InitialAddToSector(zdo);
                }
            }
        }
    }

    // After a finished save, what was marked while it ran is what the next one writes.
    private void UpdateSaveState()
    {
        if (!m_endSave.HasValue)
        {
            return;
        }
        m_dirtyChunks[0].Clear();
        m_dirtyChunks[0].UnionWith(m_dirtyChunks[1]);
        m_dirtyChunks[1].Clear();
        m_dirtyPortalObjects[0] = m_dirtyPortalObjects[1];
        m_dirtyPortalObjects[1] = false;
        m_currentSaveState = SaveState.NotSaving;
        m_endSave = null;
    }

    public void DecideChunkSize(uint chunkSize, int level, ref int[] counts, ref int[] nextCounts)
    {
    }

    private void AddObjectsPerChunk()
    {
    }

    // One chunk of 8 x 8 sectors per file (DecideChunkSize merges none): the persistent objects of every chunk that
    // is marked or has no file yet, portals in their own chunk when marked.
    private void GetSaveClonePerChunk()
    {
        m_saveData = new SaveData();
        Dictionary<ZoneSystem.ChunkIndex, List<ZDO>> chunks = new Dictionary<ZoneSystem.ChunkIndex, List<ZDO>>();
        List<int> portals = Game.instance != null ? Game.instance.PortalPrefabHash : new List<int>();
        for (uint sector = 0; sector < m_objectsBySector.Length; sector++)
        {
            if (m_objectsBySector[sector] == null)
            {
                continue;
            }
            ZoneSystem.ChunkIndex chunk = ZoneSystem.GetZonesChunk(new ZoneSystem.SectorIndex(sector));
            if (!m_dirtyChunks[0].Contains(chunk) && m_chunkSaveMapping.Chunks.ContainsKey(chunk))
            {
                continue;
            }
            foreach (ZDO zdo in m_objectsBySector[sector])
            {
                if (zdo.Persistent && !portals.Contains(zdo.GetPrefab()))
                {
                    if (!chunks.TryGetValue(chunk, out List<ZDO> list))
                    {
                        list = chunks[chunk] = new List<ZDO>();
                    }
                    list.Add(zdo.Clone());
                }
            }
        }
        if (DirtyPortalObjects)
        {
            chunks[ZoneSystem.ChunkPortal] = m_portalObjects.Values.SelectMany(list => list).Select(zdo => zdo.Clone()).ToList();
        }
        foreach (KeyValuePair<ZoneSystem.ChunkIndex, List<ZDO>> chunk in chunks)
        {
            m_saveData.m_objectsByChunk.Add(new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(chunk.Key, chunk.Value));
        }
    }

    public void PrepareSave()
    {
        UpdateSaveState();
        int[] counts = new int[1];
        int[] nextCounts = new int[1];
        DecideChunkSize(64u, 1, ref counts, ref nextCounts);
        AddObjectsPerChunk();
        GetSaveClonePerChunk();
        ZDOExtraData.PrepareSave();
        m_currentSaveState = SaveState.Saving;
    }

    public void SaveCleanup()
    {
        m_saveData = null;
        ZDOExtraData.ClearSave();
        m_endSave = DateTime.Now;
    }
}
