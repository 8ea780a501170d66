/*
 * Runs a set of chaos events that spawn networked hazards or items on living scouts. Each event's
 * Start picks its targets, caps them with PerScoutF and numbers repeat picks of a scout with
 * Counts. It then queues one closure per spawn, and that closure checks its target again with
 * StillFor, spawns the object, counts it and hands it to Spawns.Track for timed removal. AntiRopes
 * also staggers its spawns per scout and uses a generation counter so that a Despawn cancels
 * closures still waiting. It registers each rope with AntiRopeNet, which limits how often the rope
 * syncs and keeps a byte estimate that Tick checks once per second as a brake. Treats either
 * explodes an item at each scout's head or feeds one hidden item to every target.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;

namespace WELDETEC
{
    /// <summary>
    /// Shared helpers for the events below: spawning, body positions, look direction and scattering
    /// of repeat spawns for the same scout.
    /// </summary>
    internal abstract class DoggyChaos : Chaos
    {
        protected static GameObject Room(string item, Vector3 pos, Quaternion rot)
        {
            // Returns null for a position that fails Scouts.Sane and for any exception during
            // instantiation, and callers pass the result straight to Spawned.
            if (!Scouts.Sane(pos)) return null;
            try { return PhotonNetwork.InstantiateItemRoom(item, pos, rot, isRoomObject: false); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Two-argument form for spawns whose orientation does not matter, using the identity
        /// rotation.
        /// </summary>
        protected static GameObject Net(string prefab, Vector3 pos) => Net(prefab, pos, Quaternion.identity);

        /// <summary>
        /// Both helpers fall back to the character's Center when the bodypart transform cannot be
        /// found, so callers always get a position.
        /// </summary>
        protected static Vector3 Head(Character c) { Transform h = Scouts.Part(c, BodypartType.Head); return h != null ? h.position : c.Center; }
        protected static Vector3 Torso(Character c) { Transform t = Scouts.Part(c, BodypartType.Torso); return t != null ? t.position : c.Center; }

        // Where the scout is looking, optionally flattened; falls back to the body's forward.
        protected static Vector3 Look(Character c, bool flat)
        {
            Vector3 d = Vector3.zero;
            // Any exception while reading the look data leaves d at zero, so the fallback below
            // takes over.
            try { d = flat ? c.data.lookDirection_Flat : c.data.lookDirection; } catch { }
            // A squared length under 0.01 means a vector shorter than 0.1 is treated as unusable,
            // and the body's forward is used instead.
            if (d.sqrMagnitude < 0.01f) d = c.transform.forward;
            return d.normalized;
        }

        // Each extra spawn for the same scout is offset in a random horizontal direction.
        protected static Vector3 Nudge(int k, float units)
        {
            // The first spawn for a scout (k = 0) lands exactly on its anchor, and only repeats
            // are scattered.
            if (k <= 0) return Vector3.zero;
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // The offset always has length units and lies flat, so with units 1.5 the spawn lands
            // on a 1.5-unit circle around the anchor.
            return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * units;
        }

        protected static List<int> Counts(List<Character> order)
        {
            var seen = new Dictionary<Character, int>();
            var counts = new List<int>();
            // Gives each entry how many times its scout appeared earlier in the list, so order [A,
            // B, A, A] yields [0, 0, 1, 2], and these k values drive Nudge and the direction
            // jitter.
            foreach (Character c in order) { seen.TryGetValue(c, out int k); counts.Add(k); seen[c] = k + 1; }
            return counts;
        }
    }

    internal class BounceShrooms : DoggyChaos
    {
        public override bool Start(out string why)
        {
            why = null;
            List<Character> order = Scouts.Eligible();
            if (order.Count == 0) { why = "no target"; return false; }
            // The number of targets is limited by the remaining object headroom, and an empty
            // result means no room was left.
            List<Character> targets = PerScoutF(order, S.BouPerScout.Value, Spawns.Free());
            if (targets.Count == 0) { why = "object limit"; return false; }
            List<int> counts = Counts(targets);
            float life = S.BouLifetime.Value;
            for (int j = 0; j < targets.Count; j++)
            {
                // Copying into locals gives each queued closure its own target and k instead of
                // sharing the loop's variables.
                Character target = targets[j]; int k = counts[j];
                Spawns.Enqueue(Name, () =>
                {
                    // The closure may run later, so the target is checked again when it runs, and
                    // a spawn that no longer applies is dropped without counting.
                    if (!StillFor(target)) return;
                    // The shroom spawns half a unit below the feet, plus a 1.5-unit scatter for
                    // repeat picks.
                    Vector3 pos = Scouts.Feet(target) - Vector3.up * 0.5f + Nudge(k, 1.5f);
                    GameObject go = Room("BounceShroomSpawn", pos, Quaternion.identity);
                    if (!Spawned(go)) return;
                    CountFor(target);
                    Spawns.Track(go, Name, life);
                });
            }
            return true;
        }
    }

    internal class AntigravityFields : DoggyChaos
    {
        /// <summary>
        /// The event counts as running until its five-second window ends and also while any of its
        /// spawns are still queued.
        /// </summary>
        public override bool IsRunning => Time.time < RunningUntil || Spawns.Queued(Name) > 0;

        public override bool Start(out string why)
        {
            why = null;
            List<Character> order = Scouts.Eligible();
            if (order.Count == 0) { why = "no target"; return false; }
            // Unlike the other events, these spheres are not capped by Spawns.Free() and are never
            // passed to Spawns.Track.
            List<Character> targets = PerScoutF(order, S.AntPerScout.Value, int.MaxValue);
            List<int> counts = Counts(targets);
            for (int j = 0; j < targets.Count; j++)
            {
                Character target = targets[j]; int k = counts[j];
                Spawns.Enqueue(Name, () =>
                {
                    if (!StillFor(target)) return;
                    GameObject go = Net("AntiSphere_Projectile", Torso(target) + Nudge(k, 4f));
                    if (!Spawned(go)) return;
                    CountFor(target);
                });
            }
            // RunningUntil is not checked anywhere in this class; it only feeds IsRunning.
            RunningUntil = Time.time + 5f;
            return true;
        }
    }

    internal class AntiRopes : DoggyChaos
    {
        private const float STAGGER_S = 0.5f;   // per-scout stagger between queued spawns
        /// <summary>
        /// Generation counter that Despawn increments, so closures still pending from an earlier
        /// Start see a mismatch and do nothing.
        /// </summary>
        private int _gen;

        public override bool Start(out string why)
        {
            why = null;
            List<Character> order = Scouts.Eligible();
            if (order.Count == 0) { why = "no target"; return false; }
            // Two objects per spawn, so half the headroom.
            List<Character> targets = PerScoutF(order, S.RopPerScout.Value, Spawns.Free() / 2);
            if (targets.Count == 0) { why = "object limit"; return false; }
            List<int> counts = Counts(targets);
            float life = S.RopLifetime.Value;
            // Snapshot of the generation that every closure created by this Start compares
            // against.
            int gen = _gen;
            var firstSeen = new Dictionary<Character, int>();
            float span = 0f;
            for (int j = 0; j < targets.Count; j++)
            {
                Character target = targets[j]; int k = counts[j];
                // idx is the order in which a scout first appears, so targets [A, B, A] get idx 0,
                // 1, 0 and delays 0, 0.5 and 0 seconds, and all spawns for one scout share a
                // delay.
                if (!firstSeen.TryGetValue(target, out int idx)) { idx = firstSeen.Count; firstSeen[target] = idx; }
                float delay = idx * STAGGER_S;
                // span keeps the largest delay so that RunningUntil covers the last staggered
                // spawn.
                if (delay > span) span = delay;
                Spawns.After(delay, () =>
                {
                    // The generation is checked both before queuing and inside the queued closure,
                    // so a Despawn during either the stagger or the queue wait cancels the spawn.
                    if (gen != _gen) return;
                    Spawns.Enqueue(Name, () =>
                    {
                        if (gen != _gen || !StillFor(target)) return;
                        Vector3 pos = Head(target) + Nudge(k, 1.5f);
                        GameObject go = Net("RopeAnchorForRopeShooterAnti", pos);
                        if (!Spawned(go)) return;
                        CountFor(target);
                        // The integer Random.Range excludes its upper bound, so a rope gets 20 to
                        // 30 segments.
                        int segs = UnityEngine.Random.Range(20, 31);
                        // Sent buffered so that players who join later also get the shot, with the
                        // segment count passed as a float.
                        Send.Rpc(go.GetComponent<PhotonView>(), "GetShot", RpcTarget.AllBuffered, pos, 0f, (float)segs, Vector3.up);
                        RopeAnchorWithRope rw = go.GetComponent<RopeAnchorWithRope>();
                        // The rope instance may not exist right after the shot, so registration is
                        // retried once 0.2 seconds later, and a rope still missing then is never
                        // throttled.
                        if (rw != null && rw.ropeInstance != null) AntiRopeNet.Register(rw.ropeInstance, segs);
                        else Spawns.After(0.2f, () =>
                        {
                            if (rw != null && rw.ropeInstance != null) AntiRopeNet.Register(rw.ropeInstance, segs);
                        });
                        // The removal callback unregisters the rope from the throttle and destroys
                        // it together with its anchor.
                        Spawns.Track(go, Name, life, g =>
                        {
                            RopeAnchorWithRope a = g.GetComponent<RopeAnchorWithRope>();
                            if (a != null && a.ropeInstance != null) { AntiRopeNet.Forget(a.ropeInstance); Spawns.Destroy(a.ropeInstance); }
                            Spawns.Destroy(g);
                        });
                    });
                });
            }
            // The event stays running one second past the last staggered spawn.
            RunningUntil = Time.time + span + 1f;
            return true;
        }

        public override void Despawn()
        {
            // The generation is bumped first so that no pending closure can spawn a rope after the
            // throttle table is cleared.
            _gen++;
            AntiRopeNet.ForgetAll();
            base.Despawn();
        }

        // Brake: despawn when the estimated rope sync rate exceeds 100 kbps over a second.
        public override void Tick()
        {
            // Second reports only when at least a second has passed, and its rate is bytes divided
            // by 1024 per second, so the brake trips above 100 of those units.
            if (AntiRopeNet.Second(out float kbps, out _)) if (kbps > AntiRopeNet.BRAKE_KBPS) Despawn();
        }
    }

    // Throttles the sync of the mod's own ropes and estimates the bytes they send.
    internal static class AntiRopeNet
    {
        /// <summary>
        /// For the first five seconds after Register a rope uses the shorter spooling interval, and
        /// after that the settled one.
        /// </summary>
        internal const float SPOOL_S = 5f;
        internal const float EVERY_SPOOL_S = 0.5f;  // send interval while spooling
        internal const float EVERY_STAND_S = 1f;    // send interval once settled
        internal const float BRAKE_KBPS = 100f;
        private const int BYTES_PER_SEGMENT = 28;   // estimated bytes per segment
        private const int BYTES_OVERHEAD = 24;      // estimated per-send overhead
        /// <summary>
        /// last starts at -999 so that a rope's first Gate call always passes.
        /// </summary>
        private sealed class Info { public float born; public int segs; public float last = -999f; }
        /// <summary>
        /// Static table keyed by the syncer component and shared by every AntiRopes instance.
        /// </summary>
        private static readonly Dictionary<RopeSyncer, Info> _ropes = new Dictionary<RopeSyncer, Info>();
        /// <summary>
        /// A negative _secondAt means no measuring window has started yet.
        /// </summary>
        private static float _bytes, _secondAt = -1f;

        internal static void Register(GameObject ropeInstance, int segs)
        {
            RopeSyncer s = ropeInstance != null ? ropeInstance.GetComponent<RopeSyncer>() : null;
            if (s == null) return;
            // Registering the same syncer again replaces its entry and restarts the spool timer.
            _ropes[s] = new Info { born = Time.time, segs = segs };
        }
        internal static void Forget(GameObject ropeInstance)
        {
            RopeSyncer s = ropeInstance != null ? ropeInstance.GetComponent<RopeSyncer>() : null;
            if (s != null) _ropes.Remove(s);
        }

        internal static void ForgetAll() { _ropes.Clear(); }

        // Publish gate: a registered rope syncs at most once per interval; false suppresses the send.
        internal static bool Gate(RopeSyncer s, ref bool result)
        {
            // Syncers that were never registered pass through untouched, so only this mod's ropes
            // are throttled.
            if (s == null || !_ropes.TryGetValue(s, out Info d)) return true;
            float now = Time.time;
            // For a rope born at t = 10, a send at t = 12 needs 0.5 s since the last one, and a
            // send at t = 16 needs 1 s.
            float every = now - d.born < SPOOL_S ? EVERY_SPOOL_S : EVERY_STAND_S;
            if (now - d.last < every) { result = false; return false; }
            d.last = now;
            // A 25-segment rope adds 25 × 28 + 24 = 724 estimated bytes for each send that passes.
            _bytes += d.segs * BYTES_PER_SEGMENT + BYTES_OVERHEAD;
            return true;
        }

        internal static bool Second(out float estKbps, out int alive)
        {
            estKbps = 0f; alive = 0;
            float now = Time.time;
            // The first call only opens the window and reports nothing.
            if (_secondAt < 0) { _secondAt = now; _bytes = 0f; return false; }
            float dt = now - _secondAt;
            // Before a full second has passed, bytes keep accumulating and nothing is reset.
            if (dt < 1f) return false;
            List<RopeSyncer> gone = null;
            // Destroyed syncers compare equal to null under Unity's overloaded equality, and they
            // are collected first because the dictionary cannot be changed while it is enumerated.
            foreach (KeyValuePair<RopeSyncer, Info> kv in _ropes) if (kv.Key == null) (gone ?? (gone = new List<RopeSyncer>())).Add(kv.Key);
            if (gone != null) foreach (RopeSyncer s in gone) _ropes.Remove(s);
            // For example, 7240 bytes over 1.0 s gives about 7.07.
            alive = _ropes.Count; estKbps = _bytes / 1024f / dt;
            _bytes = 0f; _secondAt = now;
            return true;
        }
    }

    internal class Chains : DoggyChaos
    {
        public override bool Start(out string why)
        {
            why = null;
            List<Character> order = Scouts.Eligible();
            if (order.Count == 0) { why = "no target"; return false; }
            List<Character> targets = PerScoutF(order, S.ChaPerScout.Value, Spawns.Free());
            if (targets.Count == 0) { why = "object limit"; return false; }
            List<int> counts = Counts(targets);
            float life = S.ChaLifetime.Value;
            for (int j = 0; j < targets.Count; j++)
            {
                Character target = targets[j]; int k = counts[j];
                Spawns.Enqueue(Name, () =>
                {
                    if (!StillFor(target)) return;
                    Vector3 origin = Torso(target);
                    Vector3 dir = Look(target, false);
                    // Repeat picks for a scout swing the aim up to 60 degrees either way about the
                    // vertical.
                    if (k > 0) dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-60f, 60f), 0f) * dir;
                    Vector3 end = origin + dir * S.U(S.ChaMaxLen.Value);
                    // A failed line check leaves a default hit whose transform is null, so the
                    // chain keeps its full length.
                    RaycastHit hit; try { hit = HelperFunctions.LineCheck(origin, end, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore); } catch (Exception) { hit = default; }
                    if (hit.transform != null) end = hit.point;
                    float shift = UnityEngine.Random.Range(-3f, 0f);
                    // The control point sits at the midpoint, lowered by up to 3 units, so the
                    // chain sags, and the same shift is sent with the build call.
                    Vector3 control = (origin + end) / 2f + new Vector3(0f, shift, 0f);
                    GameObject go = Net("ChainShootable", origin);
                    if (!Spawned(go)) return;
                    CountFor(target);
                    Send.Rpc(go.GetComponent<PhotonView>(), "ForceBuildVine_RPC", RpcTarget.AllBuffered, origin, end, shift, control);
                    Spawns.Track(go, Name, life);
                });
            }
            return true;
        }
    }

    internal class MandrakeRain : DoggyChaos
    {
        public override bool Start(out string why)
        {
            why = null;
            List<Character> order = Scouts.Eligible();
            if (order.Count == 0) { why = "no target"; return false; }
            List<Character> targets = PerScoutF(order, S.ManPerScout.Value, Spawns.Free());
            if (targets.Count == 0) { why = "object limit"; return false; }
            float life = S.ManLifetime.Value;
            bool scream = S.ManScream.Value;
            float height = S.U(S.ManHeight.Value);
            // Mandrakes use no repeat numbering or scatter, because each spawn picks its own
            // ground point.
            foreach (Character target in targets)
                Spawns.Enqueue(Name, () =>
                {
                    if (!StillFor(target)) return;
                    // When no ground is found within the configured range the spawn is skipped
                    // silently and not counted.
                    if (!Scouts.GroundNear(target.Center, S.ManMin.Value, S.ManMax.Value, out Vector3 ground)) return;
                    Vector3 pos = ground + Vector3.up * height;
                    Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                    GameObject go = Net("0_Items/Mandrake", pos, rot);
                    if (!Spawned(go)) return;
                    CountFor(target);
                    PhotonView mv = go.GetComponent<PhotonView>();
                    // Turning kinematic off on all clients lets the mandrake fall from the chosen
                    // height.
                    Send.Rpc(mv, "SetKinematicRPC", RpcTarget.All, false, pos, rot);
                    if (scream) Send.Rpc(mv, "RPC_Scream", RpcTarget.All);
                    Spawns.Track(go, Name, life);
                });
            return true;
        }
    }

    internal class Ghosts : DoggyChaos
    {
        public override bool Start(out string why)
        {
            why = null;
            List<Character> order = Scouts.Eligible();
            if (order.Count == 0) { why = "no target"; return false; }
            List<Character> targets = PerScoutF(order, S.GhoPerScout.Value, Spawns.Free());
            if (targets.Count == 0) { why = "object limit"; return false; }
            List<int> counts = Counts(targets);
            GhostType type = S.GhoType.Value;
            for (int j = 0; j < targets.Count; j++)
            {
                Character target = targets[j]; int k = counts[j];
                Spawns.Enqueue(Name, () =>
                {
                    if (!StillFor(target)) return;
                    // Chaser always spawns away from the scout, Both does so half the time, and
                    // every other type spawns in front of and below the head.
                    bool away = type == GhostType.Chaser || (type == GhostType.Both && UnityEngine.Random.value < 0.5f);
                    Vector3 head = Head(target);
                    Vector3 dir = Look(target, true);
                    // Repeat picks spread the ghost up to 90 degrees either side of the flat look
                    // direction.
                    if (k > 0) dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-90f, 90f), 0f) * dir;
                    Vector3 pos;
                    if (away)
                    {
                        // ClearPoint returns the spawn point and also replaces dir, which then
                        // sets the rotation below.
                        pos = Scouts.ClearPoint(head, dir, 20f, 3f, 4f, 1.5f, out dir, out _);
                    }
                    else
                    {
                        // The ghost starts 3 units below the head and 3 units ahead along the flat
                        // look direction.
                        pos = head - Vector3.up * 3f + dir * 3f;
                    }
                    // LookRotation(-dir) turns the ghost back toward the scout.
                    GameObject go = Net("GhostBall", pos, Quaternion.LookRotation(-dir));
                    if (!Spawned(go)) return;
                    CountFor(target);
                    GhostBall g = go.GetComponent<GhostBall>();
                    // Without a GhostBall component nothing can be tuned, so the object is simply
                    // removed after 20 seconds.
                    if (g == null) { Spawns.Track(go, Name, 20f); return; }
                    g.chaseHeight = head.y + 1f;
                    g.maxHeight = head.y + 1f;
                    float track;
                    if (away)
                    {
                        g.timeBeforeExplosion = 4f;
                        g.timeBeforeNoGoingBackImGonnaExplode = 3.5f;
                        g.lifetime = UnityEngine.Random.Range(6f, 12f);
                        g.repelZoneBuffer = float.NegativeInfinity;
                        // Tracking lasts five seconds past the ghost's own lifetime, so a lifetime
                        // of 8 gives 13 seconds.
                        track = g.lifetime + 5f;
                    }
                    else
                    {
                        g.timeBeforeExplosion = UnityEngine.Random.Range(10f, 15f);
                        g.timeBeforeNoGoingBackImGonnaExplode = 1f;
                        // The in-front ghost is tracked five seconds past its explosion time, for
                        // example 12 + 5 = 17 seconds.
                        track = g.timeBeforeExplosion + 5f;
                    }
                    // The target is assigned through reflection, and a missing method or a failed
                    // call is ignored, leaving the ghost untargeted.
                    try { if (R.GhostSetTarget != null) R.GhostSetTarget.Invoke(g, new object[] { target }); }
                    catch (Exception) { }
                    Spawns.Track(go, Name, track);
                });
            }
            return true;
        }
    }

    internal class Bees : DoggyChaos
    {
        public override bool Start(out string why)
        {
            why = null;
            List<Character> order = Scouts.Eligible();
            if (order.Count == 0) { why = "no target"; return false; }
            List<Character> targets = PerScoutF(order, S.BeePerScout.Value, Spawns.Free());
            if (targets.Count == 0) { why = "object limit"; return false; }
            List<int> counts = Counts(targets);
            float life = S.BeeLifetime.Value;
            for (int j = 0; j < targets.Count; j++)
            {
                Character target = targets[j]; int k = counts[j];
                Spawns.Enqueue(Name, () =>
                {
                    if (!StillFor(target)) return;
                    GameObject go = Net("BeeSwarm", Head(target) + Nudge(k, 2f));
                    if (!Spawned(go)) return;
                    CountFor(target);
                    // Sent buffered so the swarm is also angry for players who join later.
                    Send.Rpc(go.GetComponent<PhotonView>(), "SetBeesAngryRPC", RpcTarget.AllBuffered, true);
                    Spawns.Track(go, Name, life);
                });
            }
            return true;
        }
    }

    internal class Treats : DoggyChaos
    {
        /// <summary>
        /// Same running rule as AntiGravityFields: the three-second window, or spawns still queued.
        /// </summary>
        public override bool IsRunning => Time.time < RunningUntil || Spawns.Queued(Name) > 0;

        private static List<string> EnabledSorts()
        {
            var list = new List<string>();
            if (S.TreCureAll.Value) list.Add("Cure-All");
            if (S.TrePandora.Value) list.Add("Pandora");
            if (S.TreEnergy.Value) list.Add("Energy Drink");
            if (S.TreLollipop.Value) list.Add("Lollipop");
            if (S.TreMilk.Value) list.Add("Milk");
            return list;
        }

        public override bool CanStart(out string why)
        {
            // Starting is refused only when every treat switch is off.
            why = EnabledSorts().Count == 0 ? "all treats are switched off" : null;
            return why == null;
        }

        public override bool Start(out string why)
        {
            if (!CanStart(out why)) return false;
            var who = Scouts.AliveAll();
            // Scouts standing in a safezone never receive treats.
            who.RemoveAll(c => Scouts.InSafezone(c.Center));
            if (who.Count == 0) { why = "no target"; return false; }
            var sorts = EnabledSorts();
            // With two or more buffs enabled, all of them may be handed out at once.
            var buffs = sorts.FindAll(s => s == "Energy Drink" || s == "Lollipop" || s == "Milk");
            // Random.Range(0, 100) yields 0 to 99, so a setting of 30 hands out every enabled buff
            // 30% of the time; otherwise one sort is picked from all enabled ones, including
            // Cure-All and Pandora.
            List<string> chosen = buffs.Count >= 2 && UnityEngine.Random.Range(0, 100) < S.TreAllBuffs.Value
                ? buffs : new List<string> { sorts[UnityEngine.Random.Range(0, sorts.Count)] };
            foreach (string sort in chosen)
            {
                if (sort == "Cure-All" || sort == "Pandora")
                {
                    foreach (Character target in who)
                        Spawns.Enqueue(Name, () => Burst(sort, target));
                    continue;
                }
                // One item spawned out of sight and fed to every target.
                Spawns.Enqueue(Name, () => Feed(sort, who));
            }
            // A three-second window, which IsRunning extends while treat spawns are still queued.
            RunningUntil = Time.time + 3f;
            return true;
        }

        private void Burst(string sort, Character target)
        {
            if (target == null || !Scouts.Alive(target)) return;
            if (Scouts.InSafezone(target.Center)) return;
            // Each target is checked again when the closure runs, and Pandora is skipped for
            // skeleton scouts.
            if (sort == "Pandora" && target.data.isSkeleton) return;
            GameObject go = Room(sort == "Pandora" ? "PandorasBox" : "Cure-All", Head(target), Quaternion.identity);
            if (!Spawned(go)) return;
            CountFor(target);
            Item item = go.GetComponent<Item>();
            if (item == null) { Spawns.Track(go, Name, 5f); return; }
            // Pandora is consumed first, then any item with a cooking component is exploded, and
            // the spawned object is removed after five seconds either way.
            if (sort == "Pandora") Send.Rpc(item.GetComponent<PhotonView>(), "Consume", RpcTarget.All, -1);
            if (item.cooking != null) item.cooking.Explode();
            Spawns.Track(go, Name, 5f);
        }

        private void Feed(string sort, List<Character> who)
        {
            // Milk maps to the FortifiedMilk prefab and stays uncooked, while every other sort
            // uses its own name with a cooked amount of 1.
            string item = sort == "Milk" ? "FortifiedMilk" : sort;
            int cooked = sort == "Milk" ? 0 : 1;
            GameObject go = Room(item, OutOfSight, Quaternion.identity);
            if (!Spawned(go)) return;
            Item prefab = go.GetComponent<Item>();
            if (prefab == null) { Spawns.Track(go, Name, 1f); return; }
            Send.Rpc(prefab.GetComponent<PhotonView>(), "SetCookedAmountRPC", RpcTarget.All, cooked);
            foreach (Character target in who)
            {
                if (target == null || !Scouts.Alive(target) || Scouts.InSafezone(target.Center)) continue;
                // A failure for one scout is swallowed so the others are still fed, and a scout is
                // counted only after a successful feed.
                try { target.FeedItem(prefab); CountFor(target); }
                catch (Exception) { }
            }
            // The hidden item is removed one second after feeding.
            Spawns.Track(go, Name, 1f);
        }

        /// <summary>
        /// Spawn point far below the map for items that are only fed and never meant to be seen.
        /// </summary>
        private static readonly Vector3 OutOfSight = new Vector3(0f, -9999f, 0f);
    }
}
