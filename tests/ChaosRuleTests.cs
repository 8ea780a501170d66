/*
 * Checks the rules that every chaos shares rather than any one chaos: why a start is refused, how
 * per-scout target lists are filled, how scouts are grouped and filtered, where ground spots are
 * picked, and how queued spawns are paced and expired. Each test builds a fresh scene with
 * Game.Scene() and then changes settings in S or scout state before it asserts. The "game"
 * collection keeps these tests from running in parallel with the other tests that share the static
 * scene.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static WELDETEC.Tests.Game;

namespace WELDETEC.Tests
{
    [Collection("game")]
    public class ChaosRuleTests
    {

        [Fact]
        public void AStartIsRefusedWhenThereIsNothingToDoIt()
        {
            MapHandler map = Game.Scene();
            // With the spawner and scoutmaster destroyed, both starts fail on their lookups.
            // Segment 4 is the section where a tornado start is refused with the Kiln message.
            Object.Destroy(Object.FindAnyObjectByType<EruptionSpawner>().gameObject);
            Object.Destroy(Object.FindAnyObjectByType<Scoutmaster>().gameObject);
            Assert.Equal("no EruptionSpawner in this map", Game.StartRefused("Caldera Hotspot"));
            Assert.Equal("no scoutmaster in this level", Game.StartRefused("Scoutmaster"));
            map.currentSegment = 4;
            Assert.Equal("no tornados in the Kiln (like Kin)", Game.StartRefused("Tornado"));
            // All five treat kinds are off, so Treats has nothing to hand out. The Treats test in
            // ChaosTests leaves milk on.
            S.TreCureAll.Value = S.TrePandora.Value = S.TreEnergy.Value = S.TreLollipop.Value = S.TreMilk.Value = false;
            Assert.Equal("all treats are switched off", Game.StartRefused("Treats"));

            Game.Scene();
            Game.Start("Ticks");
            // One second of Ticks gives every scout the default amount, so a second start is
            // refused.
            Loop.Run(1f);
            Assert.Equal("everyone already has enough ticks", Game.StartRefused("Ticks"));
            foreach (Character c in Character.AllCharacters) c.data.isSkeleton = true;
            Assert.Equal("everyone is already a skeleton", Game.StartRefused("Skeleton"));

            Game.Scene();
            // MAX_ALIVE queued fillers use up every free slot, so Dynamite Rain is refused with
            // "object limit" before any frame runs them.
            for (int i = 0; i < Spawns.MAX_ALIVE; i++) Spawns.Enqueue("filler", () => { });
            Assert.Equal("object limit", Game.StartRefused("Dynamite Rain"));

            Game.Scene();
            // With two of the three scouts dead, Swap Places lacks a pair. With the host dead as
            // well, Dynamite Rain has no one to aim at.
            Sam.data.dead = true;
            Alex.data.dead = true;
            Assert.StartsWith("needs at least 2 scouts", Game.StartRefused("Swap Places"));
            Host.data.dead = true;
            Assert.Equal("no target", Game.StartRefused("Dynamite Rain"));
        }

        [Fact]
        public void PerScoutFillsRoundsUpToTheCap_PerScoutFTakesTheCeilingAtLeastOne()
        {
            Game.Scene();
            var scouts = new List<Character> { Host, Sam, Alex };
            var perScout = AccessTools.Method(typeof(Chaos), "PerScout");
            var perScoutF = AccessTools.Method(typeof(Chaos), "PerScoutF");
            // 3 scouts at 2 each would give 6, but the cap of 5 stops the cycle after Sam, so Alex
            // gets only one entry.
            var rounds = (List<Character>)perScout.Invoke(null, new object[] { scouts, 2, 5 });
            Assert.Equal(new[] { Host, Sam, Alex, Host, Sam }, rounds);

            // 2.5 × 3 = 7.5 rounds up to 8, with each scout getting 2 or 3. 0.1 × 3 = 0.3 still
            // gives one entry, 2 × 3 gives exactly 6, and a cap of 2 cuts the 8 down to 2.
            var many = (List<Character>)perScoutF.Invoke(null, new object[] { scouts, 2.5f, 100 });
            Assert.Equal(8, many.Count);
            Assert.All(scouts, s => Assert.InRange(many.Count(x => x == s), 2, 3));
            Assert.Single((List<Character>)perScoutF.Invoke(null, new object[] { scouts, 0.1f, 100 }));
            Assert.Equal(6, ((List<Character>)perScoutF.Invoke(null, new object[] { scouts, 2f, 100 })).Count);
            Assert.Equal(2, ((List<Character>)perScoutF.Invoke(null, new object[] { scouts, 2.5f, 2 })).Count);
        }

        [Fact]
        public void GroupsAreBiggestFirst_AndTheLastTargetsGroupGoesAfterItsEquals()
        {
            Game.Scene();
            // In the default scene, Host and Sam stand together and Alex stands alone, so the
            // sizes come out as 2 then 1.
            List<List<Character>> groups = Scouts.Groups(-1);
            Assert.Equal(new[] { 2, 1 }, groups.Select(g => g.Count));
            Assert.Contains(Host, groups[0]);
            Assert.Contains(Sam, groups[0]);

            Sam.transform.position = new Vector3(0f, 0f, -40f);
            // Moving Sam 40 away leaves three groups of one each. Passing Host's actor puts Host's
            // group last among these equals every time; the 20 repeats would show any shuffle.
            for (int i = 0; i < 20; i++)
            {
                groups = Scouts.Groups(Scouts.ActorOf(Host));
                Assert.Equal(3, groups.Count);
                Assert.Equal(Host, groups[2].Single());
            }
        }

        [Fact]
        public void DeadPassedOutAndSafeScoutsAreNotEligible()
        {
            Game.Scene();
            Host.data.dead = true;
            Sam.data.passedOut = true;
            Alex.transform.position = new Vector3(0f, 0f, 280f);
            // Host is dead, Sam is passed out, and Alex stands at z = 280, which the later
            // SafeRadius change shows counts as safe. Turning off SkipPassedOut lets Sam back in,
            // and a zero SafeRadius admits Alex too.
            Assert.Empty(Scouts.Eligible());
            S.SkipPassedOut.Value = false;
            Assert.Equal(new[] { Sam }, Scouts.Eligible());
            S.SafeRadius.Value = 0f;
            Assert.Equal(new[] { Alex, Sam }, Scouts.Eligible().OrderBy(c => c.name));
        }

        [Fact]
        public void GroundNearKeepsItsDistanceFromScoutsAndOutOfTheSafezone()
        {
            Game.Scene();
            for (int i = 0; i < 50; i++)
            {
                // Each of 50 random picks must lie on the ground (y = 0), 3 to 10 from Host's
                // centre, and at least 3 from every scout.
                Assert.True(Scouts.GroundNear(Host.Center, 3f, 10f, out Vector3 p));
                Assert.Equal(0f, p.y);
                Assert.InRange(Vector3.Distance(p, Host.Center), 3f, 10f);
                Assert.All(new[] { Host, Sam, Alex }, c => Assert.True(Vector3.Distance(p, c.Center) >= 3f));
            }
            // From z = 300 the search fails and LastSafe reads 12. Passing true as the last
            // argument makes the same search succeed.
            Assert.False(Scouts.GroundNear(new Vector3(0f, 0f, 300f), 0f, 10f, out _));
            Assert.Equal(12, Scouts.LastSafe);
            Assert.True(Scouts.GroundNear(new Vector3(0f, 0f, 300f), 0f, 10f, out _, true));
        }

        [Fact]
        public void SpawnsRunThreeAFrame_CountTowardTheCap_AndExpire()
        {
            Game.Scene();
            int ran = 0;
            for (int i = 0; i < 10; i++) Spawns.Enqueue("t", () => ran++);
            // Each of the 10 queued spawns takes a slot at once, before it runs. One frame runs
            // only 3, leaving 7 queued.
            Assert.Equal(Spawns.MAX_ALIVE - 10, Spawns.Free());
            Loop.Frame();
            Assert.Equal(3, ran);
            Assert.Equal(7, Spawns.Queued("t"));

            var go = new GameObject("kept");
            GameObject killed = null;
            Spawns.Track(go, "t", 1f, g => killed = g);
            // The tracked object has a 1 s life: after 0.9 s its callback has not fired, and after
            // another 0.2 s it has. By then the other 7 spawns have run, and every slot is free
            // again.
            Loop.Run(0.9f);
            Assert.Null(killed);
            Loop.Run(0.2f);
            Assert.Same(go, killed);
            Assert.Equal(10, ran);
            Assert.Equal(Spawns.MAX_ALIVE, Spawns.Free());
        }
    }
}
