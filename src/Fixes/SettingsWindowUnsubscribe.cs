/*
 * A prefix on Settings.OnDestroy walks the window's private tab list. For each GraphicsSettings
 * tab that is still a target of the static GraphicsSettingsChanged delegate, it removes a newly
 * built UpdateUI delegate bound to that tab. This works because delegates compare equal when their
 * target and method match, so the new delegate removes the subscribed one. The backing field, the
 * event and the handler method are found by reflection once; if any of them is missing, the prefix
 * does nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Valheim.SettingsGui;

namespace OblaLin.Fixes
{
    /// <summary>
    /// GraphicsSettings subscribes its UpdateUI to GraphicsSettingsManager.GraphicsSettingsChanged.
    /// When the settings window is destroyed without being closed (a disconnect), that handler stays
    /// subscribed; before Settings.OnDestroy it is removed for every graphics tab still subscribed.
    /// </summary>
    [HarmonyPatch(typeof(Settings), nameof(Settings.OnDestroy))]
    public static class SettingsWindowUnsubscribe
    {
        public static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Harmony reference to the window's private list of tabs.
        /// </summary>
        static readonly AccessTools.FieldRef<Settings, List<ISettingsTab>> Tabs =
            AccessTools.FieldRefAccess<Settings, List<ISettingsTab>>("SettingsTabs");

        // The field and event behind "GraphicsSettingsChanged", and the GraphicsSettings.UpdateUI
        // handler that is removed from it.
        static readonly FieldInfo EventField =
            AccessTools.Field(typeof(GraphicsSettingsManager), "GraphicsSettingsChanged");

        /// <summary>
        /// Looked up as a static event, with either visibility.
        /// </summary>
        static readonly EventInfo EventInfo = typeof(GraphicsSettingsManager).GetEvent("GraphicsSettingsChanged",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

        static readonly MethodInfo UpdateUI =
            AccessTools.Method(typeof(GraphicsSettings), "UpdateUI");

        /// <summary>
        /// Limits logging to the first removal in the session.
        /// </summary>
        static bool s_logged;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Interface", "Clean Up Settings Window On Disconnect", true,
                "The settings window lets go of graphics events when a disconnect closes it.");
        }

        [HarmonyPrefix]
        static void Prefix(Settings __instance)
        {
            // Enabled may be null before Bind, and any failed reflection lookup disables the
            // cleanup.
            if (Enabled == null || !Enabled.Value || EventField == null || EventInfo == null || UpdateUI == null)
                return;
            List<ISettingsTab> tabs = Tabs(__instance);
            if (tabs == null)
                return;
            foreach (ISettingsTab tab in tabs)
            {
                if (!(tab is GraphicsSettings gs) || !IsSubscribed(gs))
                    continue;
                // The null target is used because the event is static.
                EventInfo.RemoveEventHandler(null, Delegate.CreateDelegate(typeof(Action), gs, UpdateUI));
                if (!s_logged)
                {
                    s_logged = true;
                    Plugin.Log.LogDebug("[OblaLin] settings window destroyed without closing; removed its graphics-settings event handler");
                }
            }
        }

        static bool IsSubscribed(GraphicsSettings gs)
        {
            // Reads the event's current delegate from its static backing field; null means there
            // are no subscribers at all.
            if (!(EventField.GetValue(null) is Delegate d))
                return false;
            foreach (Delegate invocation in d.GetInvocationList())
                if (invocation.Target == (object)gs)
                    return true;
            return false;
        }
    }
}
