using BepInEx.Configuration;
using HarmonyLib;

namespace OblaLin.Moved
{
    // A fireplace writes its fuel to its save record on every update, even when the value did
    // not change. With the setting on, a fuel write that equals the stored value is dropped
    // for a fireplace, so the record is not marked changed and sent again for nothing. Any
    // other key, any other object and any real change are written as before.
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(int), typeof(float) })]
    internal static class FireplaceFuelTicks
    {
        internal static ConfigEntry<bool> Enabled;

        internal static void InitConfig(ConfigFile config)
        {
            Enabled = config.Bind("02 - Client Performance", "Skip Unchanged Fireplace Fuel Writes", true,
                Cfg.Adv("Fires, torches and braziers no longer re-save an unchanged fuel value on every update. Same burning."));
        }

        [HarmonyPrefix]
        private static bool Prefix(ZDO __instance, int hash, float value)
        {
            // The key test comes first: every other write costs one comparison.
            if (hash != ZDOVars.s_fuel || Enabled == null || !Enabled.Value) return true;
            // NaN as the default: a key never written reads unequal, so the first write goes.
            if (__instance.GetFloat(hash, float.NaN) != value || ZNetScene.instance == null) return true;
            if (!ZNetScene.instance.m_instances.TryGetValue(__instance, out ZNetView nv) || nv == null || nv.GetComponent<Fireplace>() == null) return true;
            return false;
        }
    }
}
