// Stand-in for the game's PlayerProfile (assembly_valheim): only what OblaLin uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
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

    /// <summary>
    /// Empty in this stub. The game's SavePlayerData writes the player's state through Player.Save
    /// into m_playerData, but here m_playerData keeps whatever it was last set to.
    /// </summary>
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

    // The character file: body length, body, hash length, hash, with the body in the layout SavePath's off-thread save
    // writes (its format check looks for the constants 47 (version), 205 (stats) and 53 (global keys) here).
    private bool SavePlayerToDisk()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(47);
        pkg.Write(205);
        pkg.Write(m_playerStats.Length);
        foreach (PlayerStats stats in m_playerStats)
        {
            for (int s = 0; s < 205; s++)
            {
                pkg.Write(stats.m_stats[(PlayerStatType)s]);
            }
            WriteDict(pkg, stats.m_knownWorlds);
            WriteDict(pkg, stats.m_knownWorldKeys);
            WriteDict(pkg, stats.m_knownCommands);
            pkg.Write(stats.m_enemyStats.Length);
            foreach (Dictionary<string, float> enemies in stats.m_enemyStats)
            {
                WriteDict(pkg, enemies);
            }
            WriteDict(pkg, stats.m_itemPickupStats);
            WriteDict(pkg, stats.m_itemCraftStats);
            WriteDict(pkg, stats.m_pickableStats);
            WriteDict(pkg, stats.m_foodEatenStats);
            WriteDict(pkg, stats.m_piecesPlacedStats);
        }
        pkg.Write(m_firstSpawn);
        pkg.Write(m_worldData.Count);
        foreach (KeyValuePair<long, WorldPlayerData> entry in m_worldData)
        {
            WorldPlayerData data = entry.Value;
            pkg.Write(entry.Key);
            pkg.Write(data.m_haveCustomSpawnPoint);
            pkg.Write(data.m_spawnPoint);
            pkg.Write(data.m_haveLogoutPoint);
            pkg.Write(data.m_logoutPoint);
            pkg.Write(data.m_haveDeathPoint);
            pkg.Write(data.m_deathPoint);
            pkg.Write(data.m_homePoint);
            pkg.Write(data.m_mapData != null);
            if (data.m_mapData != null)
            {
                pkg.Write(data.m_mapData);
            }
        }
        pkg.Write(m_playerName);
        pkg.Write(m_playerID);
        pkg.Write(m_startSeed);
        int seconds = (int)(DateTime.Now - m_lastSaveLoad).TotalSeconds;
        m_lastSaveLoad = DateTime.Now;
        pkg.Write(m_usedCheats);
        pkg.Write(new DateTimeOffset(m_dateCreated).ToUnixTimeSeconds());
        if (ZNet.instance != null && ZoneSystem.instance != null && ZNet.World != null)
        {
            int difficulty = Achievements.GetCurrentAchievementDifficultyIndex();
            Utils.IncrementOrSet(m_playerStats[0].m_knownWorlds, ZNet.instance.GetWorldName(), seconds);
            Utils.IncrementOrSet(m_playerStats[difficulty].m_knownWorlds, ZNet.instance.GetWorldName(), seconds);
            for (int k = 0; k < 53; k++)
            {
                GlobalKeys key = (GlobalKeys)k;
                string entry = key.ToString().ToLower() + " " + (ZoneSystem.instance.GetGlobalKey(key, out string value) ? value : "default");
                Utils.IncrementOrSet(m_playerStats[0].m_knownWorldKeys, entry, seconds);
                Utils.IncrementOrSet(m_playerStats[difficulty].m_knownWorldKeys, entry, seconds);
            }
        }
        pkg.Write(m_playerData != null);
        if (m_playerData != null)
        {
            pkg.Write(m_playerData);
        }
        byte[] body = pkg.GetArray();
        byte[] hash = SHA512.Create().ComputeHash(body);
        string folder = SaveSystem.GetCharacterFolderPath(m_fileSource);
        Directory.CreateDirectory(folder);
        FileWriter writer = new FileWriter(folder + m_filename + ".fch", Splatform.CloudStorageFileGrouping.Character, FileHelpers.FileHelperType.Binary, m_fileSource);
        writer.m_binary.Write(body.Length);
        writer.m_binary.Write(body);
        writer.m_binary.Write(hash.Length);
        writer.m_binary.Write(hash);
        writer.Finish();
        return true;
    }

    private static void WriteDict(ZPackage pkg, Dictionary<string, float> dict)
    {
        pkg.Write(dict.Count);
        foreach (KeyValuePair<string, float> entry in dict)
        {
            pkg.Write(entry.Key);
            pkg.Write(entry.Value);
        }
    }
}
