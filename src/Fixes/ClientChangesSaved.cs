using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
	// When the server receives object data from a player (ZDO.Deserialize), the object's sector is marked dirty
	// so the change is written in the next world save; portal objects also flag the portal list for a refresh.
	[HarmonyPatch(typeof(ZDO), "Deserialize")]
	public static class ClientChangesSaved
	{
		public static ConfigEntry<bool> Enabled;
		private static bool s_logged;

		internal static void Bind(ConfigFile cfg)
		{
			Enabled = cfg.Bind("World", "Save Changes Made By Other Players", true,
				"On a server, builds and changes sent by players are always written in the next world save.");
		}

		[HarmonyPostfix]
		private static void Postfix(ZDO __instance)
		{
			if (Enabled == null || !Enabled.Value) return;
			// Objects that are not persistent are never saved, so marking them would do nothing.
			if (__instance == null || !__instance.Persistent) return;
			// Only the server writes the world save.
			if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
			ZDOMan.instance.SetDirtySector(__instance);
			// Portal objects also need the portal list rebuilt, or the change is not reflected
			// there.
			if (Game.instance != null && Game.instance.PortalPrefabHash.Contains(__instance.GetPrefab()))
				ZDOMan.instance.DirtyPortalObjects = true;
			// Logged once per session, because this runs for every received object.
			if (!s_logged)
			{
				s_logged = true;
				Plugin.Log.LogDebug("[OblaLin] server got player data for saved object " + __instance.m_uid + "; its save chunk is marked for the next save");
			}
		}
	}
}
