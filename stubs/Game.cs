// Stand-in for the game's own types (global namespace, Peak, Zorro.Core): plain scouts, map,
// props and the prefab table, with only the members that the plug-in uses, by name where it
// reaches them by reflection or patches them. Each does the plainest thing its name says; the
// game itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() => Instance = (T)this;
    }
}

namespace Peak
{
    public class GhostBall : MonoBehaviour
    {
        public float chaseHeight, maxHeight, timeBeforeExplosion, timeBeforeNoGoingBackImGonnaExplode, lifetime, repelZoneBuffer;
        public Character target { get; private set; }
    }

    public class PetrifiedScout : MonoBehaviour
    {
        // The scout turns to stone: that is a death.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_SpawnPetrifiedScout(int characterID, bool killedByDagger)
        {
            if (Character.GetCharacterWithPhotonID(characterID, out Character c)) c.data.dead = true;
        }
    }
}

public enum BodypartType { Hip, Torso, Head, Foot_L, Foot_R }
public enum Segment { TheKiln = 4 }

public static class CharacterStats
{
    public static float unitsToMeters = 1f;
}

public static class VectorExtensions
{
    public static Vector3 Flat(this Vector3 v) => new Vector3(v.x, 0f, v.z);
}

public static class FRILerp
{
    // Closes the share t of the gap in one call.
    public static Vector3 Lerp(Vector3 from, Vector3 to, float t, bool clamp) => Vector3.Lerp(from, to, t);
}

public static class HelperFunctions
{
    public enum LayerType { TerrainMap, AllPhysical }
    public static int GetMask(LayerType layerType) => -1;
    public static RaycastHit GetGroundPosRaycast(Vector3 pos, LayerType layerType, float radius = 0f) => Physics.GroundBelow(pos);
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) => default;
    // Yaw and pitch in degrees.
    public static Vector3 DirectionToLook(Vector3 dir)
    {
        Vector3 d = dir.normalized;
        return new Vector3((float)(Math.Atan2(d.x, d.z) * 180.0 / Math.PI), (float)(Math.Asin(Mathf.Clamp(d.y, -1f, 1f)) * 180.0 / Math.PI), 0f);
    }
}

// ---------------- scouts ----------------

public class CharacterData
{
    public bool dead, passedOut, fullyPassedOut, isGrounded = true, isClimbingAnything, isInFog, isSkeleton;
    public Vector2 lookValues;
    public Vector3 lookDirection = Vector3.forward, lookDirection_Flat = Vector3.forward;
    public float sinceGrounded, myersDistance;
    public float fallSeconds, shake;
    public readonly List<string> eaten = new List<string>();
    internal Character character;
    public void SetSkeleton(bool skeleton)
    {
        isSkeleton = skeleton;
        Console.WriteLine("[game] " + character.name + (skeleton ? " is a skeleton" : " is no longer a skeleton"));
    }
}

public class CharacterInput { public bool useSecondaryIsPressed; }
public class CharacterBalloons { public int currentBalloonCount; public string[] balloonColors = { "red", "yellow", "blue" }; }
public class CharacterClimbing
{
    public Character character;
    public void StopAnyClimbing() => character.data.isClimbingAnything = false;
}

public class Bodypart : MonoBehaviour { public Rigidbody Rig; }

public class CharacterRagdoll
{
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();
    public List<Bodypart> partList = new List<Bodypart>();
    public static bool TryGetCharacterFromCollider(Collider collider, out Character character)
    {
        character = collider != null ? collider.GetComponent<Character>() : null;
        return character != null;
    }
}

public class CharacterRefs
{
    public CharacterRagdoll ragdoll = new CharacterRagdoll();
    public Bodypart hip;
    public CharacterBalloons balloons = new CharacterBalloons();
    public CharacterAfflictions afflictions;
    public CharacterClimbing climbing;
    public PhotonView view;
}

// A scout is one object: its view, body, collider and afflictions, all at its position.
public class Character : MonoBehaviour
{
    public static readonly List<Character> AllCharacters = new List<Character>();
    public static Character localCharacter;
    public bool isBot, isZombie, isScoutmaster;
    public CharacterData data = new CharacterData();
    public CharacterInput input = new CharacterInput();
    public CharacterRefs refs = new CharacterRefs();

