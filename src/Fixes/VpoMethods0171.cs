/*
 * Binds the switches for five Harmony patches and applies them to game objects. The patches cover
 * loose objects checking for support, effect layers culled by camera distance, grass materials
 * moved to render queue 2450, building pieces sharing one heightmap event subscription per tile,
 * and particle culling set on prefabs. Bind must run before any patch fires, because every patch
 * reads these ConfigEntry fields. The particle layer move needs both the ZNetScene Awake postfix
 * and a game camera, and whichever of the two arrives second performs it. Once keeps repeated log
 * lines down to one per distinct text.
 */
using BepInEx.Configuration;
using OblaLin.Api;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace OblaLin.Fixes;

internal static class VpoMethods0171
{
    /// <summary>
    /// These fields are null until Bind assigns them.
    /// </summary>
    internal static ConfigEntry<bool> ShortSupportCast, EffectCull, ClutterQueue, EquipInts, HeightmapSubs, ParticleCulling, NoBoxCompare;
    internal static ConfigEntry<float> EffectCullMeters;

    internal static void Bind(ConfigFile c)
    {
        ShortSupportCast = c.Bind("Performance", "Loose Objects Check Support Close By", true,
            "Loose world objects (branches, stones) that check whether they should fall first look a short way below themselves; only when nothing is there does the " +
            "game's own full check run. Same result, far cheaper.");
        EffectCull = c.Bind("Performance", "Effects Hidden Beyond Distance", true,
            "Particle effects (fires, smoke, sparks) are not drawn beyond the distance below.");
        // AcceptableValueRange makes BepInEx clamp the entry into 50 to 2000 meters, so the cull
        // distance is never below 50.
        EffectCullMeters = c.Bind("Performance", "Effects Draw Distance", 288f,
            new ConfigDescription("How far particle effects are drawn, in meters (with 'Effects Hidden Beyond Distance').", new AcceptableValueRange<float>(50f, 2000f)));
        ClutterQueue = c.Bind("Performance", "Grass Drawn In Alpha Test Queue", true,
            "Grass and ground clutter are drawn in the alpha-test queue so the graphics card can skip hidden pixels early. Same look.");
        EquipInts = c.Bind("Performance", "Equipment Look Reads Saved Data Once", true,
            "No effect: 'Equipment Look Skip' already covers it; kept so configs do not change.");
        HeightmapSubs = c.Bind("Performance", "Pieces Grouped Per Terrain Tile", true,
            "Building pieces register with the terrain tile under them as one group per tile, so leaving an area no longer creates garbage for every piece. " +
            "Same behaviour.");
        ParticleCulling = c.Bind("Performance", "Fire Particles Pause Off Screen", true,
            "Fire, ember, spark and smoke particles of fires and torches pause while off screen (and catch up when seen again), and decorative particles join the effects " +
            "layer so 'Effects Draw Distance' applies to them. Restart to apply.");
        NoBoxCompare = c.Bind("Performance", "Saved Number Writes Without Garbage", true,
            "No effect on Valheim 1.0.30 or newer: the game compares saved numbers, positions and rotations without creating garbage itself; kept so configs do not change.");
    }

    /// <summary>
    /// HashSet.Add returns false for text it already holds, so each exact message logs once per
    /// process. A message that embeds a count, such as the grass count, logs again when that count
    /// differs.
    /// </summary>
    internal static void Once(string what)
    {
        if (s_said.Add(what)) Plugin.Log.LogInfo("[OblaLin] " + what);
    }

    private static readonly HashSet<string> s_said = new();
}

