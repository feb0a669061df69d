using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
	// An EffectArea (fire, warmth, status areas) keeps the creatures inside its trigger in a list; a creature
	// destroyed while inside stays in that list and CustomFixedUpdate then works on a destroyed object. The
	// prefix drops such entries before the update runs.
	[HarmonyPatch(typeof(EffectArea), "CustomFixedUpdate")]
	public static class EffectAreaStaleCharacters
	{
		private static readonly AccessTools.FieldRef<EffectArea, List<Character>> Chars =
			AccessTools.FieldRefAccess<EffectArea, List<Character>>("m_collidedWithCharacter");
		private static readonly AccessTools.FieldRef<EffectArea, int> Collisions =
			AccessTools.FieldRefAccess<EffectArea, int>("m_collisions");

		public static ConfigEntry<bool> Enabled;
		private static bool s_logged;

		/// <summary>
		/// On by default.
		/// </summary>
		internal static void Bind(ConfigFile cfg)
		{
			Enabled = cfg.Bind("Effects", "Forget Removed Creatures In Effect Areas", true,
				"Fire, warmth and status areas stop trying to affect creatures that no longer exist.");
		}

		[HarmonyPrefix]
		private static void Prefix(EffectArea __instance)
		{
			if (Enabled == null || !Enabled.Value) return;
			// No collisions is taken as an empty list and skipped cheaply before the list is read.
			if (Collisions(__instance) <= 0) return;
			var list = Chars(__instance);
			if (list == null || list.Count == 0) return;
			// The cached predicate avoids a new delegate on every fixed update.
			int removed = list.RemoveAll(IsGone);
			// Logged once per session, on the first drop.
			if (removed > 0 && !s_logged)
			{
				s_logged = true;
				Plugin.Log.LogDebug("[OblaLin] effect area " + __instance.name + ": dropped " + removed + " destroyed character(s) from its list");
			}
		}

		// Character derives from Unity's Object, so this is the engine's destroyed-object check
		private static readonly Predicate<Character> IsGone = c => c == null;
	}
}
