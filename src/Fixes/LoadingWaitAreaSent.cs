using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // Answer the loading wait's "is everything sent?" from the server.
    //
    // Protocol: the client tags every ask with a fresh id and the zone it waits in; the
    // server answers with the count of what is still missing there (neighbouring zones
    // not generated yet, plus objects around the zone it still has to send to this peer)
    // and whether its position for the client lies in that zone. The client goes open on
    // the newest answer that is in the zone and has nothing left. A server without this
    // code leaves the ask silent, so the wait never goes open from here.
    [HarmonyPatch]
    internal static class LoadingWaitAreaSent
    {
        private const string Ask = "OblaLin_AreaSentAsk";
        private const string Answer = "OblaLin_AreaSentAnswer";
        /// <summary>
        /// At most four asks a second while the wait keeps polling.
        /// </summary>
        private const float AskEvery = 0.25f;

        internal static void Reset()
        {
            // s_askedId keeps counting across resets. With 17 asks sent so far, answers with ids
            // up to 17 are ignored from now on.
            s_oldestValid = s_askedId + 1; // answers to earlier asks are dropped
            s_answerPending = -1;
            s_answerInZone = false;
            // 0 means no answer since the reset, and AllSent goes open only after one.
            s_answeredId = 0;
            s_nextAsk = 0f;
            s_anyAnswer = false;
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        [HarmonyPostfix]
        private static void Register(ZNet __instance, ZNetPeer peer)
        {
            // The server registers the ask and the client the answer. A server without this
            // registration leaves asks unanswered.
            if (__instance.IsServer())
                peer.m_rpc.Register<int, int, int>(Ask, OnAsk);
            else
                peer.m_rpc.Register<int, int, bool>(Answer, OnAnswer);
        }

        internal static bool AllSent(Vector3 target, out string why)
        {
            if (ZNet.instance.IsServer()) { why = "hosting: nothing to wait for"; return true; }
            var zone = ZoneSystem.GetZone(target);
            // Going open needs an answer since the reset that places us in the zone with nothing
            // pending.
            if (s_answeredId != 0 && s_answerInZone && s_answerPending == 0)
            {
                why = "the server has sent everything here";
                return true;
            }
            if (Time.time >= s_nextAsk)
            {
                s_nextAsk = Time.time + AskEvery;
                var peer = ZNet.instance.GetServerRPC();
                if (peer != null)
                {
                    s_askedId++;
                    // The ask carries the zone of the target passed to this call.
                    peer.Invoke(Ask, s_askedId, (int)zone.x, (int)zone.y);
                }
            }
            why = !s_anyAnswer ? "no answer from the server (vanilla's wait if it lacks OblaLin)"
                : !s_answerInZone ? "the server doesn't have our new position yet"
                : "the server still has " + s_answerPending + " to send here";
            return false;
        }

        private static void OnAnswer(ZRpc rpc, int id, int pending, bool inZone)
        {
            if (ZNet.instance == null || rpc != ZNet.instance.GetServerRPC()) return;
            // Set before the id check: any answer at all shows that the server runs this code.
            s_anyAnswer = true;
            // Answers from before the reset, and answers older than the last one read, are dropped.
            if (id < s_oldestValid || id < s_answeredId) return;
            s_answeredId = id;
            s_answerPending = pending;
            s_answerInZone = inZone;
        }

        private static void OnAsk(ZRpc rpc, int id, int x, int y)
        {
            var zni = ZNet.instance;
            if (zni == null || !zni.IsServer() || ZDOMan.instance == null) return;
            var connection = zni.GetPeer(rpc);
            if (connection == null) return;
            var peer = ZDOMan.instance.GetPeer(connection.m_uid);
            if (peer == null) return;

            var zone = new Vector2s(x, y);
            var refZone = ZoneSystem.GetZone(connection.m_refPos);
            // If the server's reference position for the client lies in another zone, it answers 0
            // pending with inZone false, and the client keeps waiting.
            bool sameRef = refZone.x == zone.x && refZone.y == zone.y;
            int pending = 0;
            if (sameRef)
            {
                // The zone and its neighbours not generated yet, then every object around
                // the zone still to be sent to this peer.
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        if (!ZoneSystem.instance.IsZoneGenerated(new Vector2s(x + dx, y + dy)))
                            pending++;
                // The scratch list is reused across asks.
                s_scratch.Clear();
                ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), s_scratch, null);
                foreach (var zdo in s_scratch)
                    if (peer.ShouldSend(zdo))
                        pending++;
            }
            // The ask's id goes back so the client can drop stale and older answers.
            rpc.Invoke(Answer, id, pending, sameRef);
        }

        private static readonly List<ZDO> s_scratch = new List<ZDO>();
        private static int s_oldestValid = 1; // ids below this belong to an earlier wait
        private static int s_askedId;
        private static int s_answeredId;
        private static int s_answerPending = -1;
        private static bool s_answerInZone, s_anyAnswer;
        private static float s_nextAsk;
    }
}