// --- 1. loose objects: check a short way below first, the game's own full check only when that finds nothing -----------------------------------------
//
// A short cast below the object; a hit that starts inside the object or whose point is not below the object's base counts as support and skips the
// game's own check. Every other case runs the game's check.
[HarmonyPatch(typeof(StaticPhysics), nameof(StaticPhysics.CheckFall))]
internal static class LooseObjectShortSupport
{
    /// <summary>
    /// This one buffer is shared by every CheckFall call and is read right after each cast. Hits
    /// beyond 32 are dropped.
    /// </summary>
    private static readonly RaycastHit[] s_hits = new RaycastHit[32];
    /// <summary>
    /// Reads ZoneSystem's private m_solidRayMask by name, so the short cast hits the layers that
    /// field names.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZoneSystem, int> s_solidMask = AccessTools.FieldRefAccess<ZoneSystem, int>("m_solidRayMask");
    private const float Above = 0.1f;   // start above the object's center
    private const float Tolerance = 0.05f; // allowance below the object's position
    private const float Extra = 0.05f;  // the short cast's own extra depth

    /// <summary>
    /// A false return skips the original CheckFall, but Harmony still runs the Postfix. __state,
    /// filled by LooseObjectSupport.TrySkip, reaches it either way.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(StaticPhysics __instance, out byte __state)
    {
        if (LooseObjectSupport.TrySkip(__instance, out __state)) return false;
        if (!VpoMethods0171.ShortSupportCast.Value || !__instance.m_checkSolids || ZoneSystem.instance == null) return true; // old behaviour
        var t = __instance.transform;
        Vector3 pos = t.position;
        float radius = __instance.m_fallCheckRadius;
        float d = 0.2f;
        int mask = s_solidMask(ZoneSystem.instance);
        // Example with pos.y = 10 and radius 0: the ray runs from 10.1 down to 9.9 and limit is
        // 9.95. A hit at 9.97 counts as support, and a hit at 9.92 does not. With radius 0.5 the
        // sphere starts centred at 10.6 and its bottom sweeps from 10.1 to 9.9.
        int n = radius <= 0f
            ? Physics.RaycastNonAlloc(pos + Vector3.up * Above, Vector3.down, s_hits, d, mask)
            : Physics.SphereCastNonAlloc(pos + Vector3.up * (radius + Above), radius, Vector3.down, s_hits, d, mask);
        float limit = pos.y - Tolerance;
        for (int i = 0; i < n; i++)
        {
            var col = s_hits[i].collider;
            // Hits on moving bodies and on the object's own child colliders are never treated as
            // support.
            if (col == null || col.attachedRigidbody != null || col.transform.IsChildOf(t)) continue;
            if (s_hits[i].distance <= 0f || s_hits[i].point.y >= limit) // supported close by: the game's full check is skipped
            {
                VpoMethods0171.Once("loose objects check support close by: on");
                return false;
            }
        }
        return true; // nothing close by: the game's full check runs
    }

    [HarmonyPostfix]
    private static void Postfix(StaticPhysics __instance, byte __state) => LooseObjectSupport.After(__instance, __state);
}

// --- 2. effects hidden beyond a distance: a per-layer cull distance ------------------------------------------------------------------------------------

[HarmonyPatch(typeof(GameCamera), "Awake")]
internal static class EffectLayerCull
{
    /// <summary>
    /// The first three fields hold the camera whose distances were saved and the untouched values
    /// to restore. s_liveHooked makes sure the SettingChanged handlers are added only once.
    /// </summary>
    private static Camera s_savedCam;
    private static float[] s_origDistances;
    private static bool s_origSpherical;
    private static bool s_liveHooked;

    [HarmonyPostfix]
    private static void Postfix(GameCamera __instance)
    {
        var cam = __instance.GetComponent<Camera>();
        if (cam == null) return;
        // Runs before the effect-cull check, so the particle layer move is decided even when
        // effect culling is off.
        PrefabParticleCulling.MoveIfCameraSeesEffects(cam); // the first game camera decides whether particles move to TransparentFX
        // Saves the originals before they are changed, so turning the option off restores the
        // pre-cull distances.
        SaveOriginal(cam);
        if (!VpoMethods0171.EffectCull.Value) return;
        var d = cam.layerCullDistances;
        float m = VpoMethods0171.EffectCullMeters.Value;
        foreach (var name in new[] { "TransparentFX", "effect" })
        {
            int layer = LayerMask.NameToLayer(name);
            // A distance of 0 means the layer uses the far plane, so it gets the limit. For m =
            // 288: 0 becomes 288, 500 becomes 288, and 100 stays 100. A layer name that does not
            // exist returns -1 and is skipped.
            if (layer >= 0 && (d[layer] <= 0f || d[layer] > m)) d[layer] = m;
        }
        cam.layerCullDistances = d;
        cam.layerCullSpherical = true; // measured from the camera: at distances of hundreds of meters the plain per-axis rule lets corner effects back in
        VpoMethods0171.Once($"effects drawn within {m:0} m (TransparentFX + effect layers, spherical)");
    }

