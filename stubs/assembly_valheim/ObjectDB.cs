// Stand-in for the game's ObjectDB (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(go => go != null && go.name == name);
    }

    public GameObject GetItemPrefab(int hash)
    {
        return m_items.Find(go => go != null && go.name.GetStableHashCode() == hash);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);
    }

    public bool TryGetTerrainOp(int hash, out TerrainOp terrainOp)
    {
        GameObject go = GetItemPrefab(hash);
        terrainOp = go != null ? go.GetComponent<TerrainOp>() : null;
        return terrainOp != null;
    }
}
