/*
 * Cuts per-frame and load-time costs of the game's UI and minimap through Harmony patches, each
 * gated by config switches that Bind creates and On consults at call time. Bind also hooks the
 * language-change event, which empties the localized-text caches and resets the one-entry tooltip
 * and recipe keys; a skills revision counter, bumped after any skill change, feeds both keys. On
 * the minimap side, one patch writes a sidecar after each cache save, one reuses the cache when
 * meta and sidecar match, one logs why a load fell through, and one fills the textures on pooled
 * threads and then saves through the patched save method. Census logs the hit counters every 30
 * seconds and then resets them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection.Emit;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace OblaLin.Fixes
{
    // Frame and load costs of the UI, each behind its own switch:
    //
    // 1. A world's saved minimap (textures, biome mask, height) is reused only
    //    for worlds on the newest world version; anything saved on another
    //    version regenerates it. The textures depend on the seed, the world
    //    generation version and the texture size, which a sidecar written next
    //    to the cache records and which gate the reuse. Off: the vanilla path.
    // 2. When the map has to be generated, its rows are computed over the
    //    cores; each pixel writes only its own slot. Verification builds the
    //    map once more on one thread and logs how many pixels differ; it is
    //    off by default. Off: the vanilla path.
    // 3. The hovered item's tooltip text is cached behind its inputs and
    //    rebuilt only when one of them changes. Off: the vanilla path.
    // 4. The crafting panel's recipe tooltip, its localized labels and the
    //    craft button's component lookups can be routed through value-keyed
    //    caches; the routing patch is currently not applied.
    // 5. Number strings (weights, counts, food timers) can be reused from
    //    small caches through the same routing patch.
    // 6. The status-effect bar's component references and localized names
    //    are memoized per icon instead of searched for every frame. Off: the
    //    vanilla path.
    internal static class UiFrame
    {
        /// <summary>
        /// Switches created in Bind; the patches pass them to On on every call, so a change applies
        /// on the next call, while MapParallelVerify is read directly through Value.
        /// </summary>
        internal static ConfigEntry<bool> MapCacheAnyVersion;
        internal static ConfigEntry<bool> MapParallel;
        internal static ConfigEntry<bool> MapParallelVerify;
        internal static ConfigEntry<bool> InvTooltip;
        internal static ConfigEntry<bool> RecipePanel;
        internal static ConfigEntry<bool> UiNumbers;
        internal static ConfigEntry<bool> SeBar;

        /// <summary>
        /// Localized strings keyed by their source text; Loc clears it whole at 2048 entries, and a
        /// language change empties it.
        /// </summary>
        private static readonly Dictionary<string, string> s_loc = new Dictionary<string, string>(256);
        /// <summary>
        /// Formatted two-number strings keyed by the packed long Pair builds; cleared whole at 4096
        /// entries.
        /// </summary>
        private static readonly Dictionary<long, string> s_pairs = new Dictionary<long, string>(256);
        /// <summary>
        /// Int's strings for 0 to 1023, filled lazily: an empty slot is built once, then the same
        /// instance is returned for that value.
        /// </summary>
        private static readonly string[] s_ints = new string[1024];
        /// <summary>
        /// Unscaled time after which Census may log again.
        /// </summary>
        private static float s_nextLog;
        /// <summary>
        /// Built-versus-reused tallies for the current 30-second window, zeroed by Census after
        /// each window that had activity.
        /// </summary>
        private static int c_tipBuilt, c_tipReused, c_recipeBuilt, c_recipeReused, c_locHit, c_locMiss;
        private static int c_numHit, c_numMiss, c_seFrames, c_seFinds;
        /// <summary>
        /// Last minimap outcome for Census; being non-null is enough to make a window worth
        /// logging.
        /// </summary>
        private static string s_mapNote;

        /// <summary>
        /// Registers the seven switches under Performance and Debugging and subscribes
        /// ClearLanguageCaches, so cached localized text is dropped when the language changes.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            MapCacheAnyVersion = c.Bind(
                "Performance", "Minimap Cache For Any World Version", true,
                "The saved minimap textures are reused for worlds not saved at the newest world version too (vanilla regenerates the whole map on every load of such a world: about 6 seconds). Same map.");
            MapParallel = c.Bind(
                "Performance", "Parallel World Map Build", true,
                "When the minimap has to be generated, its pixels are computed on all CPU cores instead of one. Same map.");
            MapParallelVerify = c.Bind(
                "Debugging", "Verify Parallel World Map Build", false,
                "Diagnostic: also generate the map the vanilla way once and log whether every pixel matches. Costs the full vanilla generation time.");
            InvTooltip = c.Bind(
                "Performance", "Inventory Tooltip Built On Change", true,
                "The hovered item's tooltip text is rebuilt only when something it shows changed, instead of every frame. Same text, same frame.");
            RecipePanel = c.Bind(
                "Performance", "Recipe Panel Built On Change", true,
                "The crafting panel's recipe description and labels are rebuilt only when something they show changed, instead of every frame. Same text, same frame.");
            UiNumbers = c.Bind(
                "Performance", "UI Numbers Without Garbage", true,
                "Stack counts, quality numbers, weight and food timers reuse their number strings instead of building new ones every frame. Same numbers.");
            SeBar = c.Bind(
                "Performance", "Status Effect Bar Without Lookups", true,
                "The status effect icons remember their text and image parts instead of searching for them every frame. Same bar.");
            Localization.OnLanguageChange += ClearLanguageCaches;
        }

        /// <summary>
        /// Every feature asks through this with its short key and its entry; the decision itself is
        /// PerfAbCommand's.
        /// </summary>
        private static bool On(string ab, ConfigEntry<bool> e)
        {
            return PerfAbCommand.On(ab, e);
        }

        private static void Census()
        {
            // Unscaled time ignores pause and time scale, so a window is 30 real seconds; until
            // then each call returns at once.
            float now = Time.unscaledTime;
            if (now < s_nextLog) return;
            s_nextLog = now + 30f;
            // A window with no activity logs nothing; s_nextLog has already moved forward, so the
            // next check waits another 30 s.
            if (c_tipBuilt + c_tipReused + c_recipeBuilt + c_recipeReused + c_numHit + c_numMiss + c_seFrames
                + (s_mapNote == null ? 0 : 1) == 0) return;
            // debug-gated: 30 s windows of every cached frame path's savings
            if (FfLog.DebugOn)
                Plugin.Log.LogDebug(string.Format(
                    "[OblaLin] [UiFrame] last 30 s: item tooltips built {0} / reused {1}; recipe texts built {2} / reused {3}; localize cache hits {4} / misses {5}; number strings reused {6} / built {7}; status-effect frames {8} ({9} lookups saved){10}",
                    c_tipBuilt, c_tipReused, c_recipeBuilt, c_recipeReused, c_locHit, c_locMiss,
                    c_numHit, c_numMiss, c_seFrames, c_seFinds,
                    s_mapNote != null ? "; map: " + s_mapNote : ""));
            // Reset even when debug logging is off, so each window counts only its own 30 s.
            c_tipBuilt = c_tipReused = c_recipeBuilt = c_recipeReused = c_locHit = c_locMiss = 0; c_numHit = c_numMiss = 0;
            c_seFrames = c_seFinds = 0; s_mapNote = null;
        }

        private static void ClearLanguageCaches()
        {
            // Resetting the keys to default forces the next tooltip and recipe builds: a default
            // key holds a null item, and both builders hand null items to the game before
            // comparing.
            s_loc.Clear();
            s_tipKey = default(TipKey);
            s_recipeKey = default(RecipeKey);
            // Labels are keyed by untranslated names, so they are stale after a language change
            // too.
            s_seNames.Clear();
        }

        // Every skill change bumps a revision that both text caches key on.
        private static int s_skillsRev;

        /// <summary>
        /// Patches whichever of the listed Skills methods resolve; names AccessTools cannot find
        /// yield null and are skipped, so the rest are still patched.
        /// </summary>
        [HarmonyPatch]
        private static class SkillsRevision
        {
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                foreach (string m in new[] { "RaiseSkill", "CheatRaiseSkill", "CheatResetSkill", "ResetSkill", "Clear", "LowerAllSkills", "Load" })
                {
                    System.Reflection.MethodBase b = AccessTools.Method(typeof(Skills), m);
                    if (b != null) yield return b;
                }
            }

            /// <summary>
            /// The caches only test the counter for inequality, so wrapping past int.MaxValue still
            /// reads as a change.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix() { s_skillsRev++; }
        }

        /// <summary>
        /// Every input the item tooltip depends on, compared field by field in ItemTooltipPatch;
        /// Dur is compared exactly, so any durability change rebuilds, and Crafter is compared by
        /// reference.
        /// </summary>
        private struct TipKey
        {
            public ItemDrop.ItemData Item;
            public float Dur;
            public int Stack;
            public int Quality;
            public int Variant;
            public int World;
            public int GameWorld;
            public int Skills;
            public string Crafter;
            public int Lang;
        }

        /// <summary>
        /// One-entry cache: only the last hovered item's text is kept, so alternating between two
        /// items rebuilds on each switch.
        /// </summary>
        private static TipKey s_tipKey;
        private static string s_tipText;

        [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
        private static class ItemTooltipPatch
        {
            // The text itemData.GetTooltip(-1) builds is kept while its inputs
            // stay the same; the tooltip gets the same title, text and anchor.
            [HarmonyPrefix]
            private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
            {
                // With the switch off or either argument null, the game's method runs unchanged.
                if (!On("invtooltip", InvTooltip) || item == null || tooltip == null) return true;
                TipKey k = new TipKey
                {
                    Item = item, Dur = item.m_durability, Stack = item.m_stack, Quality = item.m_quality,
                    Variant = item.m_variant, World = item.m_worldLevel, GameWorld = Game.m_worldLevel,
                    Skills = s_skillsRev, Crafter = item.m_crafterName, Lang = LangId
                };
                // Any single differing field rebuilds; the null-text check covers the first call
                // and the state after ClearOnUnload.
                if (s_tipText == null || item != s_tipKey.Item || k.Dur != s_tipKey.Dur || k.Stack != s_tipKey.Stack
                    || k.Quality != s_tipKey.Quality || k.Variant != s_tipKey.Variant || k.World != s_tipKey.World
                    || k.GameWorld != s_tipKey.GameWorld || k.Skills != s_tipKey.Skills || (object)k.Crafter != s_tipKey.Crafter
                    || k.Lang != s_tipKey.Lang)
                {
                    s_tipText = item.GetTooltip(-1);
                    s_tipKey = k;
                    c_tipBuilt++;
                }
                else c_tipReused++;
                // Returning false skips the original, so this Set call must carry its effect: the
                // shared item name as title, the cached text, the grid's anchor and a zero offset.
                tooltip.Set(item.m_shared.m_name, s_tipText, __instance.m_tooltipAnchor, default(Vector2));
                Census();
                return false;
            }
        }

        /// <summary>
        /// Hash of the selected language, or 0 before Localization exists; the keys only need it to
        /// differ when the language changes.
        /// </summary>
        private static int LangId
        {
            get { return Localization.instance != null ? Localization.instance.GetSelectedLanguage().GetHashCode() : 0; }
        }

        internal static string Loc(string text)
        {
            // Dictionary keys cannot be null, so null is returned before the lookup.
            if (text == null) return null;
            string s;
            if (s_loc.TryGetValue(text, out s)) { c_locHit++; return s; }
            c_locMiss++;
            // Bounded by clearing everything at 2048 entries rather than evicting single ones;
            // later misses refill it.
            if (s_loc.Count >= 2048) s_loc.Clear();
            s = Localization.instance.Localize(text);
            s_loc[text] = s;
            return s;
        }

        internal static string Int(int v)
        {
            // Values outside 0 to 1023, such as -1 or 5000, are formatted fresh each call and
            // counted as misses; 42 is built once, then reused.
            if (v < 0 || v >= s_ints.Length) { c_numMiss++; return v.ToString(); }
            string s = s_ints[v];
            if (s == null)
            {
                s = s_ints[v] = v.ToString();
                c_numMiss++;
            }
            else c_numHit++;
            return s;
        }

        /// <summary>
        /// Same parameters as string.Format(string, object, object), so the transpiler can swap the
        /// call without changing the stack; only two boxed ints from 0 to 1048575 are cached,
        /// anything else goes straight to Format.
        /// </summary>
        public static string Pair(string fmt, object a, object b)
        {
            int x, y;
            if (On("uinumbers", UiNumbers) && a is int && b is int
                && (x = (int)a) >= 0 && (y = (int)b) >= 0 && x <= 1048575 && y <= 1048575)
            {
                // y fills bits 0 to 19, x bits 20 to 39 and the format's hash the bits above,
                // where the shift keeps only its low 24 bits; for x = 3 and y = 5 the low 40 bits
                // are 3 << 20 | 5 = 3145733.
                long k = (long)(uint)fmt.GetHashCode() << 40 | (long)x << 20 | (long)(uint)y;
                string s;
                if (s_pairs.TryGetValue(k, out s) && s != null) { c_numHit++; return s; }
                // Cleared whole at 4096 entries, the same way s_loc is at 2048.
                if (s_pairs.Count >= 4096) s_pairs.Clear();
                s = string.Format(fmt, a, b);
                s_pairs[k] = s;
                c_numMiss++;
                return s;
            }
            return string.Format(fmt, a, b);
        }

        /// <summary>
        /// Takes the int by reference because the replaced int.ToString() is an instance call whose
        /// receiver is the value's address on the stack; this static method consumes that address
        /// as it is.
        /// </summary>
        public static string IntText(ref int v)
        {
            return On("uinumbers", UiNumbers) ? Int(v) : v.ToString();
        }

        /// <summary>
        /// Inputs of the recipe description: no durability, stack or crafter as in TipKey, but the
        /// requested amount, the crafting flag and the caller's world level.
        /// </summary>
        private struct RecipeKey
        {
            public ItemDrop.ItemData Item;
            public int Quality;
            public int Variant;
            public int Amount;
            public int GameWorld;
            public int Skills;
            public int Lang;
            public bool Crafting;
            public float World;
        }

        /// <summary>
        /// One-entry cache shared by every recipe the panel shows, so selecting a different recipe
        /// rebuilds.
        /// </summary>
        private static RecipeKey s_recipeKey;
        private static string s_recipeText;

        // Routes the per-frame text, number and lookup calls of these methods
        // through the caches of this class; Prepare keeps the patch from being
        // applied.
        [HarmonyPatch]
        private static class UiTranspilers
        {
            /// <summary>
            /// Harmony skips a patch class whose Prepare returns false, so none of the target
            /// methods is rewritten while this returns false.
            /// </summary>
            static bool Prepare() { return false; }

            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(InventoryGui), "UpdateRecipe");
                yield return AccessTools.Method(typeof(InventoryGui), "UpdateInventoryWeight");
                yield return AccessTools.Method(typeof(InventoryGui), "UpdateContainerWeight");
                yield return AccessTools.Method(typeof(InventoryGui), "UpdateContainer");
                yield return AccessTools.Method(typeof(Hud), "UpdateFood");
            }

            /// <summary>
            /// Rewrites matched call instructions in place to static calls on this class; each
            /// helper takes the receiver, if any, as its first parameter followed by the original
            /// arguments, so the stack stays as it was.
            /// </summary>
            static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> code, System.Reflection.MethodBase original)
            {
                System.Reflection.MethodInfo fmt2 = AccessTools.Method(typeof(string), "Format", new[] { typeof(string), typeof(object), typeof(object) });
                System.Reflection.MethodInfo intToString = AccessTools.Method(typeof(int), "ToString", Type.EmptyTypes);
                System.Reflection.MethodInfo loc1 = AccessTools.Method(typeof(Localization), "Localize", new[] { typeof(string) });
                System.Reflection.MethodInfo tip = AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip",
                    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) });
                // The generic lookups are closed over TMP_Text and UITooltip so they compare equal
                // to the operands; a null result turns those two swaps off.
                System.Reflection.MethodInfo gcic = typeof(Component).GetMethod("GetComponentInChildren", Type.EmptyTypes)?.MakeGenericMethod(typeof(TMP_Text));
                System.Reflection.MethodInfo gc = typeof(Component).GetMethod("GetComponent", Type.EmptyTypes)?.MakeGenericMethod(typeof(UITooltip));
                string n = original.Name;
                // Number methods get the Format and int.ToString swaps, recipe and container the
                // Localize swap, and the recipe method alone the tooltip and craft-button swaps.
                bool recipe = n == "UpdateRecipe", container = n == "UpdateContainer";
                bool numbers = n == "UpdateInventoryWeight" || n == "UpdateContainerWeight" || n == "UpdateGui" || n == "UpdateFood";
                int swapped = 0;
                foreach (CodeInstruction ins in code)
                {
                    System.Reflection.MethodInfo m = ins.operand as System.Reflection.MethodInfo;
                    if (m != null)
                    {
                        if (numbers && m == fmt2)
                        {
                            // Call rather than callvirt because every replacement is static.
                            ins.opcode = OpCodes.Call;
                            ins.operand = AccessTools.Method(typeof(UiFrame), "Pair");
                            swapped++;
                        }
                        else if (numbers && m == intToString)
                        {
                            ins.opcode = OpCodes.Call;
                            ins.operand = AccessTools.Method(typeof(UiFrame), "IntText");
                            swapped++;
                        }
                        else if ((recipe || container) && m == loc1)
                        {
                            ins.opcode = OpCodes.Call;
                            ins.operand = AccessTools.Method(typeof(UiFrame), "LocalizeCached");
                            swapped++;
                        }
                        else if (recipe && m == tip)
                        {
                            ins.opcode = OpCodes.Call;
                            ins.operand = AccessTools.Method(typeof(UiFrame), "RecipeTooltip");
                            swapped++;
                        }
                        else if (recipe && gcic != null && m == gcic)
                        {
                            ins.opcode = OpCodes.Call;
                            ins.operand = AccessTools.Method(typeof(UiFrame), "CraftButtonText");
                            swapped++;
                        }
                        else if (recipe && gc != null && m == gc)
                        {
                            ins.opcode = OpCodes.Call;
                            ins.operand = AccessTools.Method(typeof(UiFrame), "CraftButtonTooltip");
                            swapped++;
                        }
                    }
                    // Every instruction is yielded, swapped or not, so labels and branch targets
                    // keep their positions.
                    yield return ins;
                }
                // a method with nothing to route is reported
                if (swapped == 0)
                    Plugin.Log.LogWarning("[OblaLin] " + (original.DeclaringType?.Name) + "." + n + ": no per-frame text or lookup call found to route; the UiFrame keys are inactive there");
                else
                    Plugin.Log.LogDebug(string.Format("[OblaLin] {0}.{1}: {2} per-frame text/lookup call(s) routed through the UiFrame caches (keys decide at run time)", original.DeclaringType?.Name, n, swapped));
            }
        }

        /// <summary>
        /// Replaces the instance call Localization.Localize(string), whose instance arrives as the
        /// first argument; either the recipe-panel or the status-bar switch routes it through Loc's
        /// shared cache.
        /// </summary>
        public static string LocalizeCached(Localization loc, string text)
        {
            return On("recipepanel", RecipePanel) || On("sebar", SeBar) ? Loc(text) : loc.Localize(text);
        }

        /// <summary>
        /// Matches the static GetTooltip overload parameter for parameter; appending is passed
        /// through but is not in the key, so a change to it alone reuses the old text.
        /// </summary>
        public static string RecipeTooltip(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool appending)
        {
            if (!On("recipepanel", RecipePanel) || item == null)
                return ItemDrop.ItemData.GetTooltip(item, qualityLevel, crafting, worldLevel, stackOverride, appending);
            RecipeKey k = new RecipeKey
            {
                Item = item, Quality = qualityLevel, Variant = item.m_variant, Amount = stackOverride,
                GameWorld = Game.m_worldLevel, Skills = s_skillsRev, Lang = LangId, Crafting = crafting, World = worldLevel
            };
            // Any differing field rebuilds; World is compared as an exact float.
            if (s_recipeText == null || item != s_recipeKey.Item || k.Quality != s_recipeKey.Quality || k.Variant != s_recipeKey.Variant
                || k.Amount != s_recipeKey.Amount || k.GameWorld != s_recipeKey.GameWorld || k.Skills != s_recipeKey.Skills
                || k.Lang != s_recipeKey.Lang || k.Crafting != s_recipeKey.Crafting || k.World != s_recipeKey.World)
            {
                s_recipeText = ItemDrop.ItemData.GetTooltip(item, qualityLevel, crafting, worldLevel, stackOverride, appending);
                s_recipeKey = k;
                c_recipeBuilt++;
            }
            else c_recipeReused++;
            Census();
            return s_recipeText;
        }

        private static TMP_Text s_craftText;
        private static Button s_craftButton;

        /// <summary>
        /// Both craft-button helpers refill all three references together, so whichever is called
        /// first for a new button also serves the other.
        /// </summary>
        public static TMP_Text CraftButtonText(Component button)
        {
            if (!On("recipepanel", RecipePanel)) return button.GetComponentInChildren<TMP_Text>();
            // The object casts compare references only, while s_craftText == null uses Unity's
            // operator, so a destroyed text component also triggers a refill.
            if ((object)button != (object)s_craftButton || s_craftText == null)
            {
                // A component that is not a Button leaves s_craftButton null, so every later call
                // with it refills again.
                s_craftButton = button as Button; s_craftText = button.GetComponentInChildren<TMP_Text>(); s_craftTip = button.GetComponent<UITooltip>();
            }
            return s_craftText;
        }

        private static UITooltip s_craftTip;

        // Both lookups of the craft button are taken together and kept while
        // the same button is asked for.
        public static UITooltip CraftButtonTooltip(Component button)
        {
            if (!On("recipepanel", RecipePanel)) return button.GetComponent<UITooltip>();
            // Same refill rule as CraftButtonText, checked against the tooltip reference instead
            // of the text.
            if ((object)button != (object)s_craftButton || s_craftTip == null)
            {
                s_craftButton = button as Button; s_craftText = button.GetComponentInChildren<TMP_Text>(); s_craftTip = button.GetComponent<UITooltip>();
            }
            return s_craftTip;
        }

        /// <summary>
        /// Per-element references found once, plus the last name and time text written, so
        /// unchanged text is not assigned again.
        /// </summary>
        private sealed class SeRefs
        {
            public Image Icon;
            public GameObject Cooldown;
            public TMP_Text Name, Time;
            public Animator Anim;
            public string LastName, LastTime;
        }

        /// <summary>
        /// Keyed by the Hud's pooled elements; cleared whenever the pool no longer lines up with
        /// the effect list.
        /// </summary>
        private static readonly Dictionary<RectTransform, SeRefs> s_seRefs = new Dictionary<RectTransform, SeRefs>();
        /// <summary>
        /// Localized names keyed by the raw effect name; ClearLanguageCaches empties it.
        /// </summary>
        private static readonly Dictionary<string, string> s_seNames = new Dictionary<string, string>();
        // Hud's private color, read once
        private static readonly Color s_redish = (Color)HarmonyLib.AccessTools.Field(typeof(Hud), "s_colorRedish").GetValue(null);

        [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
        private static class StatusEffectsPatch
        {
            // The component references of each element are found once and
            // kept per element; every value set on the element is the same:
            // icon, color, cooldown state, localized name, icon text and the
            // flash trigger of a new effect.
            [HarmonyPrefix]
            private static bool Prefix(Hud __instance, List<StatusEffect> statusEffects)
            {
                if (!On("sebar", SeBar)) return true;
                List<RectTransform> pool = __instance.m_statusEffects;
                // A pool size that differs from the effect list means elements and effects do not
                // pair one to one, so the cached references are dropped and the original handles
                // this frame.
                if (pool.Count != statusEffects.Count) { s_seRefs.Clear(); return true; }
                c_seFrames++;
                for (int i = 0; i < statusEffects.Count; i++)
                {
                    StatusEffect s = statusEffects[i];
                    // A hidden effect leaves its element untouched; index i still pairs effect and
                    // element.
                    if (s.m_hidden) continue;
                    RectTransform r = pool[i];
                    // Unity's null check also catches a destroyed element; all references are
                    // dropped and the original runs.
                    if (r == null) { s_seRefs.Clear(); return true; }
                    SeRefs e;
                    if (!s_seRefs.TryGetValue(r, out e))
                    {
                        // Found by the child names Icon, Cooldown and TimeText; the name text is
                        // the first TMP_Text under the element.
                        e = new SeRefs
                        {
                            Icon = r.Find("Icon").GetComponent<Image>(),
                            Cooldown = r.Find("Cooldown").gameObject,
                            Name = r.GetComponentInChildren<TMP_Text>(),
                            Time = r.Find("TimeText").GetComponent<TMP_Text>(),
                            Anim = r.GetComponentInChildren<Animator>()
                        };
                        s_seRefs[r] = e;
                    }
                    else c_seFinds += 5;
                    e.Icon.sprite = s.m_icon;
                    // A flashing icon switches between the reddish color and white each time the
                    // sine of ten times game time changes sign: a full cycle every 2π/10 ≈ 0.63 s.
                    e.Icon.color = s.m_flashIcon ? (Mathf.Sin(Time.time * 10f) > 0f ? s_redish : Color.white) : Color.white;
                    e.Cooldown.SetActive(s.m_cooldownIcon);
                    string label;
                    if (!s_seNames.TryGetValue(s.m_name, out label))
                    {
                        label = Localization.instance.Localize(s.m_name);
                        s_seNames[s.m_name] = label;
                    }
                    // A reference comparison is enough because s_seNames returns the same string
                    // instance for a name until a language change.
                    if ((object)e.LastName != (object)label) { e.Name.text = label; e.LastName = label; }
                    string t = s.GetIconText();
                    if (!string.IsNullOrEmpty(t))
                    {
                        e.Time.gameObject.SetActive(true);
                        // Compared by value, so a freshly built string with the same content does
                        // not reassign the text.
                        if (t != e.LastTime) { e.Time.text = t; e.LastTime = t; }
                    }
                    else e.Time.gameObject.SetActive(false);
                    if (s.m_isNew)
                    {
                        // Clearing the flag consumes it, so the flash trigger fires once per new
                        // effect.
                        s.m_isNew = false;
                        e.Anim.SetTrigger("flash");
                    }
                }
                Census();
                // Returning false skips the original for this frame.
                return false;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
        private static class ClearOnUnload
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // On scene shutdown the cached texts and component references are dropped: null
                // texts force rebuilds and null button references force new lookups; s_loc and
                // s_seNames stay, since only the language changes them.
                s_tipText = null; s_recipeText = null; s_seRefs.Clear();
                s_craftButton = null; s_craftText = null; s_craftTip = null;
            }
        }

        // The cache is reused for older world versions only when the meta file
        // and the sidecar both match this world; otherwise the game's own
        // load runs.
        [HarmonyPatch(typeof(Minimap), "TryLoadMinimapTextureData")]
        private static class MapCachePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Minimap __instance, int worldSeed, ref bool __result, bool __runOriginal)
            {
                if (!__runOriginal) return false; // an earlier-running patch owns this load
                if (!On("mapcache", MapCacheAnyVersion) || ZNet.World == null) return true;
                // When StandsDown returns true, the game's own load runs.
                if (WorldGenGuard.StandsDown(WorldGenGuard.Part.Map, true)) return true;
                if (Version.World.MinimapWorldGenVersion == ZNet.World.m_worldVersion) return true; // vanilla's own path
                Minimap m = __instance;
                string sidecar = SidecarPath(m);
                // All four cache files and the sidecar must exist; if one is missing, the game's
                // load runs, and MapCacheReason reports any failure.
                if (sidecar == null || !File.Exists(sidecar) || string.IsNullOrEmpty(m.m_cachedMinimapMaskTexturePath)
                    || !File.Exists(m.m_cachedMinimapMaskTexturePath) || !File.Exists(m.m_cachedMinimapBiomeTexturePath)
                    || !File.Exists(m.m_cachedMinimapHeightTexturePath) || !File.Exists(m.m_cachedMinimapMetaPath)) return true;
                try
                {
                    byte[] meta = File.ReadAllBytes(m.m_cachedMinimapMetaPath);
                    // Meta layout as read here: seed in bytes 0 to 3 and cache format 1 in bytes 4
                    // to 7; any other value leaves the load to the game.
                    if (BitConverter.ToInt32(meta, 0) != worldSeed || BitConverter.ToInt32(meta, 4) != 1) return true;
                    byte[] key = File.ReadAllBytes(sidecar);
                    // Sidecar layout as MapSidecarPatch writes it: seed, then world generation
                    // version; under 8 bytes is no match, and 8 to 15 bytes pass on these two
                    // alone.
                    if (key.Length < 8 || BitConverter.ToInt32(key, 0) != worldSeed || BitConverter.ToInt32(key, 4) != ZNet.World.m_worldGenVersion) return true;
                    // a sidecar that names the texture size must match the current one
                    if (key.Length >= 16 && (BitConverter.ToInt32(key, 8) != m.m_textureSize || BitConverter.ToSingle(key, 12) != m.m_pixelSize)) return true;
                    Stopwatch sw = Stopwatch.StartNew();
                    // Each texture is decompressed, set and applied in turn; an exception midway
                    // leaves the earlier textures filled and falls to the catch.
                    m.m_forestMaskTexture.SetPixels32(Utils.CompressedBufferToColors(File.ReadAllBytes(m.m_cachedMinimapMaskTexturePath)));
                    m.m_forestMaskTexture.Apply();
                    m.m_mapTexture.SetPixels32(Utils.CompressedBufferToColors(File.ReadAllBytes(m.m_cachedMinimapBiomeTexturePath)));
                    m.m_mapTexture.Apply();
                    m.m_heightTexture.SetPixels(Utils.CompressedHalfBufferToRedChannel(File.ReadAllBytes(m.m_cachedMinimapHeightTexturePath)));
                    m.m_heightTexture.Apply();
                    Plugin.Log.LogInfo(string.Format("[OblaLin] [UiFrame] minimap loaded from its cache in {0} ms for a world at save version {1} (vanilla regenerates it for anything below {2}); seed and generation version matched",
                        sw.ElapsedMilliseconds, (int)ZNet.World.m_worldVersion, (int)Version.World.MinimapWorldGenVersion));
                    s_mapNote = string.Format("cache used ({0} ms)", sw.ElapsedMilliseconds);
                    // A true __result with a false return reports a successful load without
                    // running the original.
                    __result = true;
                    return false;
                }
                catch (Exception e)
                {
                    // Any read or decode error hands the load back to the game's method.
                    Plugin.Log.LogWarning("[OblaLin] [UiFrame] minimap cache read failed, vanilla path: " + e.Message);
                    return true;
                }
            }
        }

        // When the cache is not used, the reason is logged.
        [HarmonyPatch(typeof(Minimap), "TryLoadMinimapTextureData")]
        private static class MapCacheReason
        {
            [HarmonyPostfix]
            private static void Postfix(Minimap __instance, int worldSeed, bool __result)
            {
                // Runs after the prefix and the original, so a false __result means neither loaded
                // the cache; the checks below name the first condition that fails.
                if (__result || ZNet.World == null) return;
                string why;
                try
                {
                    Minimap m = __instance;
                    if (string.IsNullOrEmpty(m.m_cachedMinimapMaskTexturePath)) why = "no cache paths set for this world";
                    else if (!File.Exists(m.m_cachedMinimapMaskTexturePath)) why = "file missing: cacheMinimapMask";
                    else if (!File.Exists(m.m_cachedMinimapBiomeTexturePath)) why = "file missing: cacheMinimapBiome";
                    else if (!File.Exists(m.m_cachedMinimapHeightTexturePath)) why = "file missing: cacheMinimapHeight";
                    else if (!File.Exists(m.m_cachedMinimapMetaPath)) why = "file missing: cacheMinimapMeta";
                    else if (Version.World.MinimapWorldGenVersion != ZNet.World.m_worldVersion)
                        why = string.Format("world save version {0} is not {1}", (int)ZNet.World.m_worldVersion, (int)Version.World.MinimapWorldGenVersion);
                    else
                    {
                        // Every file exists and the version matches, so the game's own load ran
                        // and returned false; the meta contents are read to name why.
                        byte[] meta = File.ReadAllBytes(m.m_cachedMinimapMetaPath);
                        if (meta.Length < 8) why = "cacheMinimapMeta is too short";
                        else if (BitConverter.ToInt32(meta, 0) != worldSeed) why = "seed differs";
                        else if (BitConverter.ToInt32(meta, 4) != 1) why = "map cache version differs";
                        else why = "a cache file could not be read (the game's own read failed)";
                    }
                }
                catch (Exception e) { why = "a cache file could not be read (" + e.GetType().Name + ")"; }
                Plugin.Log.LogInfo("[OblaLin] [UiFrame] minimap cache not used, the game regenerates the map (about 20+ s on a big world): " + why);
            }
        }

        // The cache files do not record the world generation version; a small
        // sidecar carries the seed, that version and the texture size.
        private static string SidecarPath(Minimap m)
        {
            // Null when the map has no save directory, which makes the reader fall back to the
            // game and the writer skip.
            return m.m_saveDirectory != null ? Path.Combine(m.m_saveDirectory, "cacheMinimapGen") : null;
        }

        [HarmonyPatch(typeof(Minimap), "SaveMapTextureDataToDisk")]
        private static class MapSidecarPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Minimap __instance)
            {
                try
                {
                    string sidecar = SidecarPath(__instance);
                    if (sidecar == null || ZNet.World == null) return;
                    if (!File.Exists(__instance.m_cachedMinimapMetaPath)) return; // vanilla wrote nothing
                    if (WorldGenGuard.StandsDown(WorldGenGuard.Part.Map, true)) return;
                    // stamped right after vanilla wrote the cache
                    byte[] buf = new byte[16];
                    // Sixteen bytes: seed, generation version, texture size and pixel size as a
                    // float, in that order, at the offsets MapCachePatch reads.
                    BitConverter.GetBytes(ZNet.World.m_seed).CopyTo(buf, 0);
                    BitConverter.GetBytes(ZNet.World.m_worldGenVersion).CopyTo(buf, 4);
                    BitConverter.GetBytes(__instance.m_textureSize).CopyTo(buf, 8);
                    BitConverter.GetBytes(__instance.m_pixelSize).CopyTo(buf, 12);
                    // This postfix also runs when the parallel build saves through reflection,
                    // since Invoke calls the patched method.
                    File.WriteAllBytes(sidecar, buf);
                }
                catch (Exception e)
                {
                    // A failed write only loses the reuse on a later load; the game's cache is
                    // already written.
                    Plugin.Log.LogDebug("[OblaLin] [UiFrame] minimap sidecar not written: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), "GenerateWorldMap")]
        private static class MapParallelPatch
        {
            /// <summary>
            /// Private Minimap methods resolved once; a null s_save sends generation to the game's
            /// method.
            /// </summary>
            private static readonly System.Reflection.MethodInfo s_mask = AccessTools.Method(typeof(Minimap), "GetMaskColor");
            private static readonly System.Reflection.MethodInfo s_save = AccessTools.Method(typeof(Minimap), "SaveMapTextureDataToDisk");
            private static readonly System.Reflection.MethodInfo s_pixel = AccessTools.Method(typeof(Minimap), "GetPixelColor");

            [HarmonyPrefix]
            private static bool Prefix(Minimap __instance, bool __runOriginal)
            {
                if (!__runOriginal) return false; // an earlier-running patch owns this generate
                if (!On("mapparallel", MapParallel) || WorldGenerator.instance == null || ZNet.World == null || s_save == null) return true;
                if (WorldGenGuard.StandsDown(WorldGenGuard.Part.Map, true)) return true;
                Minimap m = __instance;
                int size = m.m_textureSize;
                // One core is left for the game's thread: 8 cores give 7 workers, 1 core still
                // gives 1, and the count is capped at 32.
                int workers = Mathf.Clamp(SystemInfo.processorCount - 1, 1, 32);
                Stopwatch sw = Stopwatch.StartNew();
                Minimap.DeleteMapTextureData(ZNet.World.m_name);
                Color32[] biome = new Color32[size * size], mask = new Color32[size * size];
                // heightTex gets only its red channel set; the other channels keep their zero
                // default.
                Color[] heightTex = new Color[size * size];
                float[] heights = new float[size * size];
                Exception failure = null;
                // All rows from 0 to size are built; Fill blocks until every worker has finished.
                Fill(m, 0, size, biome, mask, heightTex, heights, workers, ref failure);
                // On failure the partly filled arrays are dropped and the game's generation runs
                // from scratch.
                if (failure != null)
                {
                    Plugin.Log.LogWarning("[OblaLin] [UiFrame] parallel map build failed, vanilla path: " + failure.Message);
                    return true;
                }
                // Runs before the textures are set, so the extra single-thread build delays the
                // map by its full time.
                if (MapParallelVerify.Value) Verify(m, biome, mask, heights);
                m.m_forestMaskTexture.SetPixels32(mask);
                m.m_forestMaskTexture.Apply();
                m.m_mapTexture.SetPixels32(biome);
                m.m_mapTexture.Apply();
                m.m_heightTexture.SetPixels(heightTex);
                m.m_heightTexture.Apply();
                Plugin.Log.LogInfo(string.Format("[OblaLin] [UiFrame] world minimap generated on {0} thread(s) in {1} ms (vanilla: one thread, 6.1 s in today's captures)", workers, sw.ElapsedMilliseconds));
                s_mapNote = string.Format("generated on {0} threads in {1} ms", workers, sw.ElapsedMilliseconds);
                // the cache is written on the game's thread, only where local
                // storage is supported
                if (FileHelpers.LocalStorageSupport == LocalStorageSupport.Supported)
                    s_save.Invoke(m, new object[] { mask, biome, heights });
                // Returning false skips the game's generation; the textures are already applied.
                return false;
            }

            // Each i writes only heightTex[i], biome[i], mask[i] and
            // heights[i], and GetBiome, GetBiomeHeight and GetMaskColor
            // read the worldGen's noise and biome fields only.
            private static void Fill(Minimap m, int rowFrom, int rowTo, Color32[] biome, Color32[] mask,
                Color[] heightTex, float[] heights, int threads, ref Exception failure)
            {
                // Pixel centers sit half a pixel off the grid: with size 2048 and pixel size 12,
                // row 0 gives wy = (0 - 1024) * 12 + 6 = -12282.
                int size = m.m_textureSize, half = size / 2;
                float pixel = m.m_pixelSize, halfPixel = pixel / 2f;
                WorldGenerator gen = WorldGenerator.instance;
                // the map's private color helpers, bound once as delegates
                var pixelColor = (Func<Heightmap.Biome, Color>)Delegate.CreateDelegate(typeof(Func<Heightmap.Biome, Color>), m, s_pixel);
                var maskColor = (Func<float, float, float, Heightmap.Biome, Color>)Delegate.CreateDelegate(typeof(Func<float, float, float, Heightmap.Biome, Color>), m, s_mask);
                // Shared row counter; Interlocked.Increment returns the new value, so minus one is
                // the row just claimed: with rowFrom 0 the claims are 0, 1, 2 and so on, in
                // whichever order the threads arrive.
                int next = rowFrom;
                // Locals stand in for the ref parameter because a lambda cannot capture a ref
                // parameter; err, holding the last failure any worker set, is copied to failure
                // after all have finished.
                Exception err = null;
                // One signal per queued work item, sent in finally, so Wait returns even when a
                // worker throws.
                using (CountdownEvent done = new CountdownEvent(threads))
                {
                    for (int t = 0; t < threads; t++)
                    {
                        ThreadPool.QueueUserWorkItem(delegate (object _)
                        {
                            try
                            {
                                // Each claim hands out one whole row; a worker stops at the first
                                // claimed row at or past rowTo.
                                for (int x = Interlocked.Increment(ref next) - 1; x < rowTo; x = Interlocked.Increment(ref next) - 1)
                                {
                                    float wy = (x - half) * pixel + halfPixel;
                                    for (int y = 0; y < size; y++)
                                    {
                                        float wx = (y - half) * pixel + halfPixel;
                                        Heightmap.Biome biomeType = gen.GetBiome(wx, wy, 0.02f, false);
                                        Color color;
                                        float h = gen.GetBiomeHeight(biomeType, wx, wy, out color, false, true);
                                        // Row x starts at offset x * size; wy comes from x and wx
                                        // from y.
                                        int i = x * size + y;
                                        biome[i] = pixelColor(biomeType);
                                        mask[i] = maskColor(wx, wy, h, biomeType);
                                        heightTex[i].r = h;
                                        heights[i] = h;
                                    }
                                }
                            }
                            catch (Exception e) { err = e; }
                            finally { done.Signal(); }
                        });
                    }
                    done.Wait();
                }
                failure = err;
            }

            /// <summary>
            /// Builds the map again with one worker through the same Fill and counts pixels whose
            /// biome color, mask color or height differs; heightTex1 is filled but not compared,
            /// since its red channel equals the heights.
            /// </summary>
            private static void Verify(Minimap m, Color32[] biome, Color32[] mask, float[] heights)
            {
                int size = m.m_textureSize;
                Exception singleThreadError = null;
                Color32[] biome1 = new Color32[size * size], mask1 = new Color32[size * size];
                Color[] heightTex1 = new Color[size * size];
                float[] heights1 = new float[size * size];
                Fill(m, 0, size, biome1, mask1, heightTex1, heights1, 1, ref singleThreadError);
                int diffs = 0;
                for (int i = 0; i < size * size; i++)
                {
                    if (!biome[i].Equals(biome1[i]) || !mask[i].Equals(mask1[i]) || heights[i] != heights1[i]) diffs++;
                }
                // Any single-thread exception is appended, so a count from an incomplete build can
                // be told apart from a real match.
                Plugin.Log.LogInfo(string.Format("[OblaLin] [UiFrame] parallel map verify: {0} of {1} pixel(s) differ from the single-thread build{2}",
                    diffs, size * size, singleThreadError != null ? " (single-thread threw: " + singleThreadError.Message + ")" : ""));
            }
        }
    }
}
