/*
 * Two patches keep AudioMan's private list of looping sounds in step with play-on-awake looping
 * ZSFX. A postfix on ZSFX.OnDisable removes every entry of the disabled sound from that list, and
 * a prefix on RegisterLoopingSound skips registration when the sound is already listed, so a
 * re-enabled sound ends up listed exactly once. The list is reached through a Harmony field
 * reference, and each kind of event is logged only once per session.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// AudioMan keeps looping ZSFX in m_loopingSfx. A play-on-awake looping sound that is disabled
    /// is unlisted, so it is registered again when it plays after being re-enabled, and a sound
    /// already listed is not added a second time.
    /// </summary>
    [HarmonyPatch]
    public static class LoopingSoundRestart
    {
        public static ConfigEntry<bool> Enabled;

        static readonly AccessTools.FieldRef<AudioMan, List<ZSFX>> Looping =
            AccessTools.FieldRefAccess<AudioMan, List<ZSFX>>("m_loopingSfx");

        /// <summary>
        /// Holds the event kinds already logged, "dup" and "off".
        /// </summary>
        static readonly HashSet<string> Logged = new HashSet<string>();

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Audio", "Keep Looping Sounds After A Restart", true,
                "Fires and other looping sounds keep playing after they go out and are lit again.");
        }

        static void Once(string kind, string msg)
        {
            if (Logged.Add(kind))
                Plugin.Log.LogDebug("[OblaLin] " + msg);
        }

        [HarmonyPatch(typeof(AudioMan), nameof(AudioMan.RegisterLoopingSound))]
        [HarmonyPrefix]
        static bool RegisterPrefix(AudioMan __instance, ZSFX sfx)
        {
            // Enabled may still be null if a patched call happens before Bind.
            if (Enabled == null || !Enabled.Value || sfx == null)
                return true;
            List<ZSFX> looping = Looping(__instance);
            // A sound that is not yet listed registers normally.
            if (looping == null || !looping.Contains(sfx))
                return true;
            Once("dup", $"looping sound {sfx.name} played again while already listed; not listed twice");
            // Returning false skips the original registration, keeping a single entry.
            return false;
        }

        [HarmonyPatch(typeof(ZSFX), nameof(ZSFX.OnDisable))]
        [HarmonyPostfix]
        static void OnDisablePostfix(ZSFX __instance)
        {
            // Only play-on-awake sounds are unlisted; others keep their entries.
            if (Enabled == null || !Enabled.Value || !__instance.m_playOnAwake)
                return;
            bool looping;
            // If the looping check throws, the list is left as it is.
            try { looping = __instance.IsLooping(); }
            catch (Exception) { return; }
            if (!looping)
                return;
            AudioMan audio = AudioMan.instance;
            if (audio == null)
                return;
            List<ZSFX> listed = Looping(audio);
            if (listed != null && listed.Remove(__instance))
            {
                // Remove drops only the first match, so any later duplicates are removed here too.
                while (listed.Remove(__instance)) { } // drop any further entries of it too
                Once("off", $"looping sound {__instance.name} turned off; unlisted until it plays again");
            }
        }
    }
}
