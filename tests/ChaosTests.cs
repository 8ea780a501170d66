using System.Linq;
using UnityEngine;
using Xunit;

namespace WELDETEC.Tests
{
    // One test a chaos: it starts in the example's scene, does its work through the stand-ins, and ends.
    [Collection("game")]
    public class ChaosTests
    {
        private static string Run(string name, float maxSeconds)
        {
            // The mark is taken before Start, so lines that Start itself logs are counted too.
            int mark = Game.Mark();
            Game.Start(name);
            Game.RunUntilOver(Game.Get(name), maxSeconds);
            return Game.Since(mark);
        }

        /// <summary>
        /// Objects on inactive GameObjects are left out, because this overload uses
        /// FindObjectsInactive.Exclude.
        /// </summary>
        private static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        [Fact]
        public void DynamiteRain()
        {
            Game.Scene();
            string log = Run("Dynamite Rain", 40f);
            // 15 dynamites are spawned and each one explodes and is destroyed, so none is left
            // behind.
            Assert.Equal(15, Game.Count(log, "instantiate 0_Items/Dynamite"));
            Assert.Equal(15, Game.Count(log, "instantiate VFX_DynamiteExplosion"));
            Assert.Equal(15, Game.Count(log, "destroy 'Dynamite(Clone)'"));
        }

        [Fact]
        public void CalderaHotspot()
        {
            Game.Scene();
            Run("Caldera Hotspot", 10f);
            Assert.Equal(2, Object.FindAnyObjectByType<EruptionSpawner>().eruptions.Count);
        }

        [Fact]
        public void BananaRain()
        {
            Game.Scene();
            string log = Run("Banana Rain", 40f);
            // The pattern has no closing quote, so any name that begins with "Berrynana Peel"
            // counts as destroyed.
            Assert.Equal(120, Game.Count(log, "instantiate 0_Items/Berrynana Peel"));
            Assert.Equal(120, Game.Count(log, "destroy 'Berrynana Peel"));
        }

        [Fact]
        public void HealingShroomRain()
        {
            Game.Scene();
            // A scorpion chance of 100 pairs every one of the 8 shrooms with a scorpion. 16
            // matches of any destroy mean exactly those 8 + 8 objects went, and nothing else did.
            S.ShrScorpionChance.Value = 100;
            string log = Run("Healing Shroom Rain", 40f);
            Assert.Equal(8, Game.Count(log, "instantiate 0_Items/HealingPuffShroom"));
            Assert.Equal(8, Game.Count(log, "instantiate 0_Items/Scorpion"));
            Assert.Equal(16, Game.Count(log, "destroy '"));
        }

        [Fact]
        public void Tornado()
        {
            Game.Scene();
            // A 20 s lifetime fits inside the 40 s limit, and aiming at a player makes it reach a
            // scout and throw them. It dies and is destroyed exactly once.
            S.TorLifetime.Value = 20f;
            S.TorSpeed.Value = 3f;
            S.TorTarget.Value = TornadoTarget.Player;
            string log = Run("Tornado", 40f);
            Assert.Equal(1, Game.Count(log, "instantiate Tornado"));
            Assert.True(Game.Count(log, "RPCA_ThrowPlayer") > 0);
            Assert.Equal(1, Game.Count(log, "RPCA_TornadoDie"));
            Assert.Equal(1, Game.Count(log, "destroy 'Tornado(Clone)'"));
        }

        [Fact]
        public void Tumbleweed()
        {
            Game.Scene();
            string log = Run("Tumbleweed", 40f);
            Assert.Equal(36, Game.Count(log, "instantiate tumbleweed"));
            Assert.Equal(36, Game.Count(log, "destroy 'tumbleweed(Clone)'"));
        }

        [Fact]
        public void Ticks()
        {
            Game.Scene();
            S.TikAmount.Value = 2;
            Run("Ticks", 5f);
            foreach (string who in new[] { "Host", "Sam", "Alex" })
                Assert.Equal(2, Bugfix.AllAttachedBugs.Count(kv => kv.Key != null && kv.Value == Game.Scout(who)));
        }

