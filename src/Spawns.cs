/*
 * Funnels everything a chaos spawns through static queues that Tick drains: on the host each call
 * runs up to PER_FRAME spawn jobs, and on any peer it runs up to PER_FRAME despawns. Track
 * registers an object with an expiry time. Tick queues that object for despawn when it expires,
 * when DespawnTag names its tag, or, on the host every GUARD_TICK seconds, when it stands in a
 * safe zone without safezoneOk. Clients run no spawn jobs or After actions: Tick discards them.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace WELDETEC
{
    // One pipe for everything a chaos spawns: spawning is rationed per frame, and anything
    // with a set lifetime is watched in one place until it is despawned.
    static class Spawns
    {
        internal const int PER_FRAME = 3;      // objects the host instantiates per frame
        /// <summary>
        /// Free subtracts both tracked objects and queued jobs from this cap.
        /// </summary>
        internal const int MAX_ALIVE = 300;    // alive + waiting
        internal const int MAX_ZOMBIES = 6;

        class Tracked
        {
            public GameObject go;
            public string tag;
            public float expire;
            public Action<GameObject> kill;
            /// <summary>
            /// Exempts the object from the host's quarter-second safe-zone sweep in Tick.
            /// </summary>
            public bool safezoneOk;
        }

        class Job
        {
            public string tag;
            public Action run;
        }

        class Later
        {
            public float at;
            public Action run;
        }

        static readonly List<Tracked> _tracked = new List<Tracked>();
        static readonly Queue<Job> _spawnQ = new Queue<Job>();
        static readonly Queue<Tracked> _killQ = new Queue<Tracked>();
        static readonly List<Later> _later = new List<Later>();
        /// <summary>
        /// Waiting jobs per tag, kept in step with _spawnQ so Queued need not walk the queue; a
        /// missing key reads as 0.
        /// </summary>
        static readonly Dictionary<string, int> _queuedByTag = new Dictionary<string, int>();

        internal static void Enqueue(string tag, Action run)
        {
            _spawnQ.Enqueue(new Job { tag = tag, run = run });
            int n; _queuedByTag.TryGetValue(tag, out n);
            _queuedByTag[tag] = n + 1;
        }

        // deferred work that is not an object
        internal static void After(float seconds, Action run)
        {
            // Runs on the first Tick at or after that time, and only if that Tick is on the host;
            // a client drops it without running it.
            _later.Add(new Later { at = Time.time + seconds, run = run });
        }

        // kill defaults to a plain network destroy
        internal static void Track(GameObject go, string tag, float lifetime, Action<GameObject> kill = null, bool safezoneOk = false)
        {
            if (go == null) return;
            _tracked.Add(new Tracked { go = go, tag = tag, expire = Time.time + lifetime, kill = kill, safezoneOk = safezoneOk });
        }

        internal static int Alive(string tag = null)
        {
            int n = 0;
            foreach (Tracked t in _tracked)
                if (t.go != null)   // null = already destroyed, dropped on the next tick
                    if (tag == null || t.tag == tag) n++;
            return n;
        }

        internal static int Queued(string tag)
        {
            int n; _queuedByTag.TryGetValue(tag, out n); return n;
        }

        internal static int Free()
        {
            // With 280 tracked and 15 queued this returns 5; at 290 and 20 it returns 0 rather
            // than -10.
            return Mathf.Max(0, MAX_ALIVE - Alive() - _spawnQ.Count);
        }

        internal static void DespawnTag(string tag)
        {
            foreach (Tracked t in _tracked)
                if (t.go != null && (tag == null || t.tag == tag))
                    if (!_killQ.Contains(t)) _killQ.Enqueue(t);
            if (tag == null) { _spawnQ.Clear(); _queuedByTag.Clear(); return; }
            // Rotates the queue once through, re-enqueueing other tags' jobs so their order is
            // kept.
            int n = _spawnQ.Count;
            for (int i = 0; i < n; i++)
            {
                Job j = _spawnQ.Dequeue();
                if (j.tag != tag) _spawnQ.Enqueue(j);
            }
            _queuedByTag[tag] = 0;
        }

        internal static void Reset()
        {
            // Only forgets; tracked objects stay in the scene.
            _tracked.Clear(); _spawnQ.Clear(); _killQ.Clear(); _later.Clear(); _queuedByTag.Clear();
        }

        static float _guardAt;
        const float GUARD_TICK = 0.25f;

        internal static void Tick(bool host)
        {
            float now = Time.time;

            if (_later.Count > 0)
                for (int i = _later.Count - 1; i >= 0; i--)
                    if (now >= _later[i].at)
                    {
                        Action a = _later[i].run; _later.RemoveAt(i);
                        if (host) Plugin.Safe("later", a);
                    }

            for (int i = 0; host && i < PER_FRAME && _spawnQ.Count > 0; i++)
            {
                Job j = _spawnQ.Dequeue();
                int n;
                _queuedByTag.TryGetValue(j.tag, out n); _queuedByTag[j.tag] = Mathf.Max(0, n - 1);
                Plugin.Safe("spawn " + j.tag, j.run);
            }

            // a client never spawns, so whatever it has queued is dropped
            if (!host && _spawnQ.Count > 0) { _spawnQ.Clear(); _queuedByTag.Clear(); }

            bool guard = host && now >= _guardAt;
            if (guard) _guardAt = now + GUARD_TICK;

            for (int i = _tracked.Count - 1; i >= 0; i--)
            {
                Tracked t = _tracked[i];
                if (t.go == null) { _tracked.RemoveAt(i); continue; }
                if (_killQ.Contains(t)) continue;          // already on its way out
                if (now >= t.expire) { _killQ.Enqueue(t); continue; }
                if (guard && !t.safezoneOk && Scouts.InSafezone(t.go.transform.position))
                    _killQ.Enqueue(t);
            }

            int done = 0;
            // Despawns share the PER_FRAME cap; entries whose object is already gone are dropped
            // without using it.
            while (done < PER_FRAME && _killQ.Count > 0)
            {
                Tracked t = _killQ.Dequeue();
                _tracked.Remove(t);
                if (t.go == null) continue;
                Plugin.Safe("despawn " + t.tag, () => { if (t.kill != null) t.kill(t.go); else Destroy(t.go); });
                done++;
            }
        }

        // IsMine, not a host check
        internal static void Destroy(GameObject go)
        {
            if (go == null) return;
            PhotonView view = go.GetComponent<PhotonView>();
            // Objects with no PhotonView, or owned by another client, are left in place.
            if (view != null && view.IsMine) PhotonNetwork.Destroy(go);
        }
    }
}
