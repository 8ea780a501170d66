/*
 * Checks the 14 hooks and the standing settings through the loaded plug-in. Each test starts from
 * Game.Scene, changes settings, and drives the game with direct RPCs, simulated collisions and
 * Loop frames. Most assertions count RPC lines in the log since a mark, or read state back from
 * the game objects.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static WELDETEC.Tests.Game;

namespace WELDETEC.Tests
{
    // The 14 hooks and the standing settings, through the loaded plug-in on the example's scene.
    [Collection("game")]
    public class HookTests
    {
        /// <summary>
        /// The RPC name used to count pushes that reach a scout.
        /// </summary>
        private const string Push = "RPCA_AddForceToBodyPart";

        /// <summary>
        /// Creates a bare object with an AOE component at the given spot, runs one frame, and
        /// returns only the log written meanwhile. The object's name alone selects which kind of
        /// explosion the plug-in treats it as.
        /// </summary>
        private static string Explode(string name, Vector3 at)
        {
            int mark = Game.Mark();
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<AOE>();
            Loop.Frame();
            return Game.Since(mark);
        }

        /// <summary>
        /// Goes through PhotonNetwork.Instantiate, so the spawn is logged and carries a view like
        /// any networked object.
        /// </summary>
        private static GameObject Spawn(string prefab, Vector3 at) => PhotonNetwork.Instantiate(prefab, at, Quaternion.identity);

        [Fact]
        public void DynamiteFromTheRainExplodesWithTheDynamitePowerBuff()
        {
            Game.Scene();
            S.DynAmount.Value = 1;
            S.ExDynamite.Value = 3f;
            int mark = Game.Mark();
            Game.Start("Dynamite Rain");
            Game.RunUntilOver(Game.Get("Dynamite Rain"), 30f);
            Loop.Frame();
            string log = Game.Since(mark);
            // One dynamite with the buff setting at 3 is expected to give three explosion
            // instantiations and at least three pushes.
            Assert.Equal(3, Game.Count(log, "instantiate VFX_DynamiteExplosion"));
            Assert.True(Game.Count(log, Push) >= 3);
        }

        [Fact]
        public void EachExplosionKindTakesItsOwnPower_AndDastardlyShovesAtAnyPower()
        {
            Game.Scene();
            // One unit from Host, close enough to reach both Host and Sam but never Alex. At
            // default power a dynamite-named explosion sends no push.
            Vector3 at = Host.Center - new Vector3(1f, 0f, 0f);
            Assert.Equal(0, Game.Count(Explode("VFX_DynamiteExplosion(Clone)", at), Push));
            S.ExSpore.Value = S.ExGeyser.Value = S.ExEnergy.Value = 2f;
            foreach (string kind in new[] { "VFX_SporeExploExplo(Clone)", "Explosion", "VFX_BalloonPopWithKnockback(Clone)" })
            {
                string log = Explode(kind, at);
                Assert.Equal(1, Game.Count(log, Push + " -> #1 'Host'"));
                Assert.Equal(1, Game.Count(log, Push + " -> #2 'Sam'"));
                Assert.Equal(0, Game.Count(log, "'Alex'"));
            }
            // Campfire Sparks pushes nobody until dastardly is on; then it pushes both nearby
            // scouts, even though no power setting applies to it.
            Assert.Equal(0, Game.Count(Explode("Campfire Sparks", at), Push));
            S.ExDastardly.Value = true;
            Assert.Equal(2, Game.Count(Explode("Campfire Sparks", at), Push));
        }

        [Fact]
        public void ASlipIsPushedHarderBySlipPowerOrDastardly_AndUnshackledPeelsTripScouts()
        {
            Game.Scene();
            PhotonView peel = Spawn("0_Items/Berrynana Peel Yellow", new Vector3(10f, 0f, 10f)).GetComponent<PhotonView>();
            int mark = Game.Mark();
            peel.RPC("RPCA_TriggerBanana", RpcTarget.All, Sam.photonView.ViewID);
            // At default slip power the plug-in adds no push of its own.
            Assert.Equal(0, Game.Count(Game.Since(mark), Push));
            S.BanSlipPower.Value = 2f;
            peel.RPC("RPCA_TriggerBanana", RpcTarget.All, Sam.photonView.ViewID);
            // At slip power 2, Sam's torso gets (0, 70, 70).
            Assert.Contains(Push + " -> #2 'Sam' on 'Sam' (view " + Sam.photonView.ViewID + ") (Torso, (0.00, 0.00, 0.00), (0.00, 70.00, 70.00))", Game.Since(mark));
            S.BanSlipPower.Value = 1f;
            S.BanDastardly.Value = true;
            mark = Game.Mark();
            peel.RPC("RPCA_TriggerBanana", RpcTarget.All, Sam.photonView.ViewID);
            // With power back to 1, dastardly alone still adds exactly one push.
            Assert.Equal(1, Game.Count(Game.Since(mark), Push));

            S.BanUnshackled.Value = true;
            Loop.Run(0.5f);
            mark = Game.Mark();
            peel.transform.position = Host.Center;
            // While Host is airborne the peel lying at Host's centre triggers nothing.
            Host.data.isGrounded = false;
            Loop.Run(0.5f);
            Assert.Equal(0, Game.Count(Game.Since(mark), "RPCA_TriggerBanana"));
            Host.data.isGrounded = true;
            Loop.Run(1.5f);
            // Once Host is grounded, two triggers aimed at Host are sent within 1.5 s, and Host's
            // fallSeconds reads 2.
            Assert.Equal(2, Game.Count(Game.Since(mark), "RPCA_TriggerBanana -> All on 'Berrynana Peel Yellow(Clone)' (view " + peel.ViewID + ") (" + Host.photonView.ViewID + ")"));
            Assert.Equal(2f, Host.data.fallSeconds);
        }

        [Fact]
        public void TumbleweedsRollAtSpeed_HitHarderOncePerSecond_AndBounce()
        {
            Game.Scene();
            S.TumAmount.Value = 1;
            S.TumSpeed.Value = 2f;
            S.TumHitPower.Value = 2f;
            Game.Start("Tumbleweed");
            Loop.Run(1f);
            TumbleWeed weed = Object.FindObjectsByType<TumbleWeed>(FindObjectsSortMode.None)[0];
            // With roll speed set to 2, the spawned weed's rollForce reads 12.
            Assert.Equal(12f, weed.rollForce);
            var hit = new Collision(Host.GetComponent<Collider>(), new ContactPoint(Host.Center));
            int mark = Game.Mark();
            weed.gameObject.SendMessage("OnCollisionEnter", hit);
            // Two hits in the same frame count as one, and another after 1.1 s counts again,
            // giving two falls and two pushes on Host.
            weed.gameObject.SendMessage("OnCollisionEnter", hit);
            Loop.Run(1.1f);
            weed.gameObject.SendMessage("OnCollisionEnter", hit);
            Assert.Equal(2, Game.Count(Game.Since(mark), "RPCA_Fall -> All on 'Host'"));
            Assert.Equal(2, Game.Count(Game.Since(mark), "RPCA_AddForceAtPosition -> #1 'Host'"));

            S.TumBouncy.Value = true;
            Rigidbody rb = weed.GetComponent<Rigidbody>();
            Vector3 away = (weed.transform.position - Host.Center).normalized;
            weed.gameObject.SendMessage("OnCollisionEnter", hit);
            // With bouncy on, the horizontal velocity component pointing away from Host must
            // exceed 100 after one hit.
            Assert.True(rb.linearVelocity.x * away.x + rb.linearVelocity.z * away.z > 100f);
        }

        [Fact]
        public void AChaosTornadoGoesForItsTargetKindAtSpeed_DropsSafeTargets_AndOthersAreLeftAlone()
        {
            Game.Scene();
            S.TorTarget.Value = TornadoTarget.Luggage;
            S.TorSpeed.Value = 2f;
            Game.Start("Tornado");
            Loop.Frame();
            Tornado ours = Object.FindAnyObjectByType<Tornado>();
            // Moves our tornado well away from the scouts before its speed and target are checked.
            ours.transform.position = R.TornadoPos(ours) = new Vector3(100f, 0f, -250f);
            Loop.Run(2f);
            Assert.NotNull(ours.target.GetComponent<Luggage>());
            // At speed setting 2 our tornado moves at about 30.
            Assert.InRange(R.TornadoVel(ours).magnitude, 29.5f, 30.5f);

            S.TorTarget.Value = TornadoTarget.Player;
            Sam.data.dead = Alex.data.dead = true;
            ours.target = null;
            Loop.Run(1f);
            // With Sam and Alex dead, the player target is Host.
            Assert.Same(Host.transform, ours.target);
            Host.transform.position = new Vector3(0f, 0f, 290f);
            Loop.Run(1f);
            // Moving Host to z = 290, inside the safezone, drops Host as a target, and the tornado
            // falls back to luggage.
            Assert.NotNull(ours.target.GetComponent<Luggage>());

            Tornado stock = Spawn("Tornado", new Vector3(0f, 0f, 100f)).GetComponent<Tornado>();
            Loop.Run(1f);
            // A stock tornado ignores the chaos settings: it goes for Sam at about 5.
            Assert.Same(Sam.transform, stock.target);
            Assert.InRange(R.TornadoVel(stock).magnitude, 4.9f, 5.1f);
        }

        [Fact]
        public void NiceTornadosAddTheirThrow()
        {
            Game.Scene();
            PhotonView tornado = Spawn("Tornado", new Vector3(0f, 0f, 100f)).GetComponent<PhotonView>();
            int mark = Game.Mark();
            tornado.RPC("RPCA_ThrowPlayer", RpcTarget.All, Sam.photonView.ViewID);
            // A stock throw gets no extra push until nice is on; then Sam's torso gets (0, 0,
            // 1750).
            Assert.Equal(0, Game.Count(Game.Since(mark), Push));
            S.TorNice.Value = true;
            tornado.RPC("RPCA_ThrowPlayer", RpcTarget.All, Sam.photonView.ViewID);
            Assert.Contains(Push + " -> #2 'Sam' on 'Sam' (view " + Sam.photonView.ViewID + ") (Torso, (0.00, 0.00, 0.00), (0.00, 0.00, 1750.00))", Game.Since(mark));
        }

        [Fact]
        public void TheHuntedScoutIsHeldThenThrown_AndHerVisualsFadeUnlessVisionIsOn()
        {
            // Runs once without vision and once with it. With vision off, the material's _Strength
            // drops from 1 to about 0.37 within 2 s; with vision on it stays at 1.
            int strength = Shader.PropertyToID("_Strength");
            foreach (bool vision in new[] { false, true })
            {
                Game.Scene();
                S.SmVision.Value = vision;
                Sam.data.dead = Alex.data.dead = true;
                Scoutmaster her = Object.FindAnyObjectByType<Scoutmaster>();
                her.mat.SetFloat(strength, 1f);
                Game.Start("Scoutmaster");
                Loop.Run(2f);
                Assert.Same(Host, her.currentTarget);
                Assert.Equal(vision ? 1f : 0.37f, her.mat.GetFloat(strength), 2);
                float held = -1f;
                int mark = Game.Mark();
                // At most 3600 frames, so the wait is capped. It records the frame where throwing
                // begins and stops at the first GrabUnattach. The hold between the two must be
                // 3.15 to 3.25 s.
                for (int i = 0; i < 60 * 60 && !Game.Since(mark).Contains("RPCA_GrabUnattach"); i++)
                {
                    Loop.Frame();
                    if (held < 0f && R.SmThrowing(her)) held = Time.time;
                }
                Assert.InRange(Time.time - held, 3.15f, 3.25f);
                Assert.Equal(1, Game.Count(Game.Since(mark), "RPCA_Fall -> #1 'Host' on 'Host' (view " + Host.photonView.ViewID + ") (0, 15)"));
                Loop.Frame();
                // The chaos is over one frame after the throw.
                Assert.False(Game.Get("Scoutmaster").IsRunning);
            }
        }

        [Fact]
        public void ADaggerSacrificeNearThePeakMakesItSafeForTwoMinutes()
        {
            MapHandler map = Game.Scene();
            Vector3 peak = Object.FindAnyObjectByType<EndgameFlareSpawner>().transform.position;
            var statue = new GameObject("Statue");
            statue.AddComponent<PhotonView>();
            statue.AddComponent<Peak.PetrifiedScout>();
            map.currentSegment = 4;
            Loop.Frame();
            int mark = Game.Mark();
            Sam.photonView.RPC("RPC_PetrifyInstantly", RpcTarget.All);
            statue.GetComponent<PhotonView>().RPC("RPC_SpawnPetrifiedScout", RpcTarget.All, Sam.photonView.ViewID, true);
            // Petrifying Sam and then spawning the statue with the flag true gives a single
            // announce and a sacrifice message.
            Assert.Equal(1, Game.Count(Game.Since(mark), "event 81 -> All"));
            Assert.Contains("Sam was sacrificed", Game.Since(mark));
            Assert.True(Scouts.InSafezone(peak));
            // The peak is still safe at 119 s and no longer safe at 120.1 s, with a log line when
            // safety ends.
            Loop.Run(119f);
            Assert.True(Scouts.InSafezone(peak));
            Loop.Run(1.1f);
            Assert.False(Scouts.InSafezone(peak));
            Assert.Contains("the peak is no longer safe", Game.Since(mark));

            mark = Game.Mark();
            // A statue spawn with the flag false announces nothing, and neither does a death in
            // segment 3.
            statue.GetComponent<PhotonView>().RPC("RPC_SpawnPetrifiedScout", RpcTarget.All, Alex.photonView.ViewID, false);
            Assert.DoesNotContain("event 81", Game.Since(mark));
            map = Game.Scene();
            map.currentSegment = 3;
            Loop.Frame();
            Alex.photonView.RPC("RPC_PetrifyInstantly", RpcTarget.All);
            Assert.DoesNotContain("event 81", Game.Since(mark));
            // With the flare spawner destroyed, a sacrifice in segment 5 is logged but sets up no
            // safezone.
            Object.Destroy(Object.FindAnyObjectByType<EndgameFlareSpawner>().gameObject);
            map.currentSegment = 5;
            Loop.Frame();
            Host.photonView.RPC("RPC_PetrifyInstantly", RpcTarget.All);
            Assert.Contains("Host was sacrificed (petrify), but this map has no flare box - no safezone", Game.Since(mark));
        }

        [Fact]
        public void AutoDethornPullsOneThornAScoutEachRate_OrOnlyFromThePassedOut()
        {
            Game.Scene();
            foreach (Character c in new[] { Host, Sam })
                for (int i = 0; i < 3; i++) c.refs.afflictions.physicalThorns.Add(new GameObject("Thorn").AddComponent<ThornOnMe>());
            // Counts only thorns whose stuckIn is set; each scout starts with three.
            int Stuck(Character c) => c.refs.afflictions.physicalThorns.Count(t => t.stuckIn);
            S.DtEnabled.Value = true;
            S.DtRate.Value = 2f;
            Loop.Frame();
            // The first frame after enabling already pulls one thorn from each scout.
            Assert.Equal(2, Stuck(Host));
            Assert.Equal(2, Stuck(Sam));
            // At rate 2 nothing more is pulled by 1.9 s, and Sam is down to one by 2.1 s.
            Loop.Run(1.9f);
            Assert.Equal(2, Stuck(Host));
            Loop.Run(0.2f);
            Assert.Equal(1, Stuck(Sam));
            S.DtOnlyPassedOut.Value = true;
            Sam.data.passedOut = true;
            // With only-passed-out on, over the next 2 s only the passed-out Sam loses a thorn,
            // while Host stays at one.
            Loop.Run(2f);
            Assert.Equal(1, Stuck(Host));
            Assert.Equal(0, Stuck(Sam));
        }

        [Fact]
        public void OurRopesSyncAtMostTwiceASecondWhileSpooling_OnceAfter_AndTheChaosBrakesAbove100()
        {
            Game.Scene();
            var stock = new GameObject("Stock Rope").AddComponent<RopeSyncer>();
            Game.Start("Anti-Ropes");
            Loop.Run(1.5f);
            // The chaos spawns three anchors, and each one's rope has its own syncer.
            RopeSyncer[] ours = Object.FindObjectsByType<RopeAnchorWithRope>(FindObjectsSortMode.None).Select(a => a.ropeInstance.GetComponent<RopeSyncer>()).ToArray();
            Assert.Equal(3, ours.Length);
            int[] before = ours.Select(r => r.sends).ToArray();
            int stockBefore = stock.sends;
            Loop.Run(3f);
            // While spooling, each of our ropes sends 5 to 7 times in 3 s, about twice a second.
            // The stock rope sends every frame, 180 times in 3 s at 60 frames a second.
            Assert.All(ours.Select((r, i) => r.sends - before[i]), n => Assert.InRange(n, 5, 7));
            Assert.Equal(180, stock.sends - stockBefore);
            Loop.Run(2f);
            before = ours.Select(r => r.sends).ToArray();
            Loop.Run(4f);
            // Two seconds later, after spooling, each rope sends 3 to 5 times in 4 s.
            Assert.All(ours.Select((r, i) => r.sends - before[i]), n => Assert.InRange(n, 3, 5));

            // Registering 200 more ropes pushes the count above 100. Within 2.5 s every anchor is
            // gone and the chaos has stopped.
            for (int i = 0; i < 200; i++)
            {
                var rope = new GameObject("Extra Rope");
                rope.AddComponent<RopeSyncer>();
                AntiRopeNet.Register(rope, 30);
            }
            Loop.Run(2.5f);
            Assert.Empty(Object.FindObjectsByType<RopeAnchorWithRope>(FindObjectsSortMode.None));
            Assert.False(Game.Get("Anti-Ropes").IsRunning);
        }

        [Fact]
        public void AThrowingStepIsLoggedOncePer10sWithItsFrames_AndTheFrameGoesOn()
        {
            Game.Scene();
            Game.Only("Earthquake");
            S.IntervalMin.Value = S.IntervalMax.Value = 5f;
            S.DtEnabled.Value = true;
            // Nulling Host's afflictions makes the dethorn step throw on every frame. Over 18 s
            // the error is logged only twice, with its stack frame. The earthquake's falls still
            // go out, so the frame carries on past the error.
            Host.refs.afflictions = null;
            int mark = Game.Mark();
            Loop.Run(18f);
            string log = Game.Since(mark);
            Assert.Equal(2, Game.Count(log, "[WELDETEC] dethorn threw NullReferenceException"));
            Assert.Contains("WELDETEC.Weather.Dethorn()", log);
            Assert.True(Game.Count(log, "RPCA_Fall") > 0);
        }
    }
}
