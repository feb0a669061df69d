/*
 * Takes over room placement when a DungeonGenerator with more than one loaded room is told to
 * Spawn: the generator is marked pending and a coroutine places rooms through the private
 * PlaceRoom, as many per frame as a time budget allows. Once all rooms are in, the loaded-room
 * array is replaced with whatever is left and Spawn is invoked once more with s_finishing set, so
 * the original runs through. Held references are released only after that, with s_releasing set.
 * While a generator is pending, further Spawn calls are refused and ReleaseHeldReferences is held
 * back. Measured per-room build times are kept in a name-to-milliseconds table that is read on
 * first use and written at shutdown, and a known-heavy room is given a frame of its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Moved
{
	/// <summary>
	/// Moved from ValleNia. Spreads dungeon and location room spawns over a few frames instead
	/// of building every room in one frame. Only the generator that is actually spawning is paused; others
	/// run untouched.
	/// </summary>
	[HarmonyPatch]
	internal static class DungeonSpawnSpread
	{
		/// <summary>
		/// Bound by InitConfig. While it is null or false, SpawnPrefix lets every spawn run
		/// unchanged.
		/// </summary>
		internal static ConfigEntry<bool> ConfigEnabled;
		/// <summary>
		/// Requested per-frame budget in milliseconds. FrameHeadroom.Take turns it into the budget
		/// actually used for each frame.
		/// </summary>
		private const double DungeonBudgetMs = 6;
		/// <summary>
		/// Generators whose rooms the coroutine is still placing. Membership is what refuses a
		/// repeat Spawn and holds back ReleaseHeldReferences.
		/// </summary>
		private static readonly HashSet<DungeonGenerator> s_pending = new HashSet<DungeonGenerator>();
		/// <summary>
		/// True only during the final Spawn call from PlaceOverFrames, so SpawnPrefix passes that
		/// call through instead of taking it over again.
		/// </summary>
		private static bool s_finishing;
		/// <summary>
		/// True only during the ReleaseHeldReferences call made at the end of PlaceOverFrames, so
		/// ReleasePrefix lets it run.
		/// </summary>
		private static bool s_releasing;

		/// <summary>
		/// Reflection handles filled once by Resolve. All six must be found, or spreading stays
		/// off.
		/// </summary>
		private static FieldInfo s_loadedRooms;
		private static FieldInfo s_roomData;
		private static FieldInfo s_position;
		private static FieldInfo s_rotation;
		private static MethodInfo s_placeRoom;
		private static MethodInfo s_release;
		/// <summary>
		/// Resolve looks the members up only once; s_broken keeps the result for every later call.
		/// </summary>
		private static bool s_resolved;
		private static bool s_broken;

		/// <summary>
		/// Totals of finished generations. Report logs them and resets them every 30 seconds.
		/// </summary>
		private static int s_gens;
		private static int s_frames;
		private static int s_rooms;
		private static double s_worstMs;
		private static float s_nextLog;
		internal static ConfigEntry<bool> ConfigLearned;
		/// <summary>
		/// Set before reading starts, so a failed read is not retried on every Learn.
		/// </summary>
		private static bool s_costsLoaded;
		/// <summary>
		/// Set by Learn only when a stored cost changes; SaveCosts writes the file only when it is
		/// set.
		/// </summary>
		private static bool s_costsDirty;
		/// <summary>
		/// Learned build time in milliseconds, keyed by room prefab name.
		/// </summary>
		private static readonly Dictionary<string, float> s_cost = new Dictionary<string, float>();
		/// <summary>
		/// Number of rooms pushed to a fresh frame because of their learned cost. It is logged and
		/// reset after each generation.
		/// </summary>
		private static int s_ownFrame;
		private static int c_dupSpawn;

		internal static void InitConfig(ConfigFile config)
		{
			ConfigEnabled = config.Bind("02 - Client Performance", "Spread Dungeon Room Spawns", true,
				Cfg.Adv("When a dungeon or cave loads near you, its rooms are put in a few per frame instead of all in one frame. Same rooms in the same places; the area counts as loading until every room is in."));
			ConfigLearned = config.Bind("02 - Client Performance", "Dungeon Rooms Use Learned Cost", true,
				Cfg.Adv("Remembers how long each dungeon room takes to build (in a small file next to this config) and gives a heavy room a frame of its own instead of stacking it after lighter ones. Same rooms in the same places."));
		}

		/// <summary>
		/// Once any lookup comes back null or throws, the feature is marked broken, the warning is
		/// logged once, and SpawnPrefix always falls back to the original Spawn.
		/// </summary>
		private static bool Resolve()
		{
			if (s_resolved) return !s_broken;
			s_resolved = true;
			try
			{
				s_loadedRooms = AccessTools.Field(typeof(DungeonGenerator), "m_loadedRooms");
				// The room type is the element type of the m_loadedRooms array, so the three room
				// fields are looked up on that type.
				Type roomType = s_loadedRooms?.FieldType.GetElementType();
				s_roomData = AccessTools.Field(roomType, "m_roomData");
				s_position = AccessTools.Field(roomType, "m_position");
				s_rotation = AccessTools.Field(roomType, "m_rotation");
				// PlaceRoom is matched by its exact parameter list: room data, position, rotation,
				// connection and spawn mode.
				s_placeRoom = AccessTools.Method(typeof(DungeonGenerator), "PlaceRoom", new[] { typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion), typeof(RoomConnection), typeof(ZoneSystem.SpawnMode) });
				s_release = AccessTools.Method(typeof(DungeonGenerator), "ReleaseHeldReferences");
				s_broken = s_loadedRooms == null || s_roomData == null || s_position == null || s_rotation == null || s_placeRoom == null || s_release == null;
			}
			catch { s_broken = true; }
			if (s_broken) LoggerOptions.LogWarning("[DungeonSpread] this game version's DungeonGenerator differs; dungeon rooms spawn as in vanilla");
			return !s_broken;
		}

		/// <summary>Vanilla Spawn coroutines until placement finishes; we take over until then, refuse re-entry, then patch-call Spawn once more so its attribute/state block runs and it stops.</summary>
		[HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Spawn))]
		[HarmonyPrefix]
		[HarmonyPriority(Priority.First)]
		private static bool SpawnPrefix(DungeonGenerator __instance)
		{
			// The final call from PlaceOverFrames, a disabled or unbound setting, and a failed
			// Resolve all let the original Spawn run.
			if (s_finishing || ConfigEnabled == null || !ConfigEnabled.Value || __instance == null || !Resolve()) return true;
			// A second Spawn while the rooms are still going in would place the same rooms again,
			// so it is skipped and counted.
			if (s_pending.Contains(__instance))
			{
				c_dupSpawn++;
				LoggerOptions.LogDebug($"[DungeonSpread] '{__instance.name}' at {__instance.transform.position:F0} asked to spawn again while its rooms are still going in: refused (they would be placed twice)");
				return false;
			}

			Array rooms = s_loadedRooms.GetValue(__instance) as Array;
			// With zero or one room there is nothing to spread, so the original Spawn handles it.
			if (rooms == null || rooms.Length <= 1) return true;

			// StartCoroutine runs the coroutine up to its first yield right away, so the first
			// frame's rooms are placed inside this call. The pending entry must exist before that,
			// and returning false then skips the original Spawn.
			s_pending.Add(__instance);
			__instance.StartCoroutine(PlaceOverFrames(__instance, rooms));
			return false;
		}

		/// <summary>Vanilla clears the held references at the end of its coroutine; ours clears when we finish, so a mid-placement clear (disable/destroy/second spawn) cannot null the room data we are reading.</summary>
		[HarmonyPatch(typeof(DungeonGenerator), "ReleaseHeldReferences")]
		[HarmonyPrefix]
		private static bool ReleasePrefix(DungeonGenerator __instance)
		{
			// Blocks the call only for a pending generator, unless the call is the one
			// PlaceOverFrames makes itself.
			return s_releasing || !s_pending.Contains(__instance);
		}

		/// <summary>A destroyed generator is no longer pending.</summary>
		[HarmonyPatch(typeof(DungeonGenerator), "OnDestroy")]
		[HarmonyPrefix]
		private static void DestroyPrefix(DungeonGenerator __instance)
		{
			// Unity stops a destroyed object's coroutines, so PlaceOverFrames could never remove
			// this entry itself.
			s_pending.Remove(__instance);
		}

		/// <summary>
		/// Each pass of the outer loop is one frame. Rooms go in strictly in array order, and
		/// placed is both the count so far and the next index.
		/// </summary>
		private static IEnumerator PlaceOverFrames(DungeonGenerator gen, Array rooms)
		{
			Stopwatch sw = new Stopwatch();
			int placed = 0;
			int frames = 0;
			double worst = 0;
			bool failed = false;

			while (placed < rooms.Length)
			{
				frames++;
				// At least one room always goes in, so spreading can only split a generation over more frames and never hold one up.
				double budgetMs = OblaLin.Fixes.FrameHeadroom.Take("dungeon", (float)DungeonBudgetMs, true);
				// Converts the budget to Stopwatch ticks. For example, 6 ms at a frequency of
				// 10,000,000 is 60,000 ticks.
				long budget = (long)(budgetMs * Stopwatch.Frequency / 1000.0);
				sw.Restart();
				int fedThisFrame = 0;
				try
				{
					// At least one room per frame so the process always gets smaller even if a single room is heavy.
					while (placed < rooms.Length && (fedThisFrame == 0 || sw.ElapsedTicks < budget))
					{
						object room = rooms.GetValue(placed);
						object data = s_roomData.GetValue(room);
						string rname = RoomName(data);
						// Give the heavy room (its cost, with headroom) a frame of its own instead of stacking it after the light ones.
						if (fedThisFrame > 0 && LearnedOn && rname != null && s_cost.TryGetValue(rname, out float costMs)
							&& sw.ElapsedTicks + (long)(costMs * Stopwatch.Frequency / 1000.0) > budget)
						{
							s_ownFrame++;
							break;
						}
						long placeStart = sw.ElapsedTicks;
						// Rooms are placed with no connection and in Client spawn mode.
						s_placeRoom.Invoke(gen, new[] { data, s_position.GetValue(room), s_rotation.GetValue(room), (object)null, ZoneSystem.SpawnMode.Client });
						placed++;
						fedThisFrame++;
						// Each room's own build time is measured and handed to Learn.
						if (rname != null) Learn(rname, (float)((sw.ElapsedTicks - placeStart) * 1000.0 / Stopwatch.Frequency));
					}
				}
				catch (Exception e)
				{
					// Finish this dungeon in vanilla, in one go, so a room that throws cannot stall it.
					LoggerOptions.LogWarning($"[DungeonSpread] placing room {placed + 1} of {rooms.Length} in '{gen.name}' threw; the rest go in now as in vanilla. {e.InnerException?.Message ?? e.Message}");
					failed = true;
				}

				// The frame's elapsed ticks go back to FrameHeadroom and also feed the worst-frame
				// figure.
				double ms = sw.ElapsedTicks * 1000.0 / Stopwatch.Frequency;
				OblaLin.Fixes.FrameHeadroom.Used("dungeon", sw.ElapsedTicks);
				if (ms > worst) worst = ms;
				if (failed) break;
				// Yields only while rooms remain, so the last frame goes straight on to the finish
				// without waiting.
				if (placed < rooms.Length) yield return null;
				// The generator may have been destroyed during the yield; Unity's == null is true
				// for destroyed objects.
				if (gen == null) yield break;
			}
			if (gen == null) yield break;

			// After a normal run this array is empty. After a throw it holds the room that threw
			// and every room after it, which the final Spawn then places in one go.
			Array rest = Array.CreateInstance(rooms.GetType().GetElementType(), rooms.Length - placed);
			if (rest.Length > 0) Array.Copy(rooms, placed, rest, 0, rest.Length);
			s_loadedRooms.SetValue(gen, rest);

			s_finishing = true;
			try { AccessTools.Method(typeof(DungeonGenerator), nameof(DungeonGenerator.Spawn)).Invoke(gen, null); }
			finally { s_finishing = false; }

			// Leaves the pending set first, then releases the held references now that the room
			// data is no longer being read.
			s_pending.Remove(gen);
			s_releasing = true;
			try { s_release.Invoke(gen, null); }
			finally { s_releasing = false; }

			// Rooms are counted by the full array length, including any placed by the final Spawn
			// after a throw.
			s_gens++;
			s_frames += frames;
			s_rooms += rooms.Length;
			if (worst > s_worstMs) s_worstMs = worst;
			// Notes in the debug line when the same position was built shortly before.
			string again = Again(gen.transform.position);
			LoggerOptions.LogDebug($"[DungeonSpread] '{gen.name}' at {gen.transform.position:F0} (id {gen.GetInstanceID()}){again}: {rooms.Length} room(s) over {frames} frame(s), worst frame {worst:0} ms{(failed ? " (finished in vanilla after a throw)" : "")}" +
				(LearnedOn ? $"; {s_ownFrame} known-heavy room(s) given their own frame, {s_cost.Count} room cost(s) known" : ""));
			s_ownFrame = 0;
			Report();
		}

		private static bool LearnedOn => ConfigLearned != null && ConfigLearned.Value;

		/// <summary>
		/// Kept in the BepInEx config folder.
		/// </summary>
		private static string CostPath => Path.Combine(Paths.ConfigPath, "OblaLin_dungeon_room_ms.txt");

		/// <summary>The prefab's name is what identifies a room.</summary>
		private static string RoomName(object roomData)
		{
			// Returns null when the data is not RoomData or its prefab reference is not valid.
			// Such rooms are neither learned nor checked against a cost.
			DungeonDB.RoomData rd = roomData as DungeonDB.RoomData;
			GameObject p = rd != null && rd.m_prefab.IsValid ? rd.m_prefab.Asset : null;
			return p == null ? null : p.name;
		}

		private static void Learn(string name, float ms)
		{
			if (!LearnedOn) return;
			if (!s_costsLoaded) LoadCosts();
			if (s_cost.TryGetValue(name, out float cur))
			{
				// A slower measurement replaces the stored cost at once; a faster one only pulls
				// it down by a quarter. Example: stored 8 ms, measured 4 ms gives 7 ms, which is
				// stored. Measured 7 ms gives 7.75 ms, which is less than 0.5 ms away and is
				// dropped.
				float v = ms > cur ? ms : cur * 0.75f + ms * 0.25f;
				if (Mathf.Abs(v - cur) < 0.5f) return;
				s_cost[name] = v;
			}
			else
			{
				// New names stop being added once 2048 costs are known. Known costs still update.
				if (s_cost.Count >= 2048) return;
				s_cost[name] = ms;
			}
			s_costsDirty = true;
		}

		private static void LoadCosts()
		{
			s_costsLoaded = true;
			try
			{
				if (!File.Exists(CostPath)) return;
				foreach (string line in File.ReadAllLines(CostPath))
				{
					int t = line.LastIndexOf('\t');
					// Each line is a name, a tab and a number in invariant culture. The last tab
					// splits the two, and lines that fail to parse are skipped.
					if (t > 0 && float.TryParse(line.Substring(t + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float ms)) s_cost[line.Substring(0, t)] = ms;
				}
				LoggerOptions.LogDebug($"[DungeonSpread] {s_cost.Count} learned room cost(s) read");
			}
			catch (Exception e) { LoggerOptions.LogDebug("[DungeonSpread] learned room costs not read: " + e.Message); }
		}

		/// <summary>
		/// Ring buffer of the last 32 build positions and the times they were built, used only for
		/// the debug line.
		/// </summary>
		private static readonly Vector3[] s_lastPos = new Vector3[32];
		private static readonly float[] s_lastAt = new float[32];
		private static int s_lastNext;

		/// <summary>Text for the debug line when this dungeon is being rebuilt at a spot that was built before; empty otherwise.</summary>
		private static string Again(Vector3 pos)
		{
			float now = Time.unscaledTime;
			string again = "";
			for (int i = 0; i < s_lastPos.Length; i++)
				if (s_lastAt[i] > 0 && (s_lastPos[i] - pos).sqrMagnitude < 1f)
				{
					again = $", BUILT AGAIN at this spot {now - s_lastAt[i]:0} s after the last time";
					s_lastAt[i] = now;
					return again;
				}
			s_lastPos[s_lastNext] = pos;
			s_lastAt[s_lastNext] = now;
			s_lastNext = (s_lastNext + 1) % s_lastPos.Length;
			return again;
		}

		/// <summary>Called from the one Shutdown patch (FgnMoved) so learned costs survive the play loop.</summary>
		internal static void ShutdownSave()
		{
			SaveCosts();
		}

		private static void SaveCosts()
		{
			// Clears the flag before writing, so a failed write is not retried until another cost
			// changes.
			if (!s_costsDirty) return;
			s_costsDirty = false;
			try
			{
				List<string> lines = new List<string>(s_cost.Count);
				foreach (KeyValuePair<string, float> kv in s_cost)
					lines.Add(kv.Key + "\t" + kv.Value.ToString("0.0", CultureInfo.InvariantCulture));
				File.WriteAllLines(CostPath, lines);
			}
			catch (Exception e) { LoggerOptions.LogDebug("[DungeonSpread] learned room costs not written: " + e.Message); }
		}

		/// <summary>
		/// The first call only arms the 30-second timer. Since it is called after each finished
		/// generation, a summary appears only when a generation finishes past the deadline, and it
		/// covers everything since the last reset.
		/// </summary>
		internal static void Report()
		{
			float now = Time.unscaledTime;
			if (now < s_nextLog) return;
			if (s_nextLog > 0 && s_gens > 0)
				LoggerOptions.LogDebug($"[DungeonSpread] dungeon/location gen spread (last 30 s): {s_gens} generation(s), {s_rooms} room(s), worst frame {s_worstMs:0} ms, frames used {s_frames}");
			s_nextLog = now + 30f;
			s_gens = s_frames = s_rooms = 0;
			s_worstMs = 0;
		}
	}
}
