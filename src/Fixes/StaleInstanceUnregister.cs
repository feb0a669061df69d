using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace OblaLin.Fixes
{
    /// <summary>
    /// A ZNetView can be destroyed while ZNetScene.m_instances still maps its ZDO to it, and the
    /// loading screen then waits on it forever. After OnDestroy, an entry that still points at this
    /// view is removed and the view's ZDO reset; an entry that points at a replacement is left alone.
    /// </summary>
    [HarmonyPatch(typeof(ZNetView), "OnDestroy")]
    public static class StaleInstanceUnregister
    {
        public static ConfigEntry<bool> Enabled;

        private static bool s_logged;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Loading", "Unregister Objects Removed Without Cleanup", true,
                "Stops loading screens waiting forever on an object that was removed without telling the game.");
        }

        private static readonly AccessTools.FieldRef<ZNetView, ZDO> Zdo =
            AccessTools.FieldRefAccess<ZNetView, ZDO>("m_zdo");

        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        [HarmonyPostfix]
        private static void Postfix(ZNetView __instance)
        {
            // Does nothing until Bind has run, and does nothing when the setting is off.
            if (Enabled == null || !Enabled.Value)
                return;

            ZDO zdo = Zdo(__instance);
            if (zdo == null)
                return;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
                return;
            Dictionary<ZDO, ZNetView> map = Instances(scene);
            // Only an entry that still maps to this destroyed view is removed. If a replacement
            // view has registered for the same ZDO, that entry is kept.
            if (map == null || !map.TryGetValue(zdo, out ZNetView registered) || registered != __instance)
                return;

            map.Remove(zdo);
            // This runs after the map entry is removed, because that entry's key was read from
            // this view's ZDO.
            __instance.ResetZDO();
            // Only the first removal in a session is logged.
            if (!s_logged)
            {
                s_logged = true;
                Plugin.Log.LogDebug($"[OblaLin] {__instance.name} ({zdo.m_uid}) was destroyed without unregistering; removed it so loading does not wait on it");
            }
        }
    }
}
