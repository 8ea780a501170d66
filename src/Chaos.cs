/*
 * Defines chaos events that put networked objects or game RPCs around the scouts, each as a
 * subclass of Chaos with its own Start. Most Start methods pick targets through Scouts and queue
 * one delegate per object with Spawns.Enqueue under the event's Name. Each delegate re-checks its
 * target, creates the object through Net, and hands it to Spawns.Track with a lifetime and an
 * optional cleanup callback. Earthquake, bridge and eruption events act at once and only open a
 * RunningUntil window. Start reports failure by returning false with a reason in its out string.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace WELDETEC
{
    // Base class for all events. Each one decides who qualifies using Scouts.
    internal abstract class Chaos
    {
        /// <summary>
        /// Tag under which Spawns counts, queues, tracks and despawns this event's objects, so
        /// IsRunning and Despawn depend on it being unique per event.
        /// </summary>
        public string Name;
        public ChaosCfg Cfg;
        public Load Color;
        /// <summary>
        /// Time.time deadline of the event's timed window; 0 means no window is open.
        /// </summary>
        public float RunningUntil;

        /// <summary>
        /// Returns false with a reason in why when nothing could be started. Returns true once work
        /// has been queued or fired, even if every queued delegate later gives up.
        /// </summary>
        public abstract bool Start(out string why);
        /// <summary>
        /// Stays true while the window is open or while any object tagged Name is alive or still
        /// queued. Subclasses whose tracked objects outlive the effect override this to check only
        /// the window.
        /// </summary>
        public virtual bool IsRunning { get { return Time.time < RunningUntil || Spawns.Alive(Name) > 0 || Spawns.Queued(Name) > 0; } }
        // Whether this chaos can do anything right NOW (e.g. eruptions need an EruptionSpawner in the map).
        public virtual bool CanStart(out string why) { why = null; return true; }
        /// <summary>
        /// Zeroing RunningUntil after the tagged cleanup lets IsRunning turn false as soon as the
        /// tag counts reach zero.
        /// </summary>
        public virtual void Despawn() { Spawns.DespawnTag(Name); RunningUntil = 0f; }
        public virtual void Tick() { }

        // Instantiate a networked object so it exists on every client (PhotonNetwork.Instantiate).
        protected static GameObject Net(string prefab, Vector3 pos, Quaternion rot)
        {
            // Never let a junk position explode the server (see Scouts.Sane).
            if (!Scouts.Sane(pos)) return null;
            // Group 0 is passed explicitly. Any exception is swallowed and returned as null, so
            // callers treat a failed network spawn the same as a rejected position.
            try { return PhotonNetwork.Instantiate(prefab, pos, rot, 0); }
            catch (Exception) { return null; }
        }

        protected bool Spawned(GameObject go)
        {
            // Queued delegates use this null test to stop before counting or tracking an object
            // that was never created.
            return go != null;
        }

        // ---- helpers ----
        protected void CountFor(Character t) { }

        // Every scout in turn, [amount] rounds, capped at [cap] entries in total.
        protected static List<Character> PerScout(List<Character> scouts, int amount, int cap)
        {
            // Round-robin over the scouts until amount rounds are done or cap entries exist, e.g.
            // scouts A,B,C with amount 2 and cap 5 give A,B,C,A,B. No scouts, amount 0 or cap 0
            // give an empty list.
            var outp = new List<Character>();
            for (int n = 0; n < amount && outp.Count < cap; n++)
                foreach (var s in scouts) { if (outp.Count >= cap) break; outp.Add(s); }
            return outp;
        }

        // ceil(scouts * perScout) entries (at least one, at most [cap]), cycling through a shuffled copy of the scouts.
        // perScout 2.5 over 3 scouts -> 8 of them (ceil 7.5)
        protected static List<Character> PerScoutF(List<Character> scouts, float perScout, int cap)
        {
            var outp = new List<Character>();
            // This early return comes before Mathf.Max(1, ...) below, which would otherwise force
            // one entry.
            if (scouts.Count == 0 || perScout <= 0f) return outp;
            var pool = new List<Character>(scouts);
            // Fisher-Yates shuffle of a copy, so the caller's list keeps its order.
            for (int i = pool.Count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); var t = pool[i]; pool[i] = pool[j]; pool[j] = t; }
            // Subtracting 0.0001 keeps a product that lands a hair above a whole number from
            // rounding up one extra. 3 scouts at 2.5 give 7.4999, then 8, and the result is then
            // capped.
            int want = Mathf.Min(cap, Mathf.Max(1, Mathf.CeilToInt(scouts.Count * perScout - 0.0001f)));
            // The modulo cycles the shuffled pool, so 8 entries over 3 scouts repeat their order
            // as X,Y,Z,X,Y,Z,X,Y.
            for (int n = 0; n < want; n++) outp.Add(pool[n % pool.Count]);
            return outp;
        }

        // A queued spawn should only run if its target is still eligible.
        protected bool StillFor(Character t) { return t != null && Scouts.StillEligible(t); }
        /// <summary>
        /// Actor number of the last scout hit, stored per event instance and fed back into
        /// Scouts.Groups on the next start; -1 until first set.
        /// </summary>
        protected int LastTarget = -1;  // last scout targeted

        // How many of these objects are actually still here (they fall into the void off the map, so not every
        // spawn is there to be counted when somebody checks).
        protected static int Living(List<GameObject> gos)
        {
            // Destroyed Unity objects compare equal to null, so despawned entries drop out of the
            // count along with inactive ones.
            int n = 0;
            foreach (var g in gos) if (g != null && g.activeInHierarchy) n++;
            return n;
        }
    }

    // ========================= DYNAMITE =========================
    class DynamiteRain : Chaos
    {
        /// <summary>
        /// Queues one stick per entry, spread round-robin over eligible scouts and capped at
        /// Spawns.Free() so the spawn budget is not exceeded.
        /// </summary>
        public override bool Start(out string why)
        {
            why = null;
            var scouts = Scouts.Eligible();
            if (scouts.Count == 0) { why = "no target"; return false; }
            // [DynAmount] dynamite sticks per scout
            var targets = PerScout(scouts, S.DynAmount.Value, Spawns.Free());
            // An empty target list covers both a spawn budget of zero and a DynAmount of zero.
            if (targets.Count <= 0) { why = "object limit"; return false; }
            // The height is converted once here, and every queued delegate shares the result.
            float above = S.U(S.DynHeight.Value);
            foreach (Character t in targets)
            {
                Spawns.Enqueue(Name, delegate
                {
                    if (!StillFor(t)) return;
                    Vector3 p; bool s;
                    // When no spot above the scout is found, this stick is skipped without any
                    // report.
                    if (!Scouts.AbovePlayer(t, S.DynMin.Value, S.DynMax.Value, above, out p, out s)) return;
                    // The same random rotation goes to both Instantiate and the RPC, so every
                    // client sees the pose the owner created.
                    var rot = UnityEngine.Random.rotation;
                    GameObject go = Net("0_Items/Dynamite", p, rot);
                    if (go == null) return;
                    CountFor(t);
                    // Sync the spawn pose, with a random spin, on every client:
                    Send.Rpc(go.GetComponent<PhotonView>(), "SetKinematicRPC", RpcTarget.All, false, p, rot);
                    // Fixed 20-second lifetime with no cleanup callback.
                    Spawns.Track(go, Name, 20f, null, false);

                    // Light the fuse after a short random delay:
                    Dynamite d = go.GetComponent<Dynamite>();
                    // An object without a Dynamite component stays tracked but is never lit.
                    if (d == null) return;
                    // A 0 to 0.8 second delay staggers the fuses. The null check covers a stick
                    // that is destroyed before the delay ends.
                    Spawns.After(UnityEngine.Random.Range(0f, 0.8f), delegate { if (d != null) d.LightFlare(); });
                });
            }
            return true;
        }
    }

    // Fires eruptions on ground near a group of scouts
    class CalderaHotspot : Chaos
    {
        /// <summary>
        /// Cached view of the map's eruption spawner. A destroyed view compares equal to null, so
        /// the lookup reruns, and ResetCache forces a rerun as well.
        /// </summary>
        PhotonView _spawner;
        PhotonView Spawner()
        {
            if (_spawner != null) return _spawner;
            try
            {
                var term = UnityEngine.Object.FindAnyObjectByType<EruptionSpawner>();
                // FindAnyObjectByType returns only active objects, so the fallback also searches
                // inactive ones and takes the first found.
                if (term == null) { var all = UnityEngine.Object.FindObjectsByType<EruptionSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None); if (all.Length > 0) term = all[0]; }
                _spawner = term != null ? term.GetComponent<PhotonView>() : null;
            }
            catch (Exception) { _spawner = null; }
            return _spawner;
        }
        public void ResetCache() { _spawner = null; }

        /// <summary>
        /// Start calls this first, so the spawner probe and the failure reason are shared.
        /// </summary>
        public override bool CanStart(out string why) { why = Spawner() == null ? "no EruptionSpawner in this map" : null; return why == null; }

        public override bool Start(out string why)
        {
            if (!CanStart(out why)) return false;
            // [HotAmount] eruptions on ground <HotMin>-<HotMax>m from a group of scouts
            var groups = Scouts.Groups(LastTarget);
            if (groups.Count == 0) { why = "no target"; return false; }
            int amount = S.HotAmount.Value;
            var sp = Spawner();
            int made = 0;
            // Each of the HotAmount attempts searches independently. A failed ground search only
            // skips that eruption, so fewer than the configured number may fire.
            for (int n = 0; n < amount; n++)
            {
                if (sp == null) break;
                Vector3 hit; Character who;
                int gi = Scouts.GroundNearGroup(groups, 0, S.HotMin.Value, S.HotMax.Value, out hit, out who);
                // Each success sends the ground point to every client, remembers the scout so the
                // next start can use it, and counts toward made.
                if (gi >= 0) { Send.Rpc(sp, "RPCA_SpawnEruption", RpcTarget.All, hit); CountFor(who); LastTarget = Scouts.ActorOf(who); made++; }
            }
            // nowhere on any ground near any group
            if (made == 0) { why = "no ground near any group"; return false; }
            // Eruptions are not tracked by Spawns, so IsRunning relies only on this fixed 6-second
            // window.
            RunningUntil = Time.time + 6f;
            return true;
        }
    }

    // ========================= BANANA PEELS =========================
    class BananaRain : Chaos
    {
        // all of the game's single banana peels
        static readonly string[] PeelPrefabs = { "0_Items/Berrynana Peel Yellow", "0_Items/Berrynana Peel Pink Variant", "0_Items/Berrynana Peel Blue Variant", "0_Items/Berrynana Peel Brown Variant" };
        /// <summary>
        /// Queues one peel per entry, round-robin over eligible scouts and capped by the free spawn
        /// budget, just as the dynamite event does.
        /// </summary>
        public override bool Start(out string why)
        {
            why = null;
            var scouts = Scouts.Eligible();
            if (scouts.Count == 0) { why = "no target"; return false; }
            // [BanAmount] banana peels per scout
            var targets = PerScout(scouts, S.BanAmount.Value, Spawns.Free());
            if (targets.Count <= 0) { why = "object limit"; return false; }
            // The lifetime is read once here, so every peel from this start shares it.
            float life = S.BanLifetime.Value;
            float above = S.U(S.BanHeight.Value);
            foreach (Character t in targets)
            {
                Spawns.Enqueue(Name, delegate
                {
                    if (!StillFor(t)) return;
                    Vector3 p;
                    if (!Scouts.GroundNear(t.Center, S.BanMin.Value, S.BanMax.Value, out p, false)) return;
                    // A random colour variant is lifted by the converted height and given a random
                    // yaw around the vertical axis.
                    GameObject go = Net(PeelPrefabs[UnityEngine.Random.Range(0, PeelPrefabs.Length)], p + Vector3.up * above, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
                    if (!Spawned(go)) return;
                    CountFor(t);
                    Spawns.Track(go, Name, life, null, false);
                });
            }
            return true;
        }
    }

    // ========================= MAGIC MUSHROOMS =========================
    class ShroomRain : Chaos
    {
        /// <summary>
        /// Targets are chosen inside each delegate rather than here, so the scout list only decides
        /// whether the event can start.
        /// </summary>
        public override bool Start(out string why)
        {
            why = null;
            var scouts = Scouts.AliveAll();
            if (scouts.Count == 0) { why = "no target"; return false; }
            // [ShrAmount] magic mushrooms in total, leaving room for a scorpion with each
            int want = Mathf.Min(S.ShrAmount.Value, Spawns.Free() / 2);
            if (want <= 0) { why = "object limit"; return false; }
            float life = S.ShrLifetime.Value;
            for (int n = 0; n < want; n++)
            {
                Spawns.Enqueue(Name, delegate
                {
                    // a random living scout each time
                    Vector3 p;
                    // A fresh pick on every run means one scout can receive several mushrooms, and
                    // scouts who die in the meantime are not chosen.
                    Character pick = Scouts.PickAnyAlive(); if (pick == null) return;
                    if (!Scouts.GroundNear(pick.Center, S.ShrMin.Value, S.ShrMax.Value, out p, true)) return;
                    p += Vector3.up * S.U(S.ShrHeight.Value);
                    if (Spawned(Drop("0_Items/HealingPuffShroom", p, life, true))) CountFor(pick);   // mushrooms may land in the safezone
                    // Range(0, 100) yields 0 to 99, so a chance value of 25 passes 25 times in
                    // 100. Scorpions are never placed inside a safezone and are not counted for
                    // the scout.
                    if (S.ShrScorpions.Value && !Scouts.InSafezone(p) && UnityEngine.Random.Range(0, 100) < S.ShrScorpionChance.Value)
                        Drop("0_Items/Scorpion", p, life);   // a scorpion right on the mushroom spot
                });
            }
            return true;
        }
        /// <summary>
        /// Creates the object upright, sends SetKinematicRPC with false and the same pose to all
        /// clients, then tracks it under Name. Returns null if the network spawn failed.
        /// </summary>
        GameObject Drop(string prefab, Vector3 p, float life, bool safezoneOk = false)
        {
            GameObject go = Net(prefab, p, Quaternion.identity);
            if (go == null) return null;
            Send.Rpc(go.GetComponent<PhotonView>(), "SetKinematicRPC", RpcTarget.All, false, p, Quaternion.identity);
            Spawns.Track(go, Name, life, null, safezoneOk);
            return go;
        }
    }

    // ========================= TORNADOS =========================
    class TornadoChaos : Chaos
    {
        // Instance ids of the tornados this add-on spawned.
        internal static readonly HashSet<int> Ours = new HashSet<int>();
        /// <summary>
        /// Kept static and passed by ref to the Scouts pickers, so the last picks carry over
        /// between starts.
        /// </summary>
        static int _lastLuggage = -1, _lastPlayer = -1;   // the luggage and the scout that were picked last

        static bool _syncLogged;

        // Test builds only: collects what the tornado's PhotonView observes and which components it carries.
        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        static void LogSync(GameObject go, PhotonView pv)
        {
            // Runs once per session. In builds without WELDETEC_PRIVATE the call and its arguments
            // are compiled out.
            if (_syncLogged) return;
            // Set before the try block so that a failing check is not retried on later tornados.
            _syncLogged = true;
            try
            {
                var observed = new List<string>();
                var components = new List<string>();
                if (pv.ObservedComponents != null)
                    foreach (var c in pv.ObservedComponents) observed.Add(c != null ? c.GetType().Name : "null");
                foreach (var c in go.GetComponents<Component>()) components.Add(c != null ? c.GetType().Name : "null");
            }
            catch (Exception e) { Plugin.Warn("tornado sync check: " + e.Message); }
        }

        // Luggage or a player, by [TorTarget]; falls back to the other kind when none is found.
        static Transform Desired(out string what)
        {
            what = null;
            var pref = S.TorTarget.Value;
            // With Both, the choice is a 50/50 roll. With Luggage it is always a luggage roll, and
            // with any other value always a player roll.
            bool luggageRoll = pref == TornadoTarget.Luggage || (pref == TornadoTarget.Both && UnityEngine.Random.value < 0.5f);
            if (luggageRoll) { var l = Scouts.PickLuggage(ref _lastLuggage); if (l != null) { what = "luggage '" + l.gameObject.name + "'"; return l.transform; } }

            var player = Scouts.Pick(TargetMode.Random, ref _lastPlayer);
            // A hip transform is required because the tornado is pointed at a Transform. A player
            // without one counts as not found.
            if (player != null && player.refs != null && player.refs.hip != null)
            { what = "player " + Plugin.Who(player) + (luggageRoll ? " (rolled luggage, but none outside the safezone)" : ""); return player.refs.hip.transform; }

            // Only a player roll falls back to luggage here. A luggage roll already tried luggage
            // above, so after a failed player pick it ends with null.
            if (!luggageRoll) { var l = Scouts.PickLuggage(ref _lastLuggage); if (l != null) { what = "luggage '" + l.gameObject.name + "' (rolled player, but none eligible)"; return l.transform; } }
            return null;
        }

        public override bool CanStart(out string why) { why = Scouts.InKiln() ? "no tornados in the Kiln (like Kin)" : null; return why == null; }

        public override bool Start(out string why)
        {
            if (!CanStart(out why)) return false;
            // Capped at the free spawn budget. Each attempt looks for ground independently, and
            // failed attempts are dropped, so spots can number fewer than amount.
            int amount = Mathf.Min(S.TorAmount.Value, Spawns.Free());
            var spots = new List<Vector3>();
            for (int n = 0; n < amount; n++) { Vector3 p; if (Scouts.GroundAway(S.TorMinDist.Value, out p)) spots.Add(p); }
            if (spots.Count == 0) { why = "no free ground far enough from the scouts"; return false; }
            float life = S.TorLifetime.Value;
            foreach (Vector3 pos in spots)
            {
                Spawns.Enqueue(Name, delegate
                {
                    GameObject go = Net("Tornado", pos, Quaternion.identity);
                    if (!Spawned(go)) return;
                    var t = go.GetComponent<Tornado>();
                    var pv = go.GetComponent<PhotonView>();
                    // Mark it as ours, so only our tornados get retargeted.
                    if (t != null) Ours.Add(t.GetInstanceID());
                    if (pv != null) LogSync(go, pv);

                    // Set the lifetime field once the tornado has initialised.
                    Spawns.After(0.2f, delegate { if (t != null && R.TornadoLife != null) R.TornadoLife(t) = S.TorLifetime.Value; });
                    // Tracking ends 15 seconds after the configured lifetime, and the callback
                    // then ends the tornado.
                    Spawns.Track(go, Name, S.TorLifetime.Value + 15f, delegate(GameObject g)
                    {
                        var n = g.GetComponent<PhotonView>();
                        // End it through the game's own death RPC.
                        if (n != null) Send.Rpc(n, "RPCA_TornadoDie", RpcTarget.All);
                    }, false);
                });
            }
            // Uses the lifetime captured at start plus 8 seconds, covering the spread of the
            // queued spawns.
            RunningUntil = Time.time + life + 8f;
            return true;
        }
        static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

        // Points a fresh tornado at this add-on's pick, by setting its target field directly.
        internal static void PickTargetFor(Tornado t)
        {
            string what;
            var tg = Desired(out what);
            // When no luggage or player is found, the tornado keeps whatever target it already
            // had.
            if (tg != null)
            {
                t.target = tg;
            }
        }

    }

    // ========================= TUMBLEWEEDS =========================
    class TumbleweedChaos : Chaos
    {
        /// <summary>
        /// Queues tumbleweeds round-robin over eligible scouts, capped by the free spawn budget.
        /// </summary>
        public override bool Start(out string why)
        {
            why = null;
            var scouts = Scouts.Eligible();
            if (scouts.Count == 0) { why = "no target"; return false; }
            // [TumAmount] tumbleweeds rolling in per scout
            var targets = PerScout(scouts, S.TumAmount.Value, Spawns.Free());
            if (targets.Count <= 0) { why = "object limit"; return false; }
            float life = S.TumLifetime.Value;
            foreach (Character t in targets)
            {
                Spawns.Enqueue(Name, delegate
                {
                    if (!StillFor(t)) return;
                    Vector3 p;
                    if (!Scouts.GroundNear(t.Center, S.TumMin.Value, S.TumMax.Value, out p, false)) return;
                    // Spawned 2 meters above the ground point.
                    GameObject go = Net("tumbleweed", p + Vector3.up * 2f, Quaternion.identity);
                    if (!Spawned(go)) return;
                    CountFor(t);
                    // keep the destroyer alive for the full lifetime
                    var rwa = go.GetComponent<RemoveAfterSeconds>();
                    // Pushing the game's own removal timer 10 seconds past the lifetime keeps it
                    // from removing the tumbleweed before Spawns.Track's lifetime ends.
                    if (rwa != null) rwa.seconds = life + 10f;
                    Spawns.Track(go, Name, life, null, false);
                });
            }
            return true;
        }
    }

    // ========================= BUGFIX TICKS =========================
    class TicksChaos : Chaos
    {
        /// <summary>
        /// Ticks are tracked with an unlimited lifetime, so the default check would stay true as
        /// long as any tick stays attached.
        /// </summary>
        public override bool IsRunning { get { return Time.time < RunningUntil; } }
        /// <summary>
        /// Counts entries in the game's attached-bug table whose value is this scout. If
        /// enumeration throws, the count gathered so far is returned.
        /// </summary>
        static int TicksOn(Character c)
        {
            int n = 0;
            try { foreach (var kv in Bugfix.AllAttachedBugs) if (kv.Key != null && kv.Value == c) n++; }
            catch (Exception) { }
            return n;
        }

        public override bool Start(out string why)
        {
            why = null;
            var scouts = Scouts.Eligible();
            int made = 0;
            // Count the ticks already on each scout: only the missing ones are topped up, up to [TikAmount].
            var existing = new Dictionary<Character, int>();
            foreach (var s in scouts)
            {
                // For example, with TikAmount 3 a scout carrying 1 tick is missing 2, and a scout
                // carrying 4 gives -1, which adds 0 to made.
                int missing = S.TikAmount.Value - TicksOn(s);
                if (missing > 0)
                {
                    existing[s] = S.TikAmount.Value;
                }
                made += Mathf.Max(0, missing);
            }
            // The reason tells an empty scout list apart from scouts who are all already full.
            if (made == 0) { why = scouts.Count == 0 ? "no target" : "everyone already has enough ticks"; return false; }
            foreach (var pair in existing)
            {
                // The missing count is measured again here, per scout, when the spawns are queued.
                for (int n = 0, missing = S.TikAmount.Value - TicksOn(pair.Key); n < missing; n++)
                {
                    Character tc = pair.Key;
                    Spawns.Enqueue(Name, delegate
                    {
                        // Only null and death are checked at run time, not full eligibility as
                        // StillFor does.
                        if (tc == null || tc.data.dead) return;
                        // The spawn position does not matter, because AttachBug binds the bug to
                        // the scout's PhotonView id.
                        GameObject go = Net("BugfixOnYou", Vector3.zero, Quaternion.identity);
                        if (!Spawned(go)) return;
                        var bug = go.GetComponent<Bugfix>();
                        if (bug != null) bug.AttachBug(tc.GetComponent<PhotonView>().ViewID);
                        // Tracked by tag only, with no expiry of its own.
                        Spawns.Track(go, Name, float.MaxValue, null, false);
                    });
                }
            }
            // Short 2-second window; the ticks themselves stay tracked under the tag.
            RunningUntil = Time.time + 2f;
            return true;
        }
    }

    // ========================= TIED BALLOONS =========================
    class BalloonsChaos : Chaos
    {
        public override bool IsRunning { get { return Time.time < RunningUntil; } }
        /// <summary>
        /// Returns -1 when any reference along the chain is missing.
        /// </summary>
        static int Balloons(Character c) { try { return c.refs.balloons.currentBalloonCount; } catch { return -1; } }
        public override bool Start(out string why)
        {
            why = null;
            var targets = Scouts.Eligible();
            if (targets.Count == 0) { why = "no target"; return false; }
            float pop = S.BalPopTime.Value;
            int made = 0;
            var before = new Dictionary<Character, int>();
            foreach (var t in targets) before[t] = Balloons(t);
            foreach (Character tc in targets)
            {
                // [BalAmount] tied balloons per scout.
                for (int n = 0; n < S.BalAmount.Value; n++)
                {
                    Spawns.Enqueue(Name, delegate
                    {
                        if (tc == null || tc.data.dead) return;
                        GameObject go = Net("TiedBalloon", tc.Center, Quaternion.identity);
                        if (!Spawned(go)) return;
                        var b = go.GetComponent<TiedBalloon>();
                        if (b == null) return;
                        b.popTime = pop;
                        // a random colour out of the scout's balloon colours
                        int bcount = 1;
                        // A minimum of 1 keeps Range(0, bcount) valid, so a missing colour array
                        // falls back to index 0.
                        try { bcount = Mathf.Max(1, tc.refs.balloons.balloonColors.Length); } catch { }
                        // Tied to the scout's balloon component at the scout's current height.
                        b.Init(tc.refs.balloons, tc.Center.y, UnityEngine.Random.Range(0, bcount));
                        // Tracking outlasts the pop time by 5 seconds. On expiry, a balloon that
                        // still exists is popped through its own Pop method.
                        Spawns.Track(go, Name, pop + 5f, delegate(GameObject g)
                        {
                            var mb = g.GetComponent<TiedBalloon>();
                            if (mb != null) mb.Pop();
                        }, false);
                    });
                    made++;
                }
            }
            // Window is the pop time plus 2 seconds, using the value captured at start.
            RunningUntil = Time.time + pop + 2f;
            return true;
        }
    }

    // ========================= EARTHQUAKE =========================
    // Shakes every eligible scout, knocks them down for [EqFallTime] and, optionally, hits them with a gust.
    class Earthquake : Chaos
    {
        public override bool IsRunning { get { return Time.time < RunningUntil; } }
        public override bool Start(out string why)
        {
            why = null;
            var scouts = Scouts.Eligible();
            if (scouts.Count == 0) { why = "no target"; return false; }
            float fall = S.EqFallTime.Value;
            foreach (var t in scouts)
            {
                // Every scout gets the shake and the fall. The gust is applied only when enabled.
                Forces.Shake(t, S.EqShake.Value);
                Forces.Fall(t, fall);
                if (S.EqGust.Value)
                {
                    // A random horizontal direction. A zero sample normalises to zero, which
                    // leaves only the upward part of the gust.
                    var dir = UnityEngine.Random.insideUnitCircle.normalized;
                    // Dividing by the fixed step, floored at 0.001 to avoid division by zero,
                    // scales the push per physics step. With 0.02 and power 1 the factor is 8/0.02
                    // = 400, giving (x*400, 100, y*400).
                    float fdt = Mathf.Max(0.001f, Time.fixedDeltaTime);
                    Forces.WholeBody(t, new Vector3(dir.x, 0.25f, dir.y) * (8f * S.EqGustPower.Value / fdt), BodypartType.Hip);
                }
            }
            // Window is the fall time plus 2 seconds.
            RunningUntil = Time.time + fall + 2f;
            return true;
        }
    }

    // ========================= BRIDGE COLLAPSE =========================
    class BridgeCollapse : Chaos
    {
        public override bool IsRunning { get { return Time.time < RunningUntil; } }

        /// <summary>
        /// Keeps active bridges that are not shaking, not already fallen and not in a safezone. If
        /// the scene search throws, whatever was collected so far is returned.
        /// </summary>
        static List<BreakableBridge> Candidates()
        {
            var list = new List<BreakableBridge>();
            try
            {
                foreach (var b in UnityEngine.Object.FindObjectsByType<BreakableBridge>(FindObjectsSortMode.None))
                {
                    if (b == null || !b.gameObject.activeInHierarchy) continue;
                    if (b.isShaking) continue;                                  // already wobbling
                    if (R.BridgeFallen != null && R.BridgeFallen(b)) continue;   // hasFallen already
                    if (Scouts.InSafezone(b.transform.position)) continue;       // not in a safezone
                    list.Add(b);
                }
            }
            catch (Exception) { }
            return list;
        }
        /// <summary>
        /// Scans the scene on every call, and Start scans again rather than reusing the result.
        /// </summary>
        public override bool CanStart(out string why)
        {
            var cands = Candidates();
            why = cands.Count == 0 ? "no vine bridge in this section" : null;
            return why == null;
        }
        public override bool Start(out string why)
        {
            why = null;
            var cands = Candidates();
            if (cands.Count == 0) { why = "no vine bridge in this section"; return false; }
            // Never more bridges than there are candidates.
            int want = Mathf.Min(S.BriAmount.Value, cands.Count);
            var hit = new List<BreakableBridge>();
            for (int n = 0; n < want; n++)
            {
                int i = UnityEngine.Random.Range(0, cands.Count);
                var pick = cands[i];
                // Removing the pick means no bridge is shaken twice in one start. A bridge without
                // a PhotonView still uses up one of the picks.
                cands.RemoveAt(i);
                var pv = pick.GetComponent<PhotonView>();
                if (pv == null) continue;
                Send.Rpc(pv, "ShakeBridge_Rpc", RpcTarget.All);
                hit.Add(pick);
            }
            // Fixed 7-second window, because the bridges are not tracked by Spawns.
            RunningUntil = Time.time + 7f;
            return true;
        }
    }

    // ========================= ZOMBIES =========================
    class ZombiesChaos : Chaos
    {
        /// <summary>
        /// Shared cap on zombies alive plus queued under this tag.
        /// </summary>
        const int MaxAlive = Spawns.MAX_ZOMBIES;

        public override bool Start(out string why)
        {
            why = null;
            // Scouts grouped by position; spawns land on ground near a group.
            var groups = Scouts.Groups(LastTarget);
            if (groups.Count == 0) { why = "no target"; return false; }
            // Takes the smallest of three limits. With ZomAmount 4, a cap of 5, 2 alive, 1 queued
            // and 10 free, the result is min(4, 2, 10) = 2.
            int want = Mathf.Min(new[] { S.ZomAmount.Value, MaxAlive - Spawns.Alive(Name) - Spawns.Queued(Name), Spawns.Free() });
            // The reason names the cap even when the free budget or the configured amount is the
            // limit that reached zero.
            if (want <= 0) { why = "zombie limit (" + MaxAlive + ")"; return false; }
            float life = S.ZomLifetime.Value;
            bool awake = S.ZomAwake.Value;

            for (int n = 0; n < want; n++)
            {
                Spawns.Enqueue(Name, delegate
                {
                    Vector3 p; Character who;
                    // The groups are fixed at start, but the ground point is chosen when the
                    // delegate runs. A failed search skips this zombie.
                    int gi = Scouts.GroundNearGroup(groups, 0, S.ZomMin.Value, S.ZomMax.Value, out p, out who); if (gi < 0) return;
                    LastTarget = Scouts.ActorOf(who);
                    // Raised half a meter and given a random yaw.
                    GameObject go = Net("MushroomZombie", p + Vector3.up * 0.5f, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
                    if (!Spawned(go)) return;
                    CountFor(who);
                    var z = go.GetComponent<MushroomZombie>();
                    Spawns.Track(go, Name, life, delegate(GameObject g)
                    {
                        // Let the zombie die the game's way; destroy it outright if the component is gone.
                        var mz = g.GetComponent<MushroomZombie>();
                        if (mz != null) mz.DestroyZombie(); else Spawns.Destroy(g);
                    }, false);
                    // Wake it up after a moment.
                    if (awake && (z != null) && (R.ZombieWake != null))
                        Spawns.After(1.3f, delegate { if (z != null) R.ZombieWake.Invoke(z, null); });
                });
            }
            return true;
        }
    }
}
