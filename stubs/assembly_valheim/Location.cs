// Stand-in for the game's Location (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public void Awake()
    {
        s_allLocations.Add(this);
    }

    public void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    public static Location GetZoneLocation(Vector2s zone)
    {
        foreach (Location location in s_allLocations)
        {
            if (ZoneSystem.GetZone(location.transform.position) == zone)
            {
                return location;
            }
        }
        return null;
    }

    public static Location GetZoneLocation(Vector3 point)
    {
        return GetZoneLocation(ZoneSystem.GetZone(point));
    }
}
