/*
 * Speeds up ZNetView.LoadFields in two layers. A transpiler replaces each
 * Type.GetFields(BindingFlags) call in that method with Fields, which keeps one FieldInfo[] per
 * type and compares its first lookups against fresh ones. A Harmony prefix that runs last can then
 * take over the whole body. It reads each component's saved fields from the ZDO using int hashes
 * worked out once per type in KeysFor, self-tests the first objects against string-key reads, and
 * stands down while another owner prefixes or transpiles the method. Both layers share the field
 * cache, the window counters that Report logs and resets, and off switches that last the session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Every object that carries saved settings gets m_nview.m_body.LoadFields() once as a
    /// scene piece comes alive. The vanilla body asks the component for its field list with
    /// Type.GetFields() each time, and each call builds a fresh FieldInfo[] (24 bytes of
    /// header + 8 per entry) that the garbage collector has to collect again within seconds.
    /// The field list of a type does not change, and the loop only reads it, so the first
    /// list for a type can be kept and handed back instead. Saved settings load exactly as
    /// before; the transpiler is aimed at ZNetView.LoadFields only.
    /// </summary>
    [HarmonyPatch]
    internal static class LoadFieldsCache
    {
        /// <summary>
        /// Number of cached-path lookups in Fields that are also compared with a fresh GetFields
        /// result; after s_checked reaches it, cached arrays are returned without comparison.
        /// </summary>
        private const int SelfCheckCount = 100;

        // A modded object type would add one dictionary entry. Vanilla has a
        // fixed set of field-carrying types; this only matters against that.
        private const int MaxTypes = 4096;

        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Each cached array is returned to every later caller for that type, so all of them are
        /// filled using the single flag set held in s_flags.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Flags the cache was filled with; they can only change while s_fields is empty.
        /// </summary>
        private static BindingFlags s_flags;
        /// <summary>
        /// Set when a self-check finds a cached list that differs from a fresh one; from then on
        /// Fields and the hashed prefix both fall back to vanilla lookups for the rest of the
        /// session.
        /// </summary>
        private static bool s_broken;
        private static bool s_saidOn;
        /// <summary>
        /// s_checked counts self-checks and is never reset; hits, misses and bytes saved cover only
        /// the current log window and are zeroed by Report.
        /// </summary>
        private static int s_checked;
        private static int s_hits;
        private static int s_misses;
        private static long s_bytesSaved;
        /// <summary>
        /// Realtime at which Report next logs; because it starts at zero, the first Report call
        /// only opens the window.
        /// </summary>
        private static float s_nextLog;
        private static bool s_liveHooked;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind(
                "Performance",
                "Cache Saved Field Lists Per Type",
                true,
                "Objects with saved settings look up their component's field list once per kind of component " +
                "instead of once per object (less garbage). Same fields, same order. " +
                "Takes effect at game start.");
        }

        /// <summary>
        /// Harmony calls Prepare before patching. Returning false when Bind has not run skips the
        /// class, so Fields never reads a null Enabled. The s_liveHooked guard adds the
        /// SettingChanged handler only once, even if Prepare runs again.
        /// </summary>
        private static bool Prepare()
        {
            if (Enabled != null && !s_liveHooked)
            {
                s_liveHooked = true;
                Enabled.SettingChanged += (_, __) =>
                {
                    // Both caches are dropped together because each TypeKeys holds a FieldInfo[]
                    // taken from s_fields.
                    s_fields.Clear();
                    s_keys.Clear();
                    Plugin.Log.LogInfo("[OblaLin] Cache Saved Field Lists Per Type now " + (Enabled.Value ? "ON" : "OFF") +
                        ", applied live: field list and key caches cleared; " +
                        (Enabled.Value ? "lookups cached again" : "every lookup is vanilla's GetFields"));
                };
            }
            return Enabled != null;
        }

        private static MethodBase TargetMethod()
        {
            // Only the parameterless LoadFields overload is patched.
            return AccessTools.Method(typeof(ZNetView), nameof(ZNetView.LoadFields), Type.EmptyTypes);
        }

        /// <summary>
        /// Each matching call is retargeted in place. The stack already holds the Type and then the
        /// BindingFlags, which is the argument order of the static Fields(Type, BindingFlags). Only
        /// the opcode and operand change, so labels on the instruction stay put.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getFields = AccessTools.Method(typeof(Type), nameof(Type.GetFields), new Type[] { typeof(BindingFlags) });
            MethodInfo ours = AccessTools.Method(typeof(LoadFieldsCache), nameof(Fields));

            int swapped = 0;
            foreach (CodeInstruction inst in instructions)
            {
                if (inst.Calls(getFields))
                {
                    // Call replaces Callvirt because Fields is static and has no receiver to
                    // dispatch on.
                    inst.opcode = OpCodes.Call;
                    inst.operand = ours;
                    swapped++;
                }
                yield return inst;
            }

            // With no match every instruction is yielded unchanged, so LoadFields keeps its
            // vanilla body.
            if (swapped == 0)
            {
                Plugin.Log.LogWarning("[OblaLin] Cache Saved Field Lists Per Type: " +
                    "no Type.GetFields call in ZNetView.LoadFields; vanilla stays");
            }
            else
            {
                Plugin.Log.LogInfo($"[OblaLin] Cache Saved Field Lists Per Type on ({swapped} lookup(s) in ZNetView.LoadFields)");
            }
        }

        /// <summary>
        /// Replaces Type.GetFields(flags) inside LoadFields and supplies the field list to KeysFor.
        /// It returns a fresh GetFields result when the feature is off, the cache is broken, the
        /// type is null, or the flags differ from the cached set. Otherwise it returns the cached
        /// array and counts a hit or a miss.
        /// </summary>
        internal static FieldInfo[] Fields(Type type, BindingFlags flags)
        {
            // Enabled.Value is read on every call, so switching the setting off changes behaviour
            // at once.
            if (!Enabled.Value)
            {
                return type.GetFields(flags);
            }
            // A null type goes straight to GetFields, so the call behaves exactly as the replaced
            // one would.
            if (s_broken || type == null)
            {
                return type.GetFields(flags);
            }
            // GetFields takes the flags at the call site, so a caller passing
            // different flags would want a different list. Both call sites pass the
            // same flags; anything else just asks the class itself.
            if (s_fields.Count > 0 && flags != s_flags)
            {
                return type.GetFields(flags);
            }
            // Reached only when the cache is empty or the flags match. Example: an empty cache
            // first asked with Instance|Public stores those flags, and a later call with
            // Instance|NonPublic then bypasses the cache.
            s_flags = flags;

            if (!s_fields.TryGetValue(type, out FieldInfo[] cached))
            {
                // At MaxTypes entries the table is emptied whole rather than trimmed, and it
                // refills from the next lookups.
                if (s_fields.Count >= MaxTypes)
                {
                    s_fields.Clear();
                }
                cached = type.GetFields(flags);
                s_fields[type] = cached;
                s_misses++;
            }
            else
            {
                s_hits++;
                // Counts the array a GetFields call would have allocated. For a type with 5 fields
                // on a 64-bit process, that is 24 + 8 * 5 = 64 bytes.
                s_bytesSaved += 24 + (long)IntPtr.Size * cached.Length;
            }

            // Until SelfCheckCount checks have run, each lookup, hit or miss, is compared with a
            // fresh one. On a mismatch this call returns the fresh list, and SameAsFresh has
            // already switched the cache off.
            if (s_checked < SelfCheckCount && !SameAsFresh(type, flags, cached))
            {
                return type.GetFields(flags);
            }

            // Report is also called by the hashed-key prefix; either caller can produce the
            // periodic log.
            Report();
            return cached;
        }

        /// <summary>
        /// FieldInfo entries are compared by equality in order, so the same fields in a different
        /// order also count as a mismatch.
        /// </summary>
        private static bool SameAsFresh(Type type, BindingFlags flags, FieldInfo[] cached)
        {
            s_checked++;
            FieldInfo[] fresh = type.GetFields(flags);
            bool same = fresh.Length == cached.Length;
            // The loop has no body. Its update step records the comparison at index i before
            // advancing, and the condition stops at the first false. With two arrays of 3, it
            // compares indices 0, 1 and 2 unless an earlier pair differs.
            for (int i = 0; same && i < fresh.Length; same = fresh[i] == cached[i], i++)
            {
            }

            if (!same)
            {
                // Clearing drops every cached array, and s_broken routes all later calls to plain
                // GetFields.
                s_broken = true;
                s_fields.Clear();
                Plugin.Log.LogWarning("[OblaLin] Cache Saved Field Lists Per Type: cached fields of " + type.Name +
                    " differ from a fresh lookup; the cache is off for this session (vanilla lookups)");
            }
            else if (s_checked == SelfCheckCount)
            {
                Plugin.Log.LogDebug("[OblaLin] Cache Saved Field Lists Per Type: self-check passed on " +
                    SelfCheckCount + " lookups (same fields, same order)");
            }
            return same;
        }

        /// <summary>
        /// Logs once when the first cached result is returned. After that it writes a debug summary
        /// of both caches at most every 30 seconds of real time, and resets the window counters
        /// whether or not it logged.
        /// </summary>
        private static void Report()
        {
            if (!s_saidOn)
            {
                s_saidOn = true;
                Plugin.Log.LogInfo("[OblaLin] Cache Saved Field Lists Per Type: first object with saved fields read from the cache");
            }

            float now = Time.realtimeSinceStartup;
            if (now < s_nextLog)
            {
                return;
            }
            // The first pass, with s_nextLog still zero, only opens the window. A summary also
            // needs debug logging on and some traffic in the window.
            if (s_nextLog > 0f && (s_hits + s_misses > 0 || s_keyObjects > 0) && FfLog.DebugOn)
            {
                Plugin.Log.LogDebug("[OblaLin] [FieldCache] last 30 s: " + (s_hits + s_misses) + " lookup(s), " +
                    $"{s_misses} new type(s) ({s_fields.Count} cached), about {s_bytesSaved / 1024} KB not allocated" +
                    (KeysOn
                        ? $"; hashed keys: {s_keyObjects} object(s), {s_keyComponents} component(s) checked, " +
                          $"{s_stringsSaved} key string(s) not built (~{s_stringBytesSaved / 1024} KB), {s_selfTested} self-tested" +
                          (s_keysBroken ? ", OFF after a self-test mismatch" : "") +
                          (s_keysForeign != null ? ", standing down (" + s_keysForeign + ")" : "")
                        : ""));
            }
            s_hits = s_misses = 0;
            s_bytesSaved = 0;
            s_keyObjects = s_keyComponents = 0;
            s_stringsSaved = s_stringBytesSaved = 0;
            s_nextLog = now + 30f;
        }

        // --- Optional: the saved-key text per type, not per object ---------------
        // LoadFields asks the ZDO for each saved field with a key built from the
        // component's type name and the field name, so every object builds fresh key
        // strings. The key text depends on nothing but the component's type, so the
        // stable int hashes are worked out once per type and the ZDO is read by hash.
        // Only int, float, bool, Vector3, string, GameObject and ItemDrop fields are
        // read. The self-test below checks the first objects against the game's own
        // string keys before the hashed path is trusted.

        internal static ConfigEntry<bool> HashedKeys;
        internal static ConfigEntry<bool> HashedKeysSelfTest;

        /// <summary>
        /// Number of objects reaching the self-test that are read both ways before the hashed path
        /// runs alone.
        /// </summary>
        private const int SelfTestObjects = 200;

        /// <summary>
        /// Per component type: the HasFields hash, the field list and one hash per field. It is
        /// cleared together with s_fields when the setting changes.
        /// </summary>
        private static readonly Dictionary<Type, TypeKeys> s_keys = new Dictionary<Type, TypeKeys>();
        /// <summary>
        /// Object-level flag, read before any component; if it is false, nothing is read for the
        /// object.
        /// </summary>
        private static readonly int s_hasFieldsHash = "HasFields".GetStableHashCode();
        /// <summary>
        /// One list reused for every object's components instead of a new array per object.
        /// </summary>
        private static readonly List<MonoBehaviour> s_components = new List<MonoBehaviour>();
        private static bool s_keysBroken;
        /// <summary>
        /// Other owners of prefixes or transpilers on LoadFields, comma-joined, or null when there
        /// are none; a non-null value keeps the hashed prefix out.
        /// </summary>
        private static string s_keysForeign;
        /// <summary>
        /// Starts below zero so the first check always queries Harmony.
        /// </summary>
        private static float s_nextForeignCheck = -1f;
        private static int s_keyObjects;
        private static int s_keyComponents;
        private static int s_selfTested;
        private static long s_stringsSaved;
        private static long s_stringBytesSaved;

        internal static void BindHashedKeys(ConfigFile c)
        {
            HashedKeys = c.Bind(
                "Performance",
                "Hashed Saved Field Keys",
                true,
                "Objects with saved settings read them with keys worked out once per kind of component, " +
                "instead of building the key text for every object (less garbage while objects load). " +
                "Same settings read and applied. Needs Cache Saved Field Lists Per Type.");
            // The self-test defaults to on and is flagged as advanced for the configuration
            // manager.
            HashedKeysSelfTest = c.Bind(
                "Performance",
                "Self-Test Hashed Saved Field Keys",
                true,
                new ConfigDescription(
                    "With Hashed Saved Field Keys on: the first " + SelfTestObjects + " objects with saved " +
                    "settings are also read the game's own way and compared; any difference turns the hashed " +
                    "keys off for the session.",
                    null,
                    new ConfigurationManagerAttributes { IsAdvanced = true }));
        }

        /// <summary>
        /// Hashed keys need both settings on and no self-test failure; the field cache's own
        /// s_broken flag is checked separately in the prefix.
        /// </summary>
        private static bool KeysOn => HashedKeys != null && HashedKeys.Value && Enabled != null && Enabled.Value && !s_keysBroken;

        /// <summary>The per-type key table, built once per type.</summary>
        private static TypeKeys KeysFor(Type t)
        {
            if (s_keys.TryGetValue(t, out TypeKeys keys))
            {
                return keys;
            }
            // Same whole-table reset at MaxTypes as s_fields.
            if (s_keys.Count >= MaxTypes)
            {
                s_keys.Clear();
            }
            string typeName = t.Name;
            // The field list is the cached one, the very FieldInfo[] the vanilla body loops over.
            FieldInfo[] fields = Fields(t, BindingFlags.Instance | BindingFlags.Public);
            // The HasFields key is "HasFields" followed directly by the type name, and each field
            // key is the type name, a dot and the field name. For example, a type named Door with
            // a field m_key gives "HasFieldsDoor" and "Door.m_key", each hashed with
            // GetStableHashCode.
            keys = new TypeKeys
            {
                HasFieldsHash = ("HasFields" + typeName).GetStableHashCode(),
                Fields = fields,
                FieldHashes = new int[fields.Length],
                NameLength = typeName.Length,
            };
            // FieldHashes[i] belongs to Fields[i]; Apply and SelfTest both rely on this shared
            // index.
            for (int i = 0; i < fields.Length; i++)
            {
                keys.FieldHashes[i] = (typeName + "." + fields[i].Name).GetStableHashCode();
            }
            s_keys[t] = keys;
            return keys;
        }

        /// <summary>
        /// Collects prefixes and transpilers on LoadFields whose owner is not this plugin;
        /// postfixes and finalizers are not counted. Harmony is queried at most once every 60
        /// seconds of real time, and the last result answers in between.
        /// </summary>
        private static bool ForeignOwnsLoadFields()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_nextForeignCheck)
            {
                return s_keysForeign != null;
            }
            s_nextForeignCheck = now + 60f;

            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNetView), nameof(ZNetView.LoadFields), Type.EmptyTypes));
            string foreign = null;
            if (patches != null)
            {
                foreach (Patch p in patches.Prefixes)
                {
                    if (p.owner != Plugin.PluginGuid)
                    {
                        foreign = foreign == null ? p.owner : foreign + ", " + p.owner;
                    }
                }
                foreach (Patch p in patches.Transpilers)
                {
                    if (p.owner != Plugin.PluginGuid)
                    {
                        foreign = foreign == null ? p.owner : foreign + ", " + p.owner;
                    }
                }
            }
            // Logs only when the set of other owners changes, not on every check.
            if (foreign != s_keysForeign)
            {
                Plugin.Log.LogDebug(foreign != null
                    ? "[OblaLin] Hashed Saved Field Keys stands down: ZNetView.LoadFields is also patched by " + foreign +
                      " (vanilla body runs, field lists still cached)"
                    : "[OblaLin] Hashed Saved Field Keys active: no other prefix / transpiler on ZNetView.LoadFields");
            }
            s_keysForeign = foreign;
            return foreign != null;
        }

        /// <summary>
        /// Runs after other prefixes. When it takes over it returns false, so the hashed reads
        /// replace the vanilla body. It returns true, letting vanilla run, when hashed keys are
        /// off, the field cache is broken, another owner patches LoadFields, there is no ZDO, the
        /// self-test fails, or anything throws.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(ZNetView __instance, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                // Someone ahead of us skipped the vanilla body too: same outcome as
                // vanilla, stand down entirely.
                return false;
            }
            if (!KeysOn || __instance == null || s_broken || ForeignOwnsLoadFields())
            {
                return true;
            }

            try
            {
                ZDO zdo = __instance.GetZDO();
                if (zdo == null)
                {
                    return true;
                }
                if (!zdo.GetBool(s_hasFieldsHash))
                {
                    // Nothing was saved for this object: vanilla reads nothing either.
                    return false;
                }

                // Includes components on child objects, applied in the order returned.
                __instance.gameObject.GetComponentsInChildren(s_components);

                // The self-test runs before any field is set, so an object that fails is read
                // entirely by the vanilla body.
                if (HashedKeysSelfTest != null && HashedKeysSelfTest.Value && s_selfTested < SelfTestObjects && !SelfTest(zdo))
                {
                    s_keysBroken = true;
                    Plugin.Log.LogWarning("[OblaLin] Hashed Saved Field Keys: a self-test object read differently " +
                        "than the game's own way; off for this session (vanilla runs)");
                    return true;
                }

                s_keyObjects++;
                for (int i = 0; i < s_components.Count; i++)
                {
                    Apply(zdo, s_components[i]);
                }

                Report();
                return false;
            }
            catch (Exception e)
            {
                // Any exception switches the hashed keys off for the session and hands this object
                // to the vanilla body.
                s_keysBroken = true;
                Plugin.Log.LogWarning("[OblaLin] Hashed Saved Field Keys threw (" + e.GetType().Name + ": " + e.Message +
                    "); off for this session, vanilla runs");
                return true;
            }
        }

        /// <summary>Reads a component's saved fields: int, float, bool, Vector3, string, GameObject, ItemDrop.</summary>
        private static void Apply(ZDO zdo, MonoBehaviour c)
        {
            s_keyComponents++;
            TypeKeys t = KeysFor(c.GetType());
            s_stringsSaved++;
            // Estimates the skipped string at two bytes per character plus 26. A 4-character type
            // name gives a 13-character key: 2 * 13 + 26 = 52 bytes.
            s_stringBytesSaved += 2L * (9 + t.NameLength) + 26; // "HasFields"Type

            // A component whose own HasFields flag is unset keeps all its field values.
            if (!zdo.GetBool(t.HasFieldsHash))
            {
                return;
            }

            for (int i = 0; i < t.Fields.Length; i++)
            {
                FieldInfo f = t.Fields[i];
                int hash = t.FieldHashes[i];
                s_stringsSaved++;
                // A 4-character type name and a 5-character field name give 2 * (4 + 1 + 5) + 26 =
                // 46 bytes.
                s_stringBytesSaved += 2L * (t.NameLength + 1 + f.Name.Length) + 26; // "Type.Name"

                // Each branch sets the field only when the ZDO reports a value under the hash, so
                // a missing key leaves the component's current value in place; fields of any other
                // type are left untouched.
                Type ft = f.FieldType;
                if (ft == typeof(int))
                {
                    if (zdo.GetInt(hash, out int v))
                    {
                        f.SetValue(c, v);
                    }
                    continue;
                }
                if (ft == typeof(float))
                {
                    if (zdo.GetFloat(hash, out float v))
                    {
                        f.SetValue(c, v);
                    }
                    continue;
                }
                if (ft == typeof(bool))
                {
                    if (zdo.GetBool(hash, out bool v))
                    {
                        f.SetValue(c, v);
                    }
                    continue;
                }
                if (ft == typeof(Vector3))
                {
                    if (zdo.GetVec3(hash, out Vector3 v))
                    {
                        f.SetValue(c, v);
                    }
                    continue;
                }
                if (ft == typeof(string))
                {
                    if (zdo.GetString(hash, out string v))
                    {
                        f.SetValue(c, v);
                    }
                    continue;
                }
                if (ft == typeof(GameObject))
                {
                    // GameObject and ItemDrop fields are stored as prefab names and resolved
                    // through ZNetScene. An unknown prefab, or one without an ItemDrop component,
                    // leaves the field unchanged.
                    if (zdo.GetString(hash, out string prefab))
                    {
                        GameObject go = ZNetScene.instance.GetPrefab(prefab);
                        if (go != null)
                        {
                            f.SetValue(c, go);
                        }
                    }
                    continue;
                }
                if (ft == typeof(ItemDrop))
                {
                    if (zdo.GetString(hash, out string prefab))
                    {
                        GameObject go = ZNetScene.instance.GetPrefab(prefab);
                        if (go != null)
                        {
                            ItemDrop id = go.GetComponent<ItemDrop>();
                            if (id != null)
                            {
                                f.SetValue(c, id);
                            }
                        }
                    }
                    continue;
                }
            }
        }

        /// <summary>
        /// Reads the first objects the game's way and the hashed way and compares, per component:
        /// HasFields flag, every field, and its value.
        /// </summary>
        private static bool SelfTest(ZDO zdo)
        {
            // The object counts as tested whether it passes or fails, so testing ends after
            // SelfTestObjects objects.
            s_selfTested++;
            foreach (MonoBehaviour c in s_components)
            {
                Type type = c.GetType();
                TypeKeys t = KeysFor(type);
                string typeName = type.Name;

                // LoadFields' own spellings for this component.
                bool hasFields = zdo.GetBool("HasFields" + typeName, false);
                // The string-key and hash-key reads must agree on the flag, both defaulting to
                // false.
                if (hasFields != zdo.GetBool(t.HasFieldsHash, false))
                {
                    return false;
                }
                if (!hasFields)
                {
                    continue;
                }

                // A fresh list is taken instead of calling Fields, so the array held in TypeKeys
                // is checked entry by entry against it.
                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
                if (fields.Length != t.Fields.Length)
                {
                    return false;
                }
                for (int i = 0; i < fields.Length; i++)
                {
                    if (fields[i] != t.Fields[i])
                    {
                        return false;
                    }
                    string key = typeName + "." + fields[i].Name;
                    int intHash = t.FieldHashes[i];
                    Type ft = fields[i].FieldType;
                    if (ft == typeof(int))
                    {
                        // Both the found result and the value must match between the string-key
                        // and hash-key reads.
                        if (zdo.GetInt(key, out int a) != zdo.GetInt(intHash, out int b) || a != b)
                        {
                            return false;
                        }
                    }
                    else if (ft == typeof(float))
                    {
                        // float.Equals counts two NaN values as equal, where == would call them
                        // different.
                        if (zdo.GetFloat(key, out float a) != zdo.GetFloat(intHash, out float b) || !a.Equals(b))
                        {
                            return false;
                        }
                    }
                    else if (ft == typeof(bool))
                    {
                        if (zdo.GetBool(key, out bool a) != zdo.GetBool(intHash, out bool b) || a != b)
                        {
                            return false;
                        }
                    }
                    else if (ft == typeof(Vector3))
                    {
                        if (zdo.GetVec3(key, out Vector3 a) != zdo.GetVec3(intHash, out Vector3 b) || a != b)
                        {
                            return false;
                        }
                    }
                    else if (ft == typeof(string) || ft == typeof(GameObject) || ft == typeof(ItemDrop))
                    {
                        // All three types are stored as strings, so comparing the strings covers
                        // them; prefab resolution is not part of the test.
                        if (zdo.GetString(key, out string a) != zdo.GetString(intHash, out string b) || a != b)
                        {
                            return false;
                        }
                    }
                    // Any other type is not read by Apply: nothing to compare.
                }
            }

            if (s_selfTested == SelfTestObjects)
            {
                Plugin.Log.LogDebug("[OblaLin] Hashed Saved Field Keys: self-test passed on " + SelfTestObjects +
                    " objects (same fields, same values as the game's own reads)");
            }
            return true;
        }

        /// <summary>One object type's keys, worked out from the field list on first use.</summary>
        private sealed class TypeKeys
        {
            /// <summary>
            /// NameLength only feeds the byte estimate in Apply.
            /// </summary>
            public int HasFieldsHash;
            public FieldInfo[] Fields;
            public int[] FieldHashes;
            public int NameLength;
        }
    }
}