    public PhotonView photonView => refs.view;
    public bool IsLocal => photonView != null && photonView.IsMine;
    public Vector3 Center => transform.position;

    private void Awake()
    {
        data.character = this;
        refs.view = GetComponent<PhotonView>() ?? gameObject.AddComponent<PhotonView>();
        Rigidbody body = gameObject.AddComponent<Rigidbody>();
        gameObject.AddComponent<Collider>();
        refs.hip = gameObject.AddComponent<Bodypart>();
        refs.hip.Rig = body;
        refs.afflictions = gameObject.AddComponent<CharacterAfflictions>();
        refs.afflictions.character = this;
        refs.climbing = new CharacterClimbing { character = this };
        AllCharacters.Add(this);
    }

    private void OnDestroy() => AllCharacters.Remove(this);

    public static bool GetCharacterWithPhotonID(int id, out Character character)
    {
        character = AllCharacters.Find(c => c != null && c.photonView.ViewID == id);
        return character != null;
    }

    public void FeedItem(Item item) => data.eaten.Add(item.name);

    private void RPCA_Fall(float seconds, float shake) { data.fallSeconds = seconds; data.shake = shake; }
    private void RPCA_AddForceToBodyPart(BodypartType part, Vector3 position, Vector3 force) => refs.hip.Rig.AddForce(force);
    private void RPCA_AddForceAtPosition(Vector3 force, Vector3 position, float radius) => refs.hip.Rig.linearVelocity += force / refs.hip.Rig.mass;
    public void WarpPlayerRPC(Vector3 position, bool poof) { transform.position = position; refs.hip.Rig.linearVelocity = Vector3.zero; }
    // Lets go of whatever this character holds; a stand-in character holds nothing.
    private void RPCA_GrabUnattach() { }
}

public class CharacterAfflictions : MonoBehaviour
{
    /// <summary>
    /// This stub's enum holds only Injury, so NumStatusTypes is 1 and currentStatuses has a single
    /// slot. The game's own enum has further status types. Because of this,
    /// RPC_ApplyStatusesFromFloatArray here adds only the first entry of a longer array and drops
    /// the rest.
    /// </summary>
    public enum STATUSTYPE { Injury }
    public static int NumStatusTypes => Enum.GetValues(typeof(STATUSTYPE)).Length;
    public Character character;
    public float[] currentStatuses = new float[NumStatusTypes];
    public List<ThornOnMe> physicalThorns = new List<ThornOnMe>();

    private void RPC_ApplyStatusesFromFloatArray(float[] statuses)
    {
        for (int i = 0; i < statuses.Length && i < currentStatuses.Length; i++) currentStatuses[i] += statuses[i];
    }

    // Turned to stone on the spot: a death.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PetrifyInstantly() => character.data.dead = true;
}

public class ThornOnMe : MonoBehaviour
{
    public bool stuckIn = true;
    public void Interact_CastFinished(Character interactor) => stuckIn = false;
}

// ---------------- the map ----------------

public class MapSegment { public GameObject segmentCampfire; }

public class MapHandler : Singleton<MapHandler>
{
    private bool hasFinishedStartRoutine;
    public MapSegment[] segments = new MapSegment[0];
    // Set by the host's part as the scouts climb.
    public int currentSegment;

    private void Start() => hasFinishedStartRoutine = true;
    public Segment GetCurrentSegment() => (Segment)currentSegment;
    public static GameObject GetCampfireRoot(int segment) => Instance.segments[segment].segmentCampfire;
}

public class Campfire : MonoBehaviour { }
public class Luggage : MonoBehaviour { }
public class EndgameFlareSpawner : MonoBehaviour { }

public class LavaRising : MonoBehaviour
{
    public static readonly List<LavaRising> ALL_LAVA = new List<LavaRising>();
    public GameObject lava;
    private void Awake() => ALL_LAVA.Add(this);
    private void OnDestroy() => ALL_LAVA.Remove(this);
}

public class EruptionSpawner : MonoBehaviour
{
    public readonly List<Vector3> eruptions = new List<Vector3>();
    private void RPCA_SpawnEruption(Vector3 position) => eruptions.Add(position);
}

