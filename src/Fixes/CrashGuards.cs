/*
 * Harmony prefixes that stop specific vanilla calls from throwing on broken data. They cover a
 * recipe with an any-one-of ingredient list, a creature spawner or station extension with no
 * prefab, effect lists with empty entries, damage arriving for a character with no valid network
 * view, and a healthy plant with no grown prefab. Each guard lets vanilla run when the data is
 * sound and otherwise skips or repairs the call, logging once per key. A separate patch on
 * VisEquipment.SetupCloth copies the Player prefab's cloth colliders onto male and female armor
 * stands, remembering per stand whether that worked. When it did not, the patch turns the item's
 * MagicaCloth components off and skips the setup.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    internal static class CrashGuards
    {
        /// <summary>
        /// Logs a line only the first time a key is seen; each guard builds its own key, so one
        /// broken object does not repeat in the log.
        /// </summary>
        internal static void Once(string key, string line)
        {
            if (s_logged.Add(key))
                Plugin.Log.LogInfo("[OblaLin] crash guard: " + line);
        }

        /// <summary>
        /// Never cleared in this code, so each key logs at most once per session.
        /// </summary>
        private static readonly HashSet<string> s_logged = new HashSet<string>();

        [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetAmount))]
        internal static class RecipeOneOf
        {
            [HarmonyPrefix]
            private static bool Prefix(Recipe __instance, int quality, ref int need,
                ref ItemDrop.ItemData singleReqItem, int craftMultiplier, ref int __result)
            {
                // Only recipes that need just one of their ingredients are handled; all others go
                // to vanilla.
                if (__instance == null || !__instance.m_requireOnlyOneIngredient)
                    return true;

                // If the local player can fill one of the requirement entries, the vanilla
                // computation is safe.
                Player player = Player.m_localPlayer;
                if (player != null && player.GetFirstRequiredItem(player.GetInventory(),
                    __instance, quality, out _, out _, craftMultiplier) != null)
                    return true;

                // Fallback result: no single item, need 0, and the plain amount times the
                // multiplier; e.g. m_amount 2 at craftMultiplier 3 returns 6.
                need = 0;
                singleReqItem = null;
                __result = __instance.m_amount * craftMultiplier;

                // Counts requirement entries with no item; the count is used only in the log line.
                int missing = 0;
                if (__instance.m_resources != null)
                {
                    foreach (Piece.Requirement req in __instance.m_resources)
                    {
                        if (req == null || req.m_resItem == null) missing++;
                    }
                }

                Once("recipe:" + __instance.name,
                    $"recipe '{__instance.name}' (any-one-of ingredients, {missing} with no item) has no usable ingredient "
                    + (player == null ? "(no local player)" : "in the inventory")
                    + "; skipped Recipe.GetAmount's single-item quality add (vanilla NullReferenceException)");
                // False skips vanilla GetAmount and keeps the values set above.
                return false;
            }
        }

        [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
        internal static class SpawnerNullPrefab
        {
            [HarmonyPrefix]
            private static bool Prefix(CreatureSpawner __instance, ref ZNetView __result)
            {
                if (__instance == null || __instance.m_creaturePrefab != null)
                    return true;

                // Reports no spawned view.
                __result = null;
                Vector3 at = __instance.transform.position;
                // The key includes the rounded x and z position, so each broken spawner placement
                // logs once, not only each name.
                Once($"spawner:{__instance.name}:{at.x:0}:{at.z:0}",
                    $"creature spawner '{__instance.name}' at ({at.x:0},{at.z:0}) has no m_creaturePrefab; "
                    + "skipped CreatureSpawner.Spawn (vanilla Object.Instantiate ArgumentException)");
                return false;
            }
        }

        [HarmonyPatch(typeof(StationExtension), nameof(StationExtension.StartConnectionEffect),
            new[] { typeof(Vector3), typeof(float) })]
        internal static class ExtensionNullConnection
        {
            [HarmonyPrefix]
            private static bool Prefix(StationExtension __instance)
            {
                if (__instance == null || __instance.m_connectionPrefab != null)
                    return true;

                // Keyed by prefab name, so all instances of one extension log once.
                string key = Utils.GetPrefabName(__instance.gameObject);
                Once("extconn:" + key,
                    $"station extension '{key}' has no m_connectionPrefab; skipped its connection effect "
                    + "(vanilla Object.Instantiate ArgumentException) so the station can still be used");
                return false;
            }
        }

        [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
        internal static class EffectNullPrefab
        {
            [HarmonyPrefix]
            private static void Prefix(EffectList __instance, Transform baseParent)
            {
                // A null instance or null list is left to vanilla untouched.
                EffectList.EffectData[] datas = __instance?.m_effectPrefabs;
                if (datas == null)
                    return;

                // The first pass only counts, so a list with no dead entries allocates nothing.
                int dead = 0;
                for (int i = 0; i < datas.Length; i++)
                {
                    if (datas[i] == null || datas[i].m_prefab == null)
                        dead++;
                }
                if (dead == 0)
                    return;

                var kept = new List<EffectList.EffectData>(datas.Length - dead);
                foreach (EffectList.EffectData data in datas)
                {
                    if (data != null && data.m_prefab != null)
                        kept.Add(data);
                }
                // Replaces the instance's array, so later Create calls on the same list find no
                // dead entries and this cleanup does not repeat. The prefix returns void, so
                // vanilla Create always runs afterwards.
                __instance.m_effectPrefabs = kept.ToArray();

                string parent = baseParent != null ? Utils.GetPrefabName(baseParent.gameObject) : "(no parent)";
                // The key uses the parent name and the original length; e.g. 3 entries with 1 dead
                // logs 'had 1 of 3 entries'.
                Once($"effect:{parent}:{datas.Length}",
                    $"an effect list on '{parent}' had {dead} of {datas.Length} entr{(datas.Length == 1 ? "y" : "ies")} with no prefab; "
                    + "removed them so EffectList.Create can't throw (vanilla Object.Instantiate ArgumentException)");
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class DamageGoneCharacter
        {
            /// <summary>
            /// Priority.First places this prefix ahead of other prefixes on RPC_Damage.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance)
            {
                if (__instance != null && __instance.m_nview != null && __instance.m_nview.IsValid())
                    return true;

                // A destroyed instance has no name to read, so a fixed key is used.
                string key = __instance != null ? Utils.GetPrefabName(__instance.gameObject) : "(destroyed)";
                Once("rpcdamage:" + key,
                    $"a hit arrived for '{key}' after its network object was gone (no ZDO); skipped Character.RPC_Damage "
                    + "(vanilla NullReferenceException on m_nview / the ZDO / m_seman)");
                return false;
            }
        }

        [HarmonyPatch(typeof(Plant), nameof(Plant.Grow))]
        internal static class PlantNoGrownPrefab
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Plant __instance, ref GameObject __result)
            {
                // Only a healthy plant whose grown-prefab array is null or empty is stopped; every
                // other plant grows normally.
                if (__instance == null || __instance.m_status != Plant.Status.Healthy ||
                    (__instance.m_grownPrefabs != null && __instance.m_grownPrefabs.Length > 0))
                    return true;

                __result = null;
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                // Uses its own set rather than Once, logs at warning level, and warns once per
                // prefab name.
                if (s_warned.Add(prefab))
                {
                    Plugin.Log.LogWarning($"[OblaLin] crash guard: plant '{prefab}' ({__instance.name}) is due to grow but has no grown "
                        + "prefab (m_grownPrefabs empty); skipped Plant.Grow (vanilla IndexOutOfRangeException at "
                        + "m_grownPrefabs[Random.Range(0, 0)]). The plant's mod did not give it a grown prefab.");
                }
                return false;
            }
            private static readonly HashSet<string> s_warned = new HashSet<string>();
        }
    }

    // Cloth on the male/female armor stands gets the player's cloth colliders,
    // copied onto the stand's skeleton. When that can't be done, the cloth
    // components are turned off instead: the cape hangs still.
    [HarmonyPatch(typeof(VisEquipment), "SetupCloth")]
    internal static class ArmorStandCapes
    {
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Keyed by stand instance ID: whether its colliders were rebuilt. InstallPlayerColliders
        /// therefore runs at most once per stand, even when it fails.
        /// </summary>
        private static readonly Dictionary<int, bool> s_fixed = new Dictionary<int, bool>();
        /// <summary>
        /// Stable hashes compared with the ZDO's prefab hash in IsPropStand.
        /// </summary>
        private static readonly int s_male = "ArmorStand_Male".GetStableHashCode();
        private static readonly int s_female = "ArmorStand_Female".GetStableHashCode();
        /// <summary>
        /// Resolved by name on first need. It stays null when that type is not loaded, and then no
        /// component is turned off.
        /// </summary>
        private static System.Type s_magica;
        /// <summary>
        /// s_looked guards the type lookup; each logged flag limits its message to once per
        /// session.
        /// </summary>
        private static bool s_looked, s_loggedStill, s_loggedFixed;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Crash Guards", "Fix Cloth On Armor Stands", true,
                "Capes, dresses and other cloth on the male/female armor stands get the player's cloth "
                + "colliders so they sway without crashing the game.");
        }

        private static bool Prefix(VisEquipment __instance, GameObject item)
        {
            // A null Enabled (Bind not run) counts as on.
            if (!(Enabled?.Value ?? true) || __instance == null || !__instance.m_isArmorStand ||
                item == null)
                return true;

            if (!IsPropStand(__instance))
                return true;

            int id = __instance.GetInstanceID();
            if (!s_fixed.TryGetValue(id, out bool fixedColliders))
            {
                fixedColliders = InstallPlayerColliders(__instance);
                s_fixed[id] = fixedColliders;
            }
            // Once the colliders are in place, vanilla SetupCloth runs as normal.
            if (fixedColliders)
                return true;

            if (!s_looked)
            {
                s_looked = true;
                s_magica = AccessTools.TypeByName("MagicaCloth2.MagicaCloth");
            }
            int off = 0;
            if (s_magica != null)
            {
                // Includes inactive children of the item.
                foreach (Component component in item.GetComponentsInChildren(s_magica, true))
                {
                    if (component is Behaviour behaviour)
                    {
                        behaviour.enabled = false;
                        off++;
                    }
                }
            }
            if (!s_loggedStill && off > 0)
            {
                s_loggedStill = true;
                Plugin.Log.LogInfo($"[OblaLin] armor stand '{__instance.name}': '{item.name}' hangs still ({off} cloth component(s) off): "
                    + "the stand's cloth colliders could not be rebuilt. Logged once.");
            }
            // False skips vanilla SetupCloth for this item.
            return false;
        }

        // The player model's cloth colliders, copied onto the stand's skeleton.
        private static bool InstallPlayerColliders(VisEquipment stand)
        {
            try
            {
                // The source is the VisEquipment on the Player prefab. Its m_clothColliders list
                // is read by reflection and must be non-empty.
                var field = AccessTools.Field(typeof(VisEquipment), "m_clothColliders");
                var player = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
                var sample = player != null ? player.GetComponentInChildren<VisEquipment>(true) : null;
                var source = sample != null ? field.GetValue(sample) as System.Collections.IList : null;
                if (field == null || source == null || source.Count == 0)
                    return Fail(stand, "no Player cloth colliders to copy");

                // A new list of the field's own type. It is assigned only after every collider
                // copies, so a failure partway leaves the stand's list unchanged.
                var colliders = (System.Collections.IList)System.Activator.CreateInstance(field.FieldType);
                foreach (object found in source)
                {
                    Component collider = found as Component;
                    if (collider == null || collider.transform.parent == null)
                        return Fail(stand, "a Player cloth collider is missing");
                    // Each copy goes under the stand bone named like the collider's parent on the
                    // player, searched from the stand's root.
                    Transform bone = FindDeep(stand.transform.root, collider.transform.parent.name);
                    if (bone == null)
                        return Fail(stand, $"no bone '{collider.transform.parent.name}' on the stand");

                    var copy = UnityEngine.Object.Instantiate(collider.gameObject, bone, false);
                    copy.name = collider.gameObject.name + " (OblaLin)";
                    copy.transform.localPosition = collider.transform.localPosition;
                    copy.transform.localRotation = collider.transform.localRotation;
                    // The local scale offsets the bone's world scale: a collider with lossy scale
                    // 1 on a bone with lossy scale 0.5 gets local scale 2, keeping its world size.
                    Vector3 from = collider.transform.lossyScale, to = bone.lossyScale;
                    copy.transform.localScale = new Vector3(Div(from.x, to.x), Div(from.y, to.y), Div(from.z, to.z));
                    copy.SetActive(true);

                    Component part = copy.GetComponent(collider.GetType());
                    if (part == null)
                    {
                        UnityEngine.Object.Destroy(copy);
                        return Fail(stand, "a copied collider lost its component");
                    }
                    colliders.Add(part);
                }

                field.SetValue(stand, colliders);
                if (!s_loggedFixed)
                {
                    s_loggedFixed = true;
                    Plugin.Log.LogDebug($"[OblaLin] armor stand '{stand.name}': replaced its {colliders.Count} outdated cloth colliders with the "
                        + "player's, so cloth on it sways (the old ones crash MagicaCloth). Logged once.");
                }
                return true;
            }
            catch (System.Exception ex)
            {
                return Fail(stand, ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// A near-zero divisor returns the numerator unchanged instead of dividing.
        /// </summary>
        private static float Div(float a, float b) => Mathf.Abs(b) < 1e-6f ? a : a / b;

        private static bool Fail(VisEquipment stand, string why)
        {
            Plugin.Log.LogDebug($"[OblaLin] armor stand '{stand.name}': cloth colliders not rebuilt ({why}); "
                + "cloth on it hangs still instead.");
            return false;
        }

        /// <summary>
        /// Depth-first search that returns the first match, checking root itself first, or null.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            if (root.name == name)
                return root;
            foreach (Transform child in root)
            {
                Transform found = FindDeep(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Prefers the ZDO's prefab hash; without a valid network view it falls back to the root
        /// object's name prefix.
        /// </summary>
        private static bool IsPropStand(VisEquipment vis)
        {
            ZNetView view = vis.GetComponentInParent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo != null)
                return zdo.GetPrefab() == s_male || zdo.GetPrefab() == s_female;
            string root = vis.transform.root.name;
            return root.StartsWith("ArmorStand_Male") || root.StartsWith("ArmorStand_Female");
        }
    }
}
