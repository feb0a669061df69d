using System;
using System.Reflection;

namespace OblaLin.Fixes
{
    // The terrain mod publishes facts about itself on its own static `VerdantsAscent.FatApi`
    // (assembly BrilaDor). This project finds them by name when the mod is present
    // and does nothing without it.
    internal static class FatCompat
    {
        /// <summary>
        /// Set before the lookup, so binding is tried once only; an assembly that loads later is
        /// never picked up.
        /// </summary>
        private static bool s_bound;
        private static Func<float> s_edge;
        private static Func<bool> s_clutter;
        private static Func<TerrainOp, bool> s_refused;

        // The terrain mod's world edge radius, and null when that mod is absent or
        // publishes no such property.
        internal static Func<float> WorldEdgeRadius { get { Bind(); return s_edge; } }
        // The terrain mod's clutter spread flag, and null when that mod is absent or
        // publishes no such property.
        internal static Func<bool> ClutterSpreadEnabled { get { Bind(); return s_clutter; } }
        // The terrain mod's terrain op refusal, and null when that mod is absent or
        // publishes no such method.
        internal static Func<TerrainOp, bool> TerrainOpRefused { get { Bind(); return s_refused; } }

        private static void Bind()
        {
            if (s_bound) return;
            s_bound = true;
            Type t = null;
            // Any load error counts as the mod being absent.
            try { t = Type.GetType("VerdantsAscent.FatApi, BrilaDor", false); } catch { }
            if (t == null)
            {
                Plugin.Log.LogDebug("[OblaLin] terrain mod API not present: its compat is off (normal without that mod)");
                return;
            }
            try
            {
                MethodInfo me = t.GetProperty("WorldEdgeRadius", BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
                // The return type is checked first, so a property of another type leaves that
                // delegate null and CreateDelegate is never asked to make it.
                if (me != null && me.ReturnType == typeof(float)) s_edge = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), me);
                MethodInfo mc = t.GetProperty("ClutterSpreadEnabled", BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
                if (mc != null && mc.ReturnType == typeof(bool)) s_clutter = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), mc);
                // Bound only when the method takes exactly one TerrainOp.
                MethodInfo mr = t.GetMethod("TerrainOpRefused", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(TerrainOp) }, null);
                if (mr != null && mr.ReturnType == typeof(bool))
                    s_refused = (Func<TerrainOp, bool>)Delegate.CreateDelegate(typeof(Func<TerrainOp, bool>), mr);
            }
            catch (Exception e)
            {
                // Delegates bound before the throw stay set; only the ones after it are off.
                Plugin.Log.LogDebug($"[OblaLin] terrain mod API bind failed ({e.GetType().Name}: {e.Message}); its compat is off");
                return;
            }
            // Each 'no' means that one delegate stays null and its getter returns null.
            Plugin.Log.LogDebug($"[OblaLin] terrain mod API: world edge {(s_edge != null ? "yes" : "no")}, clutter spread flag {(s_clutter != null ? "yes" : "no")}, terrain op refusal {(s_refused != null ? "yes" : "no")} (a 'no' = that compat is off with this version)");
        }
    }
}
