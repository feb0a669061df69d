// Stand-in for the game's CreatureSpawner (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;

    public ZNetView Spawn()
    {
        GameObject go = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        return go.GetComponent<ZNetView>();
    }
}
