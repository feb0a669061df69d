// Stand-in for the game's TerrainOp (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public bool m_level;
        public bool m_raise;
        public bool m_smooth;
        public bool m_paintCleared;
        public bool m_halfOffset;
        public TerrainModifier.PaintType m_paintType;
        public float m_levelRadius;
        public float m_raiseRadius;
        public float m_smoothRadius;
        public float m_paintRadius;

        public float GetRadius()
        {
            return Mathf.Max(Mathf.Max(m_levelRadius, m_raiseRadius), Mathf.Max(m_smoothRadius, m_paintRadius));
        }
    }

    public static bool m_forceDisableTerrainOps;

    public Settings m_settings = new Settings();

    // TerrainPaintSeams: Awake hands the op to the terrain compilers of the tiles it reaches.
    private void Awake()
    {
        if (m_forceDisableTerrainOps)
        {
            return;
        }
        // Unlike the game's TerrainOp, which also plays its placement effects and then destroys
        // its own object after applying, this stub leaves the object in place.
        List<Heightmap> heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, GetRadius(), heightmaps);
        foreach (Heightmap hmap in heightmaps)
        {
            TerrainComp compiler = hmap.GetAndCreateTerrainCompiler();
            if (compiler != null)
            {
                compiler.ApplyOperation(this);
            }
        }
    }

    public float GetRadius()
    {
        return m_settings.GetRadius();
    }
}
