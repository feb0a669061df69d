/*
 * Guards smelters, cooking stations, fireplaces, fermenters, shield generators and turrets against
 * overfilling when the station's owner and the adding player are different machines. On a
 * non-owner client, each successful add is recorded per station in one of two books (ore or fuel)
 * by the postfixes, and the prefixes then refuse further adds once the station's synced value plus
 * the still-unconfirmed items would reach its cap. On the owner, the RPC prefixes look at the real
 * value as each item arrives and, when the station is already full, spawn that item back at the
 * station. The whole feature only acts while On is true.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Keeps stations from taking more than they hold. A client counts the items it has already sent to a station that the station's data does not show yet, and refuses further adds once that would reach the cap. On the owner, an item that arrives at a full station is not added and is dropped back at the station instead.
    /// </summary>
    [HarmonyPatch]
    internal static class StationOverfillGuard
    {
        /// <summary>
        /// Enabled switches the guard; Verify turns on over-capacity counting and a debug log line
        /// for every item given back.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, Verify;
        /// <summary>
        /// Running totals shown only in the Verify debug log: adds refused on this client, items
        /// spawned back on the owner, and items found arriving while a station already held more
        /// than its cap.
        /// </summary>
        private static int c_refused, c_refunded, c_over;

        /// <summary>
        /// Field accessors for each station type's private m_nview, built once so every patch can
        /// reach the station's network view and its ZDO without a reflection lookup per call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> s_smeltView = AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> s_cookView = AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> s_fireView = AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fermenter, ZNetView> s_fermView = AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<ShieldGenerator, ZNetView> s_shieldView = AccessTools.FieldRefAccess<ShieldGenerator, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Turret, ZNetView> s_turretView = AccessTools.FieldRefAccess<Turret, ZNetView>("m_nview");

        /// <summary>
        /// Both settings default to false, so the guard stays off until it is turned on.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Gameplay", "Station Overfill Guard", false, "Smelters, furnaces, kilns, windmills, spinning wheels, refineries, ovens and cooking stations (food and fuel), fireplaces, fermenters, shield generators and turrets never take more than they hold, even when you press or hold the use key fast with someone else's station or on a server: extra items stay in your inventory, and any that already left it are dropped back at the station. Off until its two-player check.");
            Verify = c.Bind("Debugging", "Verify Station Overfill Guard", false, "Testing aid: counts any station found above its capacity when an item is added (must stay 0) and logs every item given back.");
        }

        /// <summary>
        /// True only when the setting is bound and enabled and StationRefund.FuelModLoaded returns
        /// false; every patch checks this first and otherwise leaves the game's method alone.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value && !StationRefund.FuelModLoaded();

        private static ZNetView View(Smelter s) { return s_smeltView(s); }
        private static ZNetView View(CookingStation s) { return s_cookView(s); }
        private static ZNetView View(Fireplace s) { return s_fireView(s); }
        private static ZNetView View(Fermenter s) { return s_fermView(s); }
        private static ZNetView View(ShieldGenerator s) { return s_shieldView(s); }
        private static ZNetView View(Turret s) { return s_turretView(s); }

        /// <summary>Slots of a cooking station that are empty in its data.</summary>
        private static int FreeSlots(CookingStation s, ZDO z)
        {
            // Counts slots whose "slot" + index string in the ZDO is empty; with 3 slots and only
            // "slot1" filled this returns 2.
            int n = 0;
            for (int i = 0; i < s.m_slots.Length; i++)
                if (z.GetString("slot" + i, "") == "") n++;
            return n;
        }

        /// <summary>Items this client has sent to the station that its data does not show yet; forgotten once the data has caught up or two seconds after the last one was sent.</summary>
        private static int InFlight(ZDO zdo, bool ore, float current)
        {
            if (zdo == null) return 0;
            // Ore, food, fermenter content and ammo share the ore book; all fuel goes in the fuel
            // book, so a station's two counts never mix.
            Dictionary<ZDOID, Track> book = ore ? s_ore : s_fuel;
            Track t;
            if (!book.TryGetValue(zdo.m_uid, out t)) return 0;
            // How many of the sent items the synced value has not yet absorbed: with Base 3 and
            // Sent 2, a current value of 4 gives 2 - floor(1.01) = 1 still on its way. The 0.01
            // keeps a float such as 3.9999 from counting as one item short.
            int left = t.Sent - Mathf.FloorToInt(current - t.Base + 0.01f);
            // The entry is dropped once everything sent shows up in the data, or when two seconds
            // have passed since the last send, so a lost or rejected add cannot block the station
            // for good.
            if (left <= 0 || Time.time - t.At > 2f) { book.Remove(zdo.m_uid); return 0; }
            // If the value fell below Base (fuel burning, ore smelting), the floor turns negative
            // and left would exceed Sent; for example Base 3, current 2.5 and Sent 1 give 1 - (-1)
            // = 2, capped here at 1.
            return Mathf.Min(left, t.Sent);
        }

        private static void Sent(ZDO zdo, bool ore, float current)
        {
            if (zdo == null) return;
            Dictionary<ZDOID, Track> book = ore ? s_ore : s_fuel;
            // Called first to throw away a stale or caught-up entry, so that the new entry below
            // takes a fresh Base from the current value.
            InFlight(zdo, ore, current);
            Track t;
            if (!book.TryGetValue(zdo.m_uid, out t))
            {
                // The book is wiped when it holds more than 256 stations, which keeps it small at
                // the cost of forgetting the counts still in flight.
                if (book.Count > 256) book.Clear();
                t = new Track { Base = current };
                book[zdo.m_uid] = t;
            }
            // Every recorded send adds one item and restarts the two-second timer.
            t.Sent++;
            t.At = Time.time;
        }

        /// <summary>Slots of a cooking station that are filled in its data.</summary>
        private static int UsedSlots(CookingStation s, ZDO z) { return s.m_slots.Length - FreeSlots(s, z); }

        /// <summary>
        /// Refuses when the synced amount plus items in flight reach the cap: maxOre 10, 8 queued
        /// and 2 in flight give 10, which is not below 10, so the add is refused. A cap of zero or
        /// less never refuses.
        /// </summary>
        private static bool Full(Humanoid user, int have, int inFlight, int cap)
        {
            if (cap <= 0 || have + inFlight < cap) return false;
            if (user != null) user.Message(MessageHud.MessageType.Center, "$msg_itsfull", 0, null);
            c_refused++;
            return true;
        }

        [HarmonyPatch(typeof(Smelter), "OnAddOre"), HarmonyPrefix]
        private static bool OreAdd(Smelter __instance, Humanoid user, ref bool __result)
        {
            // Returning true lets Smelter.OnAddOre run as usual; returning false skips it and
            // hands back __result instead.
            if (!On) return true;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid()) return true;
            ZDO zdo = nv.GetZDO();
            int now = zdo.GetInt(ZDOVars.s_queued, 0);
            // On the owner this is always 0, because only the non-owner postfixes call Sent, so
            // the owner keeps the game's own check.
            int inFlight = InFlight(zdo, true, now);
            if (inFlight == 0) return true;
            // False tells the caller nothing was added, so the item stays in the player's
            // inventory.
            if (Full(user, now, inFlight, __instance.m_maxOre)) { __result = false; return false; }
            return true;
        }

        [HarmonyPatch(typeof(Smelter), "OnAddOre"), HarmonyPostfix]
        private static void OreAdded(Smelter __instance, bool __result)
        {
            // Records a send only on a successful add by a non-owner; the owner changes the ZDO
            // itself, so its data is never behind. The queued count is read after the call, so it
            // serves as the Base the next add compares against.
            if (__result && On && View(__instance) != null && View(__instance).IsValid() && !View(__instance).IsOwner())
                Sent(View(__instance).GetZDO(), true, View(__instance).GetZDO().GetInt(ZDOVars.s_queued, 0));
        }

        [HarmonyPatch(typeof(Smelter), "OnAddFuel"), HarmonyPrefix]
        private static bool SmelterFuelAdd(Smelter __instance, Humanoid user, ref bool __result)
        {
            if (!On) return true;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid()) return true;
            ZDO zdo = nv.GetZDO();
            float was = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            int inFlight = InFlight(zdo, false, was);
            if (inFlight == 0) return true;
            // Fuel is a float and is rounded up, so 9.2 in a smelter with maxFuel 10 counts as 10
            // and one item in flight gives 11, which is refused.
            if (Full(user, Mathf.CeilToInt(was), inFlight, __instance.m_maxFuel)) { __result = false; return false; }
            return true;
        }

        [HarmonyPatch(typeof(Smelter), "OnAddFuel"), HarmonyPostfix]
        private static void SmelterFuelAdded(Smelter __instance, bool __result)
        {
            if (__result && On && View(__instance) != null && View(__instance).IsValid() && !View(__instance).IsOwner())
                Sent(View(__instance).GetZDO(), false, View(__instance).GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
        }

        /// <summary>
        /// Cooking station fuel follows the same steps as smelter fuel, with its own maxFuel.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch"), HarmonyPrefix]
        private static bool CookFuelAdd(CookingStation __instance, Humanoid user, ref bool __result)
        {
            if (!On) return true;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid()) return true;
            ZDO zdo = nv.GetZDO();
            float was = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            int inFlight = InFlight(zdo, false, was);
            if (inFlight == 0) return true;
            if (Full(user, Mathf.CeilToInt(was), inFlight, __instance.m_maxFuel)) { __result = false; return false; }
            return true;
        }

        [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch"), HarmonyPostfix]
        private static void CookFuelAdded(CookingStation __instance, bool __result)
        {
            if (__result && On && View(__instance) != null && View(__instance).IsValid() && !View(__instance).IsOwner())
                Sent(View(__instance).GetZDO(), false, View(__instance).GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
        }

        [HarmonyPatch(typeof(Smelter), "RPC_AddFuel"), HarmonyPrefix]
        private static bool SmelterFuelRpc(Smelter __instance)
        {
            if (!On) return true;
            ZNetView nv = View(__instance);
            // Runs on the owner only, where the fuel value is authoritative; a station with no
            // fuel cap is left to the game.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || __instance.m_maxFuel <= 0) return true;
            float fuel = nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            if (Verify.Value && fuel > __instance.m_maxFuel) c_over++;
            // Below the cap the game's RPC adds the fuel; at or above it the RPC is skipped and
            // the item that the sender already spent is spawned back instead.
            if (fuel < __instance.m_maxFuel) return true;
            // The refund appears at the output point when the smelter has one, otherwise at the
            // smelter itself.
            Refund(__instance.m_fuelItem != null ? __instance.m_fuelItem.gameObject : null,
                   __instance.m_outputPoint != null ? __instance.m_outputPoint : __instance.transform, __instance.name, "fuel");
            return false;
        }

        [HarmonyPatch(typeof(CookingStation), "RPC_AddFuel"), HarmonyPrefix]
        private static bool CookFuelRpc(CookingStation __instance)
        {
            if (!On) return true;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || __instance.m_maxFuel <= 0) return true;
            float fuel = nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            if (Verify.Value && fuel > __instance.m_maxFuel) c_over++;
            if (fuel < __instance.m_maxFuel) return true;
            Refund(__instance.m_fuelItem != null ? __instance.m_fuelItem.gameObject : null, __instance.transform, __instance.name, "fuel");
            return false;
        }

        /// <summary>
        /// Unlike the smelter RPC this prefix returns void, so the game's RPC_AddFuel always runs
        /// after it; here the prefix only adds a dropped fuel item when the rounded-up fuel is
        /// already at the cap.
        /// </summary>
        [HarmonyPatch(typeof(Fireplace), "RPC_AddFuel"), HarmonyPrefix]
        private static void FireFuelRpc(Fireplace __instance)
        {
            if (!On) return;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || __instance.m_infiniteFuel) return;
            if (Mathf.CeilToInt(nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f)) >= __instance.m_maxFuel)
                Refund(__instance.m_fuelItem != null ? __instance.m_fuelItem.gameObject : null, __instance.transform, __instance.name, "fuel");
        }

        [HarmonyPatch(typeof(CookingStation), "CookItem"), HarmonyPrefix]
        private static bool CookFoodAdd(CookingStation __instance, Humanoid user, ref bool __result)
        {
            if (!On) return true;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid()) return true;
            ZDO zdo = nv.GetZDO();
            // Food uses filled slots as its counted value, so each dish that shows up in a slot
            // removes one item from the in-flight count.
            int inFlight = InFlight(zdo, true, UsedSlots(__instance, zdo));
            if (inFlight == 0) return true;
            // With 3 slots, 1 of them free and 1 dish still on its way, 1 - 1 = 0, so the add is
            // refused.
            if (FreeSlots(__instance, zdo) - inFlight <= 0)
            {
                if (user != null) user.Message(MessageHud.MessageType.Center, "$msg_nocookroom", 0, null);
                c_refused++;
                __result = false;
                return false; // what is already free minus the items still on their way, so a room nearly full reads as full
            }
            return true;
        }

        [HarmonyPatch(typeof(CookingStation), "CookItem"), HarmonyPostfix]
        private static void CookFoodAdded(CookingStation __instance, bool __result)
        {
            ZNetView nv = View(__instance);
            // The network view is read once here and reused, unlike the fuel postfixes that look
            // it up again for each check.
            if (__result && On && nv != null && nv.IsValid() && !nv.IsOwner())
                Sent(nv.GetZDO(), true, UsedSlots(__instance, nv.GetZDO()));
        }

        [HarmonyPatch(typeof(CookingStation), "RPC_AddItem"), HarmonyPrefix]
        private static void CookFoodRpc(CookingStation __instance, string itemName)
        {
            if (!On) return;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // A free slot means the game's RPC has room; otherwise the named item is spawned back
            // at the spawn point or the station, and the game's RPC still runs, since this prefix
            // cannot skip it.
            if (FreeSlots(__instance, nv.GetZDO()) > 0) return;
            Refund(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null,
                   __instance.m_spawnPoint != null ? __instance.m_spawnPoint : __instance.transform, __instance.name, itemName);
        }

        [HarmonyPatch(typeof(Fermenter), "RPC_AddItem"), HarmonyPrefix]
        private static void FermentRpc(Fermenter __instance, int nameHash)
        {
            if (!On) return;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // Any non-zero content counts as full, as the fermenter holds one item; the game's RPC
            // still runs after the refund.
            if (nv.GetZDO().GetInt(ZDOVars.s_content, 0) == 0) return;
            Refund(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(nameHash) : null,
                   __instance.m_outputPoint != null ? __instance.m_outputPoint : __instance.transform, __instance.name, "item");
        }

        [HarmonyPatch(typeof(ShieldGenerator), "RPC_AddFuel"), HarmonyPrefix]
        private static bool ShieldFuelRpc(ShieldGenerator __instance)
        {
            if (!On) return true;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || __instance.m_maxFuel <= 0) return true;
            // Reads fuel with the generator's default fuel as fallback, the same default the
            // client-side prefix uses, so both sides start from one value.
            float fuel = nv.GetZDO().GetFloat(ZDOVars.s_fuel, __instance.m_defaultFuel);
            if (Verify.Value && fuel > __instance.m_maxFuel) c_over++;
            // Accepts only while one whole piece still fits: maxFuel 10 accepts at 9 and refunds
            // at 9.5.
            if (fuel <= __instance.m_maxFuel - 1) return true;
            // The first listed fuel item is what gets spawned back, whichever fuel the sender
            // used.
            ItemDrop d = __instance.m_fuelItems != null && __instance.m_fuelItems.Count > 0 ? __instance.m_fuelItems[0] : null;
            Refund(d != null ? d.gameObject : null, __instance.transform, __instance.name, "fuel");
            return false;
        }

        [HarmonyPatch(typeof(Turret), "RPC_AddAmmo"), HarmonyPrefix]
        private static bool TurretAmmoRpc(Turret __instance, string name)
        {
            if (!On) return true;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || __instance.m_maxAmmo <= 0) return true;
            ZDO zdo = nv.GetZDO();
            int have = zdo.GetInt(ZDOVars.s_ammo, 0);
            if (Verify.Value && have > __instance.m_maxAmmo) c_over++;
            // Ammo of a different type than the one already loaded is also given back, along with
            // any ammo past the cap; an empty turret takes any type.
            bool wrongType = have > 0 && zdo.GetString(ZDOVars.s_ammoType, "") != name;
            if (have < __instance.m_maxAmmo && !wrongType) return true;
            Refund(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null,
                   __instance.transform, __instance.name, wrongType ? name + " (other ammo loaded)" : name);
            return false;
        }

        /// <summary>
        /// Total count of every stack in the user's inventory, 0 with no user or inventory; the
        /// fireplace and turret patches compare it before and after to see whether an item really
        /// left.
        /// </summary>
        private static int Stacks(Humanoid user)
        {
            Inventory inv = user != null ? user.GetInventory() : null;
            if (inv == null) return 0;
            int n = 0;
            foreach (ItemDrop.ItemData d in inv.GetAllItems()) n += d.m_stack;
            return n;
        }

        /// <summary>Whether this use of the fireplace adds fuel to it: a refillable fire that takes a fuel item, either through the use key or by using its own fuel item on it.</summary>
        private static bool FireAdding(Fireplace s, Humanoid user, bool viaInteract, bool hold, bool alt, ItemDrop.ItemData item, ZDO z)
        {
            if (!s.m_canRefill || s.m_infiniteFuel || s.m_fuelItem == null) return false;
            // Through the use key the code treats the press as adding when the fire cannot be
            // turned off, when the key is held, when the alternate use is active, or when the fire
            // is empty; a plain press on a burning fire that can be turned off is treated as not
            // adding.
            if (viaInteract) return !s.m_canTurnOff || hold || alt || z.GetFloat(ZDOVars.s_fuel, 0f) <= 0f;
            return item != null && item.m_shared.m_name == s.m_fuelItem.m_itemData.m_shared.m_name;
        }

        private static bool FireRefuse(Fireplace s, Humanoid user, ZDO z)
        {
            float was = z.GetFloat(ZDOVars.s_fuel, 0f);
            int inFlight = InFlight(z, false, was);
            // Same rule as Full with rounded-up fuel, but it shows the can't-add-more message with
            // the fuel item's name.
            if (inFlight == 0 || Mathf.CeilToInt(was) + inFlight < s.m_maxFuel) return false;
            if (user != null) user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_cantaddmore", s.m_fuelItem.m_itemData.m_shared.m_name));
            c_refused++;
            return true;
        }

        [HarmonyPatch(typeof(Fireplace), "Interact"), HarmonyPrefix]
        private static bool FireInteract(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result, out int __state)
        {
            // -1 tells the postfix that nothing was measured, so it records no send.
            __state = -1;
            if (!On) return true;
            ZNetView nv = View(__instance);
            // Only non-owners are checked here; the owner's adds go straight into its data and are
            // guarded by the RPC prefix.
            if (nv == null || !nv.IsValid() || nv.IsOwner()) return true;
            ZDO z = nv.GetZDO();
            if (!FireAdding(__instance, user, true, hold, alt, null, z)) return true;
            if (FireRefuse(__instance, user, z)) { __result = false; return false; }
            // The inventory total is kept as __state for the postfix, since a drop in it is the
            // only evidence this code uses that a fuel item was sent.
            __state = Stacks(user);
            return true;
        }

        [HarmonyPatch(typeof(Fireplace), "UseItem"), HarmonyPrefix]
        private static bool FireUseItem(Fireplace __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result, out int __state)
        {
            __state = -1;
            if (!On) return true;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid() || nv.IsOwner()) return true;
            ZDO z = nv.GetZDO();
            if (!FireAdding(__instance, user, false, false, false, item, z)) return true;
            // On refusal UseItem reports true, so the item use counts as handled though no fuel
            // moves, while Interact reports false.
            if (FireRefuse(__instance, user, z)) { __result = true; return false; }
            __state = Stacks(user);
            return true;
        }

        [HarmonyPatch(typeof(Fireplace), "Interact"), HarmonyPostfix]
        private static void FireInteracted(Fireplace __instance, Humanoid user, int __state) { FireSent(__instance, user, __state); }

        [HarmonyPatch(typeof(Fireplace), "UseItem"), HarmonyPostfix]
        private static void FireUsed(Fireplace __instance, Humanoid user, int __state) { FireSent(__instance, user, __state); }

        private static void FireSent(Fireplace s, Humanoid user, int before)
        {
            // A send is recorded only when the prefix measured the inventory and it has shrunk
            // since; the return value of Interact or UseItem is not consulted.
            if (before < 0 || Stacks(user) >= before) return;
            ZNetView nv = View(s);
            if (nv == null || !nv.IsValid() || nv.IsOwner()) return;
            Sent(nv.GetZDO(), false, nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
        }

        [HarmonyPatch(typeof(Fermenter), "AddItem"), HarmonyPrefix]
        private static bool FermentAdd(Fermenter __instance, Humanoid user, ref bool __result)
        {
            if (!On) return true;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid() || nv.IsOwner()) return true;
            ZDO zdo = nv.GetZDO();
            // Fermenter content counts as 0 or 1, and the cap passed to Full is 1, so one item in
            // flight refuses a second add to an empty fermenter.
            int have = zdo.GetInt(ZDOVars.s_content, 0) != 0 ? 1 : 0;
            int inFlight = InFlight(zdo, true, have);
            if (inFlight == 0) return true;
            if (Full(user, have, inFlight, 1)) { __result = false; return false; }
            return true;
        }

        [HarmonyPatch(typeof(Fermenter), "AddItem"), HarmonyPostfix]
        private static void FermentAdded(Fermenter __instance, bool __result)
        {
            if (!__result || !On) return;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid() || nv.IsOwner()) return;
            Sent(nv.GetZDO(), true, nv.GetZDO().GetInt(ZDOVars.s_content, 0) != 0 ? 1 : 0);
        }

        [HarmonyPatch(typeof(ShieldGenerator), "OnAddFuel"), HarmonyPrefix]
        private static bool ShieldFuelAdd(ShieldGenerator __instance, Humanoid user, ref bool __result)
        {
            if (!On) return true;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid() || nv.IsOwner() || __instance.m_maxFuel <= 0) return true;
            ZDO zdo = nv.GetZDO();
            float was = zdo.GetFloat(ZDOVars.s_fuel, __instance.m_defaultFuel);
            int inFlight = InFlight(zdo, false, was);
            // Allowed while the current fuel plus the pieces in flight stays within maxFuel - 1;
            // maxFuel 10, 8.5 fuel and 1 in flight give 9.5, which is over 9, so this add is
            // refused.
            if (inFlight == 0 || was + inFlight <= __instance.m_maxFuel - 1) return true;
            if (user != null) user.Message(MessageHud.MessageType.Center, "$msg_itsfull", 0, null);
            c_refused++;
            __result = false; // plus what is already on its way, so quick fuel pieces stop at the one that fills it
            return false;
        }

        [HarmonyPatch(typeof(ShieldGenerator), "OnAddFuel"), HarmonyPostfix]
        private static void ShieldFuelAdded(ShieldGenerator __instance, bool __result)
        {
            if (!__result || !On) return;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid() || nv.IsOwner()) return;
            Sent(nv.GetZDO(), false, nv.GetZDO().GetFloat(ZDOVars.s_fuel, __instance.m_defaultFuel));
        }

        [HarmonyPatch(typeof(Turret), "UseItem"), HarmonyPrefix]
        private static bool TurretAmmoAdd(Turret __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result, out int __state)
        {
            __state = -1;
            if (!On) return true;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid() || nv.IsOwner() || __instance.m_maxAmmo <= 0) return true;
            // Items that match a configured trophy target pass through untouched and are never
            // counted as ammo.
            if (item != null && __instance.m_configTargets != null)
                foreach (Turret.TrophyTarget tt in __instance.m_configTargets)
                    if (tt.m_item != null && tt.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return true; // a trophy that sets the target, not ammo
            ZDO zdo = nv.GetZDO();
            int have = zdo.GetInt(ZDOVars.s_ammo, 0);
            int inFlight = InFlight(zdo, true, have);
            // When nothing is in flight the game's own check decides, and the inventory is still
            // measured so that the first shot of ammo gets recorded.
            if (inFlight > 0 && Full(user, have, inFlight, __instance.m_maxAmmo)) { __result = false; return false; }
            __state = Stacks(user);
            return true;
        }

        [HarmonyPatch(typeof(Turret), "UseItem"), HarmonyPostfix]
        private static void TurretAmmoAdded(Turret __instance, Humanoid user, bool __result, int __state)
        {
            // Requires both a true result and a smaller inventory, so a use that returned true
            // without taking anything records no send.
            if (!__result || __state < 0 || Stacks(user) >= __state) return;
            ZNetView nv = View(__instance);
            if (nv == null || !nv.IsValid() || nv.IsOwner()) return;
            Sent(nv.GetZDO(), true, nv.GetZDO().GetInt(ZDOVars.s_ammo, 0));
        }

        /// <summary>
        /// Spawns one copy of the prefab half a unit above the given transform, facing the same
        /// way; every refund spawns a single item, whatever was sent.
        /// </summary>
        internal static void Refund(GameObject prefab, Transform at, string station, string what)
        {
            if (prefab == null || at == null) return; // nothing to make back, and nowhere to put it
            Object.Instantiate(prefab, at.position + Vector3.up * 0.5f, at.rotation);
            c_refunded++;
            string key = station + ":" + what;
            // Logs each station and item pair once at info level, and stops adding new pairs after
            // 64 so the set and the log stay bounded.
            if (s_said.Count < 64 && s_said.Add(key))
                Plugin.Log.LogInfo("[OblaLin] [Overfill] " + station + " was full; the extra " + what + " was given back at the station");
            // With Verify on, every refund also logs its position and the three running counters.
            if (Verify.Value) Plugin.Log.LogDebug(string.Format("[OblaLin] [Overfill] refund: {0} at {1} ({2:F0}); refused before sending {3}, given back {4}, seen over cap {5}", what, station, at.position, c_refused, c_refunded, c_over));
        }

        /// <summary>
        /// Both books are emptied when the scene shuts down, so no in-flight count recorded in one
        /// session is carried into the next.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Shutdown"), HarmonyPostfix]
        private static void Unload() { s_ore.Clear(); s_fuel.Clear(); }

        /// <summary>
        /// Keyed by the station ZDO's id and kept for stations that are not owned locally; entries
        /// go when caught up, after two seconds, above 256 entries, or at scene shutdown.
        /// </summary>
        private static readonly Dictionary<ZDOID, Track> s_ore = new Dictionary<ZDOID, Track>();
        private static readonly Dictionary<ZDOID, Track> s_fuel = new Dictionary<ZDOID, Track>();
        /// <summary>
        /// Station and item keys already logged at info level.
        /// </summary>
        private static readonly HashSet<string> s_said = new HashSet<string>();

        /// <summary>The station's value when this client first sent items for it, how many it has sent since, and when it last sent one. Ore and fuel are kept in separate books.</summary>
        private sealed class Track { public float Base; public int Sent; public float At; }
    }
}
