/*
 * Checks the rules applied to what the plug-in sends to scouts: force values are capped, nothing
 * is sent to a scout inside the safezone, and a death causes at most one announce per 10 s,
 * counted only in segments 4 and 5. Each test builds a fresh scene, takes a log mark, and asserts
 * on the exact RPC lines written since then.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;
using static WELDETEC.Tests.Game;

namespace WELDETEC.Tests
{
    [Collection("game")]
    public class HookRuleTests
    {

        [Fact]
        public void ForcesAreCappedPerTickAndAgainstTheLightestBodypart()
        {
            Game.Scene();
            int mark = Game.Mark();
            // The first push of 3000 is logged as 2250, while the next push of 2000 passes
            // unchanged.
            Forces.WholeBody(Sam, new Vector3(0f, 0f, 3000f));
            Forces.WholeBody(Sam, new Vector3(0f, 0f, 2000f));
            // Before the light part is added, an impulse of 90 is logged as 45.
            Forces.Impulse(Sam, new Vector3(90f, 0f, 0f), Sam.Center, 2f);
            // Adding a kinematic 0.5-mass part to the ragdoll list halves the logged impulse from
            // 45 to 22.5, so the cap depends on the lightest part present.
            var light = new GameObject("Hand").AddComponent<Bodypart>();
            light.Rig = light.gameObject.AddComponent<Rigidbody>();
            light.Rig.mass = 0.5f;
            light.Rig.isKinematic = true;
            Sam.refs.ragdoll.partList.Add(light);
            Forces.Impulse(Sam, new Vector3(90f, 0f, 0f), Sam.Center, 2f);
            string log = Game.Since(mark);
            Assert.Contains("(Hip, (0.00, 0.00, 0.00), (0.00, 0.00, 2250.00))", log);
            Assert.Contains("(Hip, (0.00, 0.00, 0.00), (0.00, 0.00, 2000.00))", log);
            Assert.Contains("RPCA_AddForceAtPosition -> #2 'Sam' on 'Sam' (view " + Sam.photonView.ViewID + ") ((45.00, 0.00, 0.00)", log);
            Assert.Contains("RPCA_AddForceAtPosition -> #2 'Sam' on 'Sam' (view " + Sam.photonView.ViewID + ") ((22.50, 0.00, 0.00)", log);
        }

        [Fact]
        public void NothingIsSentToAScoutInsideTheSafezone()
        {
            Game.Scene();
            // At z = 280 with the default radius, all five kinds of send produce no RPC line. Once
            // the radius is set to 0, the same Fall goes out.
            Sam.transform.position = new Vector3(0f, 0f, 280f);
            int mark = Game.Mark();
            Forces.WholeBody(Sam, Vector3.up * 100f);
            Forces.Impulse(Sam, Vector3.up * 10f, Sam.Center, 1f);
            Forces.Fall(Sam, 1f);
            Forces.Shake(Sam, 10f);
            Forces.SendStatus(Sam, CharacterAfflictions.STATUSTYPE.Injury, 0.3f);
            Assert.DoesNotContain("[photon] RPC", Game.Since(mark));
            S.SafeRadius.Value = 0f;
            Forces.Fall(Sam, 1f);
            Assert.Contains("[photon] RPC RPCA_Fall", Game.Since(mark));
        }

        [Fact]
        public void OneDeathIsOneAnnounceWithin10s_AndOnlySegments4And5Count()
        {
            MapHandler map = Game.Scene();
            map.currentSegment = 4;
            Loop.Frame();
            int mark = Game.Mark();
            Sam.photonView.RPC("RPC_PetrifyInstantly", RpcTarget.All);
            // The second death falls 9.5 s after the first, inside the 10 s window, so the count
            // of "event 81" stays at 1.
            Loop.Run(9.5f);
            Sam.photonView.RPC("RPC_PetrifyInstantly", RpcTarget.All);
            Assert.Equal(1, Game.Count(Game.Since(mark), "event 81"));
            // Now 10.1 s have passed, so Sam's next death and Host's death each add one, for a
            // total of 3.
            Loop.Run(0.6f);
            Sam.photonView.RPC("RPC_PetrifyInstantly", RpcTarget.All);
            Host.photonView.RPC("RPC_PetrifyInstantly", RpcTarget.All);
            Assert.Equal(3, Game.Count(Game.Since(mark), "event 81"));

            // Each pass builds a fresh scene, so no window carries over; only segment 5 announces
            // a death here.
            foreach (int seg in new[] { 3, 5, 6 })
            {
                map = Game.Scene();
                map.currentSegment = seg;
                Loop.Frame();
                mark = Game.Mark();
                Sam.photonView.RPC("RPC_PetrifyInstantly", RpcTarget.All);
                Assert.Equal(seg == 5 ? 1 : 0, Game.Count(Game.Since(mark), "event 81"));
            }
        }
    }
}
