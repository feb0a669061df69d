/*
 * Intercepts console 'spawn' commands with a Harmony prefix on Terminal.TryRunCommand. When the
 * count exceeds the small threshold, the command becomes a Job queued on a persistent Driver
 * MonoBehaviour. On each Update the driver takes the head job and makes at most one per-frame
 * batch. A batch either re-runs the vanilla command with the count word replaced by the batch
 * size, or instantiates the prefab itself at the next spiral points snapped to the ground. The
 * static s_reentry flag is set around those re-runs so the prefix lets them through instead of
 * taking them over again. Jobs run one at a time in queue order, and the whole queue is dropped
 * once the world or local player is gone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    /// <summary>
    /// A console 'spawn' of more than 'Spawn Guard Small' objects is made a few
    /// frames at a time instead of all at once. A plain prefab is placed on a
    /// spiral in front of the player, each spot snapped onto the ground; a
    /// wildcard or a command with pickup flags (p/e/i) is run through the vanilla
    /// command in batches. 'Spawn Guard Max Per Command' (0 = no cap) limits the
    /// total, split across the prefabs a wildcard names.
    /// </summary>
    internal static class ConsoleSpawnGuard
    {
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Set by Bind. TryTakeOver checks Enabled for null but reads Small, PerFrame and
        /// MaxPerCommand without a check once a command passes its first tests, so Bind must run
        /// before any spawn reaches the patch.
        /// </summary>
        internal static ConfigEntry<int> Small, PerFrame, MaxPerCommand;

        /// <summary>
        /// Spacing scales the spiral radius. Point i sits Spacing*sqrt(i+0.5) from the centre, e.g.
        /// 1.2*sqrt(0.5) ≈ 0.85 for the first point and 1.2*sqrt(100.5) ≈ 12.0 for the
        /// hundred-and-first.
        /// </summary>
        private const float Spacing = 1.2f;
        /// <summary>
        /// Angle step between consecutive spiral points, in radians (about 137.5 degrees), so
        /// successive objects do not line up along one ray.
        /// </summary>
        private const float GoldenAngle = 2.3999631f;
        /// <summary>
        /// Length of the first downward probe, and the height above StartedY where the fallback
        /// probe starts; the fallback then reaches twice this far.
        /// </summary>
        private const float GroundProbe = 40f;
        /// <summary>
        /// The first probe starts this far above the player's starting height, so ground a little
        /// higher than the player is still hit.
        /// </summary>
        private const float NearProbe = 1.5f;

        /// <summary>
        /// Reflected accessor to Terminal's private static 'commands' table, read to find the
        /// registered 'spawn' command.
        /// </summary>
        private static readonly AccessTools.FieldRef<Dictionary<string, Terminal.ConsoleCommand>> s_commands =
            AccessTools.StaticFieldRefAccess<Dictionary<string, Terminal.ConsoleCommand>>(AccessTools.Field(typeof(Terminal), "commands"));
        /// <summary>
        /// -1 means the mask is not yet built; SpiralPoint fills it on first use.
        /// </summary>
        private static int s_groundMask = -1;
        /// <summary>
        /// True only while the driver re-runs a vanilla batch, so TryTakeOver passes that inner
        /// call to vanilla instead of queuing a new job.
        /// </summary>
        private static bool s_reentry;

        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("Console", "Spawn Guard", true,
                "A large console 'spawn' (more than 'Spawn Guard Small') is made over several frames and spread "
                + "out around you instead of all at once in one spot, which could crash the game. Small spawns are vanilla.");
            Small = c.Bind("Console", "Spawn Guard Small", 50, new ConfigDescription(
                "Spawns of this many objects or fewer run exactly as vanilla.", new AcceptableValueRange<int>(1, 1000)));
            PerFrame = c.Bind("Console", "Spawn Guard Per Frame", 50,
                new ConfigDescription(
                    "A large spawn makes this many objects each frame.", new AcceptableValueRange<int>(1, 1000),
                    System.Array.Empty<object>()));
            // 0 turns the cap off; a positive cap is divided among a wildcard's matches in
            // TryTakeOver.
            MaxPerCommand =
                c.Bind("Console", "Spawn Guard Max Per Command", 0,
                    new ConfigDescription(
                        "The most objects one large spawn command makes (the rest are skipped, with a message). 0 = no cap (default): "
                        + "the full count arrives, Spawn Guard Per Frame a frame.", new AcceptableValueRange<int>(0, 100000),
                        System.Array.Empty<object>()));

        }

        // -------------------------------------------------------- Terminal

        // true = the command is taken over; false = vanilla runs it untouched.
        private static bool TryTakeOver(Terminal terminal, string text, bool skipAllowedCheck)
        {
            // Every false return leaves the command to vanilla, including vanilla's own error
            // messages.
            if (s_reentry || Enabled == null || !Enabled.Value || string.IsNullOrEmpty(text) || terminal == null)
                return false;

            // Split on single spaces: words[1] is the prefab name and words[2] the count. The
            // vanilla-batch path later rewrites words[2], which is why at least three words are
            // required.
            string[] words = text.Split(' ');
            if (words.Length < 3 || !string.Equals(words[0], "spawn", StringComparison.OrdinalIgnoreCase))
                return false;

            Dictionary<string, Terminal.ConsoleCommand> commands = s_commands();
            if (commands == null || !commands.TryGetValue("spawn", out Terminal.ConsoleCommand command) || command == null)
                return false;             // nothing here can run a spawn: vanilla reports
            if (!command.IsValid(terminal, skipAllowedCheck))
                return false;             // cheats off / wrong world: vanilla reports
            // Both are needed: the player gives the spiral centre and ZNetScene resolves the
            // prefab.
            if (Player.m_localPlayer == null || ZNetScene.instance == null)
                return false;

            var args = new Terminal.ConsoleEventArgs(text, terminal, command);
            // The count defaults to 1 when missing or unparsable. With Small at 50, 'spawn Boar
            // 80' gives 80 and is taken over, while 'spawn Boar 50' stays vanilla.
            int count = args.TryParameterInt(2, 1);
            if (count <= Small.Value)
                return false;

            string prefabName = args[1];
            // A trailing '*' on a name of at least two characters marks a wildcard; a lone '*' is
            // handled as a plain name.
            bool wildcard = prefabName.Length >= 2 && prefabName[prefabName.Length - 1] == '*';
            // Pickup flags are set by the vanilla command, so those run through it.
            bool vanillaParity = args.HasArgumentAnywhere("p", 2, true)
                || args.HasArgumentAnywhere("e", 2, true)
                || args.HasArgumentAnywhere("i", 2, true);
            // At least 1, so a wildcard with no matches still divides without a zero divisor.
            int matches = wildcard ? Mathf.Max(1, WildcardMatches(prefabName)) : 1;
            int cap = MaxPerCommand.Value;        // 0 = no cap
            // With cap 1000, a wildcard naming 4 prefabs and count 500: cap/matches = 250, so
            // total = min(500, 250) = 250 per prefab. With cap 0 the full count is kept.
            int total = cap > 0 ? Mathf.Min(count, Mathf.Max(1, cap / matches)) : count;
            // The per-frame budget is split the same way: PerFrame 50 over 4 prefabs gives 12 per
            // prefab a frame, and never less than 1.
            int perFrame = Mathf.Max(1, PerFrame.Value / matches);
            // Ceiling division: a total of 250 at 12 a frame is 21 frames (20 full batches of 12,
            // then one of 10).
            int frames = (total + perFrame - 1) / perFrame;
            var job = new Job { Total = total, PerFrame = perFrame, Name = prefabName,
                Terminal = terminal, SkipAllowedCheck = skipAllowedCheck };

            string capNote = total < count ? $" (capped at {total} of {count}: 'Spawn Guard Max Per Command')" : "";
            string perPrefab = matches > 1 ? $" each of {matches} prefabs" : "";
            // Wildcards and pickup flags keep the words and re-run the vanilla command for each
            // batch; every other spawn is placed directly by SpawnOne.
            if (wildcard || vanillaParity)
            {
                job.Words = words;
                job.Vanilla = true;
            }
            else
            {
                // The snapshot every batch uses: prefab, level, the field words.
                job.Prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (job.Prefab == null)
                    return false;         // name resolution fails: vanilla reports it
                // The level is the fourth word, defaulting to 1; SpawnOne clamps it.
                job.Level = args.TryParameterInt(3, 1);
                // Null when no word holds '::'.
                job.Fields = ParseFields(args.Args);
                Transform player = Player.m_localPlayer.transform;
                // The centre is fixed two metres ahead of the player at command time, so later
                // batches extend the same spiral even if the player walks away.
                job.Centre = player.position + player.forward * 2f;
                // Reference height for SpiralPoint's ground probes, also fixed at command time.
                job.StartedY = player.position.y;
            }
            Plugin.Log.LogInfo($"[OblaLin] Spawn Guard: spawning {total} {prefabName}{perPrefab} over {frames} frame(s), {perFrame}{perPrefab} a frame{(job.Vanilla ? " (vanilla placement: wildcard / pickup flags)" : ", spread on a spiral")}{capNote} (0.1.205)");
            terminal.AddString($"Spawning {total} {prefabName}{perPrefab} over {frames} frame(s){capNote}");
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    $"Spawning object {prefabName} x{total}" + (total < count ? $" (of {count})" : ""));
            // Returning true makes the prefix skip vanilla for this command; the driver does the
            // work on later Update calls.
            Driver.Add(job);
            return true;
        }

        // How many prefabs a wildcard names vanilla's way, for splitting the budget
        // across the objects one command makes.
        private static int WildcardMatches(string name)
        {
            // The stem is the name without '*', lower-cased. A prefab matches when its lower-cased
            // name contains the stem anywhere, so 'boar*' matches any name containing 'boar'.
            string stem = name.Substring(0, name.Length - 1).ToLower();
            int matches = 0;
            foreach (string prefab in ZNetScene.instance.GetPrefabNames())
            {
                string comparing = prefab.ToLower();
                if (!comparing.Contains(stem))
                    continue;
                if (!stem.Contains("fx") && comparing.Contains("fx"))
                    continue;          // what the vanilla wildcard excludes
                matches++;
            }
            return matches;
        }

        // The "a.b::value" field words, each value read as int, bool, float,
        // Vector3 or else kept as text.
        private static Dictionary<string, object> ParseFields(string[] words)
        {
            // Stays null when no field word is present, which SpawnOne reads as 'set no fields'.
            Dictionary<string, object> fields = null;
            foreach (string word in words)
            {
                if (!word.Contains("::"))
                    continue;
                // 'a.b::1::2::3' splits into four parts, the first being the dotted key; a word
                // whose key has no dot, or that has no value part, is skipped.
                string[] parts = word.Split(new[] { "::" }, StringSplitOptions.None);
                string[] deep = parts[0].Split('.');
                if (parts.Length < 2 || deep.Length < 2)
                    continue;
                if (fields == null)
                    fields = new Dictionary<string, object>();
                object value;
                // Three numbers make a Vector3; else int is tried before float, so "5" is stored
                // as an int rather than 5f. Text that no parse accepts is kept as a string.
                if (parts.Length >= 4 && float.TryParse(parts[1], out float x)
                    && float.TryParse(parts[2], out float y) && float.TryParse(parts[3], out float z))
                    value = new Vector3(x, y, z);
                else if (int.TryParse(parts[1], out int number)) value = number;
                else if (bool.TryParse(parts[1], out bool flag)) value = flag;
                else if (float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float real)) value = real;
                else value = parts[1];
                // A repeated key keeps its last value.
                fields[parts[0]] = value;
            }
            return fields;
        }

        // One object: Instantiate, set the ZNetView fields when given, init the
        // item, raise its level; for a non-item prefab the level stops at 9.
        private static void SpawnOne(Job job, Vector3 at)
        {
            // Placed unrotated at the given spiral point.
            GameObject spawned = UnityEngine.Object.Instantiate(job.Prefab, at, Quaternion.identity);
            ZNetView view = spawned.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                if (job.Fields != null)
                {
                    // 'HasFields' and 'HasFields' plus the key's first segment are set on the ZDO
                    // with each value, then LoadFields is called once all are written.
                    view.GetZDO().Set("HasFields", true);
                    foreach (KeyValuePair<string, object> field in job.Fields)
                    {
                        string[] deep = field.Key.Split('.');
                        if (deep.Length < 2)
                            continue;
                        view.GetZDO().Set("HasFields" + deep[0], true);
                        // The cases cover the kinds ParseFields produces; any other value is
                        // stored as its text.
                        switch (field.Value)
                        {
                            case float real: view.GetZDO().Set(field.Key, real); break;
                            case int number: view.GetZDO().Set(field.Key, number); break;
                            case bool flag: view.GetZDO().Set(field.Key, flag); break;
                            case Vector3 vec: view.GetZDO().Set(field.Key, vec); break;
                            default: view.GetZDO().Set(field.Key, field.Value.ToString()); break;
                        }
                    }
                    view.LoadFields();
                }
                // Marks the ZDO as cheated unless cheat checks are bypassed, in which case any
                // cheated marker is removed.
                if (!PlayerProfile.s_bypassCheatChecks)
                    view.GetZDO().Set(ZDOVars.s_cheated, 2, false);
                else
                    view.GetZDO().RemoveInt(ZDOVars.s_cheated);
            }

            ItemDrop item = spawned.GetComponent<ItemDrop>();
            // Called for every spawned object, item or not; the flag is true unless cheat checks
            // are bypassed.
            ItemDrop.OnCreateNew(spawned, !PlayerProfile.s_bypassCheatChecks);
            if (item != null)
                item.m_itemData.m_durability = item.m_itemData.GetMaxDurability();

            int level = job.Level;
            if (level > 1)
            {
                // For example, level 12 gives 9 on a creature and 4 on an item; the item's quality
                // is then min(4, 4) = 4.
                level = item == null ? Mathf.Min(level, 9) : Mathf.Min(level, 4);
                spawned.GetComponent<Character>()?.SetLevel(level);
                if (item != null)
                    item.SetQuality(Mathf.Min(level, 4));
            }
        }

        // One snapped spot at position i of the job's spiral around its centre.
        private static Vector3 SpiralPoint(Job job, int i)
        {
            // i=0 gives radius 0.85 at angle 0; i=1 gives 1.47 at about 137.5 degrees.
            float radius = Spacing * Mathf.Sqrt(i + 0.5f);
            float angle = i * GoldenAngle;
            Vector3 spot = new Vector3(job.Centre.x + Mathf.Cos(angle) * radius, job.Centre.y,
                job.Centre.z + Mathf.Sin(angle) * radius);

            if (s_groundMask == -1)
                s_groundMask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            // First probe: from NearProbe above the starting height, down GroundProbe metres. The
            // object is placed 0.5 above the hit so it does not start inside the surface.
            if (Physics.Raycast(new Vector3(spot.x, job.StartedY + NearProbe, spot.z), Vector3.down,
                out RaycastHit downward, GroundProbe, s_groundMask, QueryTriggerInteraction.Ignore))
                return downward.point + Vector3.up * 0.5f;
            // Nothing near it: probe again from higher up, else drop it where it was.
            if (Physics.Raycast(new Vector3(spot.x, job.StartedY + GroundProbe, spot.z), Vector3.down,
                out RaycastHit fallback, GroundProbe * 2f, s_groundMask, QueryTriggerInteraction.Ignore))
                return fallback.point + Vector3.up * 0.5f;
            // Neither probe hit: one metre above the unsnapped spot, at the centre's height.
            return spot + Vector3.up;
        }

        [HarmonyPatch(typeof(Terminal), "TryRunCommand")]
        private static class Patch_TryRunCommand
        {
            /// <summary>
            /// Returning false skips vanilla TryRunCommand. An exception while reading the command
            /// returns true, so the command is left to vanilla.
            /// </summary>
            private static bool Prefix(Terminal __instance, string text, bool skipAllowedCheck)
            {
                try
                {
                    return !TryTakeOver(__instance, text, skipAllowedCheck);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[OblaLin] Spawn Guard: could not read the spawn command ({e.GetType().Name}: {e.Message}); vanilla runs it");
                    return true;
                }
            }
        }

        // -------------------------------------------------------- driver

        private sealed class Job
        {
            /// <summary>
            /// Total is the count after the cap. Done counts objects made so far, and sets both the
            /// last batch's remainder and the spiral index.
            /// </summary>
            public int Total;
            public int Done;
            public int PerFrame;
            public int Level;
            public string Name;
            public Terminal Terminal;
            public bool Vanilla, SkipAllowedCheck;
            /// <summary>
            /// Words is used only for Vanilla jobs; Prefab, Level, Fields, Centre and StartedY only
            /// for direct placement.
            /// </summary>
            public string[] Words;
            public GameObject Prefab;
            public Dictionary<string, object> Fields;
            public Vector3 Centre;
            public float StartedY;
        }

        /// <summary>
        /// A single hidden GameObject, created on demand and kept across scene loads. It destroys
        /// itself when idle or when the world goes away, and Add builds a new one on the next large
        /// spawn.
        /// </summary>
        private sealed class Driver : MonoBehaviour
        {
            private readonly Queue<Job> _jobs = new Queue<Job>();
            /// <summary>
            /// Set to null when the driver destroys itself, so Add knows to build a new one.
            /// </summary>
            private static Driver s_driver;

            internal static void Add(Job job)
            {
                if (s_driver == null)
                {
                    var holder = new GameObject("OblaLin SpawnGuard");
                    DontDestroyOnLoad(holder);
                    s_driver = holder.AddComponent<Driver>();
                }
                s_driver._jobs.Enqueue(job);
            }

            private void Update()
            {
                // An empty queue also tears the driver down, so nothing runs each frame between
                // large spawns.
                if (_jobs.Count == 0 || ZNetScene.instance == null || Player.m_localPlayer == null)
                {
                    if (_jobs.Count > 0)
                        Plugin.Log.LogInfo($"[OblaLin] Spawn Guard: {_jobs.Count} unfinished spawn(s) dropped (no world / player) (0.1.205)");
                    _jobs.Clear();
                    s_driver = null;
                    Destroy(gameObject);
                    return;
                }

                Job job = _jobs.Peek();
                int batch = Mathf.Min(job.PerFrame, job.Total - job.Done);   // the last frame of a job is the remainder
                try
                {
                    if (job.Vanilla)
                    {
                        // Cloned so each batch changes only its own copy of the count word; e.g.
                        // 'spawn Boar* 500' runs as 'spawn Boar* 12' in each batch.
                        string[] parts = (string[])job.Words.Clone();
                        parts[2] = batch.ToString(CultureInfo.InvariantCulture);
                        // Set only around the inner call so the prefix passes it to vanilla; the
                        // finally clears it even if vanilla throws.
                        s_reentry = true;
                        try { job.Terminal?.TryRunCommand(string.Join(" ", parts), true, job.SkipAllowedCheck); }
                        finally { s_reentry = false; }
                    }
                    else if (job.Prefab != null)
                    {
                        for (int i = 0; i < batch; i++)
                            SpawnOne(job, SpiralPoint(job, job.Done + i));
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[OblaLin] Spawn Guard: {job.Name} stopped after {job.Done} of {job.Total} ({e.GetType().Name}: {e.Message}) (0.1.205)");
                    // A failing job is dropped without counting its partial batch, and the next
                    // job starts on a later frame.
                    _jobs.Dequeue();
                    return;
                }
                job.Done += batch;
                if (job.Done >= job.Total)
                {
                    _jobs.Dequeue();
                    Plugin.Log.LogInfo($"[OblaLin] Spawn Guard: {job.Total} {job.Name} spawned (0.1.205)");
                }
            }
        }
    }
}
