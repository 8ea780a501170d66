/*
 * Runs two recurring effects from Tick, each gated by an S switch and its own next-run time:
 * Dethorn every DtRate seconds (never under 0.2 s) and Unshackled every BANANA_TICK. Both times
 * start at 0, so the first enabled Tick fires at once.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace WELDETEC
{
    // The standing weather changes: Auto Dethorn and Unshackled; this is what runs on a timer.
    static class Weather
    {
        const float BANANA_TICK = 0.1f;

        static float _thornAt, _bananaAt;

        internal static void Tick()
        {
            float now = Time.time;
            if (S.DtEnabled.Value && now >= _thornAt)
            {
                _thornAt = now + Mathf.Max(0.2f, S.DtRate.Value);
                Plugin.Safe("dethorn", () => Dethorn());
            }
            if (S.BanUnshackled.Value && now >= _bananaAt)
            {
                _bananaAt = now + BANANA_TICK;
                Plugin.Safe("bananas", () => Unshackled());
            }
        }

        // pulls one stuck thorn out of each scout, on the local character's behalf
        static void Dethorn()
        {
            Character local = Character.localCharacter;
            if (local == null) return;
            foreach (Character c in Character.AllCharacters)
            {
                if (!Scouts.Alive(c)) continue;
                if (S.DtOnlyPassedOut.Value && !Scouts.PassedOut(c)) continue;
                List<ThornOnMe> ts = c.refs.afflictions.physicalThorns;
                if (ts == null || ts.Count == 0) continue;
                // Only thorns still stuck count; one is picked at random, so a scout with three
                // stuck thorns loses one per pass.
                List<ThornOnMe> all = ts.FindAll(t => t != null && t.stuckIn);
                if (all.Count == 0) continue;
                ThornOnMe pick = all[UnityEngine.Random.Range(0, all.Count)];
                // Finished as if the local character cast it, whichever scout holds the thorn.
                pick.Interact_CastFinished(local);
            }
        }

        // an active peel trips the first grounded scout standing on it outside a safe zone,
        // then rests for a second
        static readonly Dictionary<int, float> _peelGrace = new Dictionary<int, float>();

        static void Unshackled()
        {
            List<BananaPeel> peels = Patches.Peels;
            // Prunes destroyed peels from the list Patches.Peels returns, before that list is
            // walked.
            peels.RemoveAll(p => p == null);
            float now = Time.time;
            foreach (BananaPeel p in peels)
            {
                if (!p.isActiveAndEnabled) continue;
                int id = p.GetInstanceID();
                float last;
                // Grace is keyed by instance ID: a peel that tripped someone less than 1 s ago is
                // skipped.
                if (_peelGrace.TryGetValue(id, out last) && now - last < 1f) continue;
                foreach (Character c in Character.AllCharacters)
                {
                    if (!Scouts.Alive(c) || !c.data.isGrounded) continue;
                    if (Scouts.InSafezone(c.Center)) continue;
                    // 1.2 is measured from Character.Center in game units; it is not passed
                    // through S.U.
                    if (Vector3.Distance(c.Center, p.transform.position) >= 1.2f) continue;
                    Send.Rpc(p.GetComponent<PhotonView>(), "RPCA_TriggerBanana", RpcTarget.All, c.refs.view.ViewID);
                    _peelGrace[id] = now;
                    break;
                }
            }
        }
    }
}
