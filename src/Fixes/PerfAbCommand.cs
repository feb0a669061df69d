/*
 * Adds the fires_fix console command, plus the On lookup that patches call with a switch name and
 * its cfg entry. A console override, stored by name in s_overrides for this session, takes
 * precedence over the cfg value. Clearing it falls back to the cfg. The three action names are
 * checked before the switch table.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace OblaLin.Fixes
{
	// fires_fix at the F5 console, to A/B the major sections live without touching cfg: on or off this session,
	// a grass rebuild of an area (fires_fix grass_reset [metres]), a GC allocation reading over a window
	// (fires_fix gc [seconds]) and an early hourly cleanup (fires_fix cleanup_now).
	[HarmonyPatch]
	internal static class PerfAbCommand
	{
		private const string Tag = "[OblaLin] ";
		private static bool s_registered;
		private static readonly Dictionary<string, bool> s_overrides = new Dictionary<string, bool>();

		private static Dictionary<string, ConfigEntry<bool>> Switches
		{
			get
			{
				// A new dictionary is built on every access; each key is both what the console
				// accepts and the name On's callers must pass to share an override.
				return new Dictionary<string, ConfigEntry<bool>>
				{
					{ "grass", Plugin.GrassRebuildSpread },
					{ "cleanup", Plugin.DeferAssetCleanup },
					{ "equipmod", Plugin.EquipModifierNoBox },
					{ "locations", LocationSpawnBudget.Enabled },
					{ "grassedge", GrassEdgeUpdate.Enabled },
					{ "grassbudget", GrassRebuildSpread.BudgetOn },
					{ "grassfade", GrassFadeCarry.Enabled },
					{ "grasspool", GrassInstancePool.Enabled },
					{ "wearspread", WearUpdaterBudget.Spread },
					{ "wearcover", WearUpdaterBudget.RealCoverTime },
					{ "budgetpool", FrameBudget.Pool },
					{ "budgetparity", FrameBudget.Parity },
					{ "budgetbusy", FrameBudget.Busy },
					{ "dmgtextpool", FightFrame.DamageTextPool },
					{ "fxlist", FightFrame.EffectListNoGarbage },
					{ "fightcasts", FightFrame.FightCastsNoGarbage },
					{ "navtiles", Pathing.TilesOnlyWhenChanged },
					{ "pathcorners", Pathing.CornersNoGarbage },
					{ "navlists", Pathing.BuildListsReused },
					{ "gchold", GcMoments.HoldCritical },
					{ "gcquiet", GcMoments.QuietSteps },
					{ "gcload", GcMoments.LoadHold },
					{ "gcscreen", GcMoments.ScreenCollect },
					{ "uinumbers", UiFrame.UiNumbers },
					{ "invtooltip", UiFrame.InvTooltip },
					{ "recipepanel", UiFrame.RecipePanel },
					{ "sebar", UiFrame.SeBar },
					{ "mapcache", UiFrame.MapCacheAnyVersion },
					{ "mapparallel", UiFrame.MapParallel },
					{ "biomecache", WorldLoad.BiomeCache },
					{ "biomeparallel", WorldLoad.BiomeParallel },
					{ "rivercache", WorldLoad.RiverCache },
					{ "zdonogarbage", WorldLoad.ZdoNoGarbage },
					{ "chunkprefetch", WorldLoad.ChunkPrefetch },
					{ "locprewarm", WorldLoad.LocationPrewarm },
					{ "savespread", SavePath.SpreadSnapshot },
					{ "quietsave", SavePath.QuietAutosave },
					{ "charsave", SavePath.CharacterOffMain },
					{ "stationcatchup", StationsAndArrival0199.CatchUp }
				};
			}
		}

		internal static bool On(string name, ConfigEntry<bool> entry)
		{
			bool o;
			// An override wins even if the cfg changes later; without one, a null entry counts as
			// off.
			return s_overrides.TryGetValue(name, out o) ? o : (entry != null && entry.Value);
		}

		// registered along with the game's own commands when the terminal initialises; the overrides last
		// this session only, cfg untouched.
		[HarmonyPatch(typeof(Terminal), "InitTerminal")]
		[HarmonyPostfix]
		private static void Register()
		{
			// The flag makes later InitTerminal calls add nothing, so the command is registered
			// once.
			if (s_registered) return;
			s_registered = true;
			new Terminal.ConsoleCommand("fires_fix",
				Tag + "fires_fix <switch> <on|off|clear> (fires_fix list names every switch) (this session only, cfg untouched) | fires_fix grass_reset [radius] | fires_fix cleanup_now | fires_fix gc [seconds]",
				args =>
				{
					// Args[0] is the command itself. Missing words become "", which Run treats as
					// list for the name and as a status query for the state.
					string name = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "";
					string state = args.Args.Length > 2 ? args.Args[2].ToLowerInvariant() : "";
					string reply = Run(name, state);
					args.Context?.AddString(Tag + reply);
					Plugin.Log.LogDebug(Tag + "fires_fix " + name + " " + state + ": " + reply);
				},
				isCheat: true);
		}

		private static string Run(string name, string arg)
		{
			if (name == "grass_reset")
			{
				if (ClutterSystem.instance == null || Player.m_localPlayer == null) return "no grass system or player here";
				float radius;
				// Parsed with the invariant culture so "12.5" works in any locale; anything
				// unparseable gives 32 m.
				radius = float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out radius) ? radius : 32f;
				ClutterSystem.instance.ResetGrass(Player.m_localPlayer.transform.position, radius);
				return "grass within " + radius.ToString("0") + " m marked for rebuild";
			}
			if (name == "gc")
			{
				float seconds;
				// A missing, unparseable, zero or negative value gives 20 s.
				return GcAllocWindow.Start(float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds > 0 ? seconds : 20f);
			}
			if (name == "cleanup_now")
			{
				if (Game.instance == null) return "no game";
				// Calls the cleanup directly rather than through the periodic check, so the
				// deferral prefix cannot skip it, while the timing prefix and postfix on
				// CollectResources still run.
				Game.instance.CollectResources(false);
				return "hourly cleanup started now (timing on the next Debug line)";
			}
			// "fires_fix" alone lists the switches too
			if (name == "list" || name == "")
				return "switches: " + string.Join(" ", new List<string>(Switches.Keys).ToArray()) + " | grass_reset, cleanup_now, gc";
			ConfigEntry<bool> entry;
			if (!Switches.TryGetValue(name, out entry))
				return "unknown switch '" + name + "' (fires_fix list names them all)";
			// Anything other than on, off or clear, including no word, only reports the current
			// state and whether it comes from an override or the cfg.
			if (arg == "on" || arg == "off")
			{
				// Stored under the lowercased name, so "Grass On" and "grass on" set the same
				// override.
				s_overrides[name] = arg == "on";
			}
			else if (arg == "clear")
			{
				s_overrides.Remove(name);
			}
			else
			{
				return name + " is " + (On(name, entry) ? "on" : "off") + (s_overrides.ContainsKey(name) ? " (session override)" : " (cfg)");
			}
			return name + " " + (On(name, entry) ? "ON" : "OFF") + (s_overrides.ContainsKey(name) ? " for this session" : " (back to the cfg)");
		}
	}
}
