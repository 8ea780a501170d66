/*
 * Drives the plug-in's scheduler. Roll and NextInterval are private and reached through Traverse;
 * Fits is called directly; real timing runs through Loop. Running lists the names of every chaos
 * whose IsRunning is true, so tests can see exactly what a roll started.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using WELDETEC.Example;
using Xunit;

namespace WELDETEC.Tests
{
    [Collection("game")]
    public class SchedulerTests
    {
        /// <summary>
        /// True when the roll started chaos; false when it held back, as when an allowed chaos is
        /// still running or simultaneity is refused.
        /// </summary>
        private static bool Roll() => Traverse.Create(Plugin.Instance).Method("Roll").GetValue<bool>();
        private static List<string> Running() => Game.All.Where(c => c.IsRunning).Select(c => c.Name).ToList();

        [Fact]
        public void AfterTheHoldARollEveryIntervalStartsChaos_AndNoneWhenSwitchedOff()
        {
            Game.Scene();
            Game.Only("Earthquake");
            S.IntervalMin.Value = S.IntervalMax.Value = 5f;
            int mark = Game.Mark();
            // From a fresh scene with a 5 s interval, no quake falls in the first 16.7 s and one
            // follows within the next 0.5 s. After that, one arrives every 5 s.
            Loop.Run(16.7f);
            Assert.Equal(0, Game.Count(Game.Since(mark), "RPCA_Fall"));
            Loop.Run(0.5f);
            Assert.True(Game.Count(Game.Since(mark), "RPCA_Fall") > 0);
            mark = Game.Mark();
            Loop.Run(4.5f);
            Assert.Equal(0, Game.Count(Game.Since(mark), "RPCA_Fall"));
            Loop.Run(0.5f);
            Assert.True(Game.Count(Game.Since(mark), "RPCA_Fall") > 0);

            Game.Scene();
            // With the master switch off, 60 s pass with no RPC and no instantiation at all.
            S.Enabled.Value = false;
            mark = Game.Mark();
            Loop.Run(60f);
            Assert.DoesNotContain("[photon] RPC", Game.Since(mark));
            Assert.DoesNotContain("[photon] instantiate", Game.Since(mark));
        }

        [Fact]
        public void TheIntervalFallsBetweenMinAndMax_EvenWhenReversed()
        {
            Game.Scene();
            var p = Traverse.Create(Plugin.Instance);
            S.IntervalMin.Value = 10f; S.IntervalMax.Value = 30f;
            // 300 draws each way must stay in [10, 30] and must reach below 15 and above 25, so
            // swapping min and max still covers the whole range.
            var forward = Enumerable.Range(0, 300).Select(_ => p.Method("NextInterval").GetValue<float>()).ToList();
            S.IntervalMin.Value = 30f; S.IntervalMax.Value = 10f;
            var reversed = Enumerable.Range(0, 300).Select(_ => p.Method("NextInterval").GetValue<float>()).ToList();
            foreach (var list in new[] { forward, reversed })
            {
                Assert.All(list, f => Assert.InRange(f, 10f, 30f));
                Assert.True(list.Min() < 15f && list.Max() > 25f);
            }
        }

        [Fact]
        public void ARollStartsTheCountItDraws()
        {
            Game.Scene();
            Game.Only("Earthquake", "Swap Places", "Skeleton", "Treats");
            // With min equal to max, the draw is fixed, so exactly two chaos start.
            S.PerRollMin.Value = S.PerRollMax.Value = 2;
            Assert.True(Roll());
            Assert.Equal(2, Running().Count);
        }

        [Fact]
        public void TheDrawFollowsTheWeights_AndWeightZeroIsNeverDrawn()
        {
            Game.Scene();
            Game.Only("Earthquake", "Swap Places", "Treats");
            S.PerRollMin.Value = S.PerRollMax.Value = 1;
            // At weights 9 : 1 : 0, about 180 of 200 rolls are expected to be Earthquake. If
            // Treats were ever drawn, picks[started] would throw, because picks has no Treats key.
            S.Eq.Weight.Value = 9f; S.Swp.Weight.Value = 1f; S.Tre.Weight.Value = 0f;
            var picks = new Dictionary<string, int> { ["Earthquake"] = 0, ["Swap Places"] = 0 };
            for (int i = 0; i < 200; i++)
            {
                Assert.True(Roll());
                string started = Assert.Single(Running());
                picks[started]++;
                // Ending the chaos at once means the next roll again finds nothing running and
                // Assert.Single holds.
                Game.Get(started).RunningUntil = 0f;
            }
            Assert.InRange(picks["Earthquake"], 150, 195);
        }

        [Fact]
        public void ARollOfThreeStartsARedFirst_WaitsForARunningRed_ThenGoesOnWithoutIt()
        {
            Game.Scene();
            Game.Only("Dynamite Rain", "Earthquake", "Swap Places", "Skeleton");
            S.PerRollMin.Value = S.PerRollMax.Value = 3;
            // A roll of three with Dynamite Rain available always includes it.
            Assert.True(Roll());
            Assert.Equal(3, Running().Count);
            Assert.Contains("Dynamite Rain", Running());

            Game.Scene();
            // Automatic rolls are off, so only the manual Roll calls below start anything.
            S.Enabled.Value = false;
            Game.Only("Banana Rain", "Earthquake", "Swap Places", "Skeleton");
            S.PerRollMin.Value = S.PerRollMax.Value = 3;
            S.BanLifetime.Value = 300f;
            Game.Start("Banana Rain");
            // While the manually started Banana Rain runs, rolls are refused at the start and
            // again after 60 s. After 91 s a roll goes through and adds three chaos beside it,
            // four in all.
            Assert.False(Roll());
            Assert.Equal(new[] { "Banana Rain" }, Running());
            Loop.Run(60f);
            Assert.False(Roll());
            Loop.Run(31f);
            Assert.True(Roll());
            Assert.Equal(4, Running().Count);
        }

        [Fact]
        public void AllowSimultaneousOffOnEitherSideKeepsChaosApart()
        {
            Game.Scene();
            Chaos eq = Game.Get("Earthquake"), swap = Game.Get("Swap Places");
            var active = new List<Chaos> { swap };
            // An empty active list always fits. A pair is refused as soon as either side has
            // AllowSimultaneous off.
            Assert.True(Plugin.Fits(eq, new List<Chaos>()));
            Assert.True(Plugin.Fits(eq, active));
            S.Eq.AllowSimultaneous.Value = false;
            Assert.True(Plugin.Fits(eq, new List<Chaos>()));
            Assert.False(Plugin.Fits(eq, active));
            S.Eq.AllowSimultaneous.Value = true;
            S.Swp.AllowSimultaneous.Value = false;
            Assert.False(Plugin.Fits(eq, active));

            Game.Only("Earthquake", "Swap Places");
            Game.Start("Swap Places");
            // With only Earthquake and Swap Places enabled and Swap Places running unshared, the
            // roll starts nothing.
            Assert.False(Roll());
            Assert.False(Game.Get("Earthquake").IsRunning);
        }

        [Fact]
        public void ASegmentChangeHoldsTheNextRoll()
        {
            MapHandler map = Game.Scene();
            Game.Only("Earthquake");
            S.IntervalMin.Value = S.IntervalMax.Value = 5f;
            // The segment changes 14 s in. No quake falls in the next 11.7 s, and one follows
            // within 0.5 s.
            Loop.Run(14f);
            map.currentSegment = 1;
            int mark = Game.Mark();
            Loop.Run(11.7f);
            Assert.Equal(0, Game.Count(Game.Since(mark), "RPCA_Fall"));
            Loop.Run(0.5f);
            Assert.True(Game.Count(Game.Since(mark), "RPCA_Fall") > 0);
        }

        [Fact]
        public void NothingRollsOnAClientThatIsNotTheHost_OrInAMenuScene()
        {
            Game.Scene();
            Game.Only("Earthquake");
            S.IntervalMin.Value = S.IntervalMax.Value = 5f;
            // Host here is the Example host, not Game.Host. The finally block hands mastership
            // back even if the run throws, so later tests still roll as host.
            PhotonNetwork.SetMasterClient(Host.Sam);
            int mark = Game.Mark();
            try { Loop.Run(40f); }
            finally { PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer); }
            Assert.Equal(0, Game.Count(Game.Since(mark), "RPCA_Fall"));

            // The same 40 s in a scene named "Airport" produce no roll either.
            Host.BuildScene("Airport");
            mark = Game.Mark();
            Loop.Run(40f);
            Assert.Equal(0, Game.Count(Game.Since(mark), "RPCA_Fall"));
        }
    }
}
