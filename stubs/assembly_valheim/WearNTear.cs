// Stand-in for the game's WearNTear (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public static List<WearNTear> s_allInstances = new List<WearNTear>();
    private static readonly int s_snowLevel = Shader.PropertyToID("_SnowLevel");

    public int m_myIndex = -1;
    public ZNetView m_nview;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public MeshRenderer m_snow;
    public MeshRenderer m_snowWorn;
    public MeshRenderer m_snowBroken;
    public Heightmap.Biome m_biome;
    public Heightmap.Biome m_requiredBiome;
    public string m_requiredPersistentEvent = "";
    public bool m_noSupportWear;
    public bool m_invulnerable;
    public float m_healthPercentage = 1f;
    public float m_support;
    public float m_snowBuildup;
    public float m_rainTimer;
    public bool m_rainWet;
    public float m_createTime;
    public Collider m_roof;
    public WaterVolume m_previousWaterVolume;
    public Collider[] m_colliders = new Collider[0];
    public List<Collider> m_supportColliders = new List<Collider>();
    public List<WearNTear> m_supportWearNTear = new List<WearNTear>();
    public Heightmap m_connectedHeightMap;

    public static List<WearNTear> GetAllInstances()
    {
        return s_allInstances;
    }

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_myIndex = s_allInstances.Count;
        s_allInstances.Add(this);
    }

    // PieceHeightmapGroups transpiler: add accessor of Heightmap.m_clearConnectedWearNTearCache.
    private void Start()
    {
        m_connectedHeightMap = Heightmap.FindHeightmap(transform.position);
        if (m_connectedHeightMap != null)
        {
            m_connectedHeightMap.m_clearConnectedWearNTearCache += ClearCachedSupport;
        }
    }

    // PieceHeightmapGroups transpiler: remove accessor; WearNTearHub: swap-remove from s_allInstances.
    public void OnDestroy()
    {
        if (m_connectedHeightMap != null)
        {
            m_connectedHeightMap.m_clearConnectedWearNTearCache -= ClearCachedSupport;
        }
        if (m_myIndex >= 0 && m_myIndex < s_allInstances.Count)
        {
            int last = s_allInstances.Count - 1;
            WearNTear moved = s_allInstances[last];
            s_allInstances[m_myIndex] = moved;
            moved.m_myIndex = m_myIndex;
            s_allInstances.RemoveAt(last);
            m_myIndex = -1;
        }
    }

    public void ClearCachedSupport()
    {
        m_supportColliders.Clear();
        m_supportWearNTear.Clear();
    }

    public void RPC_HealthChanged(long sender, float health)
    {
    }

    // WearNTearHub transpiler: one GetComponentInParent<WearNTear>() and one Enumerable.Contains<Collider>.
    public void UpdateSupport()
    {
        foreach (Collider c in m_supportColliders)
        {
            if (Enumerable.Contains(m_colliders, c))
            {
                continue;
            }
            c.GetComponentInParent<WearNTear>();
        }
    }

    public void UpdateWear(float time)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            UpdateSupport();
        }
        UpdateVisual(true);
    }

    public void UpdateVisual(bool triggerEffects)
    {
        SetHealthVisual(GetHealthPercentage(), triggerEffects);
        UpdateSnowVisual();
    }

    /// <summary>
    /// Empty here; the game switches between the new, worn and broken objects by health.
    /// </summary>
    public void SetHealthVisual(float health, bool triggerEffects)
    {
    }

    // WearNTearHub transpiler: MaterialMan.SetValue<float>(go, nameID, value, updateRenderers).
    public void UpdateSnowVisual()
    {
        if (MaterialMan.instance != null)
        {
            MaterialMan.instance.SetValue(gameObject, s_snowLevel, m_snowBuildup, false);
        }
    }

    // WearNTearHub transpiler: exactly one HaveRoof call.
    public void UpdateCover(float dt)
    {
        HaveRoof();
    }

    public void UpdateAshlandsMaterialValues(float time)
    {
    }

    // WearNTearHub transpiler: exactly one Floating.IsUnderWater(Vector3, ref WaterVolume).
    public bool IsUnderWater()
    {
        return Floating.IsUnderWater(transform.position, ref m_previousWaterVolume);
    }

    public bool HaveRoof()
    {
        // Always false here; the game checks for cover overhead.
        return false;
    }

    public bool HaveSupport()
    {
        // Always false here; the game compares the piece's support with what its material needs.
        return false;
    }

    public float GetMaxSupport()
    {
        // Always 0 here; the game takes the limit from the piece's material.
        return 0f;
    }

    public float GetHealthPercentage()
    {
        return m_healthPercentage;
    }
}
