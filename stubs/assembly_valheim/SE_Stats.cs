// Stand-in for the game's SE_Stats (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class SE_Stats : StatusEffect
{
    public GameObject m_pheromoneTarget;
    public float m_pheromoneSpawnChanceOverride;
    public int m_pheromoneMaxInstanceOverride;
    public int m_pheromoneSpawnMinLevel;
    public float m_pheromoneLevelUpMultiplier = 1f;
}