// A shaken bridge falls after a few seconds.
public class BreakableBridge : MonoBehaviour
{
    public bool isShaking;
    private bool isFallen;
    private float _fallAt;
    private void ShakeBridge_Rpc() { isShaking = true; _fallAt = Time.time + 5f; }
    private void Update() { if (isShaking && Time.time >= _fallAt) { isShaking = false; isFallen = true; } }
}

public class RemoveAfterSeconds : MonoBehaviour
{
    public float seconds = 10f;
    private void Update()
    {
        seconds -= Time.deltaTime;
        if (seconds > 0f) return;
        if (GetComponent<PhotonView>() != null) PhotonNetwork.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

// ---------------- items ----------------

public class ItemCooking : MonoBehaviour
{
    public bool exploded;
    public void Explode() => exploded = true;
}

public class Item : MonoBehaviour
{
    public ItemCooking cooking;
    public int cookedAmount;
    public bool consumed;
    private void Awake() => cooking = GetComponent<ItemCooking>();
    private void SetKinematicRPC(bool kinematic, Vector3 position, Quaternion rotation)
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null) rb.isKinematic = kinematic;
        transform.position = position;
        transform.rotation = rotation;
    }
    private void Consume(int consumerViewID) => consumed = true;
    private void SetCookedAmountRPC(int amount) => cookedAmount = amount;
}

// A lit fuse burns down, then the explosion is spawned and the stick is gone.
public class Dynamite : MonoBehaviour
{
    public float fuseSeconds = 4f;
    private float _boomAt = -1f;
    public void LightFlare() { if (_boomAt < 0f) _boomAt = Time.time + fuseSeconds; }
    private void Update()
    {
        if (_boomAt < 0f || Time.time < _boomAt || !GetComponent<PhotonView>().IsMine) return;
        PhotonNetwork.Instantiate("VFX_DynamiteExplosion", transform.position, Quaternion.identity);
        PhotonNetwork.Destroy(gameObject);
    }
}

// An explosion: it goes off on Start.
public class AOE : MonoBehaviour
{
    public float range = 8f, knockback = 60f, minFactor = 0.01f;
    public HelperFunctions.LayerType mask;
    public bool useSingleDirection;
    public Transform singleDirectionForwardTF;
    private void Start() => Explode();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode() { }
    // Full at the centre, none at the edge of the range.
    private float GetFactor(float distance) => Mathf.Clamp01(1f - distance / range);
}

public class BananaPeel : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
    // The scout slips and falls.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPCA_TriggerBanana(int viewID)
    {
        PhotonView pv = PhotonView.Find(viewID);
        Character c = pv != null ? pv.GetComponent<Character>() : null;
        if (c != null) c.data.fallSeconds = 2f;
    }
}

// Rolls toward the nearest scout at rollForce.
public class TumbleWeed : MonoBehaviour
{
    public float rollForce = 6f, collisionForce = 30f, powerMultiplier = 1f;
    public bool testFullPower;
    private float originalScale;
    private Vector3 _dir;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        originalScale = transform.localScale.x;
        float best = float.MaxValue;
        foreach (Character c in Character.AllCharacters)
        {
            float d = Vector3.Distance(c.Center, transform.position);
            if (!c.isScoutmaster && d < best) { best = d; _dir = (c.Center - transform.position).Flat().normalized; }
        }
    }

    private void Update()
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null) rb.linearVelocity = new Vector3(_dir.x * rollForce, rb.linearVelocity.y, _dir.z * rollForce);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision) { }
}

public class Bugfix : MonoBehaviour
{
    public static readonly Dictionary<Bugfix, Character> AllAttachedBugs = new Dictionary<Bugfix, Character>();
    public void AttachBug(int targetID) { if (Character.GetCharacterWithPhotonID(targetID, out Character c)) AllAttachedBugs[this] = c; }
    private void OnDestroy() => AllAttachedBugs.Remove(this);
}

public class TiedBalloon : MonoBehaviour
{
    public float popTime;
    private CharacterBalloons _balloons;
    public void Init(CharacterBalloons balloons, float height, int colorIndex) { _balloons = balloons; balloons.currentBalloonCount++; }
    public void Pop()
    {
        if (_balloons != null) _balloons.currentBalloonCount--;
        _balloons = null;
        PhotonNetwork.Destroy(gameObject);
    }
}

