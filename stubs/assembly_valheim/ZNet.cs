// Stand-in for the game's ZNet (assembly_valheim): only what OblaLin uses.
using System;
using System.Collections.Generic;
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
        return true;
    }

    public void Save(bool sync, bool profiles, bool nextFrame)
    {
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

    private void SaveWorldThread()
    {
        ZDOMan zdoMan = ZDOMan.instance;
        foreach (Tuple<ZoneSystem.ChunkIndex, List<ZDO>> chunk in zdoMan.m_saveData.m_objectsByChunk)
        {
            foreach (ZDO zdo in chunk.Item2)
            {
                ZDOExtraData.GetSaveData(zdo.m_uid);
            }
        }
        zdoMan.SaveCleanup();
        ConsiderAutoBackup(GetWorldName(), SaveDataType.World, DateTime.Now);
    }

    public static bool ConsiderAutoBackup(string saveName, SaveDataType dataType, DateTime now)
    {
        return false;
    }
}
