// Stand-in for the Server Devcommands mod: only what OblaLin reaches.
using BepInEx;

namespace ServerDevcommands
{
    [BepInPlugin("server_devcommands", "Server Devcommands", "1.0.0")]
    public class ServerDevcommands : BaseUnityPlugin
    {
    }

    public static class PermissionManager
    {
        // A feature is allowed when its hash is that of the lower-case section name.
        public static bool GetFeaturePermissionByHash(string section, int hash)
        {
            return section.ToLower().GetHashCode() == hash;
        }
    }
}
