// Stand-in for the game's Door (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Door : MonoBehaviour
{
    public ZNetView m_nview;
    public Animator m_animator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
    }

    public bool CanInteract()
    {
        return false;
    }

    public void SetState(int state)
    {
    }
}
