using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
// TerrainComp.Load reads two timestamps with ZPackage.ReadDouble: the terrain generation time, and the
// time its flattened ground went snowy. Upgrade World's zone / border reset can write a zone's terrain
// data WITHOUT the snow timer, so the read runs past the end of the data, throws, and Load never
// finishes, leaving the saved terrain edit undrawn in that zone.
//
// The snow-timer read is routed through ReadSnowTimer: while the package has fewer than 8 bytes left it
// returns 0 instead of throwing, so the zone loads normally. If this client owns the zone, the terrain
// data is then saved once in full, so the stored copy holds the timer again.
[HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.Load))]
static class TerrainShortSnowTimer
{
    /// <summary>
    /// Null until Bind runs; Prepare treats null as on, so the patch is applied by default.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;

    // the read that is guarded (TerrainComp.Load reads the generation time, then the snow timer, with it)
    private static readonly MethodInfo s_readDouble = AccessTools.Method(typeof(ZPackage), nameof(ZPackage.ReadDouble));
    private static bool s_short;
    private static bool s_infoSaid;
    private static int s_since;
    private static int s_healedSince;
    private static float s_nextDebug;
    private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> s_nview = AccessTools.FieldRefAccess<TerrainComp, ZNetView>("m_nview");
    // the game's own save, found once by name
    private static readonly Action<TerrainComp, bool> s_save = AccessTools.MethodDelegate<Action<TerrainComp, bool>>(
        AccessTools.Method(typeof(TerrainComp), nameof(TerrainComp.Save), new[] { typeof(bool) }));

    internal static void Bind(ConfigFile c)
    {
        Enabled = c.Bind("Terrain", "Load Terrain Saved Without Snow Timer", true,
            "A zone whose terrain data was rewritten without its snow timer (Upgrade World's zone / border reset does "
            + "this) loads normally instead of throwing an error and skipping the redraw. If this client owns that zone, "
            + "it saves it once in full so the stored copy is repaired.");
    }

    // the fix is off (the toggle, or the game no longer has this member to find): the game code stays untouched
    static bool Prepare()
    {
        if (Enabled != null && !Enabled.Value) return false;
        if (s_readDouble == null)
        {
            Plugin.Log.LogWarning("[OblaLin] short terrain data guard: ZPackage.ReadDouble not found; left out (vanilla behaviour).");
            return false;
        }
        return true;
    }

    // reroute the second ZPackage.ReadDouble call (the snow timer) through the bound check; any other shape is left as it is
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var src = new List<CodeInstruction>(instructions);
        var hits = new List<int>();
        for (int i = 0; i < src.Count; i++)
            if ((src[i].opcode == OpCodes.Callvirt || src[i].opcode == OpCodes.Call) && src[i].operand is MethodInfo m && m == s_readDouble) hits.Add(i);
        // Any other count than the two reads means Load has another shape; patching a guess could reroute the
        // wrong read, so the method is returned unchanged.
        if (hits.Count != 2)
        {
            Plugin.Log.LogWarning($"[OblaLin] short terrain data guard: TerrainComp.Load has {hits.Count} timestamp reads (expected 2); left as vanilla wrote it.");
            return src;
        }
        // ReadSnowTimer takes the ZPackage from the stack just as the instance call did and leaves
        // a double, so the stack shape does not change.
        var replace = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(TerrainShortSnowTimer), nameof(ReadSnowTimer)));
        // The new call keeps the old one's labels and exception blocks, so branches and try
        // regions that pointed at the read still land on it.
        replace.labels.AddRange(src[hits[1]].labels);
        replace.blocks.AddRange(src[hits[1]].blocks);
        src[hits[1]] = replace;
        return src;
    }

    internal static double ReadSnowTimer(ZPackage pkg)
    {
        // A double takes 8 bytes. With fewer left, ReadDouble would read past the end and throw,
        // so the timer reads as 0 and the load is marked short.
        if (pkg.GetPos() + 8 <= pkg.Size()) return pkg.ReadDouble();
        s_short = true;
        return 0.0;
    }

    // reset the flag, to know afterwards if this load hit the short data
    static void Prefix() { s_short = false; }

    static void Postfix(TerrainComp __instance, bool __result)
    {
        // Only loads that hit short data go on. The flag is cleared at once so the next load
        // starts clean.
        if (!s_short) return;
        s_short = false;
        if (__instance == null) return;

        string zone;
        try
        {
            // The zone id is only for the log; any failure gives "?" so the re-save below still
            // runs.
            Vector2s id = ZoneSystem.GetZone(__instance.transform.position);
            zone = $"{id.x},{id.y}";
        }
        catch { zone = "?"; }

        // the terrain data loaded: store it again in full (this client owns the zone)
        bool healed = false;
        // Only a load that reported success is saved again, and only when this client owns the
        // zone; other clients leave the stored copy as it is.
        if (__result && s_save != null)
        {
            ZNetView nview = s_nview(__instance);
            if (nview != null && nview.IsValid() && nview.IsOwner())
            {
                try { s_save(__instance, false); healed = true; }
                catch (Exception ex) { Plugin.Log.LogDebug($"[OblaLin] short terrain data guard: re-save of zone {zone} failed: {ex.Message}"); }
            }
        }
        s_since++;
        if (healed) s_healedSince++;

        // The first short load logs once at info level and opens a one-minute window. Later ones
        // are only counted and summed up at most once a minute.
        if (!s_infoSaid)
        {
            s_infoSaid = true;
            Plugin.Log.LogInfo($"[OblaLin] zone {zone}: its terrain data was saved without the snow timer (Upgrade World's zone / border reset does this); loaded it normally instead of an error"
                + (healed ? ", and saved it in full again (this client owns it)." : "."));
            s_since = s_healedSince = 0;
            s_nextDebug = Time.unscaledTime + 60f;
            return;
        }
        float now = Time.unscaledTime;
        if (now < s_nextDebug) return;
        s_nextDebug = now + 60f;
        if (FfLog.DebugOn) Plugin.Log.LogDebug($"[OblaLin] short terrain data guard (last minute): {s_since} zone load(s) without the snow timer, {s_healedSince} saved in full again; latest zone {zone}");
        // Counters restart every window even with debug logging off, so each summary covers one
        // minute only.
        s_since = s_healedSince = 0;
    }
}
}
