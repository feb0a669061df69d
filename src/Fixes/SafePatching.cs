/*
 * Applies the plugin's Harmony patch classes one class at a time, so a class that fails is rolled
 * back and logged while the rest stay active. PatchEachClass lists the assembly's types and
 * patches them through StartupPatchBatch when that is enabled and succeeds, or else one by one
 * through PatchOne. Failures go through Fail, which records a reason per type and removes any
 * patches that type had already applied. ApplyGroups then uses those recorded reasons to remove
 * the rest of a failed feature group when all-or-nothing is on. The counters and lists here are
 * static and only grow during patching.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;

namespace OblaLin.Fixes;

internal static class SafePatching
{
    internal static int ClassesPatched;
    internal static int MethodsPatched;
    internal static ConfigEntry<bool> GroupsAllOrNothing;
    internal static readonly List<string> Failed = new List<string>();
    private static readonly Dictionary<Type, string> s_failReasons = new Dictionary<Type, string>();
    internal static readonly List<string> DisabledGroups = new List<string>();

    internal static void Bind(ConfigFile config)
    {
        GroupsAllOrNothing = config.Bind("Debugging", "All-Or-Nothing Feature Patch Groups", true, "When one part of a multi-part fix cannot patch the game (for example after a game update), the fix's other parts are removed too, so it never runs half-way; one Warning line names the fix and why. Off: only the failing part is removed, the rest stay. Takes effect at game start.");
    }

    internal static void PatchEachClass(Harmony harmony, Assembly assembly)
    {
        var watch = Stopwatch.StartNew();
        Type[] types;
        try
        {
            // If the type list cannot be built, the whole assembly is patched in one call with no
            // per-class failure handling. The early return also skips the group check and the
            // audit below.
            types = AccessTools.GetTypesFromAssembly(assembly);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[OblaLin] could not list the fix classes, patching everything at once instead: " + e.Message);
            harmony.PatchAll(assembly);
            return;
        }
        // Batching is tried only when its setting is on. If TryPatch returns false, every non-null
        // type is patched one by one below.
        var batched = StartupPatchBatch.Enabled != null && StartupPatchBatch.Enabled.Value
            && StartupPatchBatch.TryPatch(harmony, types, t => PatchOne(harmony, t), (t, e) => Fail(harmony, t, e));
        if (!batched)
        {
            foreach (var type in types)
            {
                if (type != null)
                    PatchOne(harmony, type);
            }
        }
        // Groups are checked only after all classes are patched, because a member that patched
        // fine may have to be removed when another member of its group failed.
        try
        {
            ApplyGroups(harmony, types);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[OblaLin] feature group check skipped: " + e.GetType().Name + ": " + e.Message);
        }
        try
        {
            PatchAudit.Start(harmony.Id);
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("[OblaLin] [PatchAudit] not started: " + e.Message);
        }
        watch.Stop();
        if (Failed.Count == 0)
        {
            Plugin.Log.LogInfo(string.Format("[OblaLin] patched {0} fix class(es), {1} game method(s), none failed ({2} ms)", ClassesPatched, MethodsPatched, watch.ElapsedMilliseconds));
            return;
        }
        Plugin.Log.LogWarning(string.Format("[OblaLin] patched {0} fix class(es), {1} game method(s); {2} fix class(es) could not apply and are off this session, the rest work: {3}", ClassesPatched, MethodsPatched, Failed.Count, string.Join(", ", Failed)));
    }

    private static void PatchOne(Harmony harmony, Type type)
    {
        // A class without a Harmony attribute of its own is no fix class: a hub calls its Prefix
        // or Postfix, which Harmony's class processor would otherwise take for a patch.
        if (!type.IsDefined(typeof(HarmonyAttribute), false))
            return;
        PatchClassProcessor processor;
        try
        {
            processor = harmony.CreateClassProcessor(type);
        }
        catch (Exception e)
        {
            Fail(harmony, type, e);
            return;
        }
        try
        {
            // A class that patched no methods is not counted.
            var patched = processor.Patch();
            if (patched != null && patched.Count > 0)
            {
                ClassesPatched++;
                MethodsPatched += patched.Count;
            }
        }
        catch (Exception e)
        {
            Fail(harmony, type, e);
        }
    }

    /// <summary>
    /// Lets code that patched methods some other way add them to the same totals; zero or negative
    /// counts add nothing.
    /// </summary>
    internal static void CountPlain(int methods)
    {
        if (methods > 0)
        {
            ClassesPatched++;
            MethodsPatched += methods;
        }
    }

    internal static void RollBackClass(Harmony harmony, Type type)
    {
        RollBack(harmony, type);
    }

    private static void Fail(Harmony harmony, Type type, Exception e)
    {
        var name = Name(type);
        Failed.Add(name);
        var removed = RollBack(harmony, type);
        // Walks down to the innermost exception, so the logged reason is the root cause and not an
        // outer wrapper.
        var inner = e;
        while (inner.InnerException != null)
            inner = inner.InnerException;
        // Keyed by type so that ApplyGroups can later tell which group members failed.
        s_failReasons[type] = name + ": " + inner.GetType().Name + ": " + inner.Message;
        Plugin.Log.LogWarning("[OblaLin] fix '" + name + "' could not patch the game and is off this session (" + inner.GetType().Name + ": " + inner.Message + ")" + (removed > 0 ? string.Format("; {0} part(s) it had already applied were removed again, so it never runs half-way", removed) : ""));
    }

    /// <summary>
    /// Removes every patch owned by this Harmony id whose patch method is declared directly in the
    /// given type, across all four patch kinds on every patched method, and returns how many it
    /// removed. The patched-method list is copied first, so unpatching during the loop does not
    /// touch the sequence being enumerated. An exception ends the walk and returns the count
    /// reached so far.
    /// </summary>
    private static int RollBack(Harmony harmony, Type type)
    {
        var removed = 0;
        try
        {
            foreach (var original in new List<MethodBase>(harmony.GetPatchedMethods()))
            {
                var info = Harmony.GetPatchInfo(original);
                if (info == null)
                    continue;
                removed += Undo(harmony, original, info.Prefixes, type);
                removed += Undo(harmony, original, info.Postfixes, type);
                removed += Undo(harmony, original, info.Transpilers, type);
                removed += Undo(harmony, original, info.Finalizers, type);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("[OblaLin] roll-back of '" + Name(type) + "' incomplete: " + e.Message);
        }
        return removed;
    }

    private static int Undo(Harmony harmony, MethodBase original, IEnumerable<Patch> patches, Type type)
    {
        if (patches == null)
            return 0;
        // Matches are collected first and unpatched afterwards, so the patch list is not
        // enumerated while it changes. Only an exact DeclaringType match counts, so classes nested
        // inside the type are not removed with it.
        var mine = new List<MethodInfo>();
        foreach (var patch in patches)
        {
            if (patch != null && patch.owner == harmony.Id && patch.PatchMethod != null && patch.PatchMethod.DeclaringType == type)
                mine.Add(patch.PatchMethod);
        }
        foreach (var method in mine)
        {
            harmony.Unpatch(original, method);
        }
        return mine.Count;
    }

    private static void ApplyGroups(Harmony harmony, Type[] types)
    {
        // Nothing to do when no class failed.
        if (s_failReasons.Count == 0)
            return;
        var groups = new Dictionary<string, List<Type>>();
        foreach (var type in types)
        {
            if (type == null)
                continue;
            // Grouping goes through FeatureGroupAttribute.Of, so a nested class counts toward its
            // outer class's group.
            var group = FeatureGroupAttribute.Of(type);
            if (group == null)
                continue;
            if (!groups.TryGetValue(group, out var members))
                groups[group] = members = new List<Type>();
            members.Add(type);
        }
        foreach (var group in groups)
        {
            string reason = null;
            Type failedType = null;
            foreach (var member in group.Value)
            {
                // Only the first failed member found is named in the logs; every failed member was
                // already rolled back by Fail.
                if (s_failReasons.TryGetValue(member, out reason))
                {
                    failedType = member;
                    break;
                }
            }
            if (reason == null)
                continue;
            // A null setting counts as on, so groups are all-or-nothing even before Bind.
            if (!(GroupsAllOrNothing == null || GroupsAllOrNothing.Value))
            {
                Plugin.Log.LogDebug("[OblaLin] feature group '" + group.Key + "' is partial (" + reason + "); All-Or-Nothing Feature Patch Groups is off, its other parts stay");
                continue;
            }
            var removed = 0;
            foreach (var member in group.Value)
            {
                // Failed members are skipped because Fail has already removed their patches; only
                // members that patched are rolled back here.
                if (!s_failReasons.ContainsKey(member))
                    removed += RollBack(harmony, member);
            }
            DisabledGroups.Add(group.Key);
            Plugin.Log.LogInfo(string.Format("[OblaLin] feature group '{0}' rolled back: part '{1}' failed to patch ({2}); {3} applied part(s) removed", group.Key, Name(failedType), reason, removed));
            Plugin.Log.LogWarning("[OblaLin] disabled: " + group.Key + ": " + reason + (removed > 0 ? string.Format(" ({0} other part(s) of this fix removed so it never runs half-way)", removed) : ""));
        }
    }

    /// <summary>
    /// Prefixes the names of the enclosing classes, so a class Inner nested in Outer gives
    /// "Outer.Inner".
    /// </summary>
    private static string Name(Type type)
    {
        var builder = new StringBuilder(type.Name);
        for (var outer = type.DeclaringType; outer != null; outer = outer.DeclaringType)
        {
            builder.Insert(0, outer.Name + ".");
        }
        return builder.ToString();
    }
}
