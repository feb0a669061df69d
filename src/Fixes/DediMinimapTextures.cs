using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace OblaLin.Fixes
{
    // The game's minimap allocates its big map textures at its Start. On a dedicated server
    // nothing ever draws them, so we shrink the texture size before it is allocated.
    //
    // Shrinks only while the graphics device is Null (dedicated). On a normal client
    // nothing changes.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Start))]
    internal static class DediMinimapTextures
    {
        private const int ServerTextureSize = 16;

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)] // ahead of other prefixes on Minimap.Start
        private static void Prefix(Minimap __instance)
        {
            // Any non-Null graphics device returns here, so a client keeps its own texture size.
            if (__instance == null || SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) return;
            int old = __instance.m_textureSize;
            // A size at or below the server size is never raised.
            if (old <= ServerTextureSize) return; // already small
            __instance.m_textureSize = ServerTextureSize;
            // Worked example with an old size of 2048: 2048*2048*9 - 16*16*9 = 37,748,736 - 2,304
            // = 37,746,432 bytes, logged as 35 MB by integer division.
            long bytes = (long)old * old * 9 - (long)ServerTextureSize * ServerTextureSize * 9;
            Plugin.Log.LogInfo($"[OblaLin] dedicated server: minimap textures at {ServerTextureSize} px instead of {old} (nothing on a server draws them; about {bytes / (1024 * 1024)} MB not allocated)");
        }
    }
}
