using HarmonyLib;
using OblaLin.Fixes;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OblaLin.Tests
{
    // Jobs J103 and J116: a resting door animator, a loose object's short support cast.
    [Collection("game")]
    public class DoorLooseTests
    {
        // The engine stand-in runs no animator states: the test puts the door's animator in a state tagged "closed".
        private static bool TaggedClosed(string tag, ref bool __result)
        {
            __result = tag == "closed";
            return false;
        }

        // J103: a door resting in its closed state gets its animator disabled, a use wakes it; off, it keeps running.
        [Fact]
        public void J103_IdleDoorAnimatorsSettled()
        {
            var go = new GameObject("door_test");
            go.AddComponent<ZNetView>();
            var anim = go.AddComponent<Animator>();
            var door = go.AddComponent<Door>();
            var h = new Harmony("test.door");
            h.Patch(AccessTools.Method(typeof(AnimatorStateInfo), nameof(AnimatorStateInfo.IsTag)), prefix: new HarmonyMethod(typeof(DoorLooseTests), nameof(TaggedClosed)));
            try
            {
                SettledDoorAnimators.On.Value = true;
                GameHost.Frames(150);
                Assert.False(anim.enabled);
                door.CanInteract();
                Assert.True(anim.enabled);
                SettledDoorAnimators.On.Value = false;
                GameHost.Frames(150);
                Assert.True(anim.enabled);
            }
            finally
            {
                h.UnpatchAll("test.door");
                SettledDoorAnimators.On.Value = false;
                Object.DestroyImmediate(go);
            }
        }

        private static Collider s_ground;
        private static bool s_ranGame;

        // The engine stand-in runs no physics: the short cast hits the ground right under the object.
        private static bool GroundHit(Vector3 origin, RaycastHit[] results, ref int __result)
        {
            results[0] = new RaycastHit { collider = s_ground, distance = 0.1f, point = origin + Vector3.down * 0.1f };
            __result = 1;
            return false;
        }

        private static void SeenRun(bool __runOriginal) => s_ranGame = __runOriginal;

        // J116: a loose object with ground 0.1 m below skips the game's full fall check; off, the check runs.
        [Fact]
        public void J116_LooseObjectsLookForSupportCloseBy()
        {
            var sp = new GameObject("stone_test").AddComponent<StaticPhysics>();
            sp.transform.position = new Vector3(600f, 30f, 600f);
            sp.m_checkSolids = true;
            s_ground = new GameObject("ground_test").AddComponent<Collider>();
            var h = new Harmony("test.loose");
            h.Patch(AccessTools.Method(typeof(Physics), nameof(Physics.RaycastNonAlloc)), prefix: new HarmonyMethod(typeof(DoorLooseTests), nameof(GroundHit)));
            h.Patch(AccessTools.Method(typeof(StaticPhysics), nameof(StaticPhysics.CheckFall)), prefix: new HarmonyMethod(AccessTools.Method(typeof(DoorLooseTests), nameof(SeenRun)), Priority.Last));
            try
            {
                LooseObjectSupport.On.Value = false;
                sp.CheckFall();
                Assert.False(s_ranGame);
                VpoMethods0171.ShortSupportCast.Value = false;
                sp.CheckFall();
                Assert.True(s_ranGame);
            }
            finally
            {
                h.UnpatchAll("test.loose");
                LooseObjectSupport.On.Value = true;
                VpoMethods0171.ShortSupportCast.Value = true;
                Object.DestroyImmediate(sp.gameObject);
                Object.DestroyImmediate(s_ground.gameObject);
            }
        }
    }
}
