// Stand-in for the game's CraftingStation (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";

    private void Awake()
    {
        m_allStations.Add(this);
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    public static void FindStationsInRange(string name, Vector3 point, float range, List<CraftingStation> stations)
    {
    }

    /// <summary>
    /// Always null here, unlike the game, which finds the nearest matching station.
    /// </summary>
    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        return null;
    }
}
