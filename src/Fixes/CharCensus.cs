/*
 * Adds a read-only console command that counts the loaded characters, grouped by prefab name. The
 * InitTerminal postfix registers the command once. The command's handler turns the optional radius
 * argument into a float, passes it to Run, then sends each returned line to the console and the
 * debug log. Run measures each character's distance from the local player and drops those beyond
 * the radius. It tallies the rest into one Row per prefab and returns a header line followed by
 * one line per prefab, largest count first.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OblaLin.Api;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // `fires_char_census [radius]`: lists the loaded characters by prefab, optionally only
    // those within a radius of the local player.
    //
    // Read-only: alters no state.
    [HarmonyPatch]
    internal static class CharCensus
    {
        const string Tag = "[OblaLin] ";
        /// <summary>
        /// Set on the first InitTerminal call so that later calls do not register the command a
        /// second time.
        /// </summary>
        static bool s_registered;

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        [HarmonyPostfix]
        static void Register()
        {
            if (s_registered) return;
            s_registered = true;
            new Terminal.ConsoleCommand("fires_char_census",
                Tag + "fires_char_census [radius] - list loaded characters by prefab (count, owned, distance, visible, AI, tamed/companion). Read-only.",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // 0 means no radius filter. TryParse leaves 0 on a missing or unreadable
                    // argument, and the invariant culture makes "12.5" parse the same way in every
                    // locale.
                    float radius = 0f;
                    if (args.Args.Length > 1) float.TryParse(args.Args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius);
                    foreach (string line in Run(radius))
                    {
                        // The console context may be null; the debug log still gets the line.
                        args.Context?.AddString(Tag + line);
                        Plugin.Log.LogDebug("[OblaLin] [CharCensus] " + line);
                    }
                }, true);
        }

        static bool IsCompanion(Character c)
        {
            // A companion is a character that a registered handler skips.
            return FixesApi.SkippedBy(c) != null;
        }

        sealed class Row
        {
            public int Count, Owned, Active, Visible, Ai, Tamed, Companion, Player, Boss, Dead;
            /// <summary>
            /// Min starts at float.MaxValue so the first distance replaces it. A Row exists only
            /// once a character has been added, so the printed minimums are real distances.
            /// </summary>
            public float Min = float.MaxValue, Max;
        }

        internal static System.Collections.Generic.List<string> Run(float radius)
        {
            var output = new List<string>();
            var all = Character.GetAllCharacters();
            Vector3 here = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            // Without a local player every distance is 0, so any positive radius keeps every
            // character.
            bool haveHere = Player.m_localPlayer != null;

            var rows = new Dictionary<string, Row>();
            int inRange = 0, outOfRange = 0;
            foreach (Character c in all)
            {
                if (c == null) continue;
                float d = haveHere ? Vector3.Distance(here, c.transform.position) : 0f;
                // With radius 30, a character 42 m away only raises outOfRange and gets no Row.
                if (radius > 0f && d > radius) { outOfRange++; continue; }
                inRange++;

                string name = Utils.GetPrefabName(c.gameObject);
                if (!rows.TryGetValue(name, out Row r)) rows[name] = r = new Row();
                r.Count++;
                if (d < r.Min) r.Min = d;
                if (d > r.Max) r.Max = d;
                ZNetView v = c.m_nview;
                if (v != null && v.IsValid() && v.IsOwner()) r.Owned++;
                if (c.gameObject.activeInHierarchy) r.Active++;
                foreach (Renderer rend in c.GetComponentsInChildren<Renderer>())
                    if (rend != null && rend.enabled && rend.isVisible) { r.Visible++; break; }
                if (c.GetBaseAI() != null) r.Ai++;
                if (c.IsTamed()) r.Tamed++;
                if (IsCompanion(c)) r.Companion++;
                if (c.IsPlayer()) r.Player++;
                if (c.IsBoss()) r.Boss++;
                if (c.IsDead()) r.Dead++;
            }

            output.Add($"character census: {inRange} character(s){(radius > 0f ? $" within {radius:0} m ({outOfRange} farther left out)" : "")}, {all.Count} in Character.GetAllCharacters(), {rows.Count} prefab(s)"
                + (haveHere ? "" : " (no local player: distances 0)"));
            foreach (var kv in rows.OrderByDescending(k => k.Value.Count).ThenBy(k => k.Key))
            {
                Row r = kv.Value;
                string tail = "";
                if (r.Tamed > 0) tail += $", tamed {r.Tamed}";
                if (r.Companion > 0) tail += $", companion {r.Companion}";
                if (r.Player > 0) tail += $", player {r.Player}";
                if (r.Boss > 0) tail += $", boss {r.Boss}";
                if (r.Dead > 0) tail += $", dead {r.Dead}";
                // "others" is Count minus Owned, so it also includes characters whose network view
                // is missing or invalid.
                output.Add($"  {kv.Key} x{r.Count}: owned here {r.Owned} / others {r.Count - r.Owned}; {r.Min:0}-{r.Max:0} m; active {r.Active}, visible {r.Visible}; AI {r.Ai}{tail}");
            }
            return output;
        }
    }
}
