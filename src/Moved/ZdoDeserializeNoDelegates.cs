/*
 * Rewrites ZDO.Deserialize so that each call to the generic ZDODataHelper.ReadData, which is
 * handed a newly built ZPackage reader delegate and a ZDOExtraData.Add delegate, becomes a direct
 * call to one of seven typed readers here. The transpiler matches the IL that builds the two
 * delegates and deletes it. The four plain arguments stay on the stack for the reader. Each reader
 * checks ConfigEnabled on every call, so with the option off it falls back to the original
 * delegate path without any re-patching.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace OblaLin.Moved
{
    // ZDO.Deserialize reads its seven grouped values (float, Vector3, Quaternion, int,
    // long, string, byte array) through ZDODataHelper.ReadData, which is handed two new
    // delegates per value. The reads here do the same work without the delegates.
    [HarmonyPatch]
    internal static class ZdoDeserializeNoDelegates
    {
        /// <summary>
        /// Must run before any ZDO is deserialized, because every reader reads ConfigEnabled.Value
        /// on each call.
        /// </summary>
        internal static void InitConfig(ConfigFile config)
        {
            ConfigEnabled = config.Bind("02 - Client Performance", "Read Objects Without Helper Allocations",
                defaultValue: false, // off until proven on a test server
                Cfg.Adv("Reading the objects other players and the server send skips fourteen small allocations per object. The data read is the same. Off until proven on a test server.", null));
        }
        /// <summary>
        /// This is checked per call rather than at patch time, so a change applies to the next
        /// object read.
        /// </summary>
        internal static ConfigEntry<bool> ConfigEnabled;

        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // The instructions are copied to a list so they can be removed and replaced in place
            // while scanning.
            var list = new List<CodeInstruction>(code);
            // The map is keyed by the generic argument of each ReadData call; a type not listed
            // here leaves that call unchanged.
            var map = new Dictionary<Type, MethodInfo>
            {
                { typeof(float), M(nameof(RF)) }, { typeof(Vector3), M(nameof(RV)) },
                { typeof(Quaternion), M(nameof(RQ)) }, { typeof(int), M(nameof(RI)) },
                { typeof(long), M(nameof(RL)) }, { typeof(string), M(nameof(RS)) },
                { typeof(byte[]), M(nameof(RB)) },
            };
            // total counts every matching ReadData call seen, and found counts only those
            // rewritten; both feed the warning below.
            int found = 0, total = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].opcode != OpCodes.Call) continue;
                var gmi = list[i].operand as MethodInfo;
                // Only generic ReadData methods are candidates, and the declaring type is compared
                // by name only.
                if (gmi == null || gmi.Name != "ReadData" || !gmi.IsGenericMethod) continue;
                if (gmi.DeclaringType?.Name != "ZDODataHelper") continue;
                total++;
                Type t = gmi.GetGenericArguments()[0];
                if (!map.TryGetValue(t, out MethodInfo helper)) continue;
                // Walking back from the call, the expected IL is newobj, ldftn, ldnull (the Add
                // delegate with no target), then newobj, ldftn or dup plus ldvirtftn, then the
                // package load (the reader delegate bound to pkg).
                int last = i - 1;
                // This guarantees that index last - 6 exists for the ldvirtftn form.
                if (last < 6) continue;
                if (list[last].opcode != OpCodes.Newobj) continue;
                if (list[last - 1].opcode != OpCodes.Ldftn) continue;
                if (list[last - 2].opcode != OpCodes.Ldnull) continue;
                if (list[last - 3].opcode != OpCodes.Newobj) continue;
                if (list[last - 4].opcode != OpCodes.Ldftn && list[last - 4].opcode != OpCodes.Ldvirtftn) continue;
                var loaded = list[last - 4].operand as MethodInfo;
                // The bound method must be declared on ZPackage, i.e. one of its read methods.
                if (loaded == null || loaded.DeclaringType != typeof(ZPackage)) continue;
                // With ldvirtftn the pkg reference is duplicated, so the run starts one slot
                // earlier. For example, a call at i = 20 gives last = 19; ldftn at 15 makes start
                // 14, while ldvirtftn makes start 13 with dup at 14.
                int start = list[last - 4].opcode == OpCodes.Ldvirtftn ? last - 6 : last - 5;
                if (list[last - 4].opcode == OpCodes.Ldvirtftn && list[last - 5].opcode != OpCodes.Dup) continue;
                if (!IsPkgLoad(list[start])) continue;
                // A label or exception block on any removed instruction would drop a branch target
                // or handler boundary, so such calls are skipped.
                if (list.GetRange(start, i - start).Exists(x => x.labels.Count > 0 || x.blocks.Count > 0)) continue;
                // This removes only the delegate construction. read, pkg, type and uid were pushed
                // earlier and stay on the stack, matching the reader's four parameters, and the
                // original call now sits at index start.
                list.RemoveRange(start, i - start);
                i = start;
                // The replacement keeps the call's labels and blocks, so branches into it still
                // land here.
                list[i] = new CodeInstruction(OpCodes.Call, helper) { labels = list[i].labels, blocks = list[i].blocks };
                found++;
            }
            // Calls left unmatched keep the delegate path, so a low count only costs the saving.
            if (found != 7)
                LoggerOptions.LogWarning($"[ZdoDeserializeNoDelegates] ZDO.Deserialize: {found} of {total} data reads changed where 7 of 7 were expected; the rest stay vanilla. Game update?");
            return list;
        }

        /// <summary>
        /// Returns true when the instruction loads argument slot 1, in either the short form or the
        /// indexed form.
        /// </summary>
        static bool IsPkgLoad(CodeInstruction x)
        {
            if (x.opcode == OpCodes.Ldarg_1) return true;
            if (x.opcode == OpCodes.Ldarg_S || x.opcode == OpCodes.Ldarg)
            {
                var p = x.operand as ParameterInfo;
                // A ParameterInfo operand has a zero-based Position, so it is shifted by one to
                // match slot numbering; a numeric operand is compared as it is.
                return Convert.ToInt32(p != null ? (object)(p.Position + 1) : x.operand) == 1;
            }
            return false;
        }
        static MethodInfo M(string name) => AccessTools.Method(typeof(ZdoDeserializeNoDelegates), name);

        /// <summary>
        /// This is the float reader; the other six differ only in value type and in the ZPackage
        /// method used.
        /// </summary>
        static void RF(bool read, ZPackage pkg, ZDOExtraData.Type type, ZDOID uid)
        {
            // With the option off, the original helper runs with its delegates.
            if (!ConfigEnabled.Value) { ZDODataHelper.ReadData(read, pkg, type, uid, pkg.ReadSingle, ZDOExtraData.Add); return; }
            // When read is false, nothing is taken from pkg.
            if (!read) return;
            // The layout is an item count followed by that many int key and value pairs. A count
            // of 2 reserves two entries for uid under type, then reads key, float, key, float. A
            // count of 0 still calls Reserve but reads no pairs.
            int number = ZDO.ReadNumItems(pkg);
            ZDOExtraData.Reserve(uid, type, number);
            for (int i = 0; i < number; i++)
            {
                int keyID = pkg.ReadInt();
                float val = pkg.ReadSingle();
                ZDOExtraData.Add(uid, keyID, val);
            }
        }
        static void RV(bool read, ZPackage pkg, ZDOExtraData.Type type, ZDOID uid)
        {
            if (!ConfigEnabled.Value) { ZDODataHelper.ReadData(read, pkg, type, uid, pkg.ReadVector3, ZDOExtraData.Add); return; }
            if (!read) return;
            int number = ZDO.ReadNumItems(pkg);
            ZDOExtraData.Reserve(uid, type, number);
            for (int i = 0; i < number; i++)
            {
                int keyID = pkg.ReadInt();
                Vector3 val = pkg.ReadVector3();
                ZDOExtraData.Add(uid, keyID, val);
            }
        }
        static void RQ(bool read, ZPackage pkg, ZDOExtraData.Type type, ZDOID uid)
        {
            if (!ConfigEnabled.Value) { ZDODataHelper.ReadData(read, pkg, type, uid, pkg.ReadQuaternion, ZDOExtraData.Add); return; }
            if (!read) return;
            int number = ZDO.ReadNumItems(pkg);
            ZDOExtraData.Reserve(uid, type, number);
            for (int i = 0; i < number; i++)
            {
                int keyID = pkg.ReadInt();
                Quaternion val = pkg.ReadQuaternion();
                ZDOExtraData.Add(uid, keyID, val);
            }
        }
        /// <summary>
        /// Key and value are both ints, so each pair takes two ReadInt calls in that order.
        /// </summary>
        static void RI(bool read, ZPackage pkg, ZDOExtraData.Type type, ZDOID uid)
        {
            if (!ConfigEnabled.Value) { ZDODataHelper.ReadData(read, pkg, type, uid, pkg.ReadInt, ZDOExtraData.Add); return; }
            if (!read) return;
            int number = ZDO.ReadNumItems(pkg);
            ZDOExtraData.Reserve(uid, type, number);
            for (int i = 0; i < number; i++)
            {
                int keyID = pkg.ReadInt();
                int val = pkg.ReadInt();
                ZDOExtraData.Add(uid, keyID, val);
            }
        }
        static void RL(bool read, ZPackage pkg, ZDOExtraData.Type type, ZDOID uid)
        {
            if (!ConfigEnabled.Value) { ZDODataHelper.ReadData(read, pkg, type, uid, pkg.ReadLong, ZDOExtraData.Add); return; }
            if (!read) return;
            int number = ZDO.ReadNumItems(pkg);
            ZDOExtraData.Reserve(uid, type, number);
            for (int i = 0; i < number; i++)
            {
                int keyID = pkg.ReadInt();
                long val = pkg.ReadLong();
                ZDOExtraData.Add(uid, keyID, val);
            }
        }
        static void RS(bool read, ZPackage pkg, ZDOExtraData.Type type, ZDOID uid)
        {
            if (!ConfigEnabled.Value) { ZDODataHelper.ReadData(read, pkg, type, uid, pkg.ReadString, ZDOExtraData.Add); return; }
            if (!read) return;
            int number = ZDO.ReadNumItems(pkg);
            ZDOExtraData.Reserve(uid, type, number);
            for (int i = 0; i < number; i++)
            {
                int keyID = pkg.ReadInt();
                string val = pkg.ReadString();
                ZDOExtraData.Add(uid, keyID, val);
            }
        }
        /// <summary>
        /// Each value is read as one whole byte array per key.
        /// </summary>
        static void RB(bool read, ZPackage pkg, ZDOExtraData.Type type, ZDOID uid)
        {
            if (!ConfigEnabled.Value) { ZDODataHelper.ReadData(read, pkg, type, uid, pkg.ReadByteArray, ZDOExtraData.Add); return; }
            if (!read) return;
            int number = ZDO.ReadNumItems(pkg);
            ZDOExtraData.Reserve(uid, type, number);
            for (int i = 0; i < number; i++)
            {
                int keyID = pkg.ReadInt();
                byte[] val = pkg.ReadByteArray();
                ZDOExtraData.Add(uid, keyID, val);
            }
        }
    }
}
