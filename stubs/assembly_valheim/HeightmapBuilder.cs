// Stand-in for the game's HeightmapBuilder (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public bool m_distantLod;
        public WorldGenerator m_worldGen;
        public List<float> m_baseHeights = new List<float>();

        public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            m_center = center;
            m_width = width;
            m_scale = scale;
            m_distantLod = distantLod;
            m_worldGen = worldGen;
        }

        public bool IsEqual(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            return m_center == center && m_width == width && m_scale == scale && m_distantLod == distantLod && m_worldGen == worldGen;
        }
    }

    public static HeightmapBuilder m_instance;

    public readonly object m_lock = new object();
    public List<HMBuildData> m_toBuild = new List<HMBuildData>();
    public List<HMBuildData> m_ready = new List<HMBuildData>();

    public static HeightmapBuilder instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new HeightmapBuilder();
            }
            return m_instance;
        }
    }

    // HeightmapQueueJump transpiler: the ready list's cap (ldfld m_ready; get_Count; 16) and one Thread.Sleep(10).
    public void BuildThread()
    {
        // One call here takes at most one queued request and returns, while the game loops on a
        // worker thread its constructor starts.
        lock (m_lock)
        {
            if (m_toBuild.Count > 0 && m_ready.Count < 16)
            {
                HMBuildData data = m_toBuild[0];
                m_toBuild.RemoveAt(0);
                Build(data);
                m_ready.Add(data);
            }
        }
        Thread.Sleep(10);
    }

    private void Build(HMBuildData data)
    {
        // Heights all stay 0 here, where the game computes them from the world generator; a width
        // of 4 still gives 5*5 = 25 entries.
        int n = (data.m_width + 1) * (data.m_width + 1);
        for (int i = 0; i < n; i++)
        {
            data.m_baseHeights.Add(0f);
        }
    }

    public HMBuildData RequestTerrainSync(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            for (int i = 0; i < m_ready.Count; i++)
            {
                if (m_ready[i].IsEqual(center, width, scale, distantLod, worldGen))
                {
                    HMBuildData ready = m_ready[i];
                    m_ready.RemoveAt(i);
                    return ready;
                }
            }
        }
        HMBuildData data = new HMBuildData(center, width, scale, distantLod, worldGen);
        Build(data);
        return data;
    }

    public bool IsTerrainReady(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            foreach (HMBuildData data in m_ready)
            {
                if (data.IsEqual(center, width, scale, distantLod, worldGen))
                {
                    return true;
                }
            }
            foreach (HMBuildData data in m_toBuild)
            {
                if (data.IsEqual(center, width, scale, distantLod, worldGen))
                {
                    return false;
                }
            }
            m_toBuild.Add(new HMBuildData(center, width, scale, distantLod, worldGen));
            return false;
        }
    }
}
