// Stand-in for the game's Fish (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Fish : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_inWater = -10000f;
    public float m_height = 0.2f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetVisible(bool visible)
    {
    }
}