public class MushroomZombie : MonoBehaviour
{
    public bool asleep = true;
    private void WakeUpFromSleep() => asleep = false;
    public void DestroyZombie() => PhotonNetwork.Destroy(gameObject);
}

public class Mandrake : MonoBehaviour
{
    public int screams;
    private void RPC_Scream() => screams++;
}

public class BeeSwarm : MonoBehaviour
{
    public bool beesAngry;
    private void SetBeesAngryRPC(bool angry) => beesAngry = angry;
}

public class Vine : MonoBehaviour
{
    public Vector3 from, to;
    private void ForceBuildVine_RPC(Vector3 from, Vector3 to, float sag, Vector3 mid) { this.from = from; this.to = to; }
}

// A shot anchor gets its rope, which keeps asking whether to send its state.
public class RopeAnchorWithRope : MonoBehaviour
{
    public GameObject ropeInstance;
    private void GetShot(Vector3 position, float travelTime, float segments, Vector3 direction)
    {
        if (ropeInstance != null) return;
        ropeInstance = new GameObject("Rope");
        ropeInstance.transform.position = position;
        ropeInstance.AddComponent<PhotonView>();
        ropeInstance.AddComponent<RopeSyncer>();
    }
}

public class RopeSyncer : MonoBehaviour
{
    public int sends;
    private void Update() { if (ShouldSendData()) sends++; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ShouldSendData() => true;
}

// ---------------- the level's hazards ----------------

// Picks the nearest scout, walks at it, throws the scouts it reaches, and dies once its lifetime is over.
public class Tornado : MonoBehaviour
{
    public Transform target;
    private float lifeTime = 60f;
    private Vector3 vel;
    private Vector3 tornadoPos;
    private float _age, _nextThrow;
    private bool _dying;

    private void Start() => tornadoPos = transform.position;

