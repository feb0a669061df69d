using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace OblaLin.Fixes
{
    // Applies all of OblaLin' changes to each game method in one go at startup instead of once per fix.
    //
    // Classes that only carry prefixes, postfixes, transpilers and finalizers are collected, and every patch
    // they put on one game method is registered on it at once in the same order; that method is then built
    // and installed once. Every other class goes through Harmony the usual way.
    //
    // Hooks into Harmony internals, so each of them is looked up first: if any is missing in the installed
    // Harmony, the batch stands down on that pass and the fixes go the usual way.
    internal static class StartupPatchBatch
    {
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Set by Resolve on each pass. None of these is usable until Resolve has returned true.
        /// </summary>
        static FieldInfo F_container;
        static FieldInfo F_aux;
        static FieldInfo F_patches;
        static FieldInfo F_info;
        static FieldInfo F_type;
        static FieldInfo F_locker;
        static MethodInfo M_original;
        static MethodInfo M_toPatchInfo;
        static MethodInfo M_updateWrapper;
        static MethodInfo M_addReplacement;
        static MethodInfo M_addPre;
        static MethodInfo M_addPost;
        static MethodInfo M_addTrans;
        static MethodInfo M_addFin;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Startup", "Batch Harmony Patching At Startup", true, new ConfigDescription(
                "OblaLin applies all of its changes to each game method in one go instead of once per fix. "
                + "Same changes, same order.",
                null, new ConfigurationManagerAttributes { IsAdvanced = true }));
        }

        /// <summary>
        /// Looks up every Harmony internal the batch touches. It returns false and lists the
        /// missing names, comma separated, so the log shows exactly which hooks were absent.
        /// </summary>
        static bool Resolve(out string missing)
        {
            var attrPatchType = AccessTools.TypeByName("HarmonyLib.AttributePatch");
            var patchToolsType = AccessTools.TypeByName("HarmonyLib.PatchTools");
            var patchInfoType = AccessTools.TypeByName("HarmonyLib.PatchInfo");
            var patchFunctionsType = AccessTools.TypeByName("HarmonyLib.PatchFunctions");
            var managerType = AccessTools.TypeByName("HarmonyLib.Public.Patching.PatchManager");

            // The fields are found by their exact spelling, including auxilaryMethods, so the
            // names must stay as written.
            F_container = AccessTools.Field(typeof(PatchClassProcessor), "containerAttributes");
            F_aux = AccessTools.Field(typeof(PatchClassProcessor), "auxilaryMethods");
            F_patches = AccessTools.Field(typeof(PatchClassProcessor), "patchMethods");
            // locker is a static field, so it is read later with GetValue(null).
            F_locker = AccessTools.Field(typeof(PatchProcessor), "locker");
            // A type that is not found leaves its members null. The check below then reports them
            // by name instead of throwing.
            F_info = attrPatchType == null ? null : AccessTools.Field(attrPatchType, "info");
            F_type = attrPatchType == null ? null : AccessTools.Field(attrPatchType, "type");
            M_original = patchToolsType == null
                ? null
                : AccessTools.Method(patchToolsType, "GetOriginalMethod");
            M_toPatchInfo = managerType == null ? null : AccessTools.Method(managerType, "ToPatchInfo");
            M_addReplacement = managerType == null
                ? null
                : AccessTools.Method(managerType, "AddReplacementOriginal");
            M_updateWrapper = patchFunctionsType == null
                ? null
                : AccessTools.Method(patchFunctionsType, "UpdateWrapper");
            M_addPre = patchInfoType == null ? null : AccessTools.Method(patchInfoType, "AddPrefixes");
            M_addPost = patchInfoType == null ? null : AccessTools.Method(patchInfoType, "AddPostfixes");
            M_addTrans = patchInfoType == null ? null : AccessTools.Method(patchInfoType, "AddTranspilers");
            M_addFin = patchInfoType == null ? null : AccessTools.Method(patchInfoType, "AddFinalizers");

            var needed = new[]
            {
                ("containerAttributes", (object)F_container),
                ("auxilaryMethods", F_aux),
                ("patchMethods", F_patches),
                ("PatchProcessor.locker", F_locker),
                ("AttributePatch.info", F_info),
                ("AttributePatch.type", F_type),
                ("PatchTools.GetOriginalMethod", M_original),
                ("ToPatchInfo", M_toPatchInfo),
                ("AddReplacementOriginal", M_addReplacement),
                ("UpdateWrapper", M_updateWrapper),
                ("AddPrefixes", M_addPre),
                ("AddPostfixes", M_addPost),
                ("AddTranspilers", M_addTrans),
                ("AddFinalizers", M_addFin),
            };
            missing = string.Join(", ", needed.Where(n => n.Item2 == null).Select(n => n.Item1));
            return missing.Length == 0;
        }

        // Returns true when the batch applied the pass; false means the caller does it the usual way.
        internal static bool TryPatch(Harmony harmony, Type[] types, Action<Type> perClass, Action<Type, Exception> fail)
        {
            string missing;
            if (!Resolve(out missing))
            {
                Plugin.Log.LogDebug("[Startup] patch batch stands down (Harmony internals not found: "
                    + missing + "); per-class patching");
                return false;
            }

            var stopwatch = Stopwatch.StartNew();
            var pending = new List<Plain>();
            int perClassBuilds = 0;
            int batchedBuilds = 0;
            // Types are taken in the given order, which is the order the usual route would patch
            // them in.
            foreach (var type in types)
            {
                if (type == null)
                {
                    continue;
                }
                Plain plain = null;
                try
                {
                    plain = AsPlain(harmony, type);
                }
                catch (Exception)
                {
                    plain = null;
                }
                if (plain == null)
                {
                    // Queued plain classes are flushed before this class is patched the usual way.
                    // That way patches still reach each method in the same class order as with one
                    // class at a time.
                    batchedBuilds += Flush(harmony, pending, perClass, fail);
                    perClass(type);
                    continue;
                }
                if (plain.Entries.Count == 0)
                {
                    continue; // a class with nothing of its own to do
                }
                pending.Add(plain);
                // Counts what one class at a time would cost: one build per distinct method per
                // class. Example: A patches M1 and M2 and B patches M1, giving 3 builds here but 2
                // when batched.
                perClassBuilds += plain.Entries.Select(e => e.Original).Distinct().Count();
            }
            batchedBuilds += Flush(harmony, pending, perClass, fail);

            stopwatch.Stop();
            // The whole pass time, including classes patched the usual way, is spread over the
            // batched builds. Example: 300 ms over 100 builds is 3 ms a build, and 40 skipped
            // builds report 0.120 s.
            double buildMsUnit = batchedBuilds > 0
                ? stopwatch.Elapsed.TotalMilliseconds / batchedBuilds
                : 0;
            // Kept at zero or more, so the log never shows a negative saving.
            int skipped = Math.Max(0, perClassBuilds - batchedBuilds);
            // ASSUMPTION: a build costs about the same in every pass.
            Plugin.Log.LogDebug(string.Format("[Startup] patch batch: {0} method build(s) for the plain fix "
                + "classes instead of {1}; ", batchedBuilds, perClassBuilds)
                + string.Format("whole patch pass {0:F0} ms, about {1:F2} ms a build, so about {2:F3} s saved",
                    stopwatch.Elapsed.TotalMilliseconds, buildMsUnit, skipped * buildMsUnit / 1000.0));
            return true;
        }

        // Decodes a class the usual way and returns its method level fixes, or null when it has anything else on it.
        static Plain AsPlain(Harmony harmony, Type type)
        {
            var processor = harmony.CreateClassProcessor(type);
            var container = F_container.GetValue(processor);
            var plain = new Plain { Class = type, Entries = new List<Entry>() };
            // With no container attribute there is nothing to patch. The empty result is skipped
            // by the caller.
            if (container == null)
            {
                return plain;
            }
            var aux = F_aux.GetValue(processor) as ICollection;
            if (aux != null && aux.Count > 0)
            {
                return null; // auxiliary methods
            }
            // This is matched by full name rather than by type, so the attribute is recognised
            // even when its type comes from another assembly.
            if (type.GetCustomAttributes(true).Any(a => a.GetType().FullName == typeof(HarmonyPatchAll).FullName))
            {
                return null;
            }
            var patches = F_patches.GetValue(processor) as IEnumerable;
            if (patches == null)
            {
                return null;
            }
            foreach (var attribute in patches)
            {
                var info = F_info.GetValue(attribute) as HarmonyMethod;
                // The field holds a boxed enum. The cast gives null when it is unset or of another
                // type, and the class then goes the usual way.
                var attributeType = F_type.GetValue(attribute) as HarmonyPatchType?;
                if (info == null || !attributeType.HasValue)
                {
                    return null;
                }
                // Reverse patches and anything else take the usual path.
                if (attributeType.Value != HarmonyPatchType.Prefix
                    && attributeType.Value != HarmonyPatchType.Postfix
                    && attributeType.Value != HarmonyPatchType.Transpiler
                    && attributeType.Value != HarmonyPatchType.Finalizer)
                {
                    return null;
                }
                // This uses Harmony's own lookup, so each entry targets the same method the usual
                // route would patch.
                var original = M_original.Invoke(null, new object[] { info }) as MethodBase;
                if (original == null)
                {
                    return null; // leave it to the usual path, which reports it the usual way
                }
                plain.Entries.Add(new Entry { Original = original, Info = info, Kind = attributeType.Value });
            }
            return plain;
        }

        // For every method the batched classes use, adds all of their patches to it, then builds and installs
        // it once. A class that cannot take part in the flush is rolled back and patched the usual way.
        // Returns how many method builds this flush made.
        static int Flush(Harmony harmony, List<Plain> pending, Action<Type> perClass, Action<Type, Exception> fail)
        {
            if (pending.Count == 0)
            {
                return 0;
            }
            // order keeps methods in first-seen order, since the dictionary promises none. Each
            // method's list holds patches in class order, then in each class's own order.
            var order = new List<MethodBase>();
            var byMethod = new Dictionary<MethodBase, List<(Plain, Entry)>>();
            foreach (var plain in pending)
            {
                foreach (var entry in plain.Entries)
                {
                    List<(Plain, Entry)> list;
                    if (!byMethod.TryGetValue(entry.Original, out list))
                    {
                        byMethod[entry.Original] = list = new List<(Plain, Entry)>();
                        order.Add(entry.Original);
                    }
                    list.Add((plain, entry));
                }
            }

            int builds = 0;
            var redo = new HashSet<Plain>();
            var locker = F_locker.GetValue(null);
            foreach (var original in order)
            {
                var list = byMethod[original];
                // Once any class on this method is marked for redo, every class on it is marked
                // too and the method is left unbuilt, so they all go the usual way together.
                if (list.Any(x => redo.Contains(x.Item1)))
                {
                    foreach (var x in list)
                    {
                        redo.Add(x.Item1);
                    }
                    continue;
                }
                try
                {
                    // Harmony's own lock is held from reading the patch info through installing
                    // the build, so other patching cannot interleave.
                    lock (locker)
                    {
                        var patchInfo = M_toPatchInfo.Invoke(null, new object[] { original });
                        // All patches are added under this Harmony instance's id, one call per
                        // kind.
                        Add(patchInfo, M_addPre, harmony.Id, list, HarmonyPatchType.Prefix);
                        Add(patchInfo, M_addPost, harmony.Id, list, HarmonyPatchType.Postfix);
                        Add(patchInfo, M_addTrans, harmony.Id, list, HarmonyPatchType.Transpiler);
                        Add(patchInfo, M_addFin, harmony.Id, list, HarmonyPatchType.Finalizer);
                        var replacement = (MethodInfo)M_updateWrapper.Invoke(null, new object[] { original, patchInfo });
                        M_addReplacement.Invoke(null, new object[] { original, replacement });
                    }
                    builds++;
                }
                catch (Exception)
                {
                    // A failed method sends every class that patches it back to the usual route.
                    foreach (var x in list)
                    {
                        redo.Add(x.Item1);
                    }
                }
            }

            // Classes are walked in pending order, so redone classes are patched the usual way in
            // their original order.
            foreach (var plain in pending)
            {
                if (redo.Contains(plain))
                {
                    SafePatching.RollBackClass(harmony, plain.Class);
                    perClass(plain.Class);
                }
                else
                {
                    SafePatching.CountPlain(plain.Entries.Select(e => e.Original).Distinct().Count());
                }
            }
            // The list is reused by the next flush, so classes handled here must not be built
            // again.
            pending.Clear();
            return builds;
        }

        // Adds the patches of this kind to the patch info in one call, under the given owner.
        static void Add(object patchInfo, MethodInfo adder, string owner,
            List<(Plain, Entry)> list, HarmonyPatchType kind)
        {
            var methods = list.Where(x => x.Item2.Kind == kind).Select(x => x.Item2.Info).ToArray();
            if (methods.Length > 0)
            {
                adder.Invoke(patchInfo, new object[] { owner, methods });
            }
        }

        sealed class Entry
        {
            internal MethodBase Original;
            internal HarmonyMethod Info;
            internal HarmonyPatchType Kind;
        }

        sealed class Plain
        {
            internal Type Class;
            internal List<Entry> Entries;
        }
    }
}
