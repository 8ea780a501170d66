using System;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Peak;

namespace WELDETEC;

// Peak safezone: when a scout is sacrificed with the dagger from biome 5 on, the
// area around the endgame flare spawners counts as safe for DURATION seconds.
// Start and end are announced to everyone in the room as chat lines.
internal static class PeakZone
{
    /// <summary>
    /// 120 s shows as "2:00" in the announce and "2 min" in Status.
    /// </summary>
    internal const float DURATION = 120f; // mins * 60
    private const float DEDUPE = 10f;     // one announce per death, not 2-5x
    private const byte CHAT_EVENT = 81;
    private const string WHITE = "#FFFFFF";
    private const string GREEN = "#00CC00";
    private const string RED = "#FF0000";

    private static float _until;
    private static Vector3 _centre;
    private static bool _haveCentre;

    /// <summary>
    /// _until is 0 when idle, so the clock check alone is not enough.
    /// </summary>
    internal static bool Active => _until > 0f && Time.time < _until;

    internal static string Status() =>
        "peak safezone " + Mathf.RoundToInt(DURATION / 60f) + " min per dagger sacrifice from biome 5 on";

    /// <summary>True while the safezone is active and the point lies within
    /// range of the flare box centre.</summary>
    internal static bool Contains(Vector3 pos, float range)
    {
        return Active && _haveCentre && Vector3.Distance(pos, _centre) < range;
    }

    /// <summary>
    /// The centre is cleared so the next map's flare spawners are searched again.
    /// </summary>
    internal static void SceneChanged(string scene)
    {
        _until = 0f;
        _haveCentre = false;
        _lastView = -1;
    }

    /// <summary>End announce once the time is up.</summary>
    internal static void Tick()
    {
        // _until is zeroed before sending, so the end announce goes out once.
        if (_until <= 0f || Time.time < _until) return;
        _until = 0f;
        if (Plugin.Host) Send(C(WHITE, "[SAFEZONE] ") + C(RED, "the peak is no longer safe"), "ended");
    }

    // ---- natural: a scout statued with the dagger ----

    internal static void OnDaggerDeath(Character c, string how)
    {
        if (!Plugin.Host || c == null || !Scouts.IsPlayer(c) || !InRun()) return;

        // PETRIFY and STATUE can both fire for one death, so a single death must
        // not re-announce inside the dedupe window.
        int view = c.photonView.ViewID;
        // The key is the scout's ViewID. It is recorded before the Enabled and segment checks, so
        // a repeat event for the same death is dropped either way.
        if (view == _lastView && Time.time - _lastAt < DEDUPE) return;
        _lastView = view; _lastAt = Time.time;

        if (!S.Enabled.Value) return;
        // from biome 5 on
        int seg = CurrentSegment();
        // Segments 4 and 5 qualify. 6 does not, and -1 (no map) falls under seg < 4.
        if (seg < 4) return;
        if (seg == 6) return;
        // The centre is found once per scene and then cached.
        if (!_haveCentre && !FindCentre())
        {
            Plugin.Warn("peak safezone: " + Plugin.Who(c) + " was sacrificed (" + how + "), but this map has no flare box - no safezone");
            return;
        }

        // Another sacrifice while the zone is active restarts the full duration from now.
        _until = Time.time + DURATION;
        // With 120 this gives "2" + ":" + "00" = "2:00".
        string when = Mathf.FloorToInt(DURATION / 60f) + ":" + Mathf.RoundToInt(DURATION % 60f).ToString("00");
        Send(C(WHITE, "[SAFEZONE] " + Plugin.Who(c) + " was sacrificed") + C(GREEN, " - the peak is safe for " + when), "dagger " + how + ", flare box at " + _centre.ToString("F1"));
    }

    private static int CurrentSegment()
    {
        // Returns -1 when there is no map handler or the call throws.
        try { var map = Zorro.Core.Singleton<MapHandler>.Instance; return map != null ? (int)map.GetCurrentSegment() : -1; }
        catch { return -1; }
    }

    // Only a run scene, never the lobby/title that still counts as a "scene".
    private static bool InRun()
    {
        string s = SceneManager.GetActiveScene().name;
        // An empty scene name counts as not in a run.
        return !string.IsNullOrEmpty(s) && s != "Title" && s != "Airport" && s != "Pretitle";
    }

    private static bool FindCentre()
    {
        // The centre is the average position of every endgame flare spawner.
        EndgameFlareSpawner[] spawners = UnityEngine.Object.FindObjectsByType<EndgameFlareSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        if (spawners == null || spawners.Length == 0) return false;
        Vector3 sum = Vector3.zero; int n = 0;
        foreach (EndgameFlareSpawner s in spawners)
        {
            if (s == null) continue;
            sum += s.transform.position; n++;
        }
        if (n == 0) return false;
        _centre = sum / n;
        _haveCentre = true;
        return true;
    }

    // ---- chat announce ----

    private static void Send(string line, string why)
    {
        // Outside a room the line is dropped.
        if (!PhotonNetwork.InRoom) return;
        // ReceiverGroup.All includes the host itself. The payload order must match what the
        // handler for event 81 reads.
        PhotonNetwork.RaiseEvent(
            CHAT_EVENT,
            new object[] { PhotonNetwork.LocalPlayer.NickName, line, PhotonNetwork.LocalPlayer.UserId, false },
            new RaiseEventOptions { Receivers = ReceiverGroup.All },
            SendOptions.SendReliable);
    }

    private static string C(string hex, string s) => "<color=" + hex + ">" + s + "</color>";
    private static int _lastView = -1;
    private static float _lastAt = -100f;
}