    private static void SaveOriginal(Camera cam)
    {
        // The originals are replaced only for a different camera instance. A repeated Awake on the
        // same camera keeps the first values instead of saving distances that are already culled.
        if ((object)cam != s_savedCam) { s_savedCam = cam; s_origDistances = cam.layerCullDistances; s_origSpherical = cam.layerCullSpherical; }
        if (s_liveHooked) return;
        s_liveHooked = true;
        // Handlers are added even while effect culling is off, so switching it on later takes
        // effect without a restart. Both handlers pass the on/off switch, so changing only the
        // meters while the switch is off just restores the originals.
        VpoMethods0171.EffectCull.SettingChanged += (_, __) => ApplyLive("Effects Hidden Beyond Distance", VpoMethods0171.EffectCull.Value);
        VpoMethods0171.EffectCullMeters.SettingChanged += (_, __) => ApplyLive("Effects Draw Distance", VpoMethods0171.EffectCull.Value);
    }

    private static void ApplyLive(string key, bool on)
    {
        var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
        if (cam == null || (object)cam != s_savedCam || s_origDistances == null)
        {
            Plugin.Log.LogInfo("[OblaLin] " + key + " now " + (on ? "ON" : "OFF") + ", applied live: no game camera with saved distances here; the next camera Awake applies it");
            return;
        }
        // Each change starts again from the saved originals, so changes do not pile up. For
        // example, moving from 288 to 500 turns an original 0 into 500, whereas the current 288
        // would have been kept because it is under 500.
        var d = (float[])s_origDistances.Clone();
        float m = VpoMethods0171.EffectCullMeters.Value;
        if (on)
            foreach (var name in new[] { "TransparentFX", "effect" })
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0 && (d[layer] <= 0f || d[layer] > m)) d[layer] = m;
            }
        cam.layerCullDistances = d;
        // When switched off, this restores the camera's own spherical flag rather than forcing it
        // false.
        cam.layerCullSpherical = on || s_origSpherical;
        Plugin.Log.LogInfo("[OblaLin] " + key + " now " + (on ? "ON" : "OFF") + ", applied live: " + (on ? $"effect layers culled at {m:0} m (spherical)" : "camera layer cull distances restored to the originals"));
    }
}

// --- 3. grass and clutter drawn in the alpha-test queue ------------------------------------------------------------------------------------------------

[HarmonyPatch(typeof(ClutterSystem), "Awake")]
internal static class ClutterAlphaTestQueue
{
    /// <summary>
    /// Each entry is keyed by the material object and holds its queue from before the first change,
    /// so materials shared by several clutter entries are recorded once.
    /// </summary>
    private static readonly Dictionary<Material, int> s_origQueue = new();
    private static bool s_liveHooked;

