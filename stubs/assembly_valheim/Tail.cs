// Stand-in for the game's Tail (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class Tail : MonoBehaviour, IMonoUpdater
{
    public class TailSegment
    {
        public Vector3 m_pos;
    }

    public float m_smoothness = 0.1f;
    public float m_gravity = 0.1f;
    public float m_gravityInWater = 0.1f;
    public bool m_waterSurfaceCheck;
    public List<TailSegment> m_segments = new List<TailSegment>();

    public void Awake()
    {
    }

    private void OnEnable()
    {
        MonoUpdaters.s_lateUpdate.Add(this);
    }

    private void OnDisable()
    {
        MonoUpdaters.s_lateUpdate.Remove(this);
    }

    // TailFrameRate: exactly two ldfld m_smoothness. TailSurfaceSink: call Floating.GetLiquidLevel(Vector3,float,LiquidType)
    // + stloc, then ldloc; ldflda; ldflda; dup; ldind.r4; ldarg.0; ldfld m_gravityInWater; ldarg.1; mul.
    public void CustomLateUpdate(float dt)
    {
        Vector3 target = transform.position;
        foreach (TailSegment segment in m_segments)
        {
            float liquid = Floating.GetLiquidLevel(segment.m_pos, 1f, LiquidType.All);
            segment.m_pos = Vector3.Lerp(segment.m_pos, target, m_smoothness);
            if (m_waterSurfaceCheck && segment.m_pos.y < liquid)
            {
                segment.m_pos.y -= m_gravityInWater * dt * m_smoothness;
            }
            else
            {
                segment.m_pos.y -= m_gravity * dt;
            }
            target = segment.m_pos;
        }
    }
}
