using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Ambient particles on world objects (swamp flies, swamp mist and the like,
    // modded ones included) stop simulating while their object is off screen.
    // Each looping ambient system on a still prefab is switched from Unity's
    // Automatic culling to Pause; a system whose culling a mod has already
    // changed is left alone.
    internal static class AmbientParticlesOffScreen
    {
        internal static ConfigEntry<bool> On;

        /// <summary>
        /// Set by the postfix once it runs, and both patches return early after that, so only the
        /// first world load that has the setting on is processed. A load with the setting off
        /// leaves this false, so a later load still applies it.
        /// </summary>
        private static bool s_done;
        private static bool s_ebmFires;

        // Has Fires Easy Bake Meshes the GPU fires running this session? Read
        // through its API so the two mods do not have to be ordered: neither
        // references the other.
        private static bool EbmGpuFiresActive()
        {
            try
            {
                // Passing false means a missing assembly or type gives null rather than throwing.
                // The property must be public, static and bool. Any failure, including one inside
                // the getter, reads as not active.
                Type api = Type.GetType("FiresEasyBakeMeshes.EbmApi, FiresEasyBakeMeshes", false);
                PropertyInfo p = api?.GetProperty("GpuFiresActive", BindingFlags.Public | BindingFlags.Static);
                return p != null && p.PropertyType == typeof(bool) && (bool)p.GetValue(null, null);
            }
            catch { return false; }
        }

        /// <summary>
        /// Case-insensitive substring tests. "flare" must be the whole name. A name containing
        /// "fire" is not counted when it also contains "firefl".
        /// </summary>
        private static bool IsFireName(string n)
        {
            return n.IndexOf("flame", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("ember", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("sparc", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0
                || n.Equals("flare", StringComparison.OrdinalIgnoreCase)
                || (n.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf("firefl", StringComparison.OrdinalIgnoreCase) < 0);
        }

        internal static void Bind(ConfigFile c)
        {
            On = c.Bind("Performance", "Ambient Particles Pause Off Screen", true,
                "Looping ambient particles on world objects (swamp flies, swamp mist and the like, modded ones too) stop simulating while off screen, like the fire particles already do. When seen again a swarm carries on from where it paused instead of having moved on. Only still world objects: building pieces, creatures, items, ships, carts and particles that touch the world are left alone. Applies at the next world load.");
        }

        // The culling mode each system had before anything was changed, taken
        // from the clean vanilla prefabs: whatever a mod has since set is
        // recognised by not matching it.
        private static readonly Dictionary<ParticleSystem, ParticleSystemCullingMode> s_vanillaMode =
            new Dictionary<ParticleSystem, ParticleSystemCullingMode>();

        /// <summary>
        /// Prefix and postfix sit on the same ZNetScene.Awake, so the snapshot and the switch
        /// always see the same m_prefabs list.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Patch
        {
            // Records every prefab system's culling mode before the other
            // patches on ZNetScene.Awake run.
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void Prefix(ZNetScene __instance)
            {
                // Same gates as the postfix, so the snapshot is only taken on the load the postfix
                // will act on.
                if (s_done || On == null || !On.Value || __instance == null || __instance.m_prefabs == null) return;
                s_vanillaMode.Clear();
                foreach (GameObject prefab in __instance.m_prefabs)
                    if (prefab != null)
                        foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
                            s_vanillaMode[ps] = ps.main.cullingMode;
            }

            /// <summary>
            /// Priority -1 is below Priority.Last, so this runs after the other mods' postfixes.
            /// Any culling they set is already in place and can be told apart from the snapshot.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPriority(-1)]
            private static void Postfix(ZNetScene __instance)
            {
                if (s_done || On == null || !On.Value || __instance == null || __instance.m_prefabs == null) return;
                // Set before the loop, so this pass runs at most once per session whatever happens
                // below.
                s_done = true;
                // Read here rather than at plugin load, because by the first world load every mod
                // has loaded.
                s_ebmFires = EbmGpuFiresActive();
                Plugin.Log.LogInfo(s_ebmFires
                    ? "[OblaLin] Ambient particles: fires and torches are left to EBM's GPU fires (active this session)"
                    : "[OblaLin] Ambient particles: fires and torches stay with OblaLin (EBM's GPU fires not active)");

                int changed = 0, found = 0, prefabs = 0;
                var managed = new Dictionary<string, int>();
                var classes = new Dictionary<string, int[]>();
                var skipped = new Dictionary<string, int>();
                StringBuilder worldLog = new StringBuilder();

                // A prefab that is built, is a creature, projectile, ship, cart
                // or item, or moves on its own is kept out as a whole.
                foreach (GameObject prefab in __instance.m_prefabs)
                {
                    if (prefab == null) continue;
                    ParticleSystem[] pss = prefab.GetComponentsInChildren<ParticleSystem>(true);
                    if (pss.Length == 0) continue;

                    // The first matching rule names the reason. That reason then applies to every
                    // system on the prefab and is tallied once per system.
                    string refuse = null;
                    if (prefab.GetComponent<Piece>() != null) refuse = "building piece (EBM's idle gates)";
                    else if (prefab.GetComponent<Character>() != null || prefab.GetComponent<BaseAI>() != null) refuse = "creature";
                    else if (prefab.GetComponent<Projectile>() != null) refuse = "projectile";
                    else if (prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null) refuse = "ship / cart";
                    else if (prefab.GetComponent<ItemDrop>() != null) refuse = "item";
                    else if (prefab.GetComponent<ZSyncTransform>() != null) refuse = "moving object (ZSyncTransform)";
                    else if (prefab.GetComponentInChildren<Rigidbody>(true) != null) refuse = "has a rigidbody";

                    bool hit = false;
                    foreach (ParticleSystem ps in pss)
                    {
                        string reason = refuse;
                        ParticleSystem.MainModule main = ps.main;
                        ParticleSystem.EmissionModule em = ps.emission;
                        if (reason == null)
                        {
                            if (!main.loop) reason = "not looping";
                            else if (ps.collision.enabled || ps.trigger.enabled || ps.subEmitters.enabled) reason = "collision / trigger / sub-emitters";
                            else if (!em.enabled || (em.rateOverTimeMultiplier <= 0f && em.rateOverDistanceMultiplier <= 0f && em.burstCount == 0)) reason = "not emitting at load";
                            else if (ps.gameObject.GetComponent<Collider>() != null || ps.gameObject.GetComponent<Rigidbody>() != null) reason = "collider / rigidbody on its object";
                            // With Fires Easy Bake Meshes' GPU fires active, the fires are left to it.
                            else if (s_ebmFires && (ps.GetComponentInParent<Fireplace>(true) != null || IsFireName(ps.name))) reason = "fire (EBM GPU fires)";
                        }

                        // A swamp mist / flies system is logged whatever the outcome.
                        bool swampRelated = ps.name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0
                            || ps.name.IndexOf("flies", StringComparison.OrdinalIgnoreCase) >= 0
                            || (ps.transform.parent != null && ps.transform.parent.name.IndexOf("flies", StringComparison.OrdinalIgnoreCase) >= 0);
                        if (reason != null)
                        {
                            // TryGetValue leaves tally at 0 for a new reason, so the first hit
                            // stores 1.
                            int tally; skipped.TryGetValue(reason, out tally); skipped[reason] = tally + 1;
                            // Checked before appending, so the log can end a little past 1500
                            // characters.
                            if (swampRelated && worldLog.Length < 1500)
                                worldLog.Append("; " + prefab.name + "/" + ps.name + ": OUT (" + reason + ")");
                            continue;
                        }
                        AmbientEmitters.Picked(ps, classes);
                        ++found; hit = true;

                        // A system a mod has already put its own culling on is
                        // left alone, and a vanilla one is only switched, once,
                        // from Automatic to Pause.
                        ParticleSystemCullingMode vanilla;
                        // A system missing from the snapshot, for example one added to a prefab
                        // after the prefix ran, counts as vanilla.
                        bool vanillaMatches = !s_vanillaMode.TryGetValue(ps, out vanilla) || vanilla == main.cullingMode;
                        string what;
                        // Only Automatic is switched. Pause, PauseAndCatchup and AlwaysSimulate
                        // are kept as they are.
                        if (main.cullingMode == ParticleSystemCullingMode.Automatic && vanillaMatches)
                        {
                            // MainModule is a struct, but its setters write through to the system,
                            // so assigning on this local copy is enough.
                            main.cullingMode = ParticleSystemCullingMode.Pause;
                            ++changed;
                            what = "culling Pause";
                        }
                        else
                        {
                            what = vanillaMatches ? "culling kept (" + main.cullingMode + ", vanilla's)" : "culling kept (" + main.cullingMode + ", set by a mod)";
                        }
                        // Keyed by system name, so same-named systems on different prefabs add up
                        // into one count.
                        int cur; managed.TryGetValue(ps.name, out cur); managed[ps.name] = cur + 1;
                        if (swampRelated && worldLog.Length < 1500)
                            worldLog.Append("; " + prefab.name + "/" + ps.name + ": managed, " + what + ", " + (ps.proceduralSimulationSupported
                                ? "Unity can pause it"
                                : "world-space: our own pause"));
                    }
                    if (hit) ++prefabs;
                }
                // Dropped once used, so the dictionary no longer holds the prefab systems.
                s_vanillaMode.Clear();

                // Sorted by how many prefab systems each name stands for.
                var ranked = new List<KeyValuePair<string, int>>(managed);
                // Descending by count. List.Sort is unstable, so names with equal counts come out
                // in no fixed order.
                ranked.Sort((a, b) => b.Value.CompareTo(a.Value));
                StringBuilder top = new StringBuilder();
                // Only the 12 most common names are logged.
                for (int i = 0; i < ranked.Count && i < 12; ++i)
                    top.Append(i > 0 ? ", " : "").Append(ranked[i].Key).Append(" x").Append(ranked[i].Value);

                StringBuilder why = new StringBuilder();
                foreach (KeyValuePair<string, int> kv in skipped)
                    why.Append(why.Length > 0 ? ", " : "").Append(kv.Key).Append(' ').Append(kv.Value);

                Plugin.Log.LogInfo("[OblaLin] Ambient Particles Pause Off Screen: " + found + " looping ambient system(s) on " + prefabs + " prefab(s) managed (" + changed + " set to Unity's off-screen Pause); kept out by rule: " + why);
                // An empty log only means no matching system was found among ZNetScene's prefabs.
                Plugin.Log.LogInfo("[OblaLin] [AmbientParticles] swamp mist / flies: " + (worldLog.Length > 0 ? worldLog.ToString().TrimStart(';', ' ') : "none found on any registered prefab (they are not ZNetScene prefabs)"));
                Plugin.Log.LogDebug("[OblaLin] [AmbientParticles] most common: " + top.ToString());

                AmbientEmitters.LogCensus(classes);
            }

        }
    }
}
