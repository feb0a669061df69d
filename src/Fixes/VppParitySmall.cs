using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Small fixes that share one file:
    //
    // Other players on top of the map: after Minimap.UpdatePins, the player pins are moved to the end of the pin
    // root. While TargetPortal's portal map is open, its portal icons are moved there too. The portal icons are
    // recognised from TargetPortal's Teleporting flag and pin type; without TargetPortal (or if those fields
    // change) only the player pins are moved.
    //
    // Jotunn: its button checks build "Joy!" + name on every call. Each now uses one cached name, rewritten at
    // IL level; a check whose code does not match stays unpatched.
    //
    // Server Devcommands: its permission check lower-cases the section name on every call. It now uses one
    // cached lower-case copy per section name.
    internal static class VppParitySmall
    {
        internal static ConfigEntry<bool> JotunnJoyNames = null!;
        internal static ConfigEntry<bool> DevcommandsSections = null!;
        internal static ConfigEntry<bool> PlayersOnTop = null!;

        private const string JotunnGuid = "com.jotunn.jotunn";
        private const string DevcommandsGuid = "server_devcommands";

        internal static void Bind(ConfigFile c)
        {
            JotunnJoyNames = c.Bind("Performance", "Jotunn Gamepad Names Without Garbage", true,
                "With Jotunn installed: its button checks reuse one gamepad name per button instead of building a new text on every check (about 80 a frame).");
            DevcommandsSections = c.Bind("Performance", "Server Devcommands Permission Check Without Garbage", true,
                "With Server Devcommands installed: its permission checks reuse the lowercase section name instead of making a new one on every check.");
            PlayersOnTop = c.Bind("Map", "Other Players On Top Of The Map", true,
                "Other players' icons are kept on top of the map and minimap pins (with TargetPortal's portal map open, its portal icons stay above them). Not a performance fix.");
        }

        internal static void ApplyLate(Harmony harmony)
        {
            Late(harmony, "Jotunn Gamepad Names Without Garbage", JotunnJoyNames, JotunnGuid, "Jotunn: reuse gamepad button names", ApplyJotunn);
            Late(harmony, "Server Devcommands Permission Check Without Garbage", DevcommandsSections, DevcommandsGuid, "Server Devcommands: reuse permission section name", ApplyDevcommands);
        }

        /// <summary>
        /// This runs only when switched on and the target mod is loaded. apply returns null on
        /// success or a reason otherwise; a thrown exception is reported the same way.
        /// </summary>
        private static void Late(Harmony harmony, string name, ConfigEntry<bool> key, string guid, string vppKey, Func<Harmony, string?> apply)
        {
            if (key == null || !key.Value || !Chainloader.PluginInfos.ContainsKey(guid)) { return; }
            if (ValPerfPatcher.StandDown(name, vppKey)) { return; }
            string? err;
            try { err = apply(harmony); }
            catch (Exception e) { err = e.GetType().Name + ": " + e.Message; }
            Plugin.Log.LogInfo(err == null ? $"[OblaLin] {name}: on" : $"[OblaLin] {name}: not applied ({err}); that mod runs as it ships");
        }

        /// <summary>
        /// Returns null when the plugin is not loaded or has no instance; GetType with false gives
        /// null instead of throwing.
        /// </summary>
        private static Type? ModType(string guid, string fullName)
        {
            if (Chainloader.PluginInfos.TryGetValue(guid, out var pi) && pi.Instance != null)
            {
                return pi.Instance.GetType().Assembly.GetType(fullName, false);
            }
            return null;
        }

        // --- Jotunn: read the button checks at IL level, each checked on its own ---

        private static string? ApplyJotunn(Harmony harmony)
        {
            Type? im = ModType(JotunnGuid, "Jotunn.Managers.InputManager");
            if (im == null) { return "Jotunn.Managers.InputManager not found"; }
            var joy = new HarmonyMethod(AccessTools.Method(typeof(VppParitySmall), nameof(JoyTranspiler)));
            int ok = 0;
            // Each check is patched or skipped on its own, so one changed check does not block the
            // others.
            foreach (string name in new[] { "ZInput_GetButtonDown", "ZInput_GetButton", "ZInput_GetButtonUp" })
            {
                var m = AccessTools.Method(im, name, new[] { typeof(string) });
                // Only instance methods qualify, because there Ldarg_1 is the string argument the
                // transpiler relies on. On a static method, argument 0 would be the name.
                if (m == null || m.IsStatic) { continue; }
                // There must be exactly one match in the unpatched IL; zero or several leave the
                // method as it ships.
                if (CountJoyConcats(PatchProcessor.GetOriginalInstructions(m)) != 1) { continue; }
                harmony.Patch(m, transpiler: joy);
                ok++;
            }
            return ok == 0 ? "its button checks have changed shape" : null;
        }

        private static int CountJoyConcats(IList<CodeInstruction> code)
        {
            var concat = AccessTools.Method(typeof(string), nameof(string.Concat), new[] { typeof(string), typeof(string) });
            int n = 0;
            // i + 2 < Count keeps the three-instruction window inside the list.
            for (int i = 0; i + 2 < code.Count; i++)
            {
                // The pattern is ldstr "Joy!", then ldarg.1, then a call to string.Concat(string,
                // string).
                if (code[i].opcode == OpCodes.Ldstr && code[i].operand as string == "Joy!" && code[i + 1].opcode == OpCodes.Ldarg_1
                    && (code[i + 2].opcode == OpCodes.Call || code[i + 2].opcode == OpCodes.Callvirt) && Equals(code[i + 2].operand, concat))
                {
                    n++;
                }
            }
            return n;
        }

        private static IEnumerable<CodeInstruction> JoyTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var concat = AccessTools.Method(typeof(string), nameof(string.Concat), new[] { typeof(string), typeof(string) });
            var joyName = AccessTools.Method(typeof(VppParitySmall), nameof(JoyName));
            var code = new List<CodeInstruction>(instructions);
            for (int i = 0; i + 2 < code.Count; i++)
            {
                if (code[i].opcode == OpCodes.Ldstr && code[i].operand as string == "Joy!" && code[i + 1].opcode == OpCodes.Ldarg_1
                    && (code[i + 2].opcode == OpCodes.Call || code[i + 2].opcode == OpCodes.Callvirt) && Equals(code[i + 2].operand, concat))
                {
                    // Three instructions become two with the same net stack effect: one string,
                    // equal to "Joy!" + name, is pushed.
                    code[i].opcode = OpCodes.Ldarg_1;       // the button name itself
                    code[i].operand = null;
                    code[i + 1].opcode = OpCodes.Call;      // JoyName(name)
                    code[i + 1].operand = joyName;
                    code[i + 1].labels.AddRange(code[i + 2].labels);  // keep any jump into the string.Concat call
                    code.RemoveAt(i + 2);
                }
            }
            return code;
        }

        // Each button name's "Joy!" + name string is cached for good. Only read on the main thread (input),
        // so it holds no lock.
        public static string JoyName(string? name)
        {
            // string.Concat treats null as empty, so a null name still yields "Joy!". Null also
            // cannot be a dictionary key.
            if (name == null) { return "Joy!"; }
            // The cache gains one entry per distinct button name, and entries are never removed.
            if (!s_joyNames.TryGetValue(name, out var t))
            {
                t = "Joy!" + name;
                s_joyNames[name] = t;
            }
            return t;
        }

        // --- Server Devcommands: lowercase each section name once, in its permission check ---

        private static string? ApplyDevcommands(Harmony harmony)
        {
            Type? pm = ModType(DevcommandsGuid, "ServerDevcommands.PermissionManager");
            var method = pm == null ? null : AccessTools.Method(pm, "GetFeaturePermissionByHash", new[] { typeof(string), typeof(int) });
            if (method == null) { return "PermissionManager.GetFeaturePermissionByHash(string, int) not found"; }
            var toLower = AccessTools.Method(typeof(string), nameof(string.ToLower), Type.EmptyTypes);
            int n = 0;
            foreach (var ci in PatchProcessor.GetOriginalInstructions(method))
            {
                // Only the parameterless ToLower() is counted; ToLower(CultureInfo) and
                // ToLowerInvariant are other methods.
                if ((ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && Equals(ci.operand, toLower)) { n++; }
            }
            // There must be exactly one, so the first match the transpiler replaces is the one
            // counted here.
            if (n != 1) { return $"its permission check has changed shape ({n} lowercase calls)"; }
            harmony.Patch(method, transpiler: new HarmonyMethod(AccessTools.Method(typeof(VppParitySmall), nameof(LowerTranspiler))));
            return null;
        }

        // Replaces the single ToLower call with LowerSection, which takes the same string from the stack.
        private static IEnumerable<CodeInstruction> LowerTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var toLower = AccessTools.Method(typeof(string), nameof(string.ToLower), Type.EmptyTypes);
            var cached = AccessTools.Method(typeof(VppParitySmall), nameof(LowerSection));
            bool done = false;
            foreach (var ci in instructions)
            {
                if (!done && (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && Equals(ci.operand, toLower))
                {
                    // The opcode is Call, never Callvirt: the replacement is static, and callvirt
                    // on a static method is invalid IL.
                    ci.opcode = OpCodes.Call;   // the string.ToLower() template takes its this here
                    ci.operand = cached;
                    done = true;
                }
                yield return ci;
            }
        }

        // Each distinct section name is lower-cased once for the rest of the session.
        public static string LowerSection(string section)
        {
            _ = section.Length;    // a null section throws NullReferenceException, as ToLower() would
            lock (s_lowerSections)
            {
                if (!s_lowerSections.TryGetValue(section, out var t))
                {
                    // ToLower() uses the current culture. The first result per name is kept, so a
                    // later culture change does not alter it.
                    t = section.ToLower();
                    s_lowerSections[section] = t;
                }
                return t;
            }
        }

        private static readonly Dictionary<string, string> s_joyNames = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> s_lowerSections = new Dictionary<string, string>(StringComparer.Ordinal);

        // --- TargetPortal: keep other players above its portal icons ---

        // Not when switched off, and standing down when ValPerfPatcher's own player-pin-order fix is in effect.
        // The postfix runs last, after TargetPortal's; an error disables the fix for the session.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
        private static class PlayersOnTop_UpdatePins
        {
            private static bool s_off;
            private static bool s_portalLooked;
            private static Func<bool>? s_portalOpen;    // TargetPortal's Map.Teleporting (its portal map is open)
            private static Func<int>? s_portalPinType;  // TargetPortal's AddMinimapPortalIcon.pinType
            private static readonly List<Transform> s_top = new List<Transform>();

            private static bool Prepare()
            {
                // The class is left unpatched when either pin list is missing or has another type,
                // since Reorder reads both directly.
                if (!PlayersOnTop.Value) { return false; }
                if (AccessTools.DeclaredField(typeof(Minimap), "m_playerPins")?.FieldType != typeof(List<Minimap.PinData>))
                {
                    return false;
                }
                if (AccessTools.DeclaredField(typeof(Minimap), "m_pins")?.FieldType != typeof(List<Minimap.PinData>))
                {
                    return false;
                }
                return !ValPerfPatcher.StandDown("Other Players On Top Of The Map", "Map: other players on top");
            }

            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Minimap __instance)
            {
                if (s_off) { return; }
                try { Reorder(__instance); }
                catch (Exception e)
                {
                    // The fix stays off until the game restarts, so a failing reorder is not
                    // retried every frame.
                    s_off = true;
                    s_top.Clear();
                    Plugin.Log.LogWarning($"[OblaLin] Other Players On Top Of The Map: switched off for this session after an error ({e.GetType().Name}: {e.Message})");
                }
            }

            private static void Reorder(Minimap map)
            {
                if (!s_portalLooked) { LookForTargetPortal(); }
                // The pin root of the map mode in use.
                var root = map.m_mode == Minimap.MapMode.Large ? map.m_pinRootLarge : map.m_pinRootSmall;
                if (root == null) { return; }
                s_top.Clear();
                // Collection order is the final draw order. Later siblings draw over earlier ones,
                // so portal icons gathered second end up above the players.
                Collect(map.m_playerPins, root, null);                                        // player pins
                if (s_portalOpen != null && s_portalOpen())                                   // portal map only
                {
                    // Both delegates are set together, so a non-null s_portalOpen means
                    // s_portalPinType is set too.
                    Collect(map.m_pins, root, (Minimap.PinType)s_portalPinType!());           // TargetPortal portal icons
                }
                if (s_top.Count == 0) { return; }
                // Leave them all on top in the same relative order. When they already end the order,
                // the move calls are skipped.
                int first = root.childCount - s_top.Count;
                bool alreadyAtEnd = first >= 0;
                for (int i = 0; alreadyAtEnd && i < s_top.Count; i++) { alreadyAtEnd = s_top[i].GetSiblingIndex() == first + i; }
                // Moving each pin to the end in list order rebuilds the same relative order at the
                // tail.
                if (!alreadyAtEnd) { foreach (var t in s_top) { t.SetAsLastSibling(); } }
                // The list is cleared so no Transform is held between frames.
                s_top.Clear();
            }

            // Pins whose UI element still sits under this pin root (a destroyed element is skipped).
            private static void Collect(List<Minimap.PinData> pins, Transform root, Minimap.PinType? only)
            {
                if (pins == null) { return; }
                foreach (var p in pins)
                {
                    if (only.HasValue && p.m_type != only.Value) { continue; }
                    var t = p.m_uiElement;
                    // Unity's null check also drops a destroyed element; one under another root is
                    // not a pin of this mode.
                    if (t != null && t.parent == root) { s_top.Add(t); }
                }
            }

            // Recognition of TargetPortal's portal map: its portal-map flag and portal pin type as static
            // field reads compiled once into expression delegates. Anything missing or retyped just means the
            // portal icons are not recognised (the player order above still holds).
            private static void LookForTargetPortal()
            {
                // This is set first, so a failed lookup is not repeated every frame.
                s_portalLooked = true;
                if (!Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.targetportal")) { return; }
                Type? map = VppParitySmall.ModType("org.bepinex.plugins.targetportal", "TargetPortal.Map");
                Type? icon = VppParitySmall.ModType("org.bepinex.plugins.targetportal", "TargetPortal.Map+AddMinimapPortalIcon");
                var teleporting = map == null ? null : AccessTools.DeclaredField(map, "Teleporting");
                var pinType = icon == null ? null : AccessTools.DeclaredField(icon, "pinType");
                // Static fields of exactly bool and int are required: the expressions read them
                // with no instance, and Lambda would throw on a body of another type.
                if (teleporting == null || !teleporting.IsStatic || teleporting.FieldType != typeof(bool)
                    || pinType == null || !pinType.IsStatic || pinType.FieldType != typeof(int))
                {
                    Plugin.Log.LogInfo("[OblaLin] Other Players On Top Of The Map: TargetPortal's portal map fields were not found; players stay on top of its portal icons too");
                    return;
                }
                // A compiled field read avoids FieldInfo.GetValue and its boxing on every
                // UpdatePins.
                s_portalOpen = System.Linq.Expressions.Expression.Lambda<Func<bool>>(
                    System.Linq.Expressions.Expression.Field(null, teleporting)).Compile();
                s_portalPinType = System.Linq.Expressions.Expression.Lambda<Func<int>>(
                    System.Linq.Expressions.Expression.Field(null, pinType)).Compile();
            }
        }
    }
}
