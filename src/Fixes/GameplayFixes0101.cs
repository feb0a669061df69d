/*
 * Harmony patches move shield-break skill credit to the caster and strip tool damage from shield
 * hits. Each player's game marks its own player ZDO with a flag, and ZNet.Awake registers a routed
 * RPC. SetAttacker records who cast each shield in a weak table. When IsDone sees a break, the
 * skill raise goes to the local caster directly, or to a remote caster whose ZDO carries the flag
 * through that RPC; any other case falls through to the game's own IsDone. The receiving handler
 * acts only for its own player and only for a skill and factor that some shield in ObjectDB uses.
 * Counters for every path are summarised at most once every 30 seconds.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// SE_Shield fixes: when a shield breaks, the skill raise on break goes to the player who cast
    /// it, locally or through a routed RPC to the caster's game when that game runs these fixes;
    /// and the chop and pickaxe parts of a hit no longer damage the shield.
    /// </summary>
    internal static class GameplayFixes0101
    {
        /// <summary>
        /// Read without null checks by the patches below, so Bind must run before any of them fire.
        /// </summary>
        internal static ConfigEntry<bool> ShieldCredit;
        internal static ConfigEntry<bool> ShieldTools;

        // Marker set on the local player's ZDO: that player's game runs these fixes.
        internal static readonly int s_flagHash = "ff_gameplay0101".GetStableHashCode();

        /// <summary>
        /// Entries go away together with their status effect, so no cleanup is needed when a shield
        /// ends.
        /// </summary>
        static readonly ConditionalWeakTable<StatusEffect, Caster> s_casters =
            new ConditionalWeakTable<StatusEffect, Caster>();

        /// <summary>
        /// Both games must use this same name: one registers it, the other invokes it.
        /// </summary>
        const string RpcShieldCredit = "FF_ShieldSkillCredit";

        /// <summary>
        /// Next time, in Time.time seconds, at which Proof may report.
        /// </summary>
        static float s_nextProof;
        /// <summary>
        /// The counters accumulate between reports and are cleared only once a report window has
        /// passed.
        /// </summary>
        static int c_credit;
        static int c_creditRouted;
        static int c_creditVanilla;
        static int c_toolHits;

        internal static void Bind(ConfigFile c)
        {
            ShieldCredit = c.Bind("Gameplay", "Fix Shield Skill Credit", true,
                "When a Staff of Protection shield breaks, the Blood Magic skill raise goes to whoever cast it (also when that is another player), not to whoever wore it. A tamed creature's shield now raises its caster too.");
            ShieldTools = c.Bind("Gameplay", "Fix Shield Tool Damage", true,
                "Shields (Staff of Protection, Fuling shamans) no longer lose extra hitpoints from the woodcutting and mining part of axe, battleaxe and pickaxe hits.");
        }

        static void Proof()
        {
            // Rate limit: every call inside the 30-second window returns here and leaves the
            // counters growing.
            if (Time.time < s_nextProof)
                return;
            s_nextProof = Time.time + 30f;
            // With nothing counted there is nothing to report or clear.
            if (c_credit + c_creditRouted + c_creditVanilla + c_toolHits == 0)
                return;
            if (FfLog.DebugOn)
                Plugin.Log.LogDebug(
                    $"[OblaLin] [Gameplay] last 30 s: shield breaks credited to the caster {c_credit} here + {c_creditRouted} sent to " +
                    $"the caster's game ({c_creditVanilla} left to the game: caster unknown or without these fixes); " +
                    $"{c_toolHits} shield hit(s) without tool damage");
            // Counters are cleared even when debug logging is off, so each report covers only its
            // own window.
            c_credit = c_creditRouted = c_creditVanilla = c_toolHits = 0;
        }

        static void OnShieldCredit(long sender, ZPackage pkg)
        {
            // Reads in the same order CreditCaster writes: int skill, float factor, then the
            // caster's ZDOID.
            int skill = pkg.ReadInt();
            float factor = pkg.ReadSingle();
            ZDOID playerId = pkg.ReadZDOID();
            Player p = Player.m_localPlayer;
            // A packet is acted on only by the game whose local player is the named caster, and
            // only while the fix is on.
            if (p == null || p.GetZDOID() != playerId || !ShieldCredit.Value)
                return;
            // Only a raise that an actual shield break would give is applied.
            if (!IsShieldBreakRaise((Skills.SkillType)skill, factor))
                return;
            p.GetSkills()?.RaiseSkill((Skills.SkillType)skill, factor);
            c_credit++;
            Proof();
        }

        // The skill and factor must be those of a shield status effect known to ObjectDB.
        static bool IsShieldBreakRaise(Skills.SkillType skill, float factor)
        {
            // A zero skill value is refused, as is any lookup before ObjectDB has loaded its
            // status effects.
            if (ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null || skill == default)
                return false;
            foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects)
                if (se is SE_Shield shield && shield.m_levelUpSkillOnBreak == skill &&
                    shield.m_levelUpSkillFactor == factor)
                    return true;
            return false;
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        static class MarkOwnPlayer
        {
            [HarmonyPostfix]
            static void Postfix(Player __instance)
            {
                ZNetView nv = __instance.m_nview;
                // Only the owning game sets the flag; other games see it through the synced ZDO.
                if (nv != null && nv.IsValid() && nv.IsOwner())
                    nv.GetZDO().Set(s_flagHash, true);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        static class RegisterRpcs
        {
            [HarmonyPostfix]
            static void Postfix()
            {
                // If the routed RPC system does not exist yet, nothing is registered, and routed
                // credits sent to this game are then not handled.
                if (ZRoutedRpc.instance == null)
                    return;
                ZRoutedRpc.instance.Register<ZPackage>(RpcShieldCredit, OnShieldCredit);
            }
        }

        /// <summary>
        /// Snapshot of the caster taken when the shield is applied: its ZDOID, the peer that owned
        /// its ZDO, whether it was a player, and whether its game set the fixes flag.
        /// </summary>
        sealed class Caster
        {
            public ZDOID Zdo;
            public long Peer;
            public bool Player;
            public bool HasFixes;
        }

        [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.SetAttacker))]
        static class KeepShieldCaster
        {
            [HarmonyPostfix]
            static void Postfix(StatusEffect __instance, Character attacker)
            {
                if (!(__instance is SE_Shield) || attacker == null || !ShieldCredit.Value)
                    return;
                ZNetView nv = attacker.m_nview;
                if (nv == null || !nv.IsValid())
                    return;
                ZDO zdo = nv.GetZDO();
                // Remove comes first because ConditionalWeakTable.Add throws on an existing key; a
                // repeated SetAttacker replaces the earlier caster.
                s_casters.Remove(__instance);
                s_casters.Add(__instance, new Caster
                {
                    Zdo = zdo.m_uid,
                    Peer = zdo.GetOwner(),
                    Player = attacker is Player,
                    HasFixes = zdo.GetBool(s_flagHash, false),
                });
            }
        }

        [HarmonyPatch(typeof(SE_Shield), nameof(SE_Shield.IsDone))]
        static class CreditCaster
        {
            [HarmonyPrefix]
            static bool Prefix(SE_Shield __instance, ref bool __result)
            {
                // Runs only on a break (damage above the absorb total) of a shield that raises a
                // skill; in every other case the game's own IsDone decides.
                if (!ShieldCredit.Value || __instance.m_damage <= __instance.m_totalAbsorbDamage ||
                    __instance.m_levelUpSkillOnBreak == default)
                    return true;
                Character wearer = __instance.m_character;
                // Falls back when the wearer is gone, the caster was never recorded, the shield is
                // self-cast, or the caster is a creature.
                if (wearer == null || !s_casters.TryGetValue(__instance, out Caster caster) ||
                    caster.Zdo == wearer.GetZDOID() || !caster.Player)
                {
                    c_creditVanilla++;
                    return true; // the wearer, a creature or an unknown caster: unchanged
                }
                Player me = Player.m_localPlayer;
                bool mine = me != null && me.GetZDOID() == caster.Zdo;
                // A remote caster whose ZDO lacks the flag is left to the game's own handling.
                if (!mine && !caster.HasFixes)
                {
                    c_creditVanilla++;
                    return true; // a caster without these fixes would not handle the routed RPC
                }
                // Returning false skips the game's own IsDone, so the break effect is created
                // here, at the wearer and sized to twice its radius.
                __instance.m_breakEffects.Create(wearer.GetCenterPoint(), wearer.transform.rotation,
                    wearer.transform, wearer.GetRadius() * 2f);
                if (mine)
                {
                    me.GetSkills()?.RaiseSkill(__instance.m_levelUpSkillOnBreak, __instance.m_levelUpSkillFactor);
                    c_credit++;
                }
                else
                {
                    // The caster's game raises the skill itself on the routed RPC - the skill and
                    // factor always come from this shield, so the raise matches a local one.
                    ZPackage pkg = new ZPackage();
                    pkg.Write((int)__instance.m_levelUpSkillOnBreak);
                    pkg.Write(__instance.m_levelUpSkillFactor);
                    pkg.Write(caster.Zdo);
                    ZRoutedRpc.instance.InvokeRoutedRPC(caster.Peer, RpcShieldCredit, pkg);
                    c_creditRouted++;
                }
                Proof();
                // Reports the shield as finished, since the original method does not run.
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(SE_Shield), nameof(SE_Shield.OnDamaged))]
        static class NoToolDamage
        {
            [HarmonyPrefix]
            static bool Prefix(SE_Shield __instance, HitData hit)
            {
                // With the fix off or no hit data, the game's own OnDamaged runs.
                if (!ShieldTools.Value || hit == null)
                    return true;
                float chop = hit.m_damage.m_chop;
                float pickaxe = hit.m_damage.m_pickaxe;
                // A hit without chop or pickaxe damage is handled by the game unchanged.
                if (chop <= 0f && pickaxe <= 0f)
                    return true;
                // The shield takes the total damage minus the chop and pickaxe parts.
                __instance.m_damage += Mathf.Max(0f, hit.GetTotalDamage() - chop - pickaxe);
                // Scales every damage part of the hit to zero, so none of it is applied after the
                // shield has taken its share.
                hit.ApplyModifier(0f);
                // Hit effects are spawned here because the original handler is skipped.
                __instance.m_hitEffects.Create(hit.m_point, Quaternion.LookRotation(-hit.m_dir),
                    __instance.m_character.transform);
                c_toolHits++;
                Proof();
                // Skips the game's own OnDamaged, which would otherwise count the hit a second
                // time.
                return false;
            }
        }
    }
}
