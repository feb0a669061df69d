using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
// Floating body chains. A serpent's body is made of chained parts moved by Tail components; a part with
// m_waterSurfaceCheck is kept at the water surface, but the game sinks it slowly (m_gravityInWater),
// so the middle of a resting body hangs down under the water.
//
// The fix: on Awake, a part with a water surface check gets a negative m_gravityInWater, so it rises
// back to the surface at the configured speed. While such a part is in water, the frame time its
// sink step uses is capped at 1/60 s (TailSurfaceSink), so a long frame does not move it far at once.
// Out of the water nothing changes.
[HarmonyPatch(typeof(Tail), nameof(Tail.Awake))]
static class TailBuoyancy
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> RiseSpeed;

    /// <summary>
    /// Counts parts changed on Awake; read through Applied.
    /// </summary>
    private static int s_applied;
    private static bool s_infoSaid;

    internal static void Bind(ConfigFile c)
    {
        Enabled = c.Bind("Creatures", "Body Chains Float In Water", true,
            "Serpents and other long-bodied creatures float on the water instead of slowly hanging the middle "
            + "of their body down when they hold still. Out of the water nothing changes. Applies to creatures "
            + "that appear after the change.");
        RiseSpeed = c.Bind("Creatures", "Body Chains Float In Water Speed", 1f,
            new ConfigDescription("With Body Chains Float In Water: how fast (m/s) a body part under the water "
                + "rises back to the surface. The game sinks it at 0.1 m/s.",
                new AcceptableValueRange<float>(0.1f, 5f)));
    }

    // a negative m_gravityInWater makes a part under the water rise instead of sink
    [HarmonyPostfix]
    static void Postfix(Tail __instance)
    {
        // Set once on Awake, so toggling the option only affects Tails created afterwards. Parts
        // without m_waterSurfaceCheck keep the game's value.
        if (Enabled == null || !Enabled.Value || __instance == null || !__instance.m_waterSurfaceCheck) return;
        float speed = RiseSpeed != null ? RiseSpeed.Value : 1f;
        // Abs keeps the value negative whatever the config holds. The default 1 gives
        // m_gravityInWater -1.
        __instance.m_gravityInWater = -Mathf.Abs(speed);
        s_applied++;
        if (s_infoSaid) return;
        s_infoSaid = true;
        Plugin.Log.LogInfo($"[OblaLin] body chains float in water: '{__instance.name}' and later long-bodied creatures rise at {speed:0.##} m/s under the water instead of sinking (the game: 0.1 m/s down).");
    }

    internal static int Applied => s_applied;
}

// caps the frame time of the sink step at 1/60 s while the part is in water
[HarmonyPatch(typeof(Tail), nameof(Tail.CustomLateUpdate))]
static class TailSurfaceSink
{
    const float StepAt60 = 1f / 60f;

    // the in-water step reads m_gravityInWater after the liquid level test
    static readonly FieldInfo s_gravity = AccessTools.Field(typeof(Tail), "m_gravityInWater");
    static readonly MethodInfo s_liquid = AccessTools.Method(typeof(Floating), nameof(Floating.GetLiquidLevel),
        new[] { typeof(Vector3), typeof(float), typeof(LiquidType) });

    // after the m_gravityInWater read of the in-water step: load the stored liquid level and pass dt through CapDt
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        // The liquid level result is expected to be stored by the instruction right after the
        // call; that store names the local to load again.
        int callAt = code.FindIndex(i => (i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt) && i.operand is MethodInfo m && m == s_liquid);
        CodeInstruction load = callAt >= 0 && callAt + 1 < code.Count ? LoadFromStore(code[callAt + 1]) : null;
        int gravity = -1;
        if (load != null)
            for (int k = callAt + 2; k < code.Count; k++)
                if (code[k].opcode == OpCodes.Ldfld && code[k].operand is FieldInfo fi && fi == s_gravity) { gravity = k; break; }
        // The six instructions before the m_gravityInWater read and the two after must match the in-water
        // step: local, two field addresses, dup, float load, this, then dt and multiply. Any other
        // shape leaves the method as the game wrote it.
        bool shaped = gravity >= 6 && gravity + 2 < code.Count && !(load is null)
            && code[gravity - 6].IsLdloc()
            && code[gravity - 5].opcode == OpCodes.Ldflda
            && code[gravity - 4].opcode == OpCodes.Ldflda
            && code[gravity - 3].opcode == OpCodes.Dup
            && code[gravity - 2].opcode == OpCodes.Ldind_R4
            && code[gravity - 1].opcode == OpCodes.Ldarg_0
            && code[gravity + 1].opcode == OpCodes.Ldarg_1
            && code[gravity + 2].opcode == OpCodes.Mul;
        if (!shaped)
        {
            Plugin.Log.LogWarning("[OblaLin] body chains float in water: Tail.CustomLateUpdate's in-water step has an unexpected shape; its low-fps cap is left out (the game's step).");
            return code;
        }
        // Both inserts go at gravity + 2, so the order becomes Ldarg_1, liquid load, CapDt, Mul:
        // dt is replaced by CapDt(dt, liquid) before it multiplies m_gravityInWater.
        code.Insert(gravity + 2, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(TailSurfaceSink), nameof(CapDt))));
        code.Insert(gravity + 2, load);
        return code;
    }

    // the load matching the store of the liquid level (the variable index can differ between builds)
    static CodeInstruction LoadFromStore(CodeInstruction store)
    {
        // The new load must read the local the store wrote; the short and long forms carry their
        // operand across. Any other store gives null and the cap is left out.
        if (store.opcode == OpCodes.Stloc_0) return new CodeInstruction(OpCodes.Ldloc_0);
        if (store.opcode == OpCodes.Stloc_1) return new CodeInstruction(OpCodes.Ldloc_1);
        if (store.opcode == OpCodes.Stloc_2) return new CodeInstruction(OpCodes.Ldloc_2);
        if (store.opcode == OpCodes.Stloc_3) return new CodeInstruction(OpCodes.Ldloc_3);
        if (store.opcode == OpCodes.Stloc_S) return new CodeInstruction(OpCodes.Ldloc_S, store.operand);
        if (store.opcode == OpCodes.Stloc) return new CodeInstruction(OpCodes.Ldloc, store.operand);
        return null;
    }

    internal static float CapDt(float dt, float liquid)
    {
        // A liquid level of -9000 or lower is treated as out of water and keeps dt. In water, a
        // 0.05 s frame at 20 fps becomes 0.0167 s, a third of the step.
        if (TailBuoyancy.Enabled == null || !TailBuoyancy.Enabled.Value || liquid <= -9000f || dt <= StepAt60) return dt;
        return StepAt60;
    }
}
}
