/*
 * Patches put love-potion values onto spawn data only for the length of a spawn call and restore
 * them afterwards. When the local player gains a matching SE_Stats, its name hash and end time are
 * written to that player's ZDO; removing the effect clears the hash. Gather collects potions from
 * a player's SEMan and, for remote players, from those ZDO keys resolved through ObjectDB. The
 * UpdateSpawnList prefix swaps in spawn chance and max count and its finalizer restores them; the
 * Spawn prefix raises the minimum level and sets a level-up multiplier for the GetLevelUpChance
 * postfix, and the Spawn finalizer undoes both.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Love potions (SE_Stats with m_pheromoneTarget) change nearby matching spawns: spawn chance and
    /// max instances in UpdateSpawnList, minimum level and level-up chance in Spawn. Spawns run on the
    /// spawner's owner, so the local player publishes its potion and end time on its own ZDO, and
    /// other players' potions are read back from there through ObjectDB.
    /// </summary>
    [HarmonyPatch]
    public static class LovePotionSpawns
    {
        /// <summary>
        /// Checked for null in every patch, since spawn code can run before Bind.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Level-up multiplier; it differs from 1 only between SpawnPrefix and SpawnFinalizer.
        /// </summary>
        static float s_mult = 1f;

        /// <summary>
        /// Original chance and max of a spawn entry that UpdateSpawnList changed, restored by its
        /// finalizer.
        /// </summary>
        struct Saved { internal SpawnSystem.SpawnData Data; internal float Chance; internal int Max; }
        static readonly List<Saved> s_saved = new List<Saved>();
        /// <summary>
        /// Shared buffers that are cleared and refilled on each call rather than allocated.
        /// </summary>
        static readonly List<SE_Stats> s_near = new List<SE_Stats>();

        /// <summary>
        /// Spawn counts players within 100 m of the spawn point; UpdateSpawnList uses 132 m from
        /// the spawner's position.
        /// </summary>
        const float Range = 100f;
        const float ZoneHalf = 32f;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Creatures", "Love Potion Affects Spawn Stars", true,
                "Love potions again change nearby matching spawns as their data says: stars, how often they spawn and how many there can be.");
        }

        // Keys on the local player's ZDO: the potion's name hash and when it ends (ms of network time).
        static readonly int s_keyEffect = "fires_love_effect".GetStableHashCode();
        static readonly int s_keyEnds = "fires_love_ends_ms".GetStableHashCode();
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect),
            new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        [HarmonyPostfix]
        static void AddedPostfix(SEMan __instance, StatusEffect statusEffect)
        {
            // Only status effects that name a pheromone target are published.
            if (Enabled == null || !Enabled.Value || !(statusEffect is SE_Stats se) || se.m_pheromoneTarget == null)
                return;
            ZDO zdo = LocalPlayerZdo(__instance);
            // The effect must actually be on the player, so an add that did not take is not
            // published.
            if (zdo == null || ZNet.instance == null || __instance.HaveStatusEffect(se.NameHash()) == false)
                return;
            // There is a single slot, so a later potion overwrites an earlier one.
            zdo.Set(s_keyEffect, se.NameHash());
            // End time in milliseconds of network time. Example: time 1000 s and ttl 600 s give
            // 1,600,000; a ttl of 0 or less never expires.
            zdo.Set(s_keyEnds, se.m_ttl > 0f
                ? (long)((ZNet.instance.GetTimeSeconds() + se.m_ttl) * 1000d) : long.MaxValue);
            if (Logged.Add("published:" + se.name))
                Plugin.Log.LogDebug($"[OblaLin] love potion {se.name} published on this player, " +
                    "so the game that owns a nearby spawner applies it too");
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.RemoveStatusEffect),
            new Type[] { typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        static void RemovedPostfix(SEMan __instance, int nameHash)
        {
            ZDO zdo = LocalPlayerZdo(__instance);
            // Cleared only when the removed effect is the published one; the end time is left in
            // place.
            if (zdo != null && zdo.GetInt(s_keyEffect, 0) == nameHash && nameHash != 0)
                zdo.Set(s_keyEffect, 0);
        }

        // Only the local player's SEMan publishes, and only to its own ZDO.
        static ZDO LocalPlayerZdo(SEMan seman)
        {
            Player p = Player.m_localPlayer;
            // Effects added to other characters' SEMans are ignored.
            if (p == null || p.GetSEMan() != seman)
                return null;
            ZNetView nview = p.m_nview;
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        static readonly List<SE_Stats> s_effects = new List<SE_Stats>();

        static void Gather(Player p, List<SE_Stats> into)
        {
            // Potions on the player's own status-effect manager are collected first.
            if (p.GetSEMan() is SEMan se)
                foreach (StatusEffect status in se.GetStatusEffects())
                    if (status is SE_Stats own && own.m_pheromoneTarget != null)
                        into.Add(own);
            // The local player's potions come from its SEMan alone; remote players also contribute
            // the potion published on their ZDO.
            if (p == Player.m_localPlayer || ZNet.instance == null || ObjectDB.instance == null)
                return;
            ZNetView nv = p.m_nview;
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null)
                return;
            int code = zdo.GetInt(s_keyEffect, 0);
            // Treated as expired once the stored end time is at or before the current network time
            // in milliseconds.
            if (code == 0 || zdo.GetLong(s_keyEnds, 0L) <= (long)(ZNet.instance.GetTimeSeconds() * 1000d))
                return;
            // Uses the ObjectDB definition of the potion, so its pheromone values come from that
            // definition.
            if (ObjectDB.instance.GetStatusEffect(code) is SE_Stats def && def.m_pheromoneTarget != null)
                into.Add(def);
        }

        /// <summary>
        /// m_spawnList gets the potions' values around every nearby player; the finalizer restores
        /// the original values.
        /// </summary>
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
        [HarmonyPrefix]
        static void ListPrefix(SpawnSystem __instance, List<SpawnSystem.SpawnData> spawners)
        {
            // Cleared first, even when disabled, so the finalizer never restores entries from an
            // earlier call.
            s_saved.Clear();
            if (Enabled == null || !Enabled.Value || __instance == null || spawners == null)
                return;
            s_near.Clear();
            Vector3 area = __instance.transform.position;
            foreach (Player p in Player.GetAllPlayers())
            {
                // Example: a player 120 m from the spawner counts, since the limit is 100 + 32 =
                // 132 m.
                if (p == null || Vector3.Distance(p.transform.position, area) >= Range + ZoneHalf)
                    continue;
                s_effects.Clear();
                Gather(p, s_effects);
                foreach (SE_Stats se in s_effects)
                    if (se.m_pheromoneSpawnChanceOverride > 0f || se.m_pheromoneMaxInstanceOverride > 0)
                        s_near.Add(se);
            }
            if (s_near.Count == 0)
                return;
            foreach (SpawnSystem.SpawnData sd in spawners)
            {
                if (sd == null || sd.m_prefab == null)
                    continue;
                float chance = sd.m_spawnChance;
                int max = sd.m_maxSpawned;
                bool changed = false;
                // When several potions target the same prefab, the last one in the list sets each
                // value.
                foreach (SE_Stats se in s_near)
                {
                    if (se.m_pheromoneTarget != sd.m_prefab)
                        continue;
                    if (se.m_pheromoneSpawnChanceOverride > 0f)
                    {
                        chance = se.m_pheromoneSpawnChanceOverride;
                        changed = true;
                    }
                    if (se.m_pheromoneMaxInstanceOverride > 0)
                    {
                        max = se.m_pheromoneMaxInstanceOverride;
                        changed = true;
                    }
                }
                if (!changed)
                    continue;
                // Originals are saved before the values are overwritten, so the finalizer can put
                // them back.
                s_saved.Add(new Saved { Data = sd, Chance = sd.m_spawnChance, Max = sd.m_maxSpawned });
                if (Logged.Add("list:" + sd.m_prefab.name))
                    Plugin.Log.LogDebug($"[OblaLin] love potion near {sd.m_prefab.name} spawns: " +
                        $"chance {sd.m_spawnChance:0.#} -> {chance:0.#}, max {sd.m_maxSpawned} -> {max}");
                sd.m_spawnChance = chance;
                sd.m_maxSpawned = max;
            }
        }

        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
        [HarmonyFinalizer]
        static void ListFinalizer()
        {
            // As a finalizer, this restores the values even when UpdateSpawnList throws.
            foreach (Saved s in s_saved)
                if (s.Data != null)
                {
                    s.Data.m_spawnChance = s.Chance;
                    s.Data.m_maxSpawned = s.Max;
                }
            s_saved.Clear();
        }

        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
        [HarmonyPrefix]
        static void SpawnPrefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint)
        {
            // Reset at the start so nothing from an earlier spawn carries over.
            s_restore = null;
            s_mult = 1f;
            if (Enabled == null || !Enabled.Value || critter == null || critter.m_prefab == null)
                return;
            int min = 0;
            float mult = 1f;
            bool found = false;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || Vector3.Distance(p.transform.position, spawnPoint) >= Range)
                    continue;
                s_effects.Clear();
                Gather(p, s_effects);
                foreach (SE_Stats se in s_effects)
                {
                    if (se.m_pheromoneTarget != critter.m_prefab)
                        continue;
                    found = true;
                    // Uses the highest minimum level among the potions, while their multipliers
                    // combine: 1.5 and 2 give 3.
                    if (se.m_pheromoneSpawnMinLevel > min)
                        min = se.m_pheromoneSpawnMinLevel;
                    if (se.m_pheromoneLevelUpMultiplier != 1f)
                        mult *= se.m_pheromoneLevelUpMultiplier;
                }
            }
            if (!found)
                return;
            // The minimum level is only ever raised, never lowered.
            if (min > critter.m_minLevel)
            {
                s_restore = critter;
                s_restoreMin = critter.m_minLevel;
                critter.m_minLevel = min;
            }
            // Stays at 1 when no potion changes the level-up chance, leaving the postfix inert.
            s_mult = mult;
            if (Logged.Add(critter.m_prefab.name))
                Plugin.Log.LogDebug($"[OblaLin] love potion near a {critter.m_prefab.name} spawn: " +
                    $"min level {Math.Max(min, critter.m_minLevel)}, level-up chance x{mult:0.##}");
        }

        /// <summary>
        /// The spawn entry whose minimum level was raised, along with its original value.
        /// </summary>
        static SpawnSystem.SpawnData s_restore;
        static int s_restoreMin;

        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
        [HarmonyFinalizer]
        static void SpawnFinalizer()
        {
            // The finalizer restores the level even if Spawn throws.
            if (s_restore != null)
                s_restore.m_minLevel = s_restoreMin;
            s_restore = null;
            s_mult = 1f;
        }

        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.GetLevelUpChance),
            new Type[] { typeof(Vector3), typeof(SpawnSystem.SpawnData) })]
        [HarmonyPostfix]
        static void LevelUpChancePostfix(ref float __result)
        {
            // Outside a Spawn call s_mult is 1, so other callers of GetLevelUpChance are left
            // alone.
            if (s_mult != 1f)
                __result *= s_mult;
        }
    }
}
