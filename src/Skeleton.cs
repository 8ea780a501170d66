using System;
using System.Collections.Generic;
using UnityEngine;

namespace WELDETEC;

// Skeleton - every scout goes bony for a random time, then they're cured.
//
// Nothing in the game turns the skeleton flag back off on a timer, so the cure
// is ours: only the scouts this wave turned are set back with
// CharacterData.SetSkeleton(false) once the rolled duration runs out.
internal class Skeleton : DoggyChaos
{
    /// <summary>
    /// Only the scouts this wave switched on. Cure empties it.
    /// </summary>
    private readonly List<Character> _turned = new();
    private float _until;
    private int _wave;

    public override bool IsRunning => Time.time < _until;

    public override bool CanStart(out string why)
    {
        why = Time.time < _until ? "a skeleton wave is still running" : null;
        return why == null;
    }

    public override bool Start(out string why)
    {
        if (!CanStart(out why)) return false;

        List<Character> all = Scouts.Eligible();
        if (all.Count == 0) { why = "no target"; return false; }

        _turned.Clear();
        foreach (Character c in all)
        {
            try
            {
                if (c.data.isSkeleton) continue; // never touch someone who already is one
                c.data.SetSkeleton(true);
                _turned.Add(c);
                CountFor(c);
            }
            catch (Exception) { }
        }

        if (_turned.Count == 0) { why = "everyone is already a skeleton"; return false; }

        // One random draw between the configured bounds. Swap them if Min was set
        // above Max so the range never inverts.
        float skMin = S.SkeMin.Value, skMax = S.SkeMax.Value;
        if (skMax < skMin) { (skMin, skMax) = (skMax, skMin); }
        // If Min is set to 120 and Max to 60, the draw is from 60..120. Equal bounds give a fixed
        // duration.
        float dur = UnityEngine.Random.Range(skMin, skMax);
        _until = Time.time + dur;

        // Cure is scheduled with the same dur that sets _until, so the cure and IsRunning end
        // together. A cure left queued by a wave that was ended early skips any later wave.
        int wave = ++_wave;
        Spawns.After(dur, () => { if (wave == _wave) Cure(); });
        return true;
    }

    // Only the skeletons this wave turned on are turned off.
    private void Cure()
    {
        foreach (Character c in _turned)
        {
            // A scout who is gone or no longer a skeleton is skipped, so someone cured another way
            // is not touched again.
            try { if (c != null && c.data != null && c.data.isSkeleton) c.data.SetSkeleton(false); }
            catch (Exception) { }
        }
        _turned.Clear();
        _until = 0f;
    }

    /// <summary>
    /// Ends the wave early with the same cure. On an empty list Cure only resets the timer.
    /// </summary>
    public override void Despawn() => Cure();
}
