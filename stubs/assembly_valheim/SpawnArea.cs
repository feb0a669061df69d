// Stand-in for the game's SpawnArea (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();

    private void Awake()
    {
    }
}