        [Fact]
        public void Balloons()
        {
            Game.Scene();
            S.BalPopTime.Value = 2f;
            Game.Start("Balloons");
            Loop.Run(1f);
            // After 1 s, every scout other than the scoutmaster carries 12 balloons. With a 2 s
            // pop time, 7 more seconds see the chaos over, every count at 0 and no TiedBalloon
            // left.
            Assert.All(Character.AllCharacters.Where(c => !c.isScoutmaster), c => Assert.Equal(12, c.refs.balloons.currentBalloonCount));
            Loop.Run(7f);
            Assert.False(Game.Get("Balloons").IsRunning);
            Assert.All(Character.AllCharacters, c => Assert.Equal(0, c.refs.balloons.currentBalloonCount));
            Assert.Empty(All<TiedBalloon>());
        }

        [Fact]
        public void Earthquake()
        {
            Game.Scene();
            string log = Run("Earthquake", 5f);
            Assert.Equal(3, Game.Count(log, "RPCA_Fall -> All"));
            // Three fall RPCs are sent to All, and Host's fall lasts 1 s.
            Assert.Equal(1f, Game.Scout("Host").data.fallSeconds);
        }

        [Fact]
        public void BridgeCollapse()
        {
            Game.Scene();
            Run("Bridge Collapse", 10f);
            BreakableBridge bridge = Object.FindAnyObjectByType<BreakableBridge>();
            Assert.True(R.BridgeFallen(bridge));
            // Once the bridge has fallen, this section has no vine bridge left, so a second start
            // is refused.
            Assert.Equal("no vine bridge in this section", Game.StartRefused("Bridge Collapse"));
        }

        [Fact]
        public void Scoutmaster()
        {
            Game.Scene();
            string log = Run("Scoutmaster", 60f);
            Assert.Equal(1, Game.Count(log, "RPCA_GrabUnattach"));
            Assert.Equal(1, Game.Count(log, "RPCA_AddForceToBodyPart"));
            Assert.Equal(1, Game.Count(log, "RPC_ApplyStatusesFromFloatArray"));
            // The scoutmaster grabs, throws and applies statuses exactly once, then ends with no
            // target.
            Assert.Null(Object.FindAnyObjectByType<Scoutmaster>().currentTarget);
        }

        [Fact]
        public void Zombies()
        {
            Game.Scene();
            Game.Start("Zombies");
            // After 2 s two zombies are awake. The end of the chaos removes them.
            Loop.Run(2f);
            MushroomZombie[] zombies = All<MushroomZombie>();
            Assert.Equal(2, zombies.Length);
            Assert.All(zombies, z => Assert.False(z.asleep));
            Game.RunUntilOver(Game.Get("Zombies"), 30f);
            Assert.Empty(All<MushroomZombie>());
        }

        [Fact]
        public void BounceShrooms()
        {
            Game.Scene();
            string log = Run("Bounce Shrooms", 40f);
            Assert.Equal(3, Game.Count(log, "instantiate BounceShroomSpawn"));
            Assert.Equal(3, Game.Count(log, "destroy 'BounceShroomSpawn(Clone)'"));
        }

        [Fact]
        public void AntigravityFields()
        {
            Game.Scene();
            // The mark is taken before Run, so the 15 s that follow the chaos still count. The
            // projectiles are destroyed only within that later time.
            int mark = Game.Mark();
            Run("Antigravity Fields", 10f);
            Loop.Run(15f);
            Assert.Equal(3, Game.Count(Game.Since(mark), "instantiate AntiSphere_Projectile"));
            Assert.Equal(3, Game.Count(Game.Since(mark), "destroy 'AntiSphere_Projectile(Clone)'"));
        }

        [Fact]
        public void AntiRopes()
        {
            Game.Scene();
            // A 5 s rope life fits inside the 20 s limit, so all three shot ropes and their
            // anchors are gone within the run.
            S.RopLifetime.Value = 5f;
            string log = Run("Anti-Ropes", 20f);
            Assert.Equal(3, Game.Count(log, "GetShot -> AllBuffered"));
            Assert.Equal(3, Game.Count(log, "destroy 'Rope'"));
            Assert.Equal(3, Game.Count(log, "destroy 'RopeAnchorForRopeShooterAnti(Clone)'"));
        }

