// Stand-in for the game's DamageText (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class DamageText : MonoBehaviour
{
    public static DamageText instance;
    public GameObject m_worldTextBase;
    public List<GameObject> m_worldTexts = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    private void LateUpdate()
    {
        UpdateWorldTexts(Time.deltaTime);
    }

    // FightFrame's pool swaps this one Instantiate<GameObject>(GameObject, Transform).
    public void AddInworldText(Vector3 pos, string text)
    {
        GameObject go = Instantiate(m_worldTextBase, transform);
        go.transform.position = pos;
        m_worldTexts.Add(go);
    }

    // FightFrame's pool swaps this one Destroy(Object).
    private void UpdateWorldTexts(float dt)
    {
        foreach (GameObject go in m_worldTexts)
        {
            Destroy(go);
        }
        m_worldTexts.Clear();
    }
}
