// Stand-in for the game's ReflectionUpdate (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class ReflectionUpdate : MonoBehaviour
{
    public ReflectionProbe m_probe1;
    public ReflectionProbe m_probe2;
    public float m_interval = 3f;
    public float m_transitionDuration = 3f;
    public float m_power = 1f;
    public float m_reflectionHeight;
    public ReflectionProbe m_current;
    public int m_renderID;
    public float m_updateTimer;

    // The first probe is the current one until the first redraw swaps them.
    public void Start()
    {
        m_current = m_probe1;
    }

    private void Update()
    {
    }

    public void UpdateReflection()
    {
    }

    private void OnDestroy()
    {
    }
}
