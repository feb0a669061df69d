// Stand-in for the game's Floating (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor, LiquidType type)
    {
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }

    public static bool IsUnderWater(Vector3 p, ref WaterVolume previous)
    {
        return p.y < GetLiquidLevel(p, 1f, LiquidType.Water);
    }
}
