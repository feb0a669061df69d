// Stand-in for the terrain mod of assembly BrilaDor: only what OblaLin reaches.
using UnityEngine;

namespace VerdantsAscent
{
    // The facts the terrain mod publishes about itself; each holds what is set, vanilla by default.
    public static class FatApi
    {
        public static float WorldEdgeRadius { get; set; } = 10500f;

        public static bool ClutterSpreadEnabled { get; set; }

        public static bool HaloActive { get; set; }


        // An op beyond the world edge is refused.
        public static bool TerrainOpRefused(TerrainOp op)
        {
            Vector3 pos = op.transform.position;
            return pos.x * pos.x + pos.z * pos.z > WorldEdgeRadius * WorldEdgeRadius;
        }

        public static bool HaloTryGetUp(Vector3 pos, out Vector3 up)
        {
            up = Vector3.up;
            return HaloActive;
        }

        public static Vector2s HaloZone(Vector3 pos)
        {
            return ZoneSystem.GetZone(pos);
        }
    }
}
