using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
// Steady body chains at any frame rate. Serpents and other creatures whose body is not one mesh are
// built from chained pieces, each pulled towards the piece ahead of it by a fixed fraction
// (m_smoothness) per frame, so the body's shape depends on the frame rate.
//
// The fix makes the pull depend on the frame time: the per-step pull becomes
// 1 - (1 - smoothness)^(dt * 60), which equals the game's pull at 60 fps. Frame times longer than
// 120 ms are clamped, so a single hitch frame does not snap a chain.
//
// The game reads m_smoothness twice in Tail.CustomLateUpdate; both reads are rewritten together.
[HarmonyPatch(typeof(Tail), nameof(Tail.CustomLateUpdate))]
static class TailFrameRate
{
    internal static ConfigEntry<bool> Enabled;

    const float HitchCap = 0.12f;     // the longest frame time (120 ms) a chain step is given
    const float ReferenceRate = 60f;  // the frame rate (1 / dt) the fix calls the same as the game

    internal static void Bind(ConfigFile c)
    {
        Enabled = c.Bind("Creatures", "Steady Body Chains At Low Frame Rate", true,
            "Serpents and other long-bodied creatures keep the same shape at any frame rate and "
            + "through game hitches, instead of the body trailing and sagging more when the frame "
            + "rate is low. Looks the same as the game at 60 fps.");
    }

    static bool s_applied;
    static bool s_infoSaid;
    static int s_clamped;
    static float s_nextLog;

    static bool On => Enabled != null && Enabled.Value && s_applied;

    // clamp the frame time at 120 ms, so one hitch frame does not snap a chain
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static void Prefix(ref float dt)
    {
        // Clamps only when the transpiler ran (On). The changed dt is the argument the body reads,
        // so ScaledSmoothness also gets the clamped value through Ldarg_1.
        if (!On || dt <= HitchCap) return;
        dt = HitchCap;
        s_clamped++;
        float now = Time.unscaledTime;
        if (now < s_nextLog) return;
        s_nextLog = now + 60f;
        if (FfLog.DebugOn) Plugin.Log.LogDebug($"[OblaLin] steady body chains (last minute): {s_clamped} hitch frame(s) clamped to {HitchCap * 1000f:0} ms for body chains");
        s_clamped = 0;
    }

    // each value read out of m_smoothness is scaled by the frame time (dt, the method's argument)
    static readonly FieldInfo s_smoothness = AccessTools.Field(typeof(Tail), "m_smoothness");

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        var reads = new List<int>();
        for (int i = 0; i < code.Count; i++)
        {
            if (code[i].opcode != OpCodes.Ldfld) continue;
            if (!(code[i].operand is FieldInfo f) || f != s_smoothness) continue;
            reads.Add(i);
        }
        // Both reads must be rewritten together or neither. When the count differs, s_applied
        // stays false, so the hitch clamp is off too.
        if (reads.Count != 2)
        {
            Plugin.Log.LogWarning($"[OblaLin] steady body chains: Tail.CustomLateUpdate reads m_smoothness {reads.Count} time(s) (expected 2); left as the game wrote it.");
            return code;
        }
        // after each read: load dt and convert the value on the evaluation stack
        var scale = AccessTools.Method(typeof(TailFrameRate), nameof(ScaledSmoothness));
        // Inserting from the last read backwards keeps the earlier recorded index valid. Each read
        // ends up followed by Ldarg_1 then the call, so the stack holds smoothness then dt.
        for (int k = reads.Count - 1; k >= 0; k--)
        {
            code.Insert(reads[k] + 1, new CodeInstruction(OpCodes.Call, scale));
            code.Insert(reads[k] + 1, new CodeInstruction(OpCodes.Ldarg_1));
        }
        // On depends on this, so the prefix clamp and the scaling only run when both reads were
        // rewritten.
        s_applied = true;
        return code;
    }

    // the pull for this step, equal to the game's own smoothness at 60 fps
    internal static float ScaledSmoothness(float smoothness, float dt)
    {
        // Off, out-of-range smoothness or a non-positive dt returns the game's value unchanged.
        if (!On || smoothness <= 0f || smoothness >= 1f || dt <= 0f) return smoothness;
        if (!s_infoSaid)
        {
            s_infoSaid = true;
            Plugin.Log.LogInfo("[OblaLin] steady body chains: creature body chains pull back by frame time (the same as the game at 60 fps at any frame rate; hitch frames clamped).");
        }
        // Example with smoothness 0.3: at dt 1/60 the exponent is 1, giving 0.3; at dt 1/30 it is
        // 2, giving 0.51; at the 0.12 cap it is 7.2, giving about 0.92.
        return 1f - Mathf.Pow(1f - smoothness, dt * ReferenceRate);
    }
}
}