    [HarmonyPostfix]
    private static void Postfix(ClutterSystem __instance)
    {
        // Hooked before the early return, so a switch that is off at Awake can still be turned on
        // live.
        HookLive();
        if (!VpoMethods0171.ClutterQueue.Value || __instance.m_clutter == null) return;
        int changed = 0;
        foreach (var clutter in __instance.m_clutter)
        {
            var ir = clutter?.m_prefab != null ? clutter.m_prefab.GetComponent<InstanceRenderer>() : null;
            if (ir != null && ir.m_material != null && !s_origQueue.ContainsKey(ir.m_material)) s_origQueue[ir.m_material] = ir.m_material.renderQueue;
            // 2450 is Unity's AlphaTest queue. Materials already there are left alone and are not
            // counted.
            if (ir == null || ir.m_material == null || ir.m_material.renderQueue == 2450) continue;
            ir.m_material.renderQueue = 2450; // alpha test: after opaque geometry
            changed++;
        }
        if (changed > 0) VpoMethods0171.Once($"grass drawn in the alpha-test queue ({changed} clutter material(s))");
    }

    private static void HookLive()
    {
        if (s_liveHooked) return;
        s_liveHooked = true;
        VpoMethods0171.ClutterQueue.SettingChanged += (_, __) => ApplyLive();
    }

    private static void ApplyLive()
    {
        bool on = VpoMethods0171.ClutterQueue.Value;
        var cs = ClutterSystem.instance;
        int changed = 0;
        if (cs != null && cs.m_clutter != null)
            foreach (var clutter in cs.m_clutter)
            {
                var ir = clutter?.m_prefab != null ? clutter.m_prefab.GetComponent<InstanceRenderer>() : null;
                if (ir == null || ir.m_material == null) continue;
                var m = ir.m_material;
                // A material missing here was never changed by the Awake postfix, for example
                // because the switch was off there, so its current queue is taken as the original.
                if (!s_origQueue.TryGetValue(m, out int orig)) { orig = m.renderQueue; s_origQueue[m] = orig; }
                int target = on ? 2450 : orig;
                if (m.renderQueue != target) { m.renderQueue = target; changed++; }
            }
        Plugin.Log.LogInfo($"[OblaLin] Grass Drawn In Alpha Test Queue now {(on ? "ON" : "OFF")}, applied live: {changed} clutter material(s) {(on ? "moved to the alpha-test queue" : "back to their original queue")}{(cs == null ? " (no grass system here; the next ClutterSystem Awake applies it)" : "")}");
    }
}

// --- 4. building pieces grouped per terrain tile registration ------------------------------------------------------------------------------------------

[HarmonyPatch]
internal static class PieceHeightmapGroups
{
    internal static bool Attached;
    /// <summary>
    /// Groups are attached weakly to each Heightmap, so a group lives no longer than its tile.
    /// </summary>
    private static readonly ConditionalWeakTable<Heightmap, Group> s_groups = new();
    private static readonly System.Reflection.EventInfo s_event = typeof(Heightmap).GetEvent("m_clearConnectedWearNTearCache");
    /// <summary>
    /// Open delegates to the event's add and remove accessors: s_add(hm, a) does the same as
    /// subscribing a to the event on hm, and s_remove unsubscribes it.
    /// </summary>
    private static readonly Action<Heightmap, Action> s_add = (Action<Heightmap, Action>)Delegate.CreateDelegate(typeof(Action<Heightmap, Action>), s_event.GetAddMethod());
    private static readonly Action<Heightmap, Action> s_remove = (Action<Heightmap, Action>)Delegate.CreateDelegate(typeof(Action<Heightmap, Action>), s_event.GetRemoveMethod());

