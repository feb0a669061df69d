/*
 * Adds a console command that takes a snapshot of the ZDO IDs of tamed characters near the local
 * player, then compares a later scan against it. Both modes share Run's scan. Start replaces the
 * stored set, while check counts snapshot IDs no longer found plus tames sunk below ground.
 * Results go to the debug log and the terminal.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Moved
{
    // fgn_tamecheck, a console command: "start" remembers every tamed creature within 40 m of the local
    // player, "check" compares against that list and reports missing creatures and ones under the terrain.
    [HarmonyPatch]
    internal static class TameCheck
    {
        /// <summary>
        /// Horizontal distance only; height difference is ignored.
        /// </summary>
        private const float Radius = 40f;
        /// <summary>
        /// A tame counts as under the terrain when more than 1 m below ground, so y 9.5 over ground
        /// 10.8 is under.
        /// </summary>
        private const float UnderLimit = 1f;

        private static readonly HashSet<ZDOID> s_start = new HashSet<ZDOID>();
        /// <summary>
        /// Stops a repeated InitTerminal from registering the command twice.
        /// </summary>
        private static bool s_added;

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        [HarmonyPostfix]
        private static void AddCommand()
        {
            if (s_added)
            {
                return;
            }
            s_added = true;
            // Only an exact second argument "start" takes a snapshot; anything else, or no
            // argument, runs a check.
            new Terminal.ConsoleCommand("fgn_tamecheck", "[FGN] fgn_tamecheck start|check - remember the tamed creatures within 40 m, "
                + "then check they are all back and not under the terrain.", args => Run(args.Context, args.Length > 1 && args[1] == "start"), true);
        }

        private static void Run(Terminal t, bool start)
        {
            void say(string s)
            {
                OblaLin.Moved.LoggerOptions.LogDebug("[TameCheck] " + s);
                t?.AddString("[TameCheck] " + s);
            }
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                say("no local player");
                return;
            }
            var found = new HashSet<ZDOID>();
            var lines = new List<string>();
            int under = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Characters without a ZDO ID cannot be matched across scans, so they are skipped.
                if (c == null || !c.IsTamed() || c.GetZDOID().IsNone())
                {
                    continue;
                }
                Vector3 at = c.transform.position;
                if (Utils.DistanceXZ(at, p.transform.position) > Radius)
                {
                    continue;
                }
                // When no ground height is found, the tame is never marked under and its ground
                // shows "?".
                bool hasGround = ZoneSystem.instance.GetGroundHeight(at, out float ground);
                bool u = hasGround && at.y < ground - UnderLimit;
                if (u)
                {
                    under++;
                }
                found.Add(c.GetZDOID());
                lines.Add($"{c.gameObject.name.Replace("(Clone)", "")} y {at.y:F1} ground {(hasGround ? ground.ToString("F1") : "?")}{(u ? " UNDER" : "")}");
            }
            string got = string.Join("; ", lines);
            if (start)
            {
                s_start.Clear();
                s_start.UnionWith(found);
                say($"start: {found.Count} tamed within {Radius:F0} m, {under} under the terrain: {got}");
                return;
            }
            // Tames found here that were not in the snapshot do not fail the check; only snapshot
            // IDs absent now count as missing.
            int missing = s_start.Count(id => !found.Contains(id));
            // An empty start list gives no verdict rather than a pass.
            bool pass = s_start.Count > 0 && missing == 0 && under == 0;
            string verdict = pass ? "PASS" : s_start.Count == 0 ? "NO VERDICT, no start list or no tames in it" : "FAIL";
            say($"{verdict}: {s_start.Count} at start, {missing} missing, {found.Count} here, {under} under the terrain: {got}");
        }
    }
}
