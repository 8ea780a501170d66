using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace WELDETEC
{
    // Single path for the mod's own RPCs. Calls carrying a non-finite float, vector or quaternion are dropped.
    internal static class Send
    {
        internal static void Rpc(PhotonView pv, string method, RpcTarget target, params object[] args)
        {
            if (pv == null) return;
            if (Invalid(method, args)) return;
            pv.RPC(method, target, args);
        }

        internal static void Rpc(PhotonView pv, string method, Player to, params object[] args)
        {
            if (pv == null) return;
            if (Invalid(method, args)) return;
            pv.RPC(method, to, args);
        }

        // Any non-finite float or vector would arrive corrupt, so such a call is not sent.
        private static bool Invalid(string method, object[] args)
        {
            // A call with no argument array counts as valid.
            if (args == null) return false;
            for (int i = 0; i < args.Length; i++)
            {
                object a = args[i];
                if ((a is Vector3 v && !Scouts.Finite(v)) || (a is float f && !Scouts.Finite(f))
                    || (a is Quaternion q && !Scouts.Finite(q))) return true;
            }
            return false;
        }
    }

    // Physics and status effects ride the game's own RPCs. Every force is capped at MAX_DV,
    // and nothing is sent to a scout standing in a safezone.
    internal static class Forces
    {
        internal const float MAX_DV = 45f;

        private const float STEP = 0.025f;

        /// <summary>
        /// If the view cannot be read, null is returned and ToOwner falls back to sending to
        /// everyone.
        /// </summary>
        private static Player Owner(Character c) { try { return c.photonView.Owner; } catch { return null; } }

        private static bool InSafezone(Character c)
        {
            return Scouts.InSafezone(c.Center);
        }

        // Sends to the body's owner; where the owner is unknown the call goes to everyone.
        private static void ToOwner(Character c, string rpc, params object[] args)
        {
            Player owner = Owner(c);
            if (owner != null) { Send.Rpc(c.photonView, rpc, owner, args); return; }
            Send.Rpc(c.photonView, rpc, RpcTarget.All, args);
        }

        // Mass of the lightest bodypart, or 1 where none can be read.
        private static float MinPartMass(Character c)
        {
            float m = float.MaxValue;
            try { foreach (Bodypart bp in c.refs.ragdoll.partList) { if (bp != null && bp.Rig != null) m = Mathf.Min(m, bp.Rig.mass); } }
            catch (Exception) { }
            // No readable part, or a zero or negative mass, yields 1 so the division in Impulse
            // stays finite.
            return (m == float.MaxValue || m <= 0f) ? 1f : m;
        }

        internal static void WholeBody(Character c, Vector3 move, BodypartType part = BodypartType.Hip)
        {
            if (c == null || move.sqrMagnitude < 1e-6f || InSafezone(c)) return;
            // The 0.001 s floor keeps the estimate above zero if the fixed step reads as zero.
            float backstep = Mathf.Max(0.001f, Time.fixedDeltaTime);
            // With a fixed step of 0.02 s, a move of magnitude 3000 gives 60 per tick, so it is
            // scaled by 0.75 to 2250.
            float per = move.magnitude * backstep;            // what the receiver adds per tick for this send
            if (per > MAX_DV) move *= MAX_DV / per;
            ToOwner(c, "RPCA_AddForceToBodyPart", part, Vector3.zero, move);
        }

        // Point impulse, capped against the lightest bodypart.
        internal static void Impulse(Character c, Vector3 impulse, Vector3 point, float radius)
        {
            if (c == null || impulse.sqrMagnitude < 1e-6f || InSafezone(c)) return;
            // An impulse of 90 against a lightest part of mass 0.5 gives 180, so it is scaled by
            // 0.25 to 22.5.
            float per = impulse.magnitude / MinPartMass(c);   // worst case is the lightest bodypart
            if (per > MAX_DV) impulse *= MAX_DV / per;
            ToOwner(c, "RPCA_AddForceAtPosition", impulse, point, radius);
        }

        internal static void Fall(Character c, float seconds)
        {
            if (c == null || seconds <= 0f || InSafezone(c)) return;
            // Unlike the other effects, the fall goes to everyone rather than only the owner.
            Send.Rpc(c.photonView, "RPCA_Fall", RpcTarget.All, seconds, 0f);
        }

        internal static void Shake(Character c, float shake)
        {
            if (c == null || shake <= 0f || InSafezone(c)) return;
            // This reuses the fall RPC with a zero duration, so only the shake value applies.
            ToOwner(c, "RPCA_Fall", 0f, shake);
        }

        internal static void SendStatus(Character c, CharacterAfflictions.STATUSTYPE type, float amount)
        {
            if (c == null || amount <= 0f || InSafezone(c)) return;
            var s = new float[CharacterAfflictions.NumStatusTypes];
            int i = (int)type;
            // A type outside the status array sends nothing.
            if (i < 0 || i >= s.Length) return;
            s[i] = amount;
            ToOwner(c, "RPC_ApplyStatusesFromFloatArray", s);
        }

        private static readonly Dictionary<long, float> _acc = new Dictionary<long, float>();

        // Small amounts are accumulated per scout and status and sent in whole steps of STEP.
        internal static void AddStatus(Character c, CharacterAfflictions.STATUSTYPE type, float amount)
        {
            if (c == null || amount <= 0f) return;
            // viewID and type are both packed into the key.
            long key = ((long)c.photonView.ViewID << 8) | (int)type;
            // The key is the view ID shifted left 8 bits OR'd with the status type, so keys stay
            // distinct only while the type value is below 256.
            _acc.TryGetValue(key, out float acc);
            acc += amount;
            if (acc >= STEP)
            {
                // Only whole steps are sent and the remainder is kept; with STEP 0.025, an
                // accumulated 0.06 sends 0.05 and keeps 0.01.
                float send = Mathf.Floor(acc / STEP) * STEP;
                acc -= send;
                // The sent amount is already subtracted, so if SendStatus drops it because the
                // scout is in a safezone, that amount is not kept for later.
                SendStatus(c, type, send);
            }
            _acc[key] = acc;
        }

        internal static void ResetStatus() { _acc.Clear(); }
    }
}
