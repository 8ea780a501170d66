using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Peak;
using UnityEngine;

namespace WELDETEC;

// The "overrides":
//
//   1. BUFF     tumbling weed, banana peels and explosions hit HARDER when their
//               sliders are above 1, stacked on top of the stock force.
//   2. TORNADO  a chaos tornado only ever targets a scout and is steered by us;
//               stock roaming tornados are untouched.
//   3. SCOUTMASTER / DAGGER / ROPE hooks hand off to the chaos that owns them.
//
// Everything here reads S.* and bails to stock behaviour when the weapon isn't
// being buffed.
internal static class Patches
{
    internal static int Ok, Total;
    internal static readonly List<string> Missing = new();

    /// <summary>
    /// Patches one game method. Every attempt counts in Total and every success in Ok. A method
    /// that isn't found, or an exception, goes into Missing instead of stopping, so the remaining
    /// patches still apply. prefix and postfix name static non-public methods of this class.
    /// </summary>
    private static void P(Harmony h, Type t, string method, string prefix = null,
        string postfix = null, Type[] args = null)
    {
        Total++;
        try
        {
            // Without args the lookup is by name alone. args selects one overload.
            MethodInfo m = args == null
                ? AccessTools.Method(t, method)
                : AccessTools.Method(t, method, args);
            if (m == null) { Missing.Add(t.Name + "." + method); return; }
            h.Patch(m,
                prefix != null ? new HarmonyMethod(typeof(Patches).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic)) : null,
                postfix != null ? new HarmonyMethod(typeof(Patches).GetMethod(postfix, BindingFlags.Static | BindingFlags.NonPublic)) : null);
            Ok++;
        }
        catch (Exception e) { Missing.Add(t.Name + "." + method + " (" + e.GetType().Name + ")"); }
    }

    internal static readonly List<BananaPeel> Peels = new();

    internal static void Apply(Harmony h)
    {
        // ---------- 1. buffed weapons (host adds force) ----------
        P(h, typeof(BananaPeel), "Start", postfix: nameof(BananaStart));
        P(h, typeof(BananaPeel), "RPCA_TriggerBanana", postfix: nameof(BananaSlip));
        P(h, typeof(TumbleWeed), "Start", postfix: nameof(TumbleStart));
        P(h, typeof(TumbleWeed), "OnCollisionEnter", prefix: nameof(TumbleHit));

        // ---------- AOE buff / dastardly ----------
        P(h, typeof(AOE), "Explode", postfix: nameof(AoeExplode));

        // ---------- 2. tornadoes ----------
        P(h, typeof(Tornado), "PickTarget", prefix: nameof(TornadoPick));
        P(h, typeof(Tornado), "Movement", prefix: nameof(TornadoMove));
        P(h, typeof(Tornado), "RPCA_ThrowPlayer", postfix: nameof(TornadoThrow));

        // ---------- 3. scoutmaster (host-only, only when our chaos hunts with it) ----------
        P(h, typeof(Scoutmaster), "VerifyTarget", prefix: nameof(SmVerify));
        P(h, typeof(Scoutmaster), "HoldPlayer", prefix: nameof(SmHold));
        P(h, typeof(Scoutmaster), "DoVisuals", prefix: nameof(SmVisuals));

        // ---------- dagger deaths feed the peak safezone ----------
        P(h, typeof(CharacterAfflictions), "RPC_PetrifyInstantly", prefix: nameof(DaggerPetrifyPrefix));
        P(h, typeof(PetrifiedScout), "RPC_SpawnPetrifiedScout", prefix: nameof(DaggerStatuePrefix));
        // Rope sync gate.
        P(h, typeof(RopeSyncer), "ShouldSendData", prefix: nameof(RopeSyncPrefix));
    }

    private static bool RopeSyncPrefix(RopeSyncer __instance, ref bool __result)
    {
        // Non-host clients keep stock behaviour. An exception in the gate also falls back to stock
        // by returning true.
        if (!Plugin.Host) return true;
        try { return AntiRopeNet.Gate(__instance, ref __result); }
        catch { return true; }
    }

    /// <summary>
    /// This and DaggerStatuePrefix can both fire for one death. OnDaggerDeath drops the repeat.
    /// </summary>
    private static void DaggerPetrifyPrefix(CharacterAfflictions __instance)
    {
        Plugin.Safe("peak safezone (dagger)", () =>
            PeakZone.OnDaggerDeath(__instance != null ? __instance.character : null, "petrify"));
    }
    private static void DaggerStatuePrefix(int characterID, bool killedByDagger)
    {
        // Statues from any other cause are ignored.
        if (!killedByDagger) return;
        Plugin.Safe("peak safezone (statue)", () =>
        {
            if (Character.GetCharacterWithPhotonID(characterID, out Character ch)) PeakZone.OnDaggerDeath(ch, "statue");
        });
    }

    private static void BananaStart(BananaPeel __instance)
    {
        try { if (__instance != null) Peels.Add(__instance); } catch (Exception) { }
    }

    /// <summary>
    /// This is a postfix on the slip RPC, so the stock push has already happened. Only the host
    /// adds force.
    /// </summary>
    private static void BananaSlip(int viewID)
    {
        try
        {
            if (!Plugin.Host) return;
            float power = S.BanSlipPower.Value; // 1 = stock
            bool dastardly = S.BanDastardly.Value;
            if (power <= 1f && !dastardly) return;

            PhotonView pv = PhotonView.Find(viewID);
            Character c = pv != null ? pv.GetComponent<Character>() : null;
            if (c == null) return;

            // Stock is (lookDirection_Flat + up) * 40 * 1.75; this STACKS on it.
            if (dastardly)
            {
                // Dastardly adds a randomly angled shove on top of the stock slip.
                Vector3 dir = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0.5f, -1f);
                // Unlike the plain buff, this is a full stock-sized shove scaled by power but
                // never below 1. The random x also changes its length, because dir is not
                // normalized.
                Forces.WholeBody(c, dir * 40f * Mathf.Max(power, 1f) * 1.75f, BodypartType.Torso);
            }
            else
            {
                // Adds (power - 1) of the stock push, so the total is power times stock. At 1.5,
                // half the stock push is added again.
                Forces.WholeBody(c, (c.data.lookDirection_Flat + Vector3.up) * 40f * (power - 1f) * 1.75f, BodypartType.Torso);
            }
        }
        catch (Exception) { }
    }

    // ---------- tumbling weed ----------
    private static void TumbleStart(TumbleWeed __instance)
    {
        try
        {
            // Applied once, when the weed spawns. A value of 1 leaves the weed unchanged.
            if (Plugin.Host && __instance != null && S.TumSpeed.Value != 1f)
                __instance.rollForce *= S.TumSpeed.Value; // roll SPEED only - collisionForce stays stock
            if (Plugin.Host && __instance != null)
            {
                // Fast weeds must not tunnel through scouts or terrain.
                var w = __instance.GetComponent<Rigidbody>();
                // Kinematic bodies keep their current detection mode.
                if (w != null && !w.isKinematic)
                    w.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            }
        }
        catch (Exception) { }
    }

    private static void TumbleHit(TumbleWeed __instance, Collision collision)
    {
        try
        {
            if (!Plugin.Host || __instance == null || collision == null) return;
            var rb = __instance.GetComponent<Rigidbody>();
            if (rb == null) return;

            // BOUNCY: push the weed straight away from the struck surface, scaled
            // by its speed, so it caroms off walls instead of grinding along them.
            if (S.TumBouncy.Value && __instance.GetComponent<PhotonView>() is PhotonView rbPv
                && rbPv.IsMine && collision.contactCount > 0)
            {
                // the contact farthest from the weed's centre is used as the surface
                ContactPoint cp = collision.GetContact(0);
                for (int i = 1; i < collision.contactCount; i++)
                {
                    ContactPoint c = collision.GetContact(i);
                    if (Vector3.Distance(__instance.transform.position, c.point)
                        > Vector3.Distance(__instance.transform.position, cp.point)) cp = c;
                }
                rb.AddForce((__instance.transform.position - cp.point).normalized
                    * rb.linearVelocity.magnitude * S.TumBouncePower.Value * 1000f);
            }

            float power = S.TumHitPower.Value;
            if (power <= 1f) return;

            if (!CharacterRagdoll.TryGetCharacterFromCollider(collision.collider, out Character c2)) return;
            if (c2 == null || !Scouts.IsPlayer(c2)) return;

            // OnCollisionEnter re-fires while still touching - 1s cooldown per (weed, victim).
            long key = ((long)__instance.GetInstanceID() << 20) ^ c2.photonView.ViewID;
            if (_tumbleHit.TryGetValue(key, out float last) && Time.time - last < 1f) return;
            _tumbleHit[key] = Time.time;

            // Scale the hit by how much of its original size the weed still has.
            float origScale = R.TumbleOrigScale == null ? 1f : R.TumbleOrigScale(__instance);
            // A zero original scale would divide by zero, so it counts as full size.
            float scaleK = origScale == 0f
                ? 1f
                : Mathf.Clamp01(__instance.transform.localScale.x / origScale);
            // A weed at speed 1.6, half its original size, with powerMultiplier 1 gives 0.8. Speed
            // 3 at full size clamps to 1.
            float factor = Mathf.Clamp01(rb.linearVelocity.magnitude * scaleK * __instance.powerMultiplier);
            if (__instance.testFullPower) factor = 1f; // "Full Power" dev toggle

            if (factor < 0.2f) return; // too weak to count as a hit

            // As with the other buffs, only the part above 1 is added. Power 2 at factor 1 adds
            // Fall(2).
            Forces.Fall(c2, 2f * factor * (power - 1f));

            Vector3 dir = rb.linearVelocity.normalized;
            Vector3 at = collision.contactCount > 0 ? collision.GetContact(0).point : c2.Center;
            Forces.Impulse(c2, dir * __instance.collisionForce * factor * (power - 1f), at, 2f);
        }
        catch (Exception) { }
    }

    // ---------- AOE ----------
    private static void AoeExplode(AOE __instance)
    {
        try
        {
            if (!Plugin.Host || __instance == null) return;
            // With zero range or no knockback there is nothing to amplify.
            if (__instance.range == 0f || __instance.knockback <= 0f) return;

            // The buff follows the spawned object's name.
            float power = 1f;
            string n = __instance.name;
            // Any other explosion keeps power 1, so only dastardly changes it.
            if (n == "VFX_DynamiteExplosion(Clone)") power = S.ExDynamite.Value;
            else if (n == "VFX_SporeExploExplo(Clone)") power = S.ExSpore.Value;
            else if (n == "Explosion") power = S.ExGeyser.Value;
            else if (n == "VFX_BalloonPopWithKnockback(Clone)") power = S.ExEnergy.Value;

            bool dastardly = S.ExDastardly.Value;
            if (power <= 1f && !dastardly) return; // everything off = stock

            Collider[] hits = Physics.OverlapSphere(__instance.transform.position, __instance.range,
                HelperFunctions.GetMask(__instance.mask));

            // A scout has several ragdoll colliders. The set makes each scout take the push once
            // per explosion.
            var done = new HashSet<Character>();
            foreach (Collider col in hits)
            {
                if (!CharacterRagdoll.TryGetCharacterFromCollider(col, out Character c)) continue;
                if (c == null || !done.Add(c)) continue;
                if (!Scouts.IsPlayer(c)) continue; // scouts only

                float dist = Vector3.Distance(__instance.transform.position, c.Center);
                // OverlapSphere catches any collider inside the range, but the scout's centre can
                // still lie outside it.
                if (dist > __instance.range) continue;
                float factor = R.Factor(__instance, dist); // stock falloff curve
                if (factor < __instance.minFactor) continue;

                Vector3 dir = __instance.useSingleDirection && __instance.singleDirectionForwardTF != null
                    ? __instance.singleDirectionForwardTF.forward
                    : (c.Center - __instance.transform.position).normalized;

                float force = __instance.knockback * factor;
                // DASTARDLY: a randomly angled shove instead of the extra push away.
                if (dastardly)
                {
                    Forces.WholeBody(c, new Vector3(UnityEngine.Random.Range(-1f, 1f), 0.5f, -1f).normalized * force * Mathf.Max(power, 1f), BodypartType.Hip);
                }
                else
                {
                    // Stacks on the stock knockback. Power 3 adds twice the stock force.
                    Forces.WholeBody(c, dir * force * (power - 1f), BodypartType.Hip);
                }
            }
        }
        catch (Exception) { }
    }

    // ---------- tornado: scouts only ----------
    private static bool TornadoPick(Tornado __instance)
    {
        try
        {
            if (__instance == null) return true;
            int id = __instance.GetInstanceID();
            if (!TornadoChaos.Ours.Contains(id)) return true; // stock roaming tornado

            // Clients also skip stock targeting for chaos tornadoes. Only the host picks.
            if (!Plugin.Host) return false;
            // Retargeting happens at most once per 0.5 s per tornado.
            if (_lastPick.TryGetValue(id, out float t) && Time.time - t < 0.5f) return false;
            _lastPick[id] = Time.time;
            TornadoChaos.PickTargetFor(__instance);
        }
        catch (Exception) { }
        // Also reached after an exception, so stock targeting stays skipped for these tornadoes.
        return false; // skip stock's target sweep entirely
    }

    // ---------- tornado movement ----------
    // Our chaos tornados move like stock, but at 15 * the speed slider, snapped to
    // the ground below. A target that is off the map or inside the safezone is
    // dropped so a new one gets picked.
    private static bool TornadoMove(Tornado __instance)
    {
        try
        {
            if (!Plugin.Host || __instance == null || __instance.target == null) return true;
            if (!TornadoChaos.Ours.Contains(__instance.GetInstanceID())) return true;
            // Returning true after dropping the target lets stock movement run this frame.
            if (!Scouts.Sane(__instance.target.position)) { __instance.target = null; return true; }
            if (Scouts.InSafezone(__instance.target.position)) { __instance.target = null; return true; }

            float spd = S.TorSpeed.Value;
            if (R.TornadoVel == null || R.TornadoPos == null) return true;
            ref Vector3 vel = ref R.TornadoVel(__instance);
            ref Vector3 pos = ref R.TornadoPos(__instance);
            // At speed slider 1, velocity eases toward 15 units/s on the flat, closing 15% of the
            // gap per call.
            vel = FRILerp.Lerp(vel, (__instance.target.position - pos).Flat().normalized * (15f * spd), 0.15f, true);
            pos += vel * Time.deltaTime;
            // The ray starts 200 units up, so terrain above the tornado is still found.
            RaycastHit ground = HelperFunctions.GetGroundPosRaycast(pos + Vector3.up * 200f, HelperFunctions.LayerType.TerrainMap, 0f);
            if (ground.transform != null) pos.y = ground.point.y;
            __instance.transform.position = pos;
            return false;
        }
        catch (Exception) { return true; }
    }

    // Extra throw on top of the stock one when a tornado lets go of a scout.
    private static void TornadoThrow(int targetView)
    {
        try
        {
            if (!Plugin.Host || !S.TorNice.Value) return;
            PhotonView pv = PhotonView.Find(targetView);
            Character c = pv != null ? pv.GetComponent<Character>() : null;
            if (c == null) return;

            // The vector is in world axes, not the scout's facing. At power 1 with up on it is (0,
            // 1750, 1750).
            Vector3 throwForce = new Vector3(0f, S.TorThrowUp.Value ? 1000f : 0f, 1000f)
                * S.TorThrowPower.Value * 1.75f;
            Forces.WholeBody(c, throwForce, BodypartType.Torso);
        }
        catch (Exception) { }
    }

    // ---------- scoutmaster: the three host-only paths ----------
    private static bool SmVerify(Scoutmaster __instance)
    {
        try
        {
            // Returns false, skipping stock verification, only on the host and only for a
            // scoutmaster our chaos hunts with.
            return !Plugin.Host || ScoutmasterChaos.Instance == null || !ScoutmasterChaos.Instance.HuntsWith(__instance);
        }
        catch (Exception) { return true; }
    }
    private static bool SmHold(Scoutmaster __instance)
    {
        try
        {
            // Hold's return value decides whether stock HoldPlayer still runs.
            if (Plugin.Host && ScoutmasterChaos.Instance != null && ScoutmasterChaos.Instance.HuntsWith(__instance))
                return ScoutmasterChaos.Instance.Hold();
        }
        catch (Exception) { }
        return true;
    }
    private static bool SmVisuals(Scoutmaster __instance)
    {
        try
        {
            // When FadeVisuals returns true, stock visuals are skipped.
            if (Plugin.Host && ScoutmasterChaos.Instance != null && ScoutmasterChaos.Instance.HuntsWith(__instance))
                return !ScoutmasterChaos.Instance.FadeVisuals(__instance);
        }
        catch (Exception) { }
        return true;
    }

    /// <summary>
    /// Time.time of the last pick per tornado instance ID, used by the 0.5 s throttle.
    /// </summary>
    internal static readonly Dictionary<int, float> _lastPick = new();

    // Time.time of the last scout tumble HIT, per (weed, victim).
    private static readonly Dictionary<long, float> _tumbleHit = new();
}
