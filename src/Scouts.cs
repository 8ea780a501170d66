/*
 * Static helpers that choose which players to target and find world positions near or above them.
 * Candidates pass IsPlayer, Alive, Placed, an optional passed-out skip and a safezone test, and
 * then Pick, Groups and GroundNearGroup choose among them. Position searches cast rays against the
 * terrain layer, reject spots too close to players or inside the safezone, and record why samples
 * failed in the shared Last* counters. The safezone test and luggage picks read per-segment caches
 * filled by RefreshCaches, so EnsureCaches must run for the current segment before these queries
 * give current answers.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace WELDETEC
{
    internal static class Scouts
    {
        /// <summary>
        /// GroundNear samples at most this many random offsets before it reports failure.
        /// </summary>
        private const int TRIES = 12;

        /// <summary>
        /// NaN and both infinities fail; the vector and quaternion overloads need every component
        /// to pass.
        /// </summary>
        internal static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        internal static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }
        internal static bool Finite(Quaternion q) { return Finite(q.x) && Finite(q.y) && Finite(q.z) && Finite(q.w); }

        internal const float WORLD_LIMIT = 100000f;
        /// <summary>
        /// Each axis must also lie within ±100000, so (0, 200000, 0) fails even though it is
        /// finite.
        /// </summary>
        internal static bool Sane(Vector3 p) { return Finite(p) && Mathf.Abs(p.x) <= WORLD_LIMIT && Mathf.Abs(p.y) <= WORLD_LIMIT && Mathf.Abs(p.z) <= WORLD_LIMIT; }

        // a bot, a zombie, the scoutmaster or a character without an owner is not a player
        internal static bool IsPlayer(Character c)
        {
            // Any exception while reading the character counts as not a player rather than
            // propagating.
            try
            {
                if (c == null || c.isBot || c.isZombie || c.isScoutmaster) return false;
                if (c.photonView == null || c.photonView.Owner == null) return false;
                return true;
            }
            catch { return false; }
        }

        internal static bool Alive(Character c)
        {
            // A null or unreadable data block makes the character count as not alive.
            try { return IsPlayer(c) && !c.data.dead; } catch { return false; }
        }

        // true only when the Center, the feet, the head and the hip are all real numbers inside the world
        internal static bool Placed(Character c)
        {
            // Part falls back to the character transform, so the head check only adds something
            // when a ragdoll head exists; a missing hip reference is tolerated and simply not
            // checked.
            try
            {
                if (c == null || !Sane(c.Center) || !Sane(Feet(c))) return false;
                Transform head = Part(c, BodypartType.Head);
                if (head != null && !Sane(head.position)) return false;
                if (c.refs != null && c.refs.hip != null && !Sane(c.refs.hip.transform.position)) return false;
                return true;
            }
            catch { return false; }
        }

        internal static bool PassedOut(Character c)
        {
            // Either passed-out flag is enough; if the data can't be read the character counts as
            // awake.
            try { return c.data.passedOut || c.data.fullyPassedOut; }
            catch { return false; }
        }

        /// <summary>
        /// Keeps Character.AllCharacters order. The safezone filter uses the cached campfires, so
        /// it reflects whatever segment RefreshCaches last loaded.
        /// </summary>
        internal static List<Character> Eligible()
        {
            List<Character> list = new List<Character>();
            foreach (Character c in Character.AllCharacters)
                if (Alive(c) && Placed(c) && !(S.SkipPassedOut.Value && PassedOut(c)) && !InSafezone(c.Center)) list.Add(c);
            return list;
        }

        /// <summary>
        /// Builds one status line per player, choosing the first reason that applies in the order
        /// dead, bad position, passed out, safezone, and joins the lines with " | ".
        /// </summary>
        internal static string ExplainTargets(bool withDistance = true)
        {
            List<string> lines = new List<string>();
            // Used only to append "(safezone off)" when the clamped radius is zero.
            float safe = S.U(Mathf.Max(0f, S.SafeRadius.Value));
            foreach (Character c in Character.AllCharacters)
            {
                if (!IsPlayer(c)) continue;
                string who = Plugin.Who(c);
                string state;
                float nearest = float.MaxValue;
                // With no cached campfires nearest stays float.MaxValue, which the next line
                // reports as no campfire known.
                foreach (Vector3 cf in _campfires)
                    nearest = Mathf.Min(nearest, Vector3.Distance(c.Center, cf));
                // For example, 523.6 units with a units-to-meters factor of 0.1 gives ", 52 m from
                // the campfire"; with withDistance false the suffix is empty.
                string dist = !withDistance ? ""
                    : nearest == float.MaxValue ? ", no campfire known"
                    : ", " + (nearest * CharacterStats.unitsToMeters).ToString("0") + " m from the campfire";
                bool dead = false;
                // If reading the dead flag throws, the player is treated as alive and falls
                // through to the later checks.
                try { dead = c.data.dead; } catch { }
                if (dead) state = "dead";
                else if (!Placed(c)) state = "no valid position";
                else if (S.SkipPassedOut.Value && PassedOut(c)) state = "passed out (Skip Passed Out is ON)";
                else if (InSafezone(c.Center)) state = "in the safezone" + dist + " (radius " + S.SafeRadius.Value.ToString("0") + " m)";
                else state = "ok" + dist;
                lines.Add(who + ": " + state);
            }
            if (lines.Count == 0) return "no players found at all";
            return string.Join(" | ", lines.ToArray()) + (safe <= 0f ? " (safezone off)" : "");
        }

        /// <summary>
        /// Returns -1 when the view or owner can't be reached, which Pick then stores as the last
        /// target.
        /// </summary>
        internal static int ActorOf(Character c)
        {
            try { return c.photonView.Owner.ActorNumber; }
            catch { return -1; }
        }

        /// <summary>
        /// Returns null when nobody is eligible, otherwise writes the chosen actor number back into
        /// last so the next call can avoid repeating it. Highest and Lowest compare Center.y and
        /// keep the earlier character on a tie; every other mode picks uniformly at random.
        /// </summary>
        internal static Character Pick(TargetMode mode, ref int last)
        {
            List<Character> list = Eligible();
            if (list.Count == 0) return null;
            // A single candidate may be picked again; avoiding a repeat only applies when there is
            // a choice.
            if (list.Count > 1)
            {
                int lid = last;
                list.RemoveAll(delegate (Character c) { return ActorOf(c) == lid; });
                // The removal can empty the list only if every candidate has the last actor
                // number, for instance when each owner lookup fails and returns -1; then the full
                // list is used again.
                if (list.Count == 0) list = Eligible();
            }
            Character pick = null;
            if (mode == TargetMode.Highest || mode == TargetMode.Lowest)
            {
                foreach (Character c in list)
                {
                    if (pick == null) pick = c;
                    else if (mode == TargetMode.Highest ? c.Center.y > pick.Center.y : c.Center.y < pick.Center.y) pick = c;
                }
            }
            else pick = list[UnityEngine.Random.Range(0, list.Count)];
            if (pick != null) last = ActorOf(pick);
            return pick;
        }

        /// <summary>
        /// Runs the same tests as Eligible on one character, so a character chosen earlier can be
        /// rechecked just before use.
        /// </summary>
        internal static bool StillEligible(Character c)
        {
            try
            {
                if (!Alive(c)) return false;
                if (!Placed(c)) return false;
                if (S.SkipPassedOut.Value && PassedOut(c)) return false;
                return !InSafezone(c.Center);
            }
            catch { return false; }
        }

        /// <summary>
        /// Unlike Eligible, passed-out players and players inside the safezone are included.
        /// </summary>
        internal static List<Character> AliveAll()
        {
            List<Character> list = new List<Character>();
            foreach (Character c in Character.AllCharacters)
                if (Alive(c) && Placed(c)) list.Add(c);
            return list;
        }

        internal static Character PickAnyAlive()
        {
            List<Character> list = AliveAll();
            if (list.Count == 0) return null;
            return list[UnityEngine.Random.Range(0, list.Count)];
        }

        // players within the group radius of each other form one group; biggest groups first,
        // and among equals the group holding the last target goes after the others
        internal static List<List<Character>> Groups(int last)
        {
            // Grouping is transitive: with a 6 radius, A–B at 5 and B–C at 5 join all three even
            // though A–C is 10.
            List<Character> players = Eligible();
            List<List<Character>> groups = new List<List<Character>>();
            if (players.Count == 0) return groups;
            // A negative setting is clamped to 0, which groups only characters whose centers
            // coincide.
            float radius = S.U(Mathf.Max(0f, S.GroupRadius.Value));
            int n = players.Count;
            int[] parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            Func<int, int> find = null;
            find = delegate (int i)
            {
                // Path compression: each node on the way is pointed straight at the root, keeping
                // later lookups short.
                if (parent[i] != i) return parent[i] = find(parent[i]);
                return i;
            };
            // Every pair is compared once, so the cost grows with the square of the player count.
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    if (Vector3.Distance(players[i].Center, players[j].Center) <= radius)
                        parent[find(i)] = find(j);
            Dictionary<int, List<Character>> byRoot = new Dictionary<int, List<Character>>();
            for (int i = 0; i < n; i++)
            {
                int root = find(i);
                if (!byRoot.ContainsKey(root)) byRoot[root] = new List<Character>();
                byRoot[root].Add(players[i]);
            }
            groups.AddRange(byRoot.Values);
            // Fisher–Yates shuffle so that groups which tie in the sort come out in varying order.
            for (int i = groups.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                List<Character> tmp = groups[i];
                groups[i] = groups[j];
                groups[j] = tmp;
            }
            groups.Sort(delegate (List<Character> a, List<Character> b)
            {
                // Larger groups sort first: a trio precedes a duo, which precedes a solo.
                if (a.Count != b.Count) return b.Count.CompareTo(a.Count);
                bool aLast = a.Exists(delegate (Character c) { return ActorOf(c) == last; });
                bool bLast = b.Exists(delegate (Character c) { return ActorOf(c) == last; });
                // Among equal sizes, a group containing the last target's actor sorts after one
                // that doesn't.
                if (aLast != bLast) return aLast ? 1 : -1;
                return 0;
            });
            return groups;
        }

        /// <summary>
        /// Walks groups from index start, trying the members of each group in random order, and
        /// returns the index of the first group where a still-eligible member has usable ground
        /// nearby, with pos and who set. Returns -1 with pos at Vector3.zero and who null when
        /// nothing is found. A caller can resume from the returned index plus one, and a negative
        /// start is treated as 0.
        /// </summary>
        internal static int GroundNearGroup(List<List<Character>> groups, int start, float minM, float maxM,
            out Vector3 pos, out Character who)
        {
            pos = Vector3.zero;
            who = null;
            for (int g = Mathf.Max(0, start); g < groups.Count; g++)
            {
                // Works on a copy so that removing tried members leaves the caller's groups
                // intact.
                List<Character> left = new List<Character>(groups[g]);
                while (left.Count > 0)
                {
                    int i = UnityEngine.Random.Range(0, left.Count);
                    Character c = left[i];
                    left.RemoveAt(i);
                    // Each GroundNear call resets the Last* counters, so after a failure they
                    // describe only the last member tried.
                    if (StillEligible(c) && GroundNear(c.Center, minM, maxM, out pos, false))
                    {
                        who = c;
                        return g;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the ragdoll part's transform when one is registered; otherwise, or on any
        /// exception, the character's own transform, and null only for a null character.
        /// </summary>
        internal static Transform Part(Character c, BodypartType t)
        {
            try
            {
                Bodypart part;
                if (c != null && c.refs != null && c.refs.ragdoll != null
                    && c.refs.ragdoll.partDict.TryGetValue(t, out part) && part != null)
                    return part.transform;
            }
            catch { }
            return c != null ? c.transform : null;
        }

        internal static Vector3 Feet(Character c)
        {
            Transform left = Part(c, BodypartType.Foot_L);
            Transform right = Part(c, BodypartType.Foot_R);
            // Because Part falls back to the character transform, the Center branch is reached
            // only for a null character.
            if (left == null || right == null) return c.Center;
            // Midpoint of the two foot transforms.
            return Vector3.Lerp(left.position, right.position, 0.5f);
        }

        internal static string Describe(List<Character> group)
        {
            List<string> names = new List<string>();
            foreach (Character c in group) names.Add(Plugin.Who(c));
            // One name gives "solo A", two give "duo A, B", three give "group of 3 A, B, C".
            string kind = group.Count == 1 ? "solo " : group.Count == 2 ? "duo " : "group of " + group.Count.ToString() + " ";
            return kind + string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Campfire positions of the previous and current segments, read by InSafezone and
        /// ExplainTargets.
        /// </summary>
        private static readonly List<Vector3> _campfires = new List<Vector3>();
        /// <summary>
        /// A snapshot from the last refresh; entries can later be destroyed or deactivated, which
        /// PickLuggage filters out.
        /// </summary>
        private static Luggage[] _luggage = new Luggage[0];

        internal static int CampfireCount { get { return _campfires.Count; } }
        internal static int LuggageCount { get { return _luggage.Length; } }

        // the slow queries run at most once per segment
        private static int _cacheSegment = -99;

        /// <summary>
        /// Records the segment before loading, so a refresh in which every lookup fails is still
        /// not repeated for that segment.
        /// </summary>
        internal static void RefreshCaches(int segment)
        {
            _cacheSegment = segment;
            _campfires.Clear();
            // For segment 3 this reads campfire roots 2 and 3; for segment 0 index -1 is skipped,
            // so only one is read.
            for (int i = segment - 1; i <= segment; i++)
            {
                try
                {
                    MapHandler m = Singleton<MapHandler>.Instance;
                    if (m == null || i < 0 || m.segments == null || i >= m.segments.Length) continue;
                    GameObject root = MapHandler.GetCampfireRoot(i);
                    Campfire cf = root != null ? root.GetComponentInChildren<Campfire>(true) : null;
                    if (cf != null) _campfires.Add(cf.transform.position);
                }
                catch (Exception) { }
            }
            // On failure the luggage list becomes empty instead of keeping the previous segment's
            // objects.
            try { _luggage = UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None); }
            catch (Exception) { _luggage = new Luggage[0]; }
        }

        internal static void EnsureCaches(int segment) { if (segment != _cacheSegment) RefreshCaches(segment); }

        // ---------------- safezone geometry ----------------

        internal static bool InSafezone(Vector3 p)
        {
            // A radius of zero or below turns off both the campfire and the PeakZone checks.
            float d = S.U(Mathf.Max(0f, S.SafeRadius.Value));
            if (d <= 0f) return false;
            // The campfire check is strict: a point exactly the radius away is outside.
            foreach (Vector3 cf in _campfires)
                if (Vector3.Distance(p, cf) < d) return true;
            return PeakZone.Contains(p, d);
        }

        /// <summary>
        /// Counts passed-out players and players in the safezone too; with no alive, placed player
        /// it returns float.MaxValue, so any minimum-distance check passes.
        /// </summary>
        internal static float ClosestPlayer(Vector3 p)
        {
            float nearest = float.MaxValue;
            foreach (Character c in Character.AllCharacters)
                if (Alive(c) && Placed(c)) nearest = Mathf.Min(nearest, Vector3.Distance(p, c.Center));
            return nearest;
        }

        internal static bool InKiln()
        {
            // Any failure, including a missing MapHandler, reads as not in the kiln.
            try { return Singleton<MapHandler>.Instance.GetCurrentSegment() == Segment.TheKiln; }
            catch { return false; }
        }

        // ---------------- pickers ----------------

        // NoHit counts misses, TooClose rejects near players, Safe rejects in the safezone, Hidden
        // rejects where terrain stands between the player and the spot
        internal static int LastNoHit, LastTooClose, LastSafe, LastHidden;

        /// <summary>
        /// Samples points on a horizontal ring around center between the two distances, drops a
        /// ground ray at each, and returns the first hit that survives the checks. Because maxU
        /// uses Max(minM, maxM), an inverted range collapses to the minimum: min 5, max 3 samples
        /// only at 5 before S.U.
        /// </summary>
        internal static bool GroundNear(Vector3 center, float minM, float maxM, out Vector3 pos, bool ignoreSafezone = false)
        {
            pos = Vector3.zero;
            float minU = S.U(Mathf.Max(0f, minM)), maxU = S.U(Mathf.Max(minM, maxM));
            // Counters are reset per call, so they describe only this search.
            LastNoHit =
                LastTooClose = LastSafe = LastHidden = 0;
            for (int i = 0; i < TRIES; i++)
            {
                float dist = UnityEngine.Random.Range(minU, maxU);
                float ang = UnityEngine.Random.Range(0f, (float)(Math.PI * 2));
                Vector3 off = new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
                RaycastHit hit;
                try
                {
                    // a second ray from high above finds ledges over the player; it is used only
                    // when the low hit is missing or out of sight
                    hit = HelperFunctions.GetGroundPosRaycast(center + off, HelperFunctions.LayerType.TerrainMap);
                    RaycastHit high = HelperFunctions.GetGroundPosRaycast(center + off + Vector3.up * 300f,
                        HelperFunctions.LayerType.TerrainMap);
                    // The high hit replaces the low one only when it lies above center and the low
                    // hit is missing or hidden from center.
                    if (high.transform != null && high.point.y > center.y
                        && (hit.transform == null || !Visible(center, hit.point)))
                    {
                        // The ledge may rise at most the sample distance plus 2: with dist 10, a
                        // hit 11 above center is accepted if visible and one 13 above counts as
                        // hidden.
                        if (high.point.y - center.y <= dist + 2f && Visible(center, high.point)) hit = high;
                        else { LastHidden++; continue; }
                    }
                }
                catch (Exception) { LastNoHit++; continue; }
                if (hit.transform == null) { LastNoHit++; continue; }
                // The check runs only with a positive minimum, and it measures to every alive
                // player, not only the one at center.
                if (minU > 0f && ClosestPlayer(hit.point) < minU) { LastTooClose++; continue; }
                if (!ignoreSafezone && InSafezone(hit.point)) { LastSafe++; continue; }
                pos = hit.point;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Aims at one unit above the spot so the ground surface itself does not block the line.
        /// </summary>
        private static bool Visible(Vector3 from, Vector3 spot)
        {
            return HelperFunctions.LineCheck(from, spot + Vector3.up, HelperFunctions.LayerType.TerrainMap).transform == null;
        }

        // over the player, drifted sideways; a roof cuts the height short of what it hit
        internal static bool AbovePlayer(Character c, float minM, float maxM, float height,
            out Vector3 pos, out bool roof)
        {
            // Returns false only for a null character; otherwise it always yields a position, with
            // roof reporting whether terrain cut the climb short.
            pos = Vector3.zero;
            roof = false;
            if (c == null) return false;
            Vector3 head = c.Center;
            float minU = S.U(Mathf.Max(0f, minM)), maxU = S.U(Mathf.Max(minM, maxM));
            Vector3 drift = Vector3.zero;
            // With a zero maximum there is no sideways drift, and a drift that would land inside
            // the safezone is dropped.
            if (maxU > 0f)
            {
                float d = UnityEngine.Random.Range(minU, maxU), ang = UnityEngine.Random.Range(0f, (float)(Math.PI * 2));
                drift = new Vector3(Mathf.Cos(ang) * d, 0f, Mathf.Sin(ang) * d);
                if (InSafezone(head + drift)) drift = Vector3.zero;
            }
            Vector3 top = head + drift + Vector3.up * height;
            RaycastHit up;
            // If the line check throws, the path counts as clear and the full height is used.
            try { up = HelperFunctions.LineCheck(head, top, HelperFunctions.LayerType.TerrainMap); }
            catch (Exception) { up = new RaycastHit(); }
            if (up.transform != null)
            {
                roof = true;
                // Backs off 0.75 from the hit along the climb: with no drift, height 20 and a roof
                // at 8, the result is about 7.25 above center.
                top = up.point - (top - head).normalized * 0.75f;
            }
            pos = top;
            return true;
        }

        // tries forward, backward and both sides; result 0 = forward clear, 1 = forward shortened,
        // 2 = another direction, 3 = nothing found
        internal static Vector3 ClearPoint(Vector3 from, Vector3 fwd, float dist, float up, float minDist, float back,
            out Vector3 dir, out int result)
        {
            // The two side directions are normalized, but forward and backward keep fwd's length.
            Vector3[] dirs = new Vector3[4];
            dirs[0] = fwd;
            dirs[1] = -fwd;
            dirs[2] = Vector3.Cross(Vector3.up, fwd).normalized;
            dirs[3] = Vector3.Cross(fwd, Vector3.up).normalized;
            dir = fwd;
            result = 0;
            for (int i = 0; i < dirs.Length; i++)
            {
                Vector3 d = dirs[i];
                // Skips directions that are too short, such as both sides when fwd is vertical,
                // since their cross product with up is zero.
                if (d.sqrMagnitude < 0.5f) continue;
                // The target is raised by up, so the clear-line check runs diagonally from from.
                Vector3 target = from + Vector3.up * up + d * dist;
                RaycastHit hit;
                try { hit = HelperFunctions.LineCheck(from, target, HelperFunctions.LayerType.TerrainMap); }
                catch (Exception)
                {
                    // Any ray failure stops the search and returns the unchecked forward point
                    // with result 3.
                    dir = fwd;
                    result = 3;
                    return from + Vector3.up * up + fwd * dist;
                }
                if (hit.transform == null)
                {
                    dir = d;
                    result = i == 0 ? 0 : 2;
                    return target;
                }
                // Keeps back clear of the obstacle: dist 10, back 1, hit at 6 gives free 5,
                // accepted when minDist is 3 or less.
                float free = Vector3.Distance(from, hit.point) - back;
                if (free >= minDist)
                {
                    dir = d;
                    result = i == 0 ? 1 : 2;
                    // A shortened point lies on the straight line toward the raised target, so it
                    // keeps part of the height.
                    return from + (target - from).normalized * free;
                }
            }
            dir = fwd;
            result = 3;
            return from + Vector3.up * up + fwd * dist;
        }

        /// <summary>
        /// Chooses uniformly among active luggage outside the safezone, avoiding the last pick's
        /// instance ID when another remains, and stores the new ID in last.
        /// </summary>
        internal static Luggage PickLuggage(ref int last)
        {
            List<Luggage> l = new List<Luggage>();
            foreach (Luggage x in _luggage)
                if (x != null && x.gameObject.activeInHierarchy && !InSafezone(x.transform.position)) l.Add(x);
            if (l.Count == 0) return null;
            if (l.Count > 1) { int lid = last; l.RemoveAll(delegate (Luggage x) { return x.GetInstanceID() == lid; }); }
            Luggage pick = l[UnityEngine.Random.Range(0, l.Count)];
            last = pick.GetInstanceID();
            return pick;
        }

        /// <summary>
        /// Drops rays from high above at random spots in the current segment's band and returns the
        /// first ground hit at least minM from every alive player and outside the safezone.
        /// </summary>
        internal static bool GroundAway(float minM, out Vector3 pos)
        {
            pos = Vector3.zero;
            float min = S.U(Mathf.Max(0f, minM));
            // the current segment, bounded by the campfires behind and ahead of it
            float back = -380f, front = 1700f;
            try
            {
                MapHandler m = Singleton<MapHandler>.Instance;
                // The Segment value is used as an index: the previous segment's campfire bounds
                // the back and the current one bounds the front.
                int seg = (int)m.GetCurrentSegment();
                // Segment 0 has no previous campfire, so back keeps its default.
                if (seg > 0 && seg - 1 < m.segments.Length && m.segments[seg - 1].segmentCampfire != null)
                    back = m.segments[seg - 1].segmentCampfire.transform.position.z;
                if (seg < m.segments.Length && m.segments[seg].segmentCampfire != null)
                    front = m.segments[seg].segmentCampfire.transform.position.z;
                // An inverted pair falls back to a 380-long window ahead of the back bound.
                if (front < back) front = back + 380f;
            }
            catch (Exception) { }
            // LastHidden is not reset here and keeps the value left by an earlier GroundNear.
            LastNoHit = LastTooClose = LastSafe = 0;
            for (int i = 0; i < 36; i++)
            {
                // Starts inside x ±135 and keeps 50 in from each z bound.
                Vector3 start = new Vector3(UnityEngine.Random.Range(-135f, 135f), 3000f, UnityEngine.Random.Range(back + 50f, front - 50f));
                RaycastHit hit;
                try { hit = HelperFunctions.GetGroundPosRaycast(start, HelperFunctions.LayerType.TerrainMap); }
                catch (Exception) { LastNoHit++; continue; }
                if (hit.transform == null) { LastNoHit++; continue; }
                // With a minimum of 0 this never rejects, since distances are never negative.
                if (ClosestPlayer(hit.point) < min) { LastTooClose++; continue; }
                if (InSafezone(hit.point)) { LastSafe++; continue; }
                pos = hit.point;
                return true;
            }
            return false;
        }
    }
}