    [HarmonyPatch(typeof(WearNTear), "Start"), HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> StartT(IEnumerable<CodeInstruction> code) => Swap(code, s_event?.GetAddMethod(), nameof(Subscribe), "Start");

    [HarmonyPatch(typeof(WearNTear), "OnDestroy"), HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> DestroyT(IEnumerable<CodeInstruction> code) => Swap(code, s_event?.GetRemoveMethod(), nameof(Unsubscribe), "OnDestroy");

    /// <summary>
    /// The instance call hm.add(a) takes the same stack arguments as the static Subscribe(hm, a),
    /// so only the opcode and the operand change. This is an iterator, so the log lines below run
    /// only once Harmony has read every instruction.
    /// </summary>
    private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code, System.Reflection.MethodInfo target, string ours, string where)
    {
        var mine = AccessTools.Method(typeof(PieceHeightmapGroups), ours);
        int n = 0;
        System.Reflection.MethodInfo other = null;
        foreach (var ci in code)
        {
            if (target != null && ci.Calls(target)) { ci.opcode = System.Reflection.Emit.OpCodes.Call; ci.operand = mine; n++; if (where == "Start") Attached = true; }
            else if (other == null && ci.operand is System.Reflection.MethodInfo m && TakesHeightmapAndPiece(m))
                other = m; // another patch's per-tile handler on this event
            yield return ci;
        }
        if (n == 0 && other != null)
            Plugin.Log.LogInfo($"[OblaLin] WearNTear.{where}: the heightmap subscription was already replaced by another patch ({other.DeclaringType?.Name}.{other.Name}, which groups pieces per heightmap); 'Pieces Grouped Per Terrain Tile' stays out there, nothing lost");
        else if (n == 0)
            Plugin.Log.LogInfo($"[OblaLin] WearNTear.{where}: the heightmap subscription is not in this method (another mod already handles it there, or the game changed); 'Pieces Grouped Per Terrain Tile' stays out there");
    }

    /// <summary>
    /// Matches a static (Heightmap, WearNTear) method declared by another type. It is used only to
    /// word the log message.
    /// </summary>
    private static bool TakesHeightmapAndPiece(System.Reflection.MethodInfo m)
    {
        if (m.DeclaringType == typeof(PieceHeightmapGroups)) return false;
        var p = m.GetParameters();
        return p.Length == 2 && p[0].ParameterType == typeof(Heightmap) && p[1].ParameterType == typeof(WearNTear);
    }

    /// <summary>
    /// Only delegates bound to a WearNTear's ClearCachedSupport are grouped. Any other handler goes
    /// straight to the event.
    /// </summary>
    private static WearNTear PieceOf(Action a) => a != null && a.Target is WearNTear w && a.Method.Name == "ClearCachedSupport" ? w : null;

    private static void Subscribe(Heightmap hm, Action a)
    {
        WearNTear piece = PieceOf(a);
        if (!VpoMethods0171.HeightmapSubs.Value || piece == null || hm == null)
        {
            // Pieces subscribed while the switch is off are added to the event directly.
            // Unsubscribe falls back to s_remove for them.
            if (hm != null) s_add(hm, a); // not ours: the game's own per-piece subscription
            return;
        }
        if (!s_groups.TryGetValue(hm, out var g))
        {
            g = new Group();
            g.Handler = g.ClearAll;
            s_groups.Add(hm, g);
            // The tile's event then holds one handler no matter how many pieces sit on it. The
            // Pieces set also means a piece subscribed twice is cleared once per event.
            s_add(hm, g.Handler); // one subscription on the tile for the whole group
            VpoMethods0171.Once("pieces grouped per terrain tile: on");
        }
        g.Pieces.Add(piece);
    }

    private static void Unsubscribe(Heightmap hm, Action a)
    {
        if (hm == null) return;
        WearNTear piece = PieceOf(a);
        // If the piece is not in a group, it was subscribed directly, so it is removed from the
        // event itself. This also covers the switch being toggled between Start and OnDestroy.
        if (piece != null && s_groups.TryGetValue(hm, out var g) && g.Pieces.Remove(piece)) return; // the piece left its tile's group
        s_remove(hm, a);
    }

    private sealed class Group
    {
        internal Action Handler;
        internal readonly HashSet<WearNTear> Pieces = new();
        internal readonly List<WearNTear> Scratch = new();

        internal void ClearAll()
        {
            Scratch.Clear();
            // Looping over a copy means changes to Pieces made during the ClearCachedSupport calls
            // cannot break the loop.
            Scratch.AddRange(Pieces); // iterate a copy
            // Destroyed Unity objects compare equal to null, so pieces destroyed without
            // unsubscribing are skipped.
            foreach (var p in Scratch) if (p != null) p.ClearCachedSupport();
            Scratch.Clear();
        }
    }
}

// --- 5. fire particles paused while off screen -----------------------------------------------------------------------------------------------------

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class PrefabParticleCulling
{
    private static readonly List<GameObject> s_toMove = new();
    /// <summary>
    /// s_done makes the prefab pass run only once, and only with the switch on. s_moveDecided makes
    /// the layer decision happen once. s_culled counts only systems whose mode actually changed.
    /// </summary>
    private static bool s_done;
    private static bool s_moveDecided;
    private static int s_culled;

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)] // after other Awake postfixes have added their prefabs (their effects count too)
    private static void Postfix(ZNetScene __instance)
    {
        // A first Awake with the switch off does not set s_done, so a later Awake can still run
        // with it on.
        if (s_done || !VpoMethods0171.ParticleCulling.Value || __instance == null || __instance.m_prefabs == null) return;
        s_done = true;
        int layerEffect = LayerMask.NameToLayer("effect"), layerFx = LayerMask.NameToLayer("TransparentFX");

        foreach (var prefab in __instance.m_prefabs)
        {
            if (prefab == null) continue;
            foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var go = ps.gameObject;
                // Named systems get their culling mode changed and then fall through to the layer
                // step, even if they carry a collider.
                var cull = CullingFor(go.name);
                if (cull != null)
                {
                    var main = ps.main;
                    if (main.cullingMode != cull.Value) { main.cullingMode = cull.Value; s_culled++; }
                }
                else if (go.GetComponent<Collider>() != null || go.GetComponent<Rigidbody>() != null)
                {
                    continue; // objects with a collider or rigidbody keep their layer
                }
                // collected for TransparentFX; moved only if the game camera draws that layer
                if (layerFx >= 0 && go.layer != layerEffect && go.layer != layerFx) s_toMove.Add(go);
            }
        }
        FixesApi.ParticleCullingActive = true;
        // The move is decided by the game camera, now if it exists, else when it awakes.
        MoveIfCameraSeesEffects(null);
    }

    internal static void MoveIfCameraSeesEffects(Camera cam)
    {
        // Runs from this postfix and from the GameCamera postfix. It does nothing until the
        // prefabs are collected and a camera is found, so the later of the two performs the move.
        if (s_moveDecided || !s_done) return;
        if (cam == null) cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
        if (cam == null) return;
        s_moveDecided = true;
        int layerFx = LayerMask.NameToLayer("TransparentFX");
        // The move is skipped when the camera's culling mask lacks the TransparentFX bit, because
        // objects moved to that layer would stop being drawn. The list is cleared in both
        // branches.
        if (layerFx < 0 || (cam.cullingMask & (1 << layerFx)) == 0)
        {
            VpoMethods0171.Once($"fire particles pause off screen: {s_culled} system(s) culled; particle layer move SKIPPED (the main camera does not draw TransparentFX, mask 0x{cam.cullingMask:X8})");
            s_toMove.Clear();
            return;
        }
        int moved = 0;
        foreach (var go in s_toMove) if (go != null) { go.layer = layerFx; moved++; }
        s_toMove.Clear();
        VpoMethods0171.Once($"fire particles pause off screen: {s_culled} system(s) culled, {moved} particle object(s) moved to TransparentFX (the main camera draws it; mask 0x{cam.cullingMask:X8})");
    }

    /// <summary>
    /// Names must match exactly, case included. Pause freezes a system off screen, while
    /// PauseAndCatchUp advances it on return, so flames and smoke look current when seen again.
    /// </summary>
    private static ParticleSystemCullingMode? CullingFor(string name) => name switch
    {
        "flare" => ParticleSystemCullingMode.Pause,           // campfire and smelter light: paused off screen
        "flames" or "embers" or "flames (1)" or "low_flames"
            or "sparcs (1)" or "smoke (1)" => ParticleSystemCullingMode.PauseAndCatchUp, // torches, freestanding braziers, bonfires, fire pits, smelters
        _ => null,
    };
}
