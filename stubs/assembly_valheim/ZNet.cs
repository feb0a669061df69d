// Stand-in for the game's ZNet (assembly_valheim): only what OblaLin uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connected,
    }

    public struct PlayerInfo
    {
        public ZDOID m_characterID;
    }

    public static ZNet instance;
    public static World m_world;
    public static int m_backupCount = 4;
    public static Action WorldSaveStarted;
    public static ConnectionStatus m_connectionStatus = ConnectionStatus.Connected;
    public bool m_isServer = true;
    public bool m_isDedicated;
    public Thread m_saveThread;
    public float m_saveStartTime;
    public float m_saveThreadStartTime;
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public ZDOMan m_zdoMan;
    public ZRoutedRpc m_routedRpc;
    private Vector3 m_referencePosition;
    private bool m_publicReferencePosition;
    private double m_netTime;

    public static World World
    {
        get { return m_world; }
    }

    private void Awake()
    {
        instance = this;
        m_routedRpc = new ZRoutedRpc();
        m_zdoMan = new ZDOMan();
    }

    public void Start()
    {
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        m_zdoMan.Update(Time.deltaTime);
    }

    public void Shutdown()
    {
        if (m_saveThread != null)
        {
            m_saveThread.Join();
            m_saveThread = null;
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static ConnectionStatus GetConnectionStatus()
    {
        return m_connectionStatus;
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    public bool IsDedicated()
    {
        return m_isDedicated;
    }

    public string GetWorldName()
    {
        return m_world != null ? m_world.m_name : "";
    }

    public Vector3 GetReferencePosition()
    {
        return m_referencePosition;
    }

    public void SetReferencePosition(Vector3 pos)
    {
        m_referencePosition = pos;
    }

    public bool IsReferencePositionPublic()
    {
        return m_publicReferencePosition;
    }

    public SimulationDistance GetSyncedSimulationDistance()
    {
        // Always the default distance in this stub; the game's version returns the value synced
        // from the server.
        return SimulationDistance.OriginalDistance;
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }

    public int GetPeerConnections()
    {
        return m_peers.Count;
    }

    public ZNetPeer GetPeer(long uid)
    {
        return m_peers.Find(p => p.m_uid == uid);
    }

    public ZNetPeer GetPeer(ZRpc rpc)
    {
        return m_peers.Find(p => p.m_rpc == rpc);
    }

    public ZRpc GetServerRPC()
    {
        ZNetPeer server = m_peers.Find(p => p.m_server);
        return server != null ? server.m_rpc : null;
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }

    public DateTime GetTime()
    {
        return new DateTime(2000, 1, 1).AddSeconds(m_netTime);
    }

    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
    }

    public bool HardSaveBlock()
    {
        return false;
    }

    private bool EnoughDiskSpaceAvailable()
    {
        // Always true in this stub, so the space check in SaveWorld never stops a save; the game's
        // version checks the free space where the world is saved.
        return true;
    }

    public void Save(bool sync, bool profiles, bool nextFrame)
    {
        // Ignores profiles and nextFrame, so no player profiles are saved and the save always
        // starts at once; in the game, profiles also saves the profiles and nextFrame puts the
        // save off by a frame.
        SaveWorld(sync);
    }

    // The save chain the save fixes hang on: SaveWorld -> ZDOMan.PrepareSave -> (thread) GetSaveData per object -> SaveCleanup.
    public void SaveWorld(bool sync)
    {
        if (!EnoughDiskSpaceAvailable())
        {
            return;
        }
        WorldSaveStarted?.Invoke();
        ZDOMan.instance.PrepareSave();
        ZoneSystem.instance?.PrepareSave();
        if (sync)
        {
            SaveWorldThread();
        }
        else
        {
            m_saveThread = new Thread(SaveWorldThread);
            m_saveThread.Start();
        }
    }

    // Writes each chunk of the save to its own file in the world's folder, in the form ZDOMan.LoadChunks reads, and
    // names it in the chunk mapping.
    private void SaveWorldThread()
    {
        ZDOMan zdoMan = ZDOMan.instance;
        string dir = m_world.GetSaveDirectory(m_world.m_fileSource);
        Directory.CreateDirectory(dir);
        foreach (Tuple<ZoneSystem.ChunkIndex, List<ZDO>> chunk in zdoMan.m_saveData.m_objectsByChunk)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((short)Version.World.MinimapWorldGenVersion);
            pkg.Write(chunk.Item2.Count);
            foreach (ZDO zdo in chunk.Item2)
            {
                SaveZDO(pkg, zdo);
            }
            string name = string.Format("chunk_{0}_{1}_{2}", chunk.Item1.X, chunk.Item1.Y, chunk.Item1.Size);
            File.WriteAllBytes(dir + name, pkg.GetArray());
            zdoMan.m_chunkSaveMapping.Chunks[chunk.Item1] = name;
        }
        zdoMan.SaveCleanup();
        ConsiderAutoBackup(GetWorldName(), SaveDataType.World, DateTime.Now);
    }

    // The layout ZDO.Load reads, with the object's data from the save copies of its tables.
    private static void SaveZDO(ZPackage pkg, ZDO zdo)
    {
        ZDOID id = zdo.m_uid;
        bool hasData = ZDOExtraData.GetSaveData(id);
        int flags = (zdo.Persistent ? 256 : 0) | (zdo.Distant ? 512 : 0) | ((int)zdo.Type << 10) | (zdo.m_rotation != Vector3.zero ? 4096 : 0);
        if (hasData)
        {
            flags |= (ZDOExtraData.s_saveConnections.ContainsKey(id) ? 1 : 0) | (ZDOExtraData.s_saveFloats.ContainsKey(id) ? 2 : 0)
                | (ZDOExtraData.s_saveVec3s.ContainsKey(id) ? 4 : 0) | (ZDOExtraData.s_saveQuats.ContainsKey(id) ? 8 : 0)
                | (ZDOExtraData.s_saveInts.ContainsKey(id) ? 16 : 0) | (ZDOExtraData.s_saveLongs.ContainsKey(id) ? 32 : 0)
                | (ZDOExtraData.s_saveStrings.ContainsKey(id) ? 64 : 0) | (ZDOExtraData.s_saveByteArrays.ContainsKey(id) ? 128 : 0);
        }
        pkg.Write((ushort)flags);
        pkg.Write(zdo.m_position);
        pkg.Write(zdo.m_prefab);
        if ((flags & 4096) != 0)
        {
            pkg.Write((short)zdo.m_rotation.x);
            pkg.Write((short)zdo.m_rotation.y);
            pkg.Write((short)zdo.m_rotation.z);
        }
        if ((flags & 1) != 0)
        {
            ZDOConnectionHashData connection = ZDOExtraData.s_saveConnections[id];
            pkg.Write((byte)connection.m_type);
            pkg.Write(connection.m_hash);
        }
        WriteTable(id, ZDOExtraData.s_saveFloats, pkg, pkg.Write);
        WriteTable(id, ZDOExtraData.s_saveVec3s, pkg, pkg.Write);
        WriteTable(id, ZDOExtraData.s_saveQuats, pkg, pkg.Write);
        WriteTable(id, ZDOExtraData.s_saveInts, pkg, pkg.Write);
        WriteTable(id, ZDOExtraData.s_saveLongs, pkg, pkg.Write);
        WriteTable(id, ZDOExtraData.s_saveStrings, pkg, pkg.Write);
        WriteTable(id, ZDOExtraData.s_saveByteArrays, pkg, pkg.Write);
    }

    private static void WriteTable<T>(ZDOID id, Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZPackage pkg, Action<T> write)
    {
        if (table == null || !table.TryGetValue(id, out BinarySearchDictionary<int, T> values))
        {
            return;
        }
        pkg.Write(values.Count);
        foreach (KeyValuePair<int, T> value in values)
        {
            pkg.Write(value.Key);
            write(value.Value);
        }
    }

    public static bool ConsiderAutoBackup(string saveName, SaveDataType dataType, DateTime now)
    {
        // Always false in this stub, so no backup is ever made; the game's version makes one when
        // enough time has passed since the last.
        return false;
    }
}
