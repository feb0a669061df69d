// Stand-in for the game's WaterVolume (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances = new List<WaterVolume>();

    public Heightmap m_heightmap;
    public float[] m_normalizedDepth = new float[4];

    public void Awake()
    {
    }

    public void OnEnable()
    {
        Instances.Add(this);
    }

    public void OnDisable()
    {
        Instances.Remove(this);
    }

    /// <summary>
    /// Empty in this stub, while the game's Start fills m_normalizedDepth from the heightmap.
    /// </summary>
    public void Start()
    {
    }
}