    private void Update()
    {
        if (!PhotonNetwork.IsMasterClient) return;
        if (target == null) PickTarget();
        Movement();
        foreach (Character c in Character.AllCharacters.ToArray())
            if (!c.isScoutmaster && Time.time >= _nextThrow && Vector3.Distance(c.Center.Flat(), transform.position.Flat()) < 3f)
            {
                _nextThrow = Time.time + 1f;
                GetComponent<PhotonView>().RPC("RPCA_ThrowPlayer", RpcTarget.All, c.photonView.ViewID);
                target = null;
            }
        _age += Time.deltaTime;
        if (_age >= lifeTime && !_dying) { _dying = true; GetComponent<PhotonView>().RPC("RPCA_TornadoDie", RpcTarget.All); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PickTarget()
    {
        float best = float.MaxValue;
        foreach (Character c in Character.AllCharacters)
        {
            float d = Vector3.Distance(c.Center, transform.position);
            if (!c.isScoutmaster && d < best) { best = d; target = c.transform; }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Movement()
    {
        if (target == null) return;
        vel = (target.position - tornadoPos).Flat().normalized * 5f;
        tornadoPos += vel * Time.deltaTime;
        transform.position = tornadoPos;
    }

    // The scout is flung up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPCA_ThrowPlayer(int targetView)
    {
        PhotonView pv = PhotonView.Find(targetView);
        Character c = pv != null ? pv.GetComponent<Character>() : null;
        if (c == null) return;
        c.data.fallSeconds = 2f;
        c.refs.hip.Rig.linearVelocity += Vector3.up * 8f;
    }

    private void RPCA_TornadoDie() { if (GetComponent<PhotonView>().IsMine) PhotonNetwork.Destroy(gameObject); }
}

// Walks at her current target, holds it once within reach, and shows the target the effect of
// being hunted.
public class Scoutmaster : MonoBehaviour
{
    public const float SPEED = 6f, REACH = 1.5f;
    private static readonly int STRENGTH = Shader.PropertyToID("_Strength");
    public Character currentTarget;
    public Material mat = new Material();
    public float targetHasSeenMeCounter;
    private float targetForcedUntil;
    private bool isThrowing;
    private float chillForSeconds;

    private void Update()
    {
        VerifyTarget();
        if (currentTarget != null)
        {
            Vector3 to = (currentTarget.Center - transform.position).Flat();
            if (to.magnitude <= REACH) HoldPlayer();
            else transform.position += to.normalized * Mathf.Min(to.magnitude - REACH * 0.5f, SPEED * Time.deltaTime);
        }
        DoVisuals();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void VerifyTarget() { if (currentTarget != null && currentTarget.data.dead) currentTarget = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HoldPlayer() => currentTarget.transform.position = transform.position + transform.forward;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoVisuals() => mat.SetFloat(STRENGTH, currentTarget != null && currentTarget.IsLocal ? 1f : 0f);

    private void SetCurrentTarget(Character target, float forceForTime)
    {
        currentTarget = target;
        targetForcedUntil = Time.time + forceForTime;
    }

    private void RPCA_SetCurrentTarget(int targetViewID, float forceForTime)
    {
        PhotonView pv = targetViewID == -1 ? null : PhotonView.Find(targetViewID);
        SetCurrentTarget(pv != null ? pv.GetComponent<Character>() : null, forceForTime);
    }

    private void RotateToMostEvilThrowDirection()
    {
        Character self = GetComponent<Character>();
        if (self != null) self.data.lookDirection = -transform.forward;
    }

    public void TeleportFarAway() => transform.position = new Vector3(0f, 0f, -5000f);
}

// ---------------- the prefab table ----------------

// What each prefab name builds; every one has a PhotonView.
public static class PrefabTable
{
    private static void Item(GameObject go) { go.AddComponent<Rigidbody>(); go.AddComponent<Item>(); }
    private static void Cooked(GameObject go) { go.AddComponent<Rigidbody>(); go.AddComponent<ItemCooking>(); go.AddComponent<Item>(); }
    private static void Peel(GameObject go) { Item(go); go.AddComponent<BananaPeel>(); }

    private static readonly Dictionary<string, Action<GameObject>> _prefabs = new Dictionary<string, Action<GameObject>>
    {
        ["0_Items/Dynamite"] = go => { Item(go); go.AddComponent<Dynamite>(); },
        ["0_Items/Berrynana Peel Yellow"] = Peel,
        ["0_Items/Berrynana Peel Pink Variant"] = Peel,
        ["0_Items/Berrynana Peel Blue Variant"] = Peel,
        ["0_Items/Berrynana Peel Brown Variant"] = Peel,
        ["0_Items/HealingPuffShroom"] = Item,
        ["0_Items/Scorpion"] = Item,
        ["0_Items/Mandrake"] = go => { Item(go); go.AddComponent<Mandrake>(); },
        ["Tornado"] = go => go.AddComponent<Tornado>(),
        ["tumbleweed"] = go => { go.AddComponent<Rigidbody>(); go.AddComponent<Collider>(); go.AddComponent<TumbleWeed>(); go.AddComponent<RemoveAfterSeconds>(); },
        ["BugfixOnYou"] = go => go.AddComponent<Bugfix>(),
        ["TiedBalloon"] = go => go.AddComponent<TiedBalloon>(),
        ["MushroomZombie"] = go => go.AddComponent<MushroomZombie>(),
        ["BounceShroomSpawn"] = go => { },
        ["ShelfShroomSpawn"] = go => { },
        ["AntiSphere_Projectile"] = go => go.AddComponent<RemoveAfterSeconds>().seconds = 15f,
        ["RopeAnchorForRopeShooterAnti"] = go => go.AddComponent<RopeAnchorWithRope>(),
        ["ChainShootable"] = go => go.AddComponent<Vine>(),
        ["GhostBall"] = go => go.AddComponent<Peak.GhostBall>(),
        ["BeeSwarm"] = go => go.AddComponent<BeeSwarm>(),
        ["PandorasBox"] = Cooked,
        ["Cure-All"] = Cooked,
        ["Energy Drink"] = Item,
        ["Lollipop"] = Item,
        ["FortifiedMilk"] = Item,
        ["VFX_DynamiteExplosion"] = go => { go.AddComponent<AOE>(); go.AddComponent<RemoveAfterSeconds>().seconds = 2f; },
    };

    public static GameObject Create(string prefab, Vector3 position, Quaternion rotation)
    {
        if (!_prefabs.TryGetValue(prefab, out Action<GameObject> build)) return null;
        var go = new GameObject(prefab.Substring(prefab.LastIndexOf('/') + 1) + "(Clone)");
        go.transform.position = position;
        go.transform.rotation = rotation;
        go.AddComponent<PhotonView>();
        build(go);
        return go;
    }
}
