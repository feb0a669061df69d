// Stand-in for the game's DungeonGenerator (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
    public class RoomPlacement
    {
        public DungeonDB.RoomData m_roomData;
        public Vector3 m_position;
        public Quaternion m_rotation;
    }

    public ZNetView m_nview;
    public RoomPlacement[] m_loadedRooms;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Load();
        LoadRoomPrefabsAsync();
    }

    private void OnDestroy()
    {
        ReleaseHeldReferences();
    }

    /// <summary>
    /// Empty here; the game reads the saved rooms from the ZDO.
    /// </summary>
    public void Load()
    {
    }

    public void LoadRoomPrefabsAsync()
    {
        if (m_loadedRooms != null)
        {
            Spawn();
            ReleaseHeldReferences();
        }
    }

    // DungeonSpawnSpread: Spawn places every loaded room through PlaceRoom.
    public void Spawn()
    {
        foreach (RoomPlacement room in m_loadedRooms)
        {
            PlaceRoom(room.m_roomData, room.m_position, room.m_rotation, null, ZoneSystem.SpawnMode.Client);
        }
    }

    public void PlaceRoom(DungeonDB.RoomData room, Vector3 pos, Quaternion rot, RoomConnection fromConnection, ZoneSystem.SpawnMode mode)
    {
    }

    public void ReleaseHeldReferences()
    {
        m_loadedRooms = null;
    }
}
