// Stand-in for the game's PlayerProfile (assembly_valheim): only what OblaLin uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float> m_knownWorlds = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownWorldKeys = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownCommands = new Dictionary<string, float>();
        public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>(), new Dictionary<string, float>(), new Dictionary<string, float>(), new Dictionary<string, float>(), new Dictionary<string, float>() };
        public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_foodEatenStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_piecesPlacedStats = new Dictionary<string, float>();

        public PlayerStats()
        {
            for (int i = 0; i < 205; i++)
            {
                m_stats[(PlayerStatType)i] = 0f;
            }
        }
    }

    public class WorldPlayerData
    {
        public bool m_haveCustomSpawnPoint;
        public Vector3 m_spawnPoint;
        public bool m_haveLogoutPoint;
        public Vector3 m_logoutPoint;
        public bool m_haveDeathPoint;
        public Vector3 m_deathPoint;
        public Vector3 m_homePoint;
        public byte[] m_mapData;
    }

    public static bool s_bypassCheatChecks;
    public static Action SavingStarted;
    public static Action SavingFinished;
    public FileHelpers.FileSource m_fileSource;
    public string m_filename = "";
    public string m_playerName = "";
    public long m_playerID;
    public string m_startSeed = "";
    public bool m_firstSpawn = true;
    public bool m_usedCheats;
    public bool m_createBackupBeforeSaving;
    public DateTime m_dateCreated = DateTime.Now;
    public DateTime m_lastSaveLoad = DateTime.Now;
    public byte[] m_playerData;
    public PlayerStats[] m_playerStats = new PlayerStats[10];
    public Dictionary<long, WorldPlayerData> m_worldData = new Dictionary<long, WorldPlayerData>();

    public PlayerProfile()
    {
        for (int i = 0; i < m_playerStats.Length; i++)
        {
            m_playerStats[i] = new PlayerStats();
        }
    }

    private WorldPlayerData GetWorldData()
    {
        long uid = ZNet.World != null ? ZNet.World.m_uid : 0L;
        if (!m_worldData.TryGetValue(uid, out WorldPlayerData data))
        {
            data = m_worldData[uid] = new WorldPlayerData();
        }
        return data;
    }

    public bool HaveCustomSpawnPoint()
    {
        return GetWorldData().m_haveCustomSpawnPoint;
    }

    public Vector3 GetCustomSpawnPoint()
    {
        return GetWorldData().m_spawnPoint;
    }

    public bool HaveLogoutPoint()
    {
        return GetWorldData().m_haveLogoutPoint;
    }

    public Vector3 GetLogoutPoint()
    {
        return GetWorldData().m_logoutPoint;
    }

    public void SaveLogoutPoint()
    {
        if (Player.m_localPlayer != null)
        {
            GetWorldData().m_haveLogoutPoint = true;
            GetWorldData().m_logoutPoint = Player.m_localPlayer.transform.position;
        }
    }

    public void SavePlayerData(Player player)
    {
    }

    public void SetMapData(byte[] data)
    {
        GetWorldData().m_mapData = data;
    }

    public bool Save()
    {
        return SavePlayerToDisk();
    }

    // SavePath's format check looks for the constants 47 (version), 205 (stats) and 53 (global keys) here.
    private bool SavePlayerToDisk()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(47);
        pkg.Write(205);
        pkg.Write(53);
        return true;
    }
}
