// Stand-in for the game's TerrainModifier (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate
    }

    public bool m_level;
    public bool m_smooth;
    public bool m_paintCleared;
    public float m_radius = 2f;

    private void Start()
    {
        PokeHeightmaps();
    }

    public void PokeHeightmaps()
    {
        List<Heightmap> heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, m_radius, heightmaps);
        foreach (Heightmap hmap in heightmaps)
        {
            hmap.Poke(false, false);
        }
    }
}
