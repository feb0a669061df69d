// Stand-in for the game's ZNetScene (assembly_valheim): only what OblaLin uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public void Shutdown()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
        {
            if (view != null)
            {
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }
        m_instances.Clear();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Update()
    {
        CreateDestroyObjects();
    }

    private void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null)
        {
            return;
        }
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        // Only creates objects; the game also destroys instances whose objects are no longer in
        // the gathered sectors, which never happens here.
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        CreateObjectsSorted(currentNearObjects, 100);
        CreateObjectsSorted(currentDistantObjects, 100);
    }

    public void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame)
    {
        // Goes through the list in the order given; the game's version first sorts it by distance
        // to the reference position, so the nearest objects are made first.
        int created = 0;
        foreach (ZDO zdo in currentNearObjects)
        {
            if (created >= maxCreatedPerFrame)
            {
                break;
            }
            if (!zdo.Created && CreateObject(zdo) != null)
            {
                created++;
            }
        }
    }

    // MissingPrefabLines' transpiler routes the ZLog.LogWarning call here.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            ZLog.LogWarning("Missing prefab " + zdo.GetPrefab());
            return null;
        }
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }

    // MissingPrefabLines' transpiler routes the ZLog.Log call here.
    public void RPC_SpawnObject(long spawner, int prefabHash)
    {
        // Only logs a missing prefab; the game's version also spawns the prefab at a sent position
        // and rotation, which this signature leaves out.
        if (GetPrefab(prefabHash) == null)
        {
            ZLog.Log("Missing prefab " + prefabHash);
        }
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    public GameObject GetPrefab(int hash)
    {
        m_namedPrefabs.TryGetValue(hash, out GameObject prefab);
        return prefab;
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public List<string> GetPrefabNames()
    {
        List<string> names = new List<string>();
        foreach (GameObject prefab in m_namedPrefabs.Values)
        {
            names.Add(prefab.name);
        }
        return names;
    }

    public int NrOfInstances()
    {
        return m_instances.Count;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        m_instances.TryGetValue(zdo, out ZNetView view);
        return view;
    }

    public bool IsPrefabZDOValid(ZDO zdo)
    {
        return GetPrefab(zdo.GetPrefab()) != null;
    }

    public bool IsAreaReady(Vector3 point)
    {
        List<ZDO> near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0, false), near, null);
        foreach (ZDO zdo in near)
        {
            if (IsPrefabZDOValid(zdo) && !FindInstance(zdo))
            {
                return false;
            }
        }
        return true;
    }

    public bool OutsideActiveArea(Vector3 point)
    {
        return !InActiveArea(point, ZNet.instance.GetReferencePosition());
    }

    public static bool InActiveArea(Vector3 point, Vector2s zone)
    {
        Vector2s at = ZoneSystem.GetZone(point);
        // The area is fixed at one zone each way here, a 3 x 3 block; the game's version takes its
        // width from the zone system's active-area setting.
        return Math.Abs(at.x - zone.x) <= 1 && Math.Abs(at.y - zone.y) <= 1;
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        return InActiveArea(point, ZoneSystem.GetZone(refPoint));
    }
}
