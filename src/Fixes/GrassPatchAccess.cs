/*
 * Gives other code fast access to ClutterSystem's private per-zone patch dictionary and to the
 * fields of its private patch type. On first call, Ready looks up the nested type, the fields and
 * two private methods, and checks the field types. It then emits one small DynamicMethod per
 * operation, owned by ClutterSystem with visibility checks skipped, and stores each as a delegate.
 * Patch values travel as object and are cast inside each delegate, so callers never name the
 * private type. The first result is cached for the process, so a failure is never retried. The
 * delegates should be used only after Ready returns true.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// ClutterSystem keeps its per-zone grass data in m_patches: a Dictionary keyed by
    /// Vector2Int whose values are of the private PatchData class. This class builds dynamic
    /// methods owned by ClutterSystem (visibility checks skipped) that read and change that
    /// dictionary and the patch fields directly, without a reflection call each time.
    /// </summary>
    internal static class GrassPatchAccess
    {
        /// <summary>
        /// Returns null when the zone key has no patch.
        /// </summary>
        internal static Func<ClutterSystem, Vector2Int, object> GetPatch;
        /// <summary>
        /// Uses Dictionary.Add, so an existing key throws ArgumentException. A value that is not a
        /// patch instance throws InvalidCastException.
        /// </summary>
        internal static Action<ClutterSystem, Vector2Int, object> AddPatch;
        /// <summary>
        /// A missing key is a no-op because Remove's bool result is discarded.
        /// </summary>
        internal static Action<ClutterSystem, Vector2Int> RemovePatch;
        internal static Func<ClutterSystem, int> CountPatches;
        /// <summary>
        /// Calls the private GenerateVegPatch(Vector2Int, float) on the given instance and returns
        /// its patch as object.
        /// </summary>
        internal static Func<ClutterSystem, Vector2Int, float, object> GenerateVegPatch;
        internal static Action<ClutterSystem, object> FreePatch;
        internal static Func<object, float> GetTimer;
        internal static Action<object, float> SetTimer;
        internal static Func<object, bool> GetReset;       // the patch's m_reset flag
        /// <summary>
        /// Returns the patch's own list, not a copy, so changes to it affect the patch.
        /// </summary>
        internal static Func<object, System.Collections.Generic.List<GameObject>> GetObjects;
        /// <summary>
        /// Assigned before validation in Ready, so it can be non-null even when Ready returned
        /// false.
        /// </summary>
        internal static FieldInfo PatchesField;            // the Dictionary field on ClutterSystem
        /// <summary>
        /// By-reference accessors; writes through them change the ClutterSystem instance directly.
        /// </summary>
        internal static AccessTools.FieldRef<ClutterSystem, ClutterSystem.Quality> QualityRef;
        internal static AccessTools.FieldRef<ClutterSystem, bool> ForceRebuildRef;
        /// <summary>
        /// s_tried makes the lookup run once; s_ready holds its result for all later calls.
        /// </summary>
        private static bool s_tried;
        private static bool s_ready;

        /// <summary>True when the member accessors resolved (checks every member once). Callers
        /// treat false as "leave vanilla grass alone"; one warning is written.</summary>
        internal static bool Ready(string who)
        {
            // Later calls return the cached result whatever 'who' is, so the warning names only
            // the first caller.
            if (s_tried) return s_ready;
            s_tried = true;
            try
            {
                Type patchType = AccessTools.Inner(typeof(ClutterSystem), "PatchData");
                PatchesField = AccessTools.Field(typeof(ClutterSystem), "m_patches");
                // The exact parameter list is required, so an overload with a different signature
                // does not match.
                MethodInfo gen = AccessTools.Method(typeof(ClutterSystem), "GenerateVegPatch", new[] { typeof(Vector2Int), typeof(float) });
                MethodInfo free = AccessTools.Method(typeof(ClutterSystem), "FreePatch");
                FieldInfo timer = patchType != null ? AccessTools.Field(patchType, "m_timer") : null;
                FieldInfo reset = patchType != null ? AccessTools.Field(patchType, "m_reset") : null;
                FieldInfo objs = patchType != null ? AccessTools.Field(patchType, "m_objects") : null;
                FieldInfo rebuild = AccessTools.Field(typeof(ClutterSystem), "m_forceRebuild");
                // The dictionary must be exactly Dictionary<Vector2Int, PatchData>, because the
                // emitted IL calls methods of that closed type. A different key type, for example,
                // fails here instead of at call time.
                if (patchType == null || PatchesField == null || gen == null || free == null || timer == null
                    || reset == null || objs == null || rebuild == null
                    || objs.FieldType != typeof(System.Collections.Generic.List<GameObject>)
                    || PatchesField.FieldType != typeof(System.Collections.Generic.Dictionary<,>).MakeGenericType(typeof(Vector2Int), patchType))
                {
                    Plugin.Log.LogWarning("[OblaLin] [" + who + "] a ClutterSystem member is missing or changed on this game version; vanilla grass unchanged");
                    return s_ready = false;
                }
                Type dict = PatchesField.FieldType;
                QualityRef = AccessTools.FieldRefAccess<ClutterSystem, ClutterSystem.Quality>("m_quality");
                ForceRebuildRef = AccessTools.FieldRefAccess<ClutterSystem, bool>("m_forceRebuild");
                // Pushes the dictionary, the key and the address of a local for the out value,
                // then calls TryGetValue. On false it jumps to return null; otherwise it returns
                // the found patch.
                GetPatch = Build<Func<ClutterSystem, Vector2Int, object>>("GetPatch", typeof(object), new[] { typeof(ClutterSystem), typeof(Vector2Int) }, delegate (ILGenerator il)
                {
                    LocalBuilder valOut = il.DeclareLocal(patchType);
                    Label miss = il.DefineLabel();
                    il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, PatchesField);
                    il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldloca_S, valOut);
                    il.Emit(OpCodes.Callvirt, dict.GetMethod("TryGetValue"));
                    il.Emit(OpCodes.Brfalse_S, miss);
                    il.Emit(OpCodes.Ldloc, valOut); il.Emit(OpCodes.Ret);
                    il.MarkLabel(miss); il.Emit(OpCodes.Ldnull); il.Emit(OpCodes.Ret);
                });
                AddPatch = Build<Action<ClutterSystem, Vector2Int, object>>("AddPatch", null, new[] { typeof(ClutterSystem), typeof(Vector2Int), typeof(object) }, delegate (ILGenerator il)
                {
                    il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, PatchesField);
                    il.Emit(OpCodes.Ldarg_1);
                    // Castclass lets null through, so AddPatch can store a null value.
                    il.Emit(OpCodes.Ldarg_2); il.Emit(OpCodes.Castclass, patchType);
                    il.Emit(OpCodes.Callvirt, dict.GetMethod("Add"));
                    il.Emit(OpCodes.Ret);
                });
                RemovePatch = Build<Action<ClutterSystem, Vector2Int>>("RemovePatch", null, new[] { typeof(ClutterSystem), typeof(Vector2Int) }, delegate (ILGenerator il)
                {
                    il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, PatchesField);
                    il.Emit(OpCodes.Ldarg_1);
                    // Naming the one-argument signature picks that Remove overload even where
                    // others exist.
                    il.Emit(OpCodes.Callvirt, dict.GetMethod("Remove", new[] { typeof(Vector2Int) }));
                    // Pops Remove's bool so the stack is empty at Ret, as a void method requires.
                    il.Emit(OpCodes.Pop);
                    il.Emit(OpCodes.Ret);
                });
                CountPatches = Build<Func<ClutterSystem, int>>("CountPatches", typeof(int), new[] { typeof(ClutterSystem) }, delegate (ILGenerator il)
                {
                    il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, PatchesField);
                    il.Emit(OpCodes.Callvirt, dict.GetProperty("Count").GetGetMethod());
                    il.Emit(OpCodes.Ret);
                });
                GenerateVegPatch = Build<Func<ClutterSystem, Vector2Int, float, object>>("GenerateVegPatch", typeof(object), new[] { typeof(ClutterSystem), typeof(Vector2Int), typeof(float) }, delegate (ILGenerator il)
                {
                    il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldarg_2);
                    // A non-virtual call with this, key and float in declaration order. The result
                    // is returned unchanged as object.
                    il.Emit(OpCodes.Call, gen); il.Emit(OpCodes.Ret);
                });
                FreePatch = Build<Action<ClutterSystem, object>>("FreePatch", null, new[] { typeof(ClutterSystem), typeof(object) }, delegate (ILGenerator il)
                {
                    il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Castclass, patchType);
                    il.Emit(OpCodes.Call, free); il.Emit(OpCodes.Ret);
                });
                GetTimer = Build<Func<object, float>>("GetTimer", typeof(float), new[] { typeof(object) }, delegate (ILGenerator il)
                {
                    il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Castclass, patchType);
                    il.Emit(OpCodes.Ldfld, timer); il.Emit(OpCodes.Ret);
                });
                SetTimer = Build<Action<object, float>>("SetTimer", null, new[] { typeof(object), typeof(float) }, delegate (ILGenerator il)
                {
                    il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Castclass, patchType);
                    il.Emit(OpCodes.Ldarg_1);
                    // Stfld takes the object first and the value second, which is why the cast
                    // comes before loading the float.
                    il.Emit(OpCodes.Stfld, timer);
                    il.Emit(OpCodes.Ret);
                });
                GetReset = Build<Func<object, bool>>("GetReset", typeof(bool), new[] { typeof(object) }, delegate (ILGenerator il)
                {
                    il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Castclass, patchType);
                    il.Emit(OpCodes.Ldfld, reset); il.Emit(OpCodes.Ret);
                });
                GetObjects = Build<Func<object, System.Collections.Generic.List<GameObject>>>("GetObjects", typeof(System.Collections.Generic.List<GameObject>),
                    new[] { typeof(object) }, delegate (ILGenerator il)
                    {
                        il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Castclass, patchType);
                        il.Emit(OpCodes.Ldfld, objs); il.Emit(OpCodes.Ret);
                    });
                // True only after every delegate is built.
                return s_ready = true;
            }
            catch (Exception e)
            {
                // A failure while emitting or creating a delegate leaves the delegates built
                // before it assigned, but Ready still reports false.
                Plugin.Log.LogWarning("[OblaLin] [" + who + "] could not reach ClutterSystem's patch data (" + e.GetType().Name + ": " + e.Message + "); vanilla grass unchanged");
                return s_ready = false;
            }
        }

        /// <summary>
        /// Returns false when no patch exists for the key. This needs Ready to have succeeded,
        /// since GetPatch and GetReset are otherwise unset.
        /// </summary>
        internal static bool IsReset(ClutterSystem cs, Vector2Int p)
        {
            object pd = GetPatch(cs, p);
            return pd != null && GetReset(pd);
        }

        private static T Build<T>(string name, Type ret, Type[] args, Action<ILGenerator> body) where T : Delegate
        {
            // Owning the method by ClutterSystem and passing true for skipVisibility lets the IL
            // touch its private members. A null return type means void.
            DynamicMethod dm = new DynamicMethod("OblaLin_Grass_" + name, ret ?? typeof(void), args, typeof(ClutterSystem), true);
            body(dm.GetILGenerator());
            // CreateDelegate throws if T's signature does not match ret and args.
            return (T)dm.CreateDelegate(typeof(T));
        }
    }
}