        [Fact]
        public void Chains()
        {
            Game.Scene();
            // A 5 s life lets all three chains, built through buffered RPCs, be destroyed within
            // the 20 s limit.
            S.ChaLifetime.Value = 5f;
            string log = Run("Chains", 20f);
            Assert.Equal(3, Game.Count(log, "ForceBuildVine_RPC -> AllBuffered"));
            Assert.Equal(3, Game.Count(log, "destroy 'ChainShootable(Clone)'"));
        }

        [Fact]
        public void MandrakeRain()
        {
            Game.Scene();
            Game.Start("Mandrake Rain");
            Loop.Run(1f);
            // One second in, there are three mandrakes and each has screamed once. All are gone
            // when the chaos ends.
            Assert.All(All<Mandrake>(), m => Assert.Equal(1, m.screams));
            Assert.Equal(3, All<Mandrake>().Length);
            Game.RunUntilOver(Game.Get("Mandrake Rain"), 30f);
            Assert.Empty(All<Mandrake>());
        }

        [Fact]
        public void Ghosts()
        {
            Game.Scene();
            Game.Start("Ghosts");
            Loop.Run(1f);
            Peak.GhostBall[] ghosts = All<Peak.GhostBall>();
            // One ghost targets each scout. The names are sorted so that spawn order does not
            // matter.
            Assert.Equal(new[] { "Alex", "Host", "Sam" }, ghosts.Select(g => g.target.name).OrderBy(n => n));
            Game.RunUntilOver(Game.Get("Ghosts"), 30f);
            Assert.Empty(All<Peak.GhostBall>());
        }

        [Fact]
        public void Bees()
        {
            Game.Scene();
            Game.Start("Bees");
            Loop.Run(0.5f);
            // Within half a second, three swarms are angry. The end of the chaos removes them.
            Assert.Equal(3, All<BeeSwarm>().Count(b => b.beesAngry));
            Game.RunUntilOver(Game.Get("Bees"), 10f);
            Assert.Empty(All<BeeSwarm>());
        }

        [Fact]
        public void Treats()
        {
            Game.Scene();
            S.TreCureAll.Value = S.TrePandora.Value = S.TreEnergy.Value = S.TreLollipop.Value = false;
            Run("Treats", 10f);
            // With only milk enabled, each scout eats exactly one FortifiedMilk, and no Item is
            // left lying around.
            Assert.All(new[] { "Host", "Sam", "Alex" }, who => Assert.Equal(new[] { "FortifiedMilk(Clone)" }, Game.Scout(who).data.eaten));
            Assert.Empty(All<Item>());
        }

        [Fact]
        public void SwapPlaces()
        {
            Game.Scene();
            var before = new[] { "Host", "Sam", "Alex" }.ToDictionary(n => n, n => Game.Scout(n).transform.position);
            Run("Swap Places", 10f);
            foreach (var kv in before)
            {
                Vector3 now = Game.Scout(kv.Key).transform.position;
                Assert.NotEqual(kv.Value, now);
                // Every scout moves, and each lands on a spot that some scout held before, so the
                // positions are only permuted. The match uses the stub's Vector3 == tolerance.
                Assert.Contains(before.Values, p => p == now);
            }
        }

        [Fact]
        public void Skeleton()
        {
            Game.Scene();
            S.SkeMin.Value = S.SkeMax.Value = 5f;
            Game.Start("Skeleton");
            // With both bounds at 5 the wave lasts exactly 5 s. Alex is a skeleton straight after
            // Start, before any frame runs.
            Assert.True(Game.Scout("Alex").data.isSkeleton);
            Game.RunUntilOver(Game.Get("Skeleton"), 10f);
            Assert.All(Character.AllCharacters, c => Assert.False(c.data.isSkeleton));

            // A wave ended early leaves its cure queued; that cure must not end the next wave.
            Game.Start("Skeleton");
            Game.Get("Skeleton").Despawn();
            S.SkeMin.Value = S.SkeMax.Value = 10f;
            Game.Start("Skeleton");
            // The stale cure from the ended wave would fire at 5 s, while the new wave lasts 10 s.
            // At 7 s, Alex must still be a skeleton and the chaos still running.
            Loop.Run(7f);
            // Destroy acts at once here: OnDestroy runs and the object compares equal to null
            // before the call returns. Unity instead delays the actual destruction until after the
            // current Update loop.
            Assert.True(Game.Alex.data.isSkeleton);
            Assert.True(Game.Get("Skeleton").IsRunning);
        }
    }
}
