// Stand-in for the game's DungeonDB (assembly_valheim): only what OblaLin uses.
using SoftReferenceableAssets;
using UnityEngine;

public class DungeonDB : MonoBehaviour
{
    public class RoomData
    {
        public SoftReference<GameObject> m_prefab;
    }
}
