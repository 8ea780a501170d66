using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace WELDETEC
{
    // Scoutmaster: the level's scoutmaster is locked onto a picked player and hunts them. When she holds them
    // she winds up and throws them. The hunt ends once she has thrown, when the target is gone or reaches the
    // safezone, when she never gets close or they get away, or after a safety timeout.
    internal class ScoutmasterChaos : Chaos
    {
        /// <summary>
        /// Set by the constructor, so the last instance created is the one reached through it.
        /// </summary>
        internal static ScoutmasterChaos Instance;
        private Scoutmaster _sm;
        private Character _smChar;
        private Character _target;
        private bool _hunting;
        private bool _thrown;
        private bool _surprise;
        private bool _vision;
        private float _startedAt;
        /// <summary>
        /// Meters; Tick converts it with S.U before comparing.
        /// </summary>
        const float GIVE_UP_DIST_M = 10f;
        private static string M(Character a, Character b)
        {
            try { return (Vector3.Distance(a.Center, b.Center) * CharacterStats.unitsToMeters).ToString("0"); }
            catch { return "?"; }
        }
        const float GIVE_UP_SECONDS = 20f;
        const float SAFETY_SECONDS = 600f;   // 10 min total, any phase. A backstop, nothing else
        const float APPROACH_SECONDS = 60f;  // never getting within 10 m in this time ends it
        bool _reached;                        // got within 10 m at least once
        private float _farSince = -1f;        // when she last fell more than 10 m behind
        private float _minDist = float.MaxValue;
        private float _near70At = -1f;

        private float _targetWarnAt = -99f;

        const float FORCE = 4f;
        // Refresh the forced target every this many seconds instead of every frame.
        const float REFRESH = 2f;
        float _refreshAt;

        public ScoutmasterChaos() { Instance = this; }

        public override bool IsRunning { get { return _hunting; } }

        internal bool HuntsWith(Scoutmaster sm)
        {
            // True only for the scoutmaster this hunt locked onto.
            return _hunting && sm != null && sm == _sm;
        }

        // Unless the vision option is on, the targeting effect on the chased player's own machine fades out
        // while the distance to her is kept current.
        static readonly int STRENGTH = Shader.PropertyToID("_Strength");

        internal bool FadeVisuals(Scoutmaster sm)
        {
            // A false return means this method leaves the targeting effect untouched.
            if (_vision) return false;
            Character p = sm.currentTarget;
            if (p == null || !p.IsLocal) return false;
            if (_smChar != null) p.data.myersDistance = Vector3.Distance(_smChar.Center, p.Center);
            // At 60 fps t is about 0.008, so each frame takes under 1% of what remains off the
            // strength, a gradual fade.
            if (sm.mat != null) sm.mat.SetFloat(STRENGTH, Mathf.Lerp(sm.mat.GetFloat(STRENGTH), 0f, Time.deltaTime * 0.5f));
            return true;
        }

        private static Scoutmaster Find()
        {
            // With FindObjectsSortMode.None, which scoutmaster comes first when there are several
            // is not defined.
            try { Scoutmaster[] all = UnityEngine.Object.FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None); return all.Length > 0 ? all[0] : null; }
            catch { return null; }
        }

        public override bool CanStart(out string why)
        {
            why = Find() == null ? "no scoutmaster in this level" : null;
            return why == null;
        }

        public override bool Start(out string why)
        {
            if (!CanStart(out why)) return false;
            // LastTarget is passed by ref, so Pick can update it for the next start.
            Character pick = Scouts.Pick(S.SmTarget.Value, ref LastTarget);
            if (pick == null) { why = "no target"; return false; }

            _sm = Find();
            _smChar = _sm.GetComponent<Character>();
            _target = pick;
            _surprise = S.SmSurprise.Value;
            _vision = S.SmVision.Value;
            // Per-hunt state is reset so nothing carries over from an earlier hunt.
            _thrown = false; _farSince = -1f;
            _startedAt = Time.time;
            _hunting = true;
            _minDist = float.MaxValue; _reached = false; _near70At = -1f;

            SetTarget(pick);
            return true;
        }

        // With vision on, her target is set on every machine; otherwise only on this one.
        private void SetTarget(Character c)
        {
            if (_sm == null) return;
            // The refresh timer restarts on every call, including the clear at the end.
            _refreshAt = Time.time + REFRESH;
            try
            {
                if (R.SmForcedUntil != null) R.SmForcedUntil(_sm) = 0;
                // A null target sends view id -1 with force 0, which clears her target.
                int id = c != null ? c.photonView.ViewID : -1;
                float force = c != null ? FORCE : 0f;
                PhotonView spv = _sm.GetComponent<PhotonView>();
                if (_vision && spv != null)
                {
                    Send.Rpc(spv, "RPCA_SetCurrentTarget", RpcTarget.All, id, force);
                    if (c == null)
                    {
                        // The clear is sent again after 4.5 s, unless a new hunt has started by
                        // then.
                        Spawns.After(4.5f, delegate
                        {
                            if (_hunting) return;
                            if (spv != null) Send.Rpc(spv, "RPCA_SetCurrentTarget", RpcTarget.All, -1, 0f);
                        });
                    }
                }
                else if (R.SmRpcSetTarget != null) R.InvokePadded(R.SmRpcSetTarget, _sm, id, force);
            }
            catch (Exception e)
            {
                // At most one target warning every 10 s.
                if (Time.time - _targetWarnAt > 10f) { _targetWarnAt = Time.time; Plugin.Warn("scoutmaster target: " + e.Message); }
            }
        }

        public override void Despawn() { if (_hunting) End("despawned from the menu", true); }

        private void End(string reason, bool away = false)
        { 
            // Read before anything else changes it, so the teleport check below sees whether this
            // hunt threw.
            bool wasThrown = _thrown;
            _hunting = false;
            SetTarget(null);
            if (_sm != null && R.SmForcedUntil != null) R.SmForcedUntil(_sm) = 0f;
            // She is sent away when asked to, or in surprise mode once she has thrown.
            if (_sm != null && ((_surprise && wasThrown) || away))
            {
                // Sent away with the game's own far-away teleport.
                try { _sm.TeleportFarAway(); } catch (Exception) { }
            }
        }

        public override void Tick()
        {
            if (!_hunting) return;
            // With her references gone, the hunt stops without clearing the target.
            if (_sm == null || _smChar == null) { _hunting = false; return; }
            // Closest she gets at all while hunting.
            if (_target != null) _minDist = Mathf.Min(_minDist, Vector3.Distance(_smChar.Center, _target.Center));

            // A lost or dead target ends the hunt before the throw check.
            if (_target == null || !Scouts.Alive(_target)) { End("target gone"); return; }

            if (_thrown) { End("thrown once"); return; }
            if (Time.time - _startedAt > SAFETY_SECONDS) { End("safety timeout " + SAFETY_SECONDS + "s"); return; }
            _sm.targetHasSeenMeCounter = Mathf.Max(_sm.targetHasSeenMeCounter, 1.5f);    // stops it decaying its own chase level

            if (Time.time >= _refreshAt) SetTarget(_target);
            float dist = Vector3.Distance(_smChar.Center, _target.Center);

            // A target who reaches the safezone ends the hunt.
            if (_near70At < 0 && dist <= S.U(70f)) _near70At = Time.time;
            // Stays true once set, so the approach clock below stops applying.
            if (!_reached && dist <= S.U(GIVE_UP_DIST_M)) _reached = true;
            bool safe = Scouts.InSafezone(_target.Center);
            // In surprise mode she is also sent away.
            if (safe) { End("target reached the safezone", _surprise); return; }

            if (_surprise) return;    // surprise mode has no give-up clocks

            // Gave up before it ever got within 10 m.
            if (!_reached)
            {
                if (Time.time - _startedAt > APPROACH_SECONDS) End("never got within " + GIVE_UP_DIST_M + " m in " + APPROACH_SECONDS + "s");
                return;
            }
            // She must stay beyond 10 m for more than 20 s without a break; coming back within
            // range resets the clock below.
            if (dist > S.U(GIVE_UP_DIST_M))
            {
                // The first far frame only starts the clock.
                if (_farSince < 0f) { _farSince = Time.time; return; }
                if (Time.time - _farSince > GIVE_UP_SECONDS) { End("she got away: more than " + GIVE_UP_DIST_M + " m away for " + GIVE_UP_SECONDS + "s"); return; }
                return;
            }
            _farSince = -1f;
        }

        // While she holds her target: keep the victim held, wind up the throw once and throw after 3.2 seconds.
        // Returns true when there is nobody to hold.
        internal bool Hold()
        {
            Character victim = _sm != null ? _sm.currentTarget : null;
            if (victim == null || _smChar == null) return true;
            victim.data.sinceGrounded = 0f;

            // Hold the throw key down for the whole wind-up.
            _smChar.input.useSecondaryIsPressed = true;
            // Look up a little so the throw comes out upward.
            Vector3 l = _smChar.data.lookDirection;
            // E.g. a flat (0, 0, 1) becomes (0, 0.6, 1), normalized to about (0, 0.51, 0.86),
            // about 31 degrees up.
            l.y = 0.6f;
            l.Normalize();
            R.Look(_smChar, l);

            // The isThrowing flag makes the wind-up and the delayed throw happen once per grab,
            // not every frame.
            if (R.SmThrowing != null && !R.SmThrowing(_sm))
            {
                R.SmThrowing(_sm) = true;
                try { if (R.SmEvilDir != null) R.SmEvilDir.Invoke(_sm, null); } catch (Exception) { }
                Forces.Shake(victim, 15f);
                Spawns.After(3.2f, delegate { Throw(victim); });
            }
            return false;
        }

        private void Throw(Character victim)
        {
            if (_sm == null || _smChar == null) return;

            // Away from where she is looking, flat, with a little lift.
            Vector3 dir = -_smChar.data.lookDirection;
            dir.y = 0f; dir.Normalize();
            // Set after normalizing, so e.g. (1, 0, 0) becomes (1, 0.3, 0), about 17 degrees up.
            dir.y = 0.3f;                                    // a little arc

            Send.Rpc(_smChar.photonView, "RPCA_GrabUnattach", RpcTarget.All);

            if (victim != null)
            {
                Forces.Fall(victim, 1f);

                // Scaled by the throw power setting, with some randomness.
                float power = S.SmThrowPower.Value;
                // With power 1 the push is 1500 times a random 0.7 to 1, so 1050 to 1500. A power
                // of 0 or less skips the push but keeps the fall and the injury.
                if (power > 0f) Forces.WholeBody(victim, dir * (500f * 3f * power * UnityEngine.Random.Range(0.7f, 1f)), BodypartType.Hip);

                Forces.SendStatus(victim, CharacterAfflictions.STATUSTYPE.Injury, 0.3f);
            }

            // Cleared so a later grab can wind up again. _thrown makes the next Tick end the hunt.
            if (R.SmThrowing != null) R.SmThrowing(_sm) = false;
            if (R.SmChill != null) R.SmChill(_sm) = 2f;
            _thrown = true;
        }
    }
}
