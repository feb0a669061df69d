// Stand-in for the game's ClutterSystem (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public enum Quality
    {
        Off,
        High
    }

    public class PatchData
    {
        public Vector3 m_center;
        public List<GameObject> m_objects = new List<GameObject>();
        public float m_timer;
        public bool m_reset;
    }

    public class Clutter
    {
        public GameObject m_prefab;
    }

    public static ClutterSystem instance;

    public List<Clutter> m_clutter = new List<Clutter>();

    public float m_distance = 40f;
    public float m_grassPatchSize = 10f;
    public bool m_menuHack;
    public Quality m_quality = Quality.High;
    public bool m_forceRebuild;
    public Dictionary<Vector2Int, PatchData> m_patches = new Dictionary<Vector2Int, PatchData>();

    public void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // GrassRebuildSpread: the flag is taken before UpdateGrass, so a rebuild asked for during it carries to the next frame.
    private void Update()
    {
        Vector3 center = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        bool rebuildAll = m_forceRebuild;
        m_forceRebuild = false;
        UpdateGrass(Time.deltaTime, rebuildAll, center);
    }

    private void LateUpdate()
    {
    }

    // GrassRebuildSpread: UpdateGrass builds through GeneratePatches and GeneratePatch.
    public void UpdateGrass(float dt, bool rebuildAll, Vector3 center)
    {
        if (m_quality == Quality.Off)
        {
            return;
        }
        GeneratePatches(rebuildAll, center);
        TimeoutPatches(dt);
    }

    public void GeneratePatches(bool rebuildAll, Vector3 center)
    {
        bool generated = false;
        Vector2Int vegPatch = GetVegPatch(center);
        int radius = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        for (int y = vegPatch.y - radius; y <= vegPatch.y + radius; y++)
        {
            for (int x = vegPatch.x - radius; x <= vegPatch.x + radius; x++)
            {
                GeneratePatch(center, new Vector2Int(x, y), ref generated, rebuildAll);
            }
        }
    }

    public void GeneratePatch(Vector3 camPos, Vector2Int p, ref bool generated, bool rebuildAll)
    {
        if (Utils.DistanceXZ(GetVegPatchCenter(p), camPos) > m_distance)
        {
            return;
        }
        bool exists = m_patches.TryGetValue(p, out PatchData old);
        if (exists && !old.m_reset && !rebuildAll)
        {
            old.m_timer = 0f;
            return;
        }
        if (generated && !rebuildAll)
        {
            return;
        }
        PatchData patch = GenerateVegPatch(p, m_grassPatchSize);
        if (exists)
        {
            FreePatch(old);
        }
        m_patches[p] = patch;
        generated = true;
    }

    /// <summary>
    /// Places no instances here; the game scatters each clutter over the patch's terrain.
    /// </summary>
    public PatchData GenerateVegPatch(Vector2Int patchID, float size)
    {
        PatchData patch = new PatchData { m_center = GetVegPatchCenter(patchID) };
        GameObject go = new GameObject("grass patch");
        go.transform.position = patch.m_center;
        go.AddComponent<InstanceRenderer>();
        patch.m_objects.Add(go);
        // GrassFadeCarry: a patch's renderers are copies of the clutter prefabs.
        foreach (Clutter clutter in m_clutter)
        {
            if (clutter.m_prefab != null)
            {
                patch.m_objects.Add(Instantiate(clutter.m_prefab, patch.m_center, Quaternion.identity));
            }
        }
        return patch;
    }

    // GrassInstancePool: a freed patch's renderers are gone by the next LateUpdate.
    public void FreePatch(PatchData patch)
    {
        foreach (GameObject go in patch.m_objects)
        {
            DestroyImmediate(go);
        }
        patch.m_objects.Clear();
    }

    public void TimeoutPatches(float dt)
    {
        List<Vector2Int> expired = new List<Vector2Int>();
        foreach (KeyValuePair<Vector2Int, PatchData> kv in m_patches)
        {
            kv.Value.m_timer += dt;
            if (kv.Value.m_timer >= 2f)
            {
                expired.Add(kv.Key);
            }
        }
        foreach (Vector2Int key in expired)
        {
            FreePatch(m_patches[key]);
            m_patches.Remove(key);
        }
    }

    public void ResetGrass(Vector3 center, float radius)
    {
        foreach (PatchData patch in m_patches.Values)
        {
            if (Utils.DistanceXZ(patch.m_center, center) <= radius + m_grassPatchSize)
            {
                patch.m_reset = true;
            }
        }
    }

    public Vector2Int GetVegPatch(Vector3 point)
    {
        return new Vector2Int(Mathf.FloorToInt(point.x / m_grassPatchSize), Mathf.FloorToInt(point.z / m_grassPatchSize));
    }

    public Vector3 GetVegPatchCenter(Vector2Int p)
    {
        return new Vector3((p.x + 0.5f) * m_grassPatchSize, 0f, (p.y + 0.5f) * m_grassPatchSize);
    }
}
