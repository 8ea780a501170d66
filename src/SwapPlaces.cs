using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace WELDETEC;

// Scout swap - wacky but not lethal, so on by default.
//
// Every eligible scout is shuffled into a ring and warped with WarpPlayerRPC to
// the next scout's torso, so everybody lands somewhere new. Anyone who is in
// the air or climbing gets a shelf mushroom under their feet first, so whoever
// lands in their spot has footing.
internal class SwapPlaces : DoggyChaos
{
    /// <summary>
    /// The swap counts as running for 3 seconds after the warps, and for as long as any shelf spawn
    /// it queued is still waiting.
    /// </summary>
    public override bool IsRunning => Time.time < RunningUntil || Spawns.Queued(Name) > 0;

    /// <summary>
    /// Feet at most 2 units above any lava surface count as in lava. Any exception counts as not in
    /// lava.
    /// </summary>
    private static bool InLava(Character c)
    {
        try
        {
            float y = Scouts.Feet(c).y;
            foreach (LavaRising l in LavaRising.ALL_LAVA)
                if (l != null && l.lava != null && l.lava.transform.position.y + 2f >= y) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Scouts who can take part must be alive and placed. They must not be passed out (when that
    /// setting is on), in the safezone, in fog or in lava. CanStart and Start both call this, so
    /// they apply the same filter.
    /// </summary>
    private static List<Character> Players()
    {
        var list = new List<Character>();
        foreach (Character c in Character.AllCharacters)
        {
            if (!Scouts.Alive(c) || !Scouts.Placed(c)) continue;
            if (S.SkipPassedOut.Value && Scouts.PassedOut(c)) continue;
            if (Scouts.InSafezone(c.Center)) continue;
            try { if (c.data.isInFog) continue; } catch { }
            if (InLava(c)) continue;
            list.Add(c);
        }
        return list;
    }

    public override bool CanStart(out string why)
    {
        // 2 is the minimum for a swap to do anything - a scout is never swapped
        // with themselves.
        why = Players().Count < 2 ? "needs at least 2 scouts outside fog/lava and outside the safezone" : null;
        return why == null;
    }

    public override bool Start(out string why)
    {
        if (!CanStart(out why)) return false;

        List<Character> all = Players();

        // Shuffle so the ring order is random, not Photon's list order.
        for (int i = all.Count - 1; i > 0; i--)
        {
            // The int overload of Random.Range excludes the max, so i + 1 lets an element stay
            // where it is.
            int k = UnityEngine.Random.Range(0, i + 1);
            (all[i], all[k]) = (all[k], all[i]);
        }

        // Every landing spot is sampled once, before anyone moves.
        var land = new List<Vector3>();
        foreach (Character c in all) land.Add(Torso(c));

        // Shelves go in while every scout is still at their old spot, before any warp.
        for (int i = 0; i < all.Count; i++)
        {
            Character c = all[i];
            bool unsteady = false;
            try { unsteady = !c.data.isGrounded || c.data.isClimbingAnything; } catch { }
            if (unsteady)
            {
                GameObject shelf = Room("ShelfShroomSpawn", Scouts.Feet(c) - Vector3.up * 0.5f, Quaternion.identity);
                if (shelf != null) Spawns.Track(shelf, Name + " shelf", 30f, null, false);
            }
        }

        for (int i = 0; i < all.Count; i++)
        {
            Character c = all[i];
            // Scout i goes to scout i+1's old torso and the last wraps to the first: with A, B, C,
            // A lands at B's spot, B at C's and C at A's.
            Vector3 l = land[(i + 1) % all.Count];
            try { c.refs.climbing.StopAnyClimbing(); } catch (System.Exception) { }
            Send.Rpc(c.photonView, nameof(Character.WarpPlayerRPC), RpcTarget.All, new object[] { l, true });
            CountFor(c);
        }

        RunningUntil = Time.time + 3f;
        return true;
    }
}
