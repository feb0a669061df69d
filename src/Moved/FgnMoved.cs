/*
 * Bind registers several settings and calls each feature's InitConfig in turn. A
 * ZNetScene.Shutdown postfix clears terrain rebuild state and saves learned dungeon room costs.
 * Small helper classes forward logging to Plugin.Log, build config descriptions that a
 * configuration manager shows as advanced or hides, and tell whether the process or session is a
 * dedicated server.
 */
using System;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using OblaLin.Fixes;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Moved
{
	/// <summary>
	/// Holding place for features moved in from ValleNia, together with the shared glue
	/// (LoggerOptions, Cfg, ServerClientUtils) they use.
	/// </summary>
	internal static class MovedFromFgn
	{
		internal static ConfigEntry<bool> FixSlowSleep;
		internal static ConfigEntry<bool> ConfigFixGroundSnapThroughFloors;
		internal static ConfigEntry<bool> ConfigEnableInvulnerableSupportSkip;
		internal static ConfigEntry<bool> ConfigEnableCapeCrashDiagnostics;
		internal static ConfigEntry<bool> ConfigEnableFallThroughDiagnostics;
		internal static ConfigEntry<float> ConfigCartPushUpWheelDepth;

		internal static Plugin Host;

		/// <summary>
		/// Must run before any feature reads its ConfigEntry, because the entries stay null until
		/// bound. DungeonSpawnSpread, for one, treats null as off.
		/// </summary>
		internal static void Bind(ConfigFile c)
		{
			FixSlowSleep = c.Bind("12 - Advanced", "Fix Slow Sleep On Busy Servers", true,
				Cfg.Adv("Morning arrives on time when sleeping on a laggy server."));
			FireplaceFuelTicks.InitConfig(c);
			TerrainRebuildSpread.InitConfig(c);
			DungeonSpawnSpread.InitConfig(c);
			ZdoDeserializeNoDelegates.InitConfig(c);
			RegenerateCensus.InitConfig(c);
			FarIdleCreatureTicks.InitConfig(c);
			AiDisabledGuard.InitConfig(c);
			ConfigFixGroundSnapThroughFloors = c.Bind("12 - Advanced", "Fix Ground Snap Through Floors", true,
				Cfg.Adv("Stops tombstones and dropped items popping up through floors built below ground. Players and creatures that really are under the terrain are still lifted."));
			// The default depth is 0.5 m.
			ConfigCartPushUpWheelDepth = c.Bind("12 - Advanced", "Cart push-up wheel depth (m)", 0.5f,
				Cfg.Adv("A cart is only pushed back up out of the ground when one of its wheels is at least this far below the terrain under it. Carts on or against build pieces are left alone."));
			ConfigEnableInvulnerableSupportSkip = c.Bind("12 - Advanced", "Enable Invulnerable Support Skip", true,
				Cfg.Adv("Pieces that cannot be damaged skip the structural support check, which they never need."));
			ConfigEnableCapeCrashDiagnostics = c.Bind("01 - General", "Enable Cape Crash Diagnostics", false,
				Cfg.Adv("Debug log for crashes during cape setup. Very noisy. Restart."));
			ConfigEnableFallThroughDiagnostics = c.Bind("01 - General", "Enable Fall-Through Diagnostics", false,
				Cfg.Adv("Debug log for items and tombstones sinking through floors. Costs performance. Restart."));
			Plugin.Log.LogInfo("[OblaLin] single-player split: 13 features moved in from ValleNia (fireplace fuel writes, sleep skip, spawn and terrain-compiler guards, terrain rebuild spread, dungeon room spread, ZDO read without delegates, fgn_tamecheck, terrain rebuild census, ground snap on clients and hosts, invulnerable support skip, cape and fall-through diagnostics)");
		}

		/// <summary>World unload: the pooled arrays would otherwise keep the last world's terrain pieces alive into the next one.</summary>
		[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
		private static class ClearOnUnload
		{
			/// <summary>
			/// Runs after the world shuts down. Each call has its own try/catch, so a failure while
			/// clearing terrain state cannot stop the room costs from being saved.
			/// </summary>
			[HarmonyPostfix]
			private static void Postfix()
			{
				try { TerrainRebuildSpread.Clear(); } catch { } try { DungeonSpawnSpread.ShutdownSave(); } catch { }
			}
		}
	}

	// ------------------------------------------------------------------ glue -----------------------------------------------------

	/// <summary>Local stand-in for ValleNia.LoggerOptions.</summary>
	internal static class LoggerOptions
	{
		/// <summary>
		/// Follows FfLog's debug switch.
		/// </summary>
		internal static bool DebugEnabled => Fixes.FfLog.DebugOn;
		/// <summary>
		/// Always true.
		/// </summary>
		internal static bool VerboseEnabled => true;
		internal static void LogError(object o) => Plugin.Log.LogError(o);
		internal static void LogWarning(object o) => Plugin.Log.LogWarning(o);
		internal static void LogMessage(object o) => Plugin.Log.LogMessage(o);
		internal static void LogInfo(object o) => Plugin.Log.LogInfo(o);
		internal static void LogDebug(object o) => Plugin.Log.LogDebug(o);
	}

	/// <summary>Local stand-in for ValleNia.Cfg.</summary>
	internal static class Cfg
	{
		internal static ConfigDescription Basic(string text, AcceptableValueBase range = null) => new ConfigDescription(text, range);
		/// <summary>
		/// The ConfigurationManagerAttributes mark the entry as advanced; Hidden instead sets
		/// Browsable to false.
		/// </summary>
		internal static ConfigDescription Adv(string text, AcceptableValueBase range = null) =>
			new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdvanced = true });
		internal static ConfigDescription Hidden(string text, AcceptableValueBase range = null) =>
			new ConfigDescription(text, range, new ConfigurationManagerAttributes { Browsable = false });
	}

	/// <summary>Local stand-in for ValleNia.ServerClientUtils.</summary>
	internal static class ServerClientUtils
	{
		/// <summary>
		/// Computed once, when the class is first used, with a case-insensitive prefix match on the
		/// process name.
		/// </summary>
		internal static readonly bool IsDedicatedProcess = Paths.ProcessName.StartsWith("valheim_server", StringComparison.OrdinalIgnoreCase);
		/// <summary>
		/// Asks the live network instance and returns false when there is none.
		/// </summary>
		internal static bool ZNetIsDedicated() => ZNet.instance != null && ZNet.instance.IsDedicated();
	}
}
