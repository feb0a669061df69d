// Stand-in for the game's Game (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_saveInterval = 1800f;
    public static int m_worldLevel;

    public List<int> PortalPrefabHash = new List<int>();
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public float m_saveTimer;
    public bool m_shuttingDown;
    public float m_respawnWait;
    public float m_respawnLoadDuration = 8f;
    public bool m_respawnAfterDeath;
    private bool m_requestRespawn;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        m_requestRespawn = true;
    }

    // Game.Update drives the autosave timer and FindSpawnPoint while a respawn waits (SavePath, BedSpawnKeep, LoadingWait).
    public void Update()
    {
        float dt = Time.deltaTime;
        UpdateSaving(dt);
        if (m_requestRespawn && FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, dt))
        {
            m_requestRespawn = false;
            SpawnPlayer(point);
        }
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void UpdateSaving(float dt)
    {
        m_saveTimer += dt;
        if (m_saveTimer > m_saveInterval)
        {
            m_saveTimer = 0f;
            SavePlayerProfile(false, false);
            if (ZNet.instance != null) ZNet.instance.SaveWorld(false);
        }
    }

    public void SavePlayerProfile(bool setLogoutPoint, bool isFromRpc)
    {
        m_saveTimer = 0f;
        if (m_playerProfile != null) m_playerProfile.Save();
    }

    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        m_respawnWait += dt;
        point = Vector3.zero;
        usedLogoutPoint = false;
        // BedSpawnKeep: a respawn at the custom spawn point lands on the bed found there.
        Bed bed = m_playerProfile != null && m_playerProfile.HaveCustomSpawnPoint() ? FindBedNearby(m_playerProfile.GetCustomSpawnPoint(), 5f) : null;
        if (bed != null)
        {
            point = bed.transform.position;
        }
        return m_respawnWait > m_respawnLoadDuration;
    }

    // The nearest loaded bed within maxDistance of the point.
    private Bed FindBedNearby(Vector3 point, float maxDistance)
    {
        Bed nearest = null;
        foreach (Bed bed in FindObjectsByType<Bed>(FindObjectsSortMode.None))
        {
            float distance = Vector3.Distance(bed.transform.position, point);
            if (distance <= maxDistance)
            {
                nearest = bed;
                maxDistance = distance;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Only resets the respawn wait here; the game's SpawnPlayer creates the player.
    /// </summary>
    private void SpawnPlayer(Vector3 spawnPoint)
    {
        m_respawnWait = 0f;
    }

    private void CollectResourcesCheckPeriodic()
    {
        CollectResources(true);
    }

    public void CollectResources(bool displayMessage)
    {
        Resources.UnloadUnusedAssets();
    }

    /// <summary>
    /// Always false here, unlike the game, which reports its pause state.
    /// </summary>
    public static bool IsPaused()
    {
        return false;
    }

    public bool WaitingForRespawn()
    {
        return m_requestRespawn;
    }

    public bool IsShuttingDown()
    {
        return m_shuttingDown;
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }
}
