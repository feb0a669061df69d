/*
 * On first use, Build turns the game's list of modifier FieldInfos and the eight slot names into
 * typed FieldRef readers. Each later call writes the sums straight into the player's own values
 * array and returns false, so the original body is skipped. Once s_failed is set it stays set for
 * the session, and every later call goes to vanilla.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace OblaLin.Fixes
{
	// Player.UpdateModifiers sums each equipment modifier by reading the item fields through FieldInfo.GetValue,
	// which boxes every float. This prefix sums the same fields (s_equipmentModifierSourceFields) over the same
	// equipment slots through FieldRefs into m_equipmentModifierValues, without allocations. If anything does
	// not resolve, vanilla runs unchanged.
	[HarmonyPatch]
	internal static class EquipModifierNoBox
	{
		// resolved once by Build
		private static HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>[] s_slots;
		private static HarmonyLib.AccessTools.FieldRef<ItemDrop.ItemData.SharedData, float>[] s_reads;

		private static readonly FieldInfo SourceFields = HarmonyLib.AccessTools.Field(typeof(Player), "s_equipmentModifierSourceFields");
		private static readonly FieldInfo ValuesField = HarmonyLib.AccessTools.Field(typeof(Player), "m_equipmentModifierValues");
		private static readonly String[] SlotNames =
		{
			"m_rightItem", "m_leftItem", "m_chestItem", "m_legItem",
			"m_helmetItem", "m_shoulderItem", "m_utilityItem", "m_trinketItem"
		};

		private static bool s_built;
		private static bool s_failed;
		private static bool s_logged;
		private static int s_calls;
		private static long s_boxesAvoided;
		private static float s_nextLog;

		[HarmonyPatch(typeof(Player), "UpdateModifiers")]
		[HarmonyPrefix]
		private static bool Prefix(Player __instance)
		{
			if (!PerfAbCommand.On("equipmod", Plugin.EquipModifierNoBox)) return true;
			if (!s_built) Build();
			// After Fail, s_slots can still be null, because the slot readers are built only after
			// all the reads succeed.
			if (s_failed || s_reads == null || s_slots == null) return true;
			var values = ValuesField?.GetValue(__instance) as float[];
			// The array must be exactly as long as the reader list, because values[i] is written
			// from reader i.
			if (values == null || values.Length != s_reads.Length) return true;

			for (int i = 0; i < values.Length; i++)
			{
				float sum = 0f;
				for (int s = 0; s < s_slots.Length; s++)
				{
					ItemDrop.ItemData item = s_slots[s](__instance);
					// Empty slots add nothing; with every slot empty, each value becomes 0.
					if (item != null)
					{
						sum += s_reads[i](item.m_shared);
					}
				}
				values[i] = sum;
			}

			if (!s_logged)
			{
				s_logged = true;
				Plugin.Log.LogDebug("[OblaLin] equipment modifiers: summed without boxing (" + values.Length + " fields x " + s_slots.Length + " slots)");
			}
			s_calls++;
			// Counts one avoided box per field and slot: 12 fields over 8 slots add 96 per call,
			// and the log prices each at 24 bytes, so 96 × 24 / 1024 = 2 KB after integer
			// division.
			s_boxesAvoided += values.Length * s_slots.Length;
			float now = Time.unscaledTime;
			if (now >= s_nextLog)
			{
				// s_nextLog is 0 only on the first pass, which just opens the window; the counters
				// reset every 30 s whether or not the line is written.
				if (s_nextLog > 0f && FfLog.DebugOn)
				{
					Plugin.Log.LogDebug("[OblaLin] equipment modifiers (last 30 s): " + s_calls + " UpdateModifiers call(s) without allocations, ~" + s_boxesAvoided + " boxed floats (~" + (s_boxesAvoided * 24 / 1024) + " KB of garbage) avoided");
				}
				s_nextLog = now + 30f;
				s_calls = 0;
				s_boxesAvoided = 0;
			}
			return false;
		}

		private static void Build()
		{
			// Set before the work so that an exception or a bad field does not make Build run
			// again on the next call.
			s_built = true;
			try
			{
				var fields = SourceFields?.GetValue(null) as FieldInfo[];
				// This is the only path that clears s_built, so the build is tried again on the
				// next call.
				if (fields == null) { s_built = false; return; }
				s_reads = new HarmonyLib.AccessTools.FieldRef<ItemDrop.ItemData.SharedData, float>[fields.Length];
				for (int i = 0; i < fields.Length; i++)
				{
					if (fields[i] == null || fields[i].FieldType != typeof(float)) { Fail("field " + i + " (" + (fields[i]?.Name ?? "null") + ") is not a float"); return; }
					s_reads[i] = HarmonyLib.AccessTools.FieldRefAccess<ItemDrop.ItemData.SharedData, float>(fields[i]);
				}
				s_slots = new HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>[SlotNames.Length];
				for (int i = 0; i < SlotNames.Length; i++)
				{
					s_slots[i] = HarmonyLib.AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(SlotNames[i]);
				}
			}
			catch (Exception ex)
			{
				Fail(ex.Message);
			}
		}

		private static void Fail(string why)
		{
			s_failed = true;
			Plugin.Log.LogWarning("[OblaLin] equipment modifiers: " + why + "; vanilla runs unchanged");
		}
	}
}
