/*
 * Caps two static lookup tables inside AzuExtendedPlayerInventory's vanity code by clearing each
 * one just before the method that fills it runs. Start hands Check and a setter for s_armed to
 * OtherModFixes.Run. Check finds both fill methods and their _byShared dictionaries by reflection,
 * and returns null only when all four match. Prepare lets Harmony patch only when armed, and the
 * one Prefix serves both targets, choosing the table by which original method is running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes;

// With AzuExtendedPlayerInventory installed its vanity code keeps static
// dictionaries keyed by SharedData that never forget an entry.
// CustomSlotVanity.ForItem and WeaponVanity.GetOrAdd fill them; before either
// runs, the matching dictionary is emptied once it passes 2,048 entries and
// the vanity code works out again what it needs.
[HarmonyPatch]
internal static class AzuEpiVanityCacheCap
{
    internal const string Name    = "AzuEPI vanity item lists capped";
    private const string AzuGuid  = "Azumatt.AzuExtendedPlayerInventory";
    private const string VppKey   = "AzuExtendedPlayerInventory"
        + ": keep the vanity item lists from growing";
    private const string Ns       = "AzuEPI.Game.Panels.Vanity.";
    /// <summary>
    /// The test in Prefix is Count &gt; MaxEntries, so a table is cleared only once it holds 2,049
    /// entries or more.
    /// </summary>
    private const int    MaxEntries = 2048;

    internal static ConfigEntry<bool> On;

    private static bool s_armed;
    private static MethodInfo s_forItem, s_getOrAdd;
    /// <summary>
    /// References to the mod's own dictionary objects, read once in Check. They are typed as
    /// non-generic IDictionary because the value types belong to the mod, and Prefix clears these
    /// exact objects.
    /// </summary>
    private static IDictionary s_custom, s_weapon;

    internal static void Bind(ConfigFile c)
    {
        On = c.Bind("Performance", "AzuEPI Vanity Item Lists Stay Small", true,
            "With AzuExtendedPlayerInventory installed: its vanity code remembers " +
            "every item type it looks at, and with chest / auto-store mods that " +
            "list grows by thousands while you play. Empty it once it passes " +
            "2048 entries; anything still needed is worked out again. Stands down " +
            "when ValPerfPatcher does the same. Takes effect at game start.");
    }

    internal static void Start(Harmony h)
        => OtherModFixes.Run(h, Name, On, AzuGuid, VppKey,
                             Check, r => s_armed = r, typeof(AzuEpiVanityCacheCap));

    /// <summary>
    /// Returns null when everything matches, or a message saying what differs. If a type is
    /// missing, its method and table also end up null, and the combined test below fails.
    /// </summary>
    private static string Check()
    {
        Type custom = OtherModFixes.ModType(AzuGuid, Ns + "CustomSlotVanity");
        Type weapon = OtherModFixes.ModType(AzuGuid, Ns + "WeaponVanity");
#pragma warning disable HPar0050
        // Parameter types are given exactly, so an overload with other parameters is never picked.
        s_forItem  = custom == null ? null
            : AccessTools.DeclaredMethod(custom, "ForItem",
                new[] { typeof(ItemDrop.ItemData) });
        s_getOrAdd = weapon == null ? null
            : AccessTools.DeclaredMethod(weapon, "GetOrAdd",
                new[] { typeof(ItemDrop.ItemData.SharedData) });
#pragma warning restore HPar0050
        s_custom   = BySharedTable(custom);
        s_weapon   = BySharedTable(weapon);
        if (s_forItem == null || !s_forItem.IsStatic
            || s_getOrAdd == null || !s_getOrAdd.IsStatic
            || s_custom == null || s_weapon == null)
            return "AzuExtendedPlayerInventory's vanity lookups changed (expected static " +
                "CustomSlotVanity.ForItem(ItemData), WeaponVanity.GetOrAdd(SharedData) " +
                "and a static Dictionary<SharedData, ...> _byShared in each, as in 2.6.6)";
        return null;
    }

    // The class's static _byShared dictionary, if it is keyed by SharedData.
    private static IDictionary BySharedTable(Type t)
    {
        FieldInfo f = t == null ? null : AccessTools.DeclaredField(t, "_byShared");
        if (f == null || !f.IsStatic) return null;
        Type ft = f.FieldType;
        // Only a Dictionary whose key type is SharedData passes; any other field type makes Check
        // fail.
        if (!ft.IsGenericType
            || ft.GetGenericTypeDefinition() != typeof(Dictionary<,>)
            || ft.GetGenericArguments()[0] != typeof(ItemDrop.ItemData.SharedData))
            return null;
        // Dictionary<,> implements non-generic IDictionary, so the cast works whatever the value
        // type is. A null field value yields null and makes Check fail.
        return f.GetValue(null) as IDictionary;
    }

    /// <summary>
    /// Harmony skips this patch class when this returns false, so nothing is patched unless Check
    /// succeeded.
    /// </summary>
    private static bool Prepare() => s_armed;

#pragma warning disable HPar0050
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return s_forItem;
        yield return s_getOrAdd;
    }
#pragma warning restore HPar0050

    private static void Prefix(MethodBase __originalMethod)
    {
        // GetOrAdd is the only other target, so any call that is not ForItem maps to the weapon
        // table.
        IDictionary dict = __originalMethod == s_forItem ? s_custom : s_weapon;
        // Example: at 2,049 entries the next ForItem call empties the custom-slot table and then
        // runs against the empty table. At 2,048 entries nothing happens.
        if (dict.Count > MaxEntries) dict.Clear();
    }
}
