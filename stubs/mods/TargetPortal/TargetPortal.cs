// Stand-in for the TargetPortal mod: only what OblaLin reaches.
using BepInEx;

namespace TargetPortal
{
    [BepInPlugin("org.bepinex.plugins.targetportal", "TargetPortal", "1.0.0")]
    public class TargetPortal : BaseUnityPlugin
    {
    }

    public static class Map
    {
        // True while its portal map is open.
        public static bool Teleporting;

        public static class AddMinimapPortalIcon
        {
            public static int pinType;
        }
    }
}
