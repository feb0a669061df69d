/*
 * Wraps ZSyncTransform.OwnerSync. When the object was not owned on the last sync, velocity sync is
 * on, the body is kinematic and the ZDO is now owned, the prefix turns velocity sync off for this
 * one call. It passes true through __state, so the postfix turns it back on. Skips are counted and
 * logged at most every 30 seconds.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OblaLin.Moved
{
	/// <summary>
	/// Moved from ValleNia.
	///
	/// When this client has just taken ownership of an object whose body is kinematic, the body velocity is not
	/// synced for that OwnerSync call: a kinematic body does not move under physics, so its velocity is stale.
	/// The setting is restored right after the call.
	/// </summary>
	[HarmonyPatch(typeof(ZSyncTransform), "OwnerSync")]
	internal static class KinematicOwnerSyncGuard
	{
		private static int s_skipped;
		private static float s_next;

		[HarmonyPrefix]
		private static void Prefix(ZNetView ___m_nview, Rigidbody ___m_body, bool ___m_wasOwner, ref bool ___m_syncBodyVelocity, out bool __state)
		{
			// False means the postfix leaves the field alone.
			__state = false;
			if (___m_wasOwner || !___m_syncBodyVelocity || ___m_body == null || !___m_body.isKinematic || ___m_nview == null) return;
			ZDO zdo = ___m_nview.GetZDO();
			if (zdo == null || !zdo.IsOwner()) return;
			___m_syncBodyVelocity = false;
			__state = true;
			s_skipped++;
		}

		[HarmonyPostfix]
		private static void Postfix(ref bool ___m_syncBodyVelocity, bool __state)
		{
			if (!__state) return;
			___m_syncBodyVelocity = true;
			// The summary is throttled to once every 30 seconds, and the count resets when it is
			// logged.
			if (Time.unscaledTime < s_next) return;
			s_next = Time.unscaledTime + 30f;
			if (LoggerOptions.DebugEnabled && s_skipped > 0)
				LoggerOptions.LogDebug($"[KinematicSync] last 30 s: {s_skipped} ownership takeover(s) of a kinematic body skipped the velocity copy (no velocity on a held body)");
			s_skipped = 0;
		}
	}
}
