/*
 * Reports, through log lines only, how this mod's Harmony patches overlap with other mods'
 * patches. Bind registers the toggle. Start keeps the Harmony id and spawns a persistent object
 * whose Runner waits until the main menu instance exists, or until a live toggle asks for an
 * immediate run. The Runner then removes itself and runs Audit, RenderPatchers or both, once.
 * Audit walks every patched method, groups shared ones by our feature and warns about foreign bool
 * prefixes that can skip our code. RenderPatchers lists the owners of patches on rendering types
 * when Frame Phase Timing is on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// Debug/Measurement. Lists, once at the main menu, the patches that other mods put on the same game
    /// methods as OblaLin' fixes, flagging the ones that can skip the game's method. It changes nothing: its
    /// surface is log lines. With Frame Phase Timing on, it also lists the mods that patch render classes.
    /// </summary>
    internal static class PatchAudit
    {
        /// <summary>
        /// Null until Bind runs; Start and Runner treat an unbound entry as on, so the audit still
        /// runs if Start comes before binding.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Harmony id whose patches count as this mod's; set by the Start call that creates a
        /// Runner and read by IsOurs.
        /// </summary>
        private static string s_ours;
        /// <summary>
        /// s_started allows one Runner until a live toggle clears it; s_runNow makes the next
        /// Runner Update proceed without waiting for the main menu.
        /// </summary>
        private static bool s_started, s_runNow;
        /// <summary>
        /// First id ever passed to Start; the live toggle reuses it, and null means Start has not
        /// been called yet.
        /// </summary>
        private static string s_harmonyId;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Debugging", "Patch Audit", false,
                "Logging only: once at the main menu, lists the other mods that change the same game code as each OblaLin fix, and warns when one of them can skip ours. Changes nothing in the game.");
            // Turning the option off has nothing to undo, since the audit only writes logs;
            // turning it on reruns it at once when an id is known.
            Enabled.SettingChanged += (_, __) =>
            {
                string note = "nothing to undo (one-shot logging)";
                if (Enabled.Value)
                {
                    if (s_harmonyId == null) note = "patching has not run yet; the audit runs at the main menu as at start";
                    else
                    {
                        // The report of a fresh session: without the reset, toggling on after an earlier audit (the
                        // phase-timing flag starts it too) would write no new log at all.
                        s_started = false;
                        // Set before Start so the new Runner acts on its first Update instead of
                        // waiting for the main menu instance.
                        s_runNow = true;
                        Start(s_harmonyId);
                        // Start sets s_started only when it creates a Runner, so this reports
                        // whether one was made.
                        note = s_started ? "audit runs on the next frame" : "not started";
                    }
                }
                Plugin.Log.LogInfo("[OblaLin] Patch Audit now " + (Enabled.Value ? "ON" : "OFF") + ", applied live: " + note);
            };
        }

        /// <summary>Turns the session report on (Patch Audit or Frame Phase Timing), at most once; at the main menu, as at the start.</summary>
        internal static void Start(string harmonyId)
        {
            // Only the first id is kept here, while s_ours below takes the id of the call that
            // actually starts a Runner.
            if (s_harmonyId == null) s_harmonyId = harmonyId;
            if (s_started) return;
            // The run goes ahead if either the audit or Frame Phase Timing wants it; an unbound
            // Enabled counts as on, an unbound timing flag as off.
            bool a = Enabled == null || Enabled.Value, b = PlayerLoopTiming.Enabled != null && PlayerLoopTiming.Enabled.Value;
            if (!a && !b) return;
            s_started = true;
            s_ours = harmonyId;
            // The Runner lives on its own object kept across scene loads, so it keeps polling
            // until the main menu appears.
            var go = new GameObject("OblaLin PatchAudit");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
        }

        /// <summary>
        /// Polls every frame until its condition holds, then does its work once.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                if (FejdStartup.instance == null && !s_runNow) return; // a live toggle runs it now; otherwise at the main menu
                s_runNow = false;
                // Destroy takes effect at the end of the frame, so the rest of this Update still
                // runs and the Runner never fires twice.
                Destroy(gameObject);
                // Both flags are read again here, since either may have changed between Start and
                // this frame.
                bool a = Enabled == null || Enabled.Value, b = PlayerLoopTiming.Enabled != null && PlayerLoopTiming.Enabled.Value;
                if (a)
                {
                    // A failure ends the report with a Debug line instead of propagating out of
                    // Update.
                    try { Audit(); } catch (Exception e) { Plugin.Log.LogDebug("[OblaLin] [PatchAudit] stopped: " + e.GetType().Name + ": " + e.Message); }
                }
                if (b)
                {
                    try { RenderPatchers(); } catch (Exception e) { Plugin.Log.LogDebug("[OblaLin] [FramePhases] render patch list stopped: " + e.GetType().Name + ": " + e.Message); }
                }
            }
        }

        /// <summary>
        /// Matches our id or any dotted child of it: with id a.b, owners a.b and a.b.x count, a.bc
        /// does not.
        /// </summary>
        private static bool IsOurs(string owner) => owner != null && (owner == s_ours || owner.StartsWith(s_ours + ".", StringComparison.Ordinal));

        /// <summary>
        /// Names the fix a patch method belongs to: the group from FeatureGroupAttribute.Of when it
        /// gives one, else the outermost enclosing type, so a patch in a nested class reports the
        /// class around it.
        /// </summary>
        private static string FeatureOf(MethodInfo patch)
        {
            Type t = patch.DeclaringType;
            if (t == null) return "?";
            var fg = FeatureGroupAttribute.Of(t);
            if (fg != null) return fg;
            while (t.DeclaringType != null)
                t = t.DeclaringType;
            return t.Name;
        }

        private static string MethodName(MethodBase m) => (m.DeclaringType != null ? m.DeclaringType.Name : "?") + "." + m.Name;

        /// <summary>Runs before <paramref name="b"/> (higher priority goes first; ties keep their add order).</summary>
        private static bool RunsBefore(Patch a, Patch b) => a.priority != b.priority ? a.priority > b.priority : a.index < b.index;

        /// <summary>
        /// For each method carrying at least one patch from us: counts it, records a sample line
        /// per our feature when another owner also patches it, and checks each foreign
        /// bool-returning prefix for whether it could stop our code.
        /// </summary>
        private static void Audit()
        {
            var shared = new Dictionary<string, List<string>>(); // our feature -> sample methods another mod also patches
            int sharedMethods = 0, warns = 0, patched = 0;
            foreach (MethodBase m in Harmony.GetAllPatchedMethods())
            {
                Patches info = Harmony.GetPatchInfo(m);
                if (info == null) continue;
                // Per method, since one game method can carry patches from several of our fixes.
                var ourFeatures = new HashSet<string>();
                // Sorted ordinally so the 'also' list in each sample has a stable order.
                var others = new SortedSet<string>(StringComparer.Ordinal);
                bool fromUs = false, hasOurTranspiler = false;
                // Every kind of patch is scanned for owners; only prefixes and our transpilers
                // matter later for the skip check.
                foreach (ReadOnlyCollection<Patch> list in new[] { info.Prefixes, info.Postfixes, info.Transpilers, info.Finalizers })
                {
                    foreach (Patch p in list)
                    {
                        if (p == null) continue;
                        if (IsOurs(p.owner))
                        {
                            fromUs = true;
                            if (p.PatchMethod != null) ourFeatures.Add(FeatureOf(p.PatchMethod));
                        }
                        else others.Add(p.owner ?? "?");
                    }
                }
                // A transpiler rewrites the game method's own body, which is the part a false
                // prefix return skips.
                foreach (Patch p in info.Transpilers) if (p != null && IsOurs(p.owner)) hasOurTranspiler = true;
                if (!fromUs) continue;
                patched++;
                if (others.Count == 0) continue; // only OblaLin here
                sharedMethods++;
                string sample = MethodName(m) + " (also " + string.Join(", ", others) + ")";
                foreach (string feature in ourFeatures)
                {
                    if (!shared.TryGetValue(feature, out List<string> list)) shared[feature] = list = new List<string>();
                    // Each feature keeps at most 32 samples, and the count printed in its summary
                    // line is this list's length.
                    if (list.Count < 32) list.Add(sample);
                }
                foreach (Patch p in info.Prefixes)
                {
                    // Only foreign prefixes returning bool are checked, since only their false
                    // return can skip the method.
                    if (p == null || IsOurs(p.owner) || p.PatchMethod == null || p.PatchMethod.ReturnType != typeof(bool)) continue;
                    string why = null;
                    // With our transpiler present any such prefix warns whatever its order;
                    // otherwise it warns only if RunsBefore puts it ahead of one of our prefixes,
                    // e.g. priority 500 against our 400, or equal priorities with a lower index.
                    if (hasOurTranspiler) why = "our transpiler is in the original body, which a false return skips";
                    else foreach (Patch q in info.Prefixes) if (q != null && IsOurs(q.owner) && RunsBefore(p, q))
                        {
                            why = string.Format("it runs before our prefix {0}.{1} (priority {2} vs {3})", q.PatchMethod?.DeclaringType?.Name, q.PatchMethod?.Name, p.priority, q.priority); break;
                        }
                    // A foreign prefix that runs after all our prefixes, with no transpiler of
                    // ours, is not reported.
                    if (why == null) continue;
                    warns++;
                    Plugin.Log.LogWarning("[OblaLin] [PatchAudit] " + string.Join(" / ", ourFeatures) + ": " + MethodName(m) + " has a prefix from '" + p.owner + "' (" + p.PatchMethod.DeclaringType?.Name + "." + p.PatchMethod.Name + ") that can skip the game method; " + why + ". If that fix seems not to work with this mod installed, this is why.");
                }
            }
            // Summary lines follow all warnings, one per feature that shares at least one method.
            foreach (KeyValuePair<string, List<string>> kv in shared)
                Plugin.Log.LogInfo(string.Format("[OblaLin] [PatchAudit] {0}: shares {1} game method(s) with other mods: {2}", kv.Key, kv.Value.Count, string.Join("; ", kv.Value)));
            // The disabled-group list from SafePatching is appended only when it is non-empty.
            Plugin.Log.LogInfo(string.Format("[OblaLin] [PatchAudit] done: OblaLin patches {0} game method(s); {1} also patched by other mods; {2} skip-capable foreign prefix warning(s)", patched, sharedMethods, warns) + (SafePatching.DisabledGroups.Count > 0 ? "; disabled at start: " + string.Join(", ", SafePatching.DisabledGroups) : ""));
        }

        /// <summary>
        /// Matched by simple type name only, so any type with one of these names counts, whatever
        /// its namespace.
        /// </summary>
        private static readonly HashSet<string> s_renderTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "Camera", "Renderer", "MeshRenderer", "SkinnedMeshRenderer", "ParticleSystemRenderer", "LineRenderer", "Graphics",
            "CommandBuffer", "LODGroup", "Material", "MaterialPropertyBlock", "Shader", "Mesh", "Light", "QualitySettings",
            "ReflectionProbe", "Terrain", "Heightmap", "ClutterSystem", "InstanceRenderer", "MaterialMan", "GameCamera",
            "CameraEffects", "ReflectionUpdate", "WaterVolume", "LightLod", "LightFlicker", "EnvMan", "ShadowCaster",
            "Smoke", "SmokeRenderer", "MeshCombiner", "LodFadeInOut", "Clutter",
        };

        /// <summary>
        /// Also counts any type in a namespace starting with UnityEngine.Rendering; a method with
        /// no declaring type never counts.
        /// </summary>
        private static bool IsRender(Type t)
            => t != null && (s_renderTypes.Contains(t.Name) || (t.Namespace != null && t.Namespace.StartsWith("UnityEngine.Rendering", StringComparison.Ordinal)));

        /// <summary>
        /// Groups patched render methods by patch owner, both sorted ordinally, keeps up to 40
        /// method names per owner, and writes them as one multi-line Debug entry with our own id
        /// marked.
        /// </summary>
        private static void RenderPatchers()
        {
            var by = new SortedDictionary<string, SortedSet<string>>(StringComparer.Ordinal);
            foreach (MethodBase m in Harmony.GetAllPatchedMethods())
            {
                if (!IsRender(m.DeclaringType)) continue;
                Patches info = Harmony.GetPatchInfo(m);
                if (info == null) continue;
                // Owners gives the ids of the mods with patches on this method.
                foreach (string owner in info.Owners)
                {
                    if (owner == null) continue;
                    if (!by.TryGetValue(owner, out SortedSet<string> ms)) by[owner] = ms = new SortedSet<string>(StringComparer.Ordinal);
                    if (ms.Count < 40) ms.Add(MethodName(m));
                }
            }
            // With nothing found, a single Debug line says so and no table is built.
            if (by.Count == 0) { Plugin.Log.LogDebug("[OblaLin] [FramePhases] render classes: no mod patches them"); return; }
            var b = new StringBuilder(string.Format("[OblaLin] [FramePhases] mods patching render classes ({0}):", by.Count));
            foreach (KeyValuePair<string, SortedSet<string>> kv in by)
                b.Append("\n  ").Append(kv.Key).Append(IsOurs(kv.Key) ? " (this mod)" : "").Append(": ").Append(string.Join(", ", kv.Value));
            Plugin.Log.LogDebug(b.ToString());
        }
    }
}
