// Stand-in for the game's EffectList (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // FightFrame transpiler: one newobj List<GameObject>() and one List<GameObject>.ToArray.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> list = new List<GameObject>();
        foreach (EffectData data in m_effectPrefabs)
        {
            list.Add(Object.Instantiate(data.m_prefab, basePos, baseRot));
        }
        return list.ToArray();
    }
}
