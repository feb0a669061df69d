// Stand-in for the game's LightFlicker (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class LightFlicker : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public Light m_light;
    public float m_time;
    public bool m_smoothFlicker;
    public float m_ttl;
    public float m_movement = 0.1f;

    private void Awake()
    {
        m_light = GetComponent<Light>();
    }

    // OffScreenLightFlicker: CustomUpdate runs from MonoUpdaters' update list.
    private void OnEnable()
    {
        Instances.Add(this);
        MonoUpdaters.s_update.Add(this);
    }

    private void OnDisable()
    {
        Instances.Remove(this);
        MonoUpdaters.s_update.Remove(this);
    }

    public void CustomUpdate(float deltaTime)
    {
        m_time += deltaTime;
    }
}
