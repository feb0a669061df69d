// Stand-in for the game's TerrainComp (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private static readonly int s_dataHash = "TCData".GetStableHashCode();

    public bool m_initialized;
    public ZNetView m_nview;
    public Heightmap m_hmap;
    public Color[] m_paintMask;
    public uint m_lastDataRevision;
    public double m_generationTime;
    public double m_snowTime;

    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap != null)
        {
            int n = (m_hmap.m_width + 1) * (m_hmap.m_width + 1);
            m_paintMask = new Color[n];
            m_initialized = true;
        }
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().DataRevision != m_lastDataRevision)
        {
            Load();
        }
    }

    // TerrainShortSnowTimer transpiler: two ZPackage.ReadDouble calls, the generation time, then the snow timer.
    public bool Load()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        ZDO zdo = m_nview.GetZDO();
        m_lastDataRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(s_dataHash);
        if (data == null)
        {
            return false;
        }
        ZPackage pkg = new ZPackage(data);
        // The package holds only these two doubles in this stub, whereas the game's TerrainComp
        // data also carries its height and paint arrays.
        m_generationTime = pkg.ReadDouble();
        m_snowTime = pkg.ReadDouble();
        return true;
    }

    public void Save(bool poke)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        pkg.Write(m_generationTime);
        pkg.Write(m_snowTime);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_dataHash, pkg.GetArray());
        m_lastDataRevision = zdo.DataRevision;
        if (poke && m_hmap != null)
        {
            m_hmap.Poke(false, true);
        }
    }

    public void ApplyOperation(TerrainOp modifier)
    {
        DoOperation(modifier.transform.position, modifier.transform.eulerAngles, modifier.m_settings);
    }

    public void DoOperation(Vector3 pos, Vector3 rot, TerrainOp.Settings modifier)
    {
        if (!m_initialized)
        {
            return;
        }
        InternalDoOperation(pos, rot, modifier);
        Save(false);
        if (m_hmap != null)
        {
            m_hmap.Poke(false, false);
        }
        if (ClutterSystem.instance != null)
        {
            ClutterSystem.instance.ResetGrass(pos, modifier.GetRadius());
        }
    }

    public void InternalDoOperation(Vector3 pos, Vector3 rot, TerrainOp.Settings modifier)
    {
        // Only the paint step runs in this stub; the game's operation also levels, raises and
        // smooths the heights when its settings ask for it.
        if (modifier.m_paintCleared)
        {
            PaintCleared(pos, modifier);
        }
    }

    // SnowPaintOnce: a paint adds to the mask of this tile's vertices within the paint radius.
    public void PaintCleared(Vector3 worldPos, TerrainOp.Settings settings)
    {
        if (m_hmap == null || m_paintMask == null)
        {
            return;
        }
        int n = m_hmap.m_width + 1;
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                Vector3 v = m_hmap.transform.position + new Vector3(x - m_hmap.m_width / 2, 0f, y - m_hmap.m_width / 2) * m_hmap.m_scale;
                if (Utils.DistanceXZ(v, worldPos) <= settings.m_paintRadius)
                {
                    m_paintMask[y * n + x].g += 0.25f;
                }
            }
        }
    }

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        Vector2s zone = ZoneSystem.GetZone(pos);
        foreach (TerrainComp compiler in s_instances)
        {
            if (ZoneSystem.GetZone(compiler.transform.position) == zone)
            {
                return compiler;
            }
        }
        return null;
    }
}
