/*
 * Trims MultiUserChest's static map from Inventory to its record-block objects by prefixing two
 * methods. The prefix on the game's Game.Start empties the map, and the prefix on the mod's static
 * Get(Inventory) drops records with no blocked slot when the map is large. Check locates the mod's
 * members by reflection and builds s_trim over the mod's own dictionary. Prepare lets Harmony
 * patch only once that has succeeded. The record type is known only at runtime, so all trimming
 * goes through ITrimmer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace OblaLin.Fixes;

// MultiUserChest keeps a record of every inventory it has touched, for ever.
// When a world starts that record list is emptied, and while playing the
// records with no blocked slot are dropped (at most every 10 seconds) once
// there are more than 64. MUC builds a new record when it needs one.
[HarmonyPatch]
internal static class MultiUserChestBlockTrim
{
    internal const string Name    = "MultiUserChest slot records trimmed";
    private const string MucGuid  = "com.maxsch.valheim.MultiUserChest";
    private const string VppKey   = "MultiUserChest"
        + ": forget old inventories when a world starts";
    /// <summary>
    /// Trimming starts at 65 records, since Prefix returns while Count &lt;= TrimAbove.
    /// </summary>
    private const int    TrimAbove = 64;
    /// <summary>
    /// Measured against Time.unscaledTime, so game time scaling does not change the interval.
    /// </summary>
    private const float  TrimEverySeconds = 10f;

    internal static ConfigEntry<bool> On;

    // The record-block class is known only at runtime, so the trimming is
    // reached through this interface.
    private interface ITrimmer
    {
        int Count { get; }
        void Clear();
        void DropUnblocked();
    }

    // Made for the record-block class found at runtime.
    private sealed class Trimmer<TBlock> : ITrimmer where TBlock : class
    {
        /// <summary>
        /// This is the mod's own dictionary object as read in Check, so Clear and Remove change
        /// what MultiUserChest itself sees.
        /// </summary>
        private readonly Dictionary<Inventory, TBlock> _records;
        private readonly Func<TBlock, bool> _anyBlocked;
        /// <summary>
        /// Reused across calls so no new list is made per trim; it is emptied at the end so keys
        /// never carry over.
        /// </summary>
        private readonly List<Inventory> _drop = new List<Inventory>();

        public Trimmer(Dictionary<Inventory, TBlock> records,
                       Func<TBlock, bool> anyBlocked)
        {
            _records    = records;
            _anyBlocked = anyBlocked;
        }

        public int  Count => _records.Count;
        public void Clear() => _records.Clear();

        public void DropUnblocked()
        {
            // Keys are collected first and removed after the loop, because removing from a
            // Dictionary while enumerating it throws.
            foreach (KeyValuePair<Inventory, TBlock> r in _records)
                if (!_anyBlocked(r.Value)) _drop.Add(r.Key);
            for (int i = 0; i < _drop.Count; i++) _records.Remove(_drop[i]);
            _drop.Clear();
        }
    }

    internal static void Bind(ConfigFile c)
    {
        On = c.Bind("Performance", "MultiUserChest Forgets Unused Slot Records", true,
            "With MultiUserChest installed: it keeps a record of every chest and " +
            "inventory it has touched, for good. Empty that list when a world " +
            "starts, and while playing drop the records with nothing blocked once " +
            "there are more than 64 (the mod makes a new one when needed). Stands " +
            "down when ValPerfPatcher does the same. Takes effect at game start.");
    }

    internal static void Start(Harmony h)
        => OtherModFixes.Run(h, Name, On, MucGuid, VppKey,
                             Check, r => s_armed = r,
                             typeof(MultiUserChestBlockTrim));

    private static bool s_armed;
    private static MethodInfo s_get, s_gameStart;
    private static ITrimmer s_trim;
    private static float s_nextTrim;

    private static string Check()
    {
        Type block = OtherModFixes.ModType(MucGuid, "MultiUserChest.InventoryBlock");
        if (block == null) return "MultiUserChest.InventoryBlock is gone";
        FieldInfo all    = AccessTools.DeclaredField(block, "Inventories");
        s_get            = AccessTools.DeclaredMethod(block, "Get", new[] { typeof(Inventory) });
        s_gameStart      = AccessTools.DeclaredMethod(typeof(Game), "Start", Type.EmptyTypes);
        MethodInfo blocked = AccessTools.DeclaredMethod(block, "IsAnySlotBlocked", Type.EmptyTypes);
        // Built at runtime so the field's type can be compared exactly with Dictionary<Inventory,
        // block>.
        Type dict = typeof(Dictionary<,>).MakeGenericType(typeof(Inventory), block);
        // Requiring readonly keeps the dictionary read once below the same object for the whole
        // session. An instance IsAnySlotBlocked is required for the open delegate built further
        // down.
        if (all == null || !all.IsStatic || !all.IsInitOnly || all.FieldType != dict
            || s_get == null || !s_get.IsStatic || s_get.ReturnType != block
            || blocked == null || blocked.IsStatic
            || blocked.ReturnType != typeof(bool))
            return "MultiUserChest's slot blocking changed (expected static readonly " +
                "Dictionary<Inventory, InventoryBlock> Inventories (read once: " +
                "readonly = the same dictionary all session), static " +
                "Get(Inventory) and instance bool IsAnySlotBlocked(), as in 0.6.2)";
        if (s_gameStart == null) return "the game's Game.Start changed";
        object table = all.GetValue(null);
        if (table == null) return "MultiUserChest's record list is null";
        // a typed delegate and not MethodInfo.Invoke: "block" is known only at
        // runtime, so the generic's parameter is a Type value.
        Delegate anyBlocked = Delegate.CreateDelegate(
            typeof(Func<,>).MakeGenericType(block, typeof(bool)), null, blocked);
        // With a null target and an instance method, CreateDelegate yields an open delegate whose
        // single argument becomes the this of IsAnySlotBlocked. Trimmer<block> is then built from
        // the table and that delegate, matching its two-parameter constructor.
        s_trim = (ITrimmer)Activator.CreateInstance(
            typeof(Trimmer<>).MakeGenericType(block), table, anyBlocked);
        return null;
    }

    private static bool Prepare() => s_armed;

#pragma warning disable HPar0050
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return s_gameStart;
        yield return s_get;
    }
#pragma warning restore HPar0050

    private static void Prefix(MethodBase __originalMethod)
    {
        // Resetting s_nextTrim to 0 lets the first Get after a world start trim without waiting.
        if (__originalMethod == s_gameStart) { s_trim.Clear(); s_nextTrim = 0f; return; }
        // Example: with 70 records at unscaledTime 100, past s_nextTrim, the records with nothing
        // blocked are dropped and the next trim waits until 110. Records that still have a blocked
        // slot stay, so the count can remain above 64, and the timer keeps each Get from
        // rescanning the map. Because this runs before Get, Get works on the trimmed map.
        if (s_trim.Count <= TrimAbove || UnityEngine.Time.unscaledTime < s_nextTrim) return;
        s_nextTrim = UnityEngine.Time.unscaledTime + TrimEverySeconds;
        s_trim.DropUnblocked();
    }
}
