/*
 * Runs a host-side scheduler that starts random chaos events, and sets up the shared systems those
 * events use. Awake registers each event with its config and load color, applies the Harmony
 * patches, and logs how many hooks and game members resolved. Update runs every frame on every
 * machine to track the scene and tick the shared systems, but only the master client ticks events
 * and rolls new ones. A scene change clears per-scene state and holds rolls for LOAD_HOLD seconds,
 * and a later segment change extends that hold. Roll draws weighted events, asking StartRed for a
 * red one first when three or more are wanted, and each step runs through Safe so one failing
 * event cannot stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace WELDETEC
{
    [BepInPlugin("kikischaoshell.peak.weldetec", "Kikis Chaos Hell", "1.19.1")]
    [BepInDependency("com.borealityy.peaktextchat", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "kikischaoshell.peak.weldetec";
        public const string NAME = "Kikis Chaos Hell";
        public const string VERSION = "1.19.1";
        private const string BUILD = "public";
        internal static Plugin Instance;
        internal static ManualLogSource L;
        /// <summary>
        /// Recomputed at the start of every Update: true only while in a Photon room as master
        /// client, and false if that check throws.
        /// </summary>
        internal static bool Host;
        private readonly List<Chaos> _chaos = new List<Chaos>();
        private Harmony _harmony;
        private string _scene = "";
        /// <summary>
        /// Time.time before which no roll happens; set on every scene change and pushed later on
        /// each segment change after the first.
        /// </summary>
        private float _holdUntil;
        /// <summary>
        /// -99 means no segment has been seen yet in this scene, which lets CheckSegment tell the
        /// first segment apart from a real change.
        /// </summary>
        private int _segment = -99;
        private float _nextRollAt;
        /// <summary>
        /// Count a roll wanted when it held back for a red event; zero means no roll is waiting.
        /// _pendingSince records when that wait began.
        /// </summary>
        private int _pendingWant;
        private float _pendingSince;
        private const float RED_WAIT_MAX = 90f;
        /// <summary>
        /// False until the first frame after a hold ends, when the first roll time is drawn;
        /// cleared on scene change and whenever the game is not running.
        /// </summary>
        private bool _ready;
        private const float LOAD_HOLD = 12f;

        /// <summary>
        /// Last warning time per Safe location name, used to throttle repeated warnings; entries
        /// are never removed.
        /// </summary>
        private static readonly Dictionary<string, float> _errAt = new Dictionary<string, float>();

        private void Awake()
        {
            // Set before anything else so Warn, Log and other static users have a logger and
            // instance from the start.
            Instance = this;
            L = Logger;
            S.Bind(Config);
            // The order of these calls is the order of _chaos, which sets the tick order and which
            // event a weighted draw falls back to (the last one).
            Add("Dynamite Rain", S.Dyn, new DynamiteRain(), Load.Red);
            Add("Caldera Hotspot", S.Hot, new CalderaHotspot(), Load.Green);
            Add("Banana Rain", S.Ban, new BananaRain(), Load.Red);
            Add("Healing Shroom Rain", S.Shr, new ShroomRain(), Load.Red);
            Add("Tornado", S.Tor, new TornadoChaos(), Load.Yellow);
            Add("Tumbleweed", S.Tum, new TumbleweedChaos(), Load.Red);
            Add("Ticks", S.Tik, new TicksChaos(), Load.Yellow);
            Add("Balloons", S.Bal, new BalloonsChaos(), Load.Yellow);
            Add("Earthquake", S.Eq, new Earthquake(), Load.Green);
            Add("Bridge Collapse", S.Bri, new BridgeCollapse(), Load.Green);
            Add("Scoutmaster", S.Sm, new ScoutmasterChaos(), Load.Yellow);
            Add("Zombies", S.Zom, new ZombiesChaos(), Load.Yellow);
            Add("Bounce Shrooms", S.Bou, new BounceShrooms(), Load.Yellow);
            Add("Antigravity Fields", S.Ant, new AntigravityFields(), Load.Yellow);
            Add("Anti-Ropes", S.Rop, new AntiRopes(), Load.Red);
            Add("Chains", S.Cha, new Chains(), Load.Yellow);
            Add("Mandrake Rain", S.Man, new MandrakeRain(), Load.Yellow);
            Add("Ghosts", S.Gho, new Ghosts(), Load.Yellow);
            Add("Bees", S.Bee, new Bees(), Load.Yellow);
            Add("Treats", S.Tre, new Treats(), Load.Green);
            Add("Swap Places", S.Swp, new SwapPlaces(), Load.Green);
            Add("Skeleton", S.Ske, new Skeleton(), Load.Green);

            _harmony = new Harmony(GUID);
            Patches.Apply(_harmony);
            // Reading R.Total runs R's static initializers first, so Total and Missing are
            // complete by the time they are logged.
            int total = R.Total;
            int good = total - R.Missing.Count;
            Logger.LogInfo("[WELDETEC] " + NAME + " " + VERSION + " (" + BUILD + ") loaded - " + Patches.Ok + " of " + Patches.Total + " hooks ok, " + good + " of " + total + " game members ok | host-only | " + _chaos.Count + " chaos | " + PeakZone.Status());
            if (Patches.Missing.Count > 0)
                Logger.LogWarning("[WELDETEC] HOOK MISSING: " + string.Join(", ", Patches.Missing.ToArray()));
            if (R.Missing.Count > 0)
                Logger.LogWarning("[WELDETEC] GAME MEMBER MISSING: " + string.Join(", ", R.Missing.ToArray()));
        }

        /// <summary>
        /// Fills the three things the scheduler reads: Name for logs and Safe keys, Cfg for
        /// enabled, weight and overlap, and Color for the red rule.
        /// </summary>
        private void Add(string name, ChaosCfg cfg, Chaos c, Load color)
        {
            c.Name = name;
            c.Cfg = cfg;
            c.Color = color;
            _chaos.Add(c);
        }

        /// <summary>
        /// Calls to Log are removed entirely unless WELDETEC_PRIVATE is defined, so their argument
        /// strings are not even built.
        /// </summary>
        [System.Diagnostics.Conditional("WELDETEC_PRIVATE")]
        internal static void Log(string msg) { if (L != null) L.LogInfo("[WELDETEC] " + msg); }
        internal static void Warn(string msg) { if (L != null) L.LogWarning("[WELDETEC] " + msg); }

        /// <summary>
        /// Strips anything in angle brackets from the owner's nickname, so "&lt;b&gt;abc&lt;/b&gt;"
        /// becomes "abc"; returns "?" when the name is empty or any lookup on the way throws.
        /// </summary>
        internal static string Who(Character c)
        {
            try
            {
                string n = c.photonView.Owner.NickName;
                return string.IsNullOrEmpty(n) ? "?" : Regex.Replace(n, "<[^>]*>", "");
            }
            catch { return "?"; }
        }

        // Run a step so one failure can NOT kill the mod: the error is caught, logged at most once every
        // 10 seconds per location (with the first few frames so it is findable in the log), and the rest keeps working.
        internal static void Safe(string where, Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                float when;
                // Logs when there is no earlier entry or the last one is over 10 s old: a throw at
                // 5 s logs, one at 11 s is silent, one at 16 s logs again.
                if (!_errAt.TryGetValue(where, out when) || Time.time - when > 10f)
                {
                    _errAt[where] = Time.time;
                    Warn(where + " threw " + e.GetType().Name + ": " + e.Message + " @ " + Top(e));
                }
            }
        }

        // The first few frames of a stack trace - enough to find the throw without filling the log.
        internal static string Top(Exception e)
        {
            string s = e == null ? null : e.StackTrace;
            if (string.IsNullOrEmpty(s)) return "?";
            var lines = new List<string>();
            // Each raw line such as "at Foo.Bar () [0x0001a] in <...>" is trimmed (which also
            // drops a trailing '\r'), loses its "at " prefix and is cut at " [0x" or " (at ",
            // leaving "Foo.Bar ()".
            foreach (string raw in s.Split('\n'))
            {
                string t = raw.Trim();
                if (t.StartsWith("at ")) t = t.Substring(3);
                int paren = t.IndexOf(" [0x");
                if (paren > 0) t = t.Substring(0, paren);
                int file = t.IndexOf(" (at ");
                if (file > 0) t = t.Substring(0, file);
                if (t.Length == 0) continue;
                lines.Add(t);
                if (lines.Count == 3) break;
            }
            // At most three frames, joined innermost first, e.g. "A.B () < C.D ()"; a null
            // exception or empty trace gives "?".
            return string.Join(" < ", lines.ToArray());
        }

        private void Update()
        {
            try { Host = PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient; }
            catch { Host = false; }

            string scene = SceneManager.GetActiveScene().name;
            if (scene != _scene)
            {
                PeakZone.SceneChanged(scene);
                _scene = scene;
                Spawns.Reset();
                Forces.ResetStatus();
                Patches.Peels.Clear();
                TornadoChaos.Ours.Clear();
                Patches._lastPick.Clear();
                // Back to -99 so the first CheckSegment in the new scene is treated as the first
                // and does not extend the load hold.
                _segment = -99;
                _ready = false;
                _nextRollAt = 0f;
                // No roll for LOAD_HOLD seconds after a scene change, so events do not start while
                // the level is still coming up.
                _holdUntil = Time.time + LOAD_HOLD;
            }
            // A throw is a delayed thing parked on this machine, so it runs on every machine.
            Spawns.Tick(Host);
            Safe("peak safezone", PeakZone.Tick);
            Safe("debugger", delegate { Dbg.Tick(); });
            // Every other machine stops here; event ticks and rolls are host-only.
            if (!Host) return;
            bool running = InGame();
            if (running)
            {
                Safe("selftest", delegate { Dbg.SelfTest(); });
                Safe("caches", CheckSegment);
            }
            // Leaving play clears _ready, so a fresh interval is drawn once the game runs again.
            if (!running) { _ready = false; return; }
            // Ticks run even when the mod is switched off below, so events already running can
            // keep going and end.
            foreach (Chaos c in _chaos)
                Safe("tick " + c.Name, delegate { c.Tick(); });
            Safe("weather", Weather.Tick);
            if (!S.Enabled.Value) return;
            if (Time.time < _holdUntil) return;
            if (!_ready)
            {
                _ready = true;
                _nextRollAt = Time.time + NextInterval();
            }
            if (Time.time >= _nextRollAt)
            {
                // A roll that started nothing retries in 1 s rather than waiting a full interval.
                if (Roll()) _nextRollAt = Time.time + NextInterval();
                else _nextRollAt = Time.time + 1f;
            }
        }

        private bool InGame()
        {
            // The menu scenes and an empty name never count as in game.
            if (_scene == "Title" || _scene == "Airport" || _scene == "Pretitle" || _scene.Length == 0) return false;
            try
            {
                MapHandler map = Singleton<MapHandler>.Instance;
                if (map == null || Character.localCharacter == null) return false;
                // When the field could not be resolved, MapReady is null and the readiness check
                // is skipped.
                if (R.MapReady != null && !R.MapReady(map)) return false;
                return true;
            }
            catch { return false; }
        }

        private void CheckSegment()
        {
            int seg = (int)Singleton<MapHandler>.Instance.GetCurrentSegment();
            if (seg == _segment) return;
            bool first = _segment == -99;
            _segment = seg;
            Scouts.RefreshCaches(seg);
            foreach (Chaos c in _chaos)
            {
                CalderaHotspot h = c as CalderaHotspot;
                if (h != null) h.ResetCache();
            }
            // Only a real segment change extends the hold; Mathf.Max keeps a longer hold that is
            // already pending.
            if (!first) _holdUntil = Mathf.Max(_holdUntil, Time.time + LOAD_HOLD);
        }

        private float NextInterval()
        {
            float lo = S.IntervalMin.Value, hi = S.IntervalMax.Value;
            // Bounds set the wrong way round are swapped: min 300 and max 120 draw from 120 to
            // 300.
            if (hi < lo) { float t = lo; lo = hi; hi = t; }
            return UnityEngine.Random.Range(lo, hi);
        }

        // Could a chaos with this setting start while these are still running? It only does when both sides
        // allow overlap.
        internal static bool Fits(Chaos cand, List<Chaos> active)
        {
            // With nothing running, anything fits; otherwise the candidate and every running event
            // must allow overlap.
            if (active.Count == 0) return true;
            if (!cand.Cfg.AllowSimultaneous.Value) return false;
            foreach (Chaos c in active) if (!c.Cfg.AllowSimultaneous.Value) return false;
            return true;
        }

        // Start the next red chaos when one exists and it fits. A red one that is still running is not started again,
        // so it waits its turn. wait comes back true when one would start if the running one finished, so the roll
        // holds back instead of starting something lesser right away.
        private Chaos StartRed(List<Chaos> active, List<string> skipped, out bool wait)
        {
            wait = false;
            List<Chaos> red = new List<Chaos>();
            foreach (Chaos c in _chaos)
            {
                if (c.Color != Load.Red || !c.Cfg.Enabled.Value || c.Cfg.Weight.Value <= 0f) continue;
                // A red event that is already running blocks the red slot, so wait asks the roll
                // to hold for it.
                if (c.IsRunning || active.Contains(c)) { wait = true; skipped.Add(c.Name + " still running (red)"); continue; }
                string missing;
                if (!c.CanStart(out missing)) { skipped.Add(c.Name + ": " + missing); continue; }
                if (!Fits(c, active)) { wait = true; skipped.Add(c.Name + " waits (Allow Simultaneous off)"); continue; }
                red.Add(c);
            }
            // Once any red candidate is ready, nothing needs waiting for.
            if (red.Count > 0) wait = false;
            while (red.Count > 0)
            {
                float total = 0f;
                foreach (Chaos x in red) total += x.Cfg.Weight.Value;
                // Weighted draw: with weights 2, 1, 1 the total is 4; a pick of 2.5 goes 0.5 after
                // the first and -0.5 after the second, so the second wins. Defaulting to the last
                // entry covers rounding that leaves pick just above zero.
                float pick = UnityEngine.Random.Range(0f, total);
                Chaos chosen = red[red.Count - 1];
                foreach (Chaos x in red)
                {
                    pick -= x.Cfg.Weight.Value;
                    if (pick <= 0f) { chosen = x; break; }
                }
                string why = null; bool ok = false;
                // A throw inside Start leaves ok false and why null, reported below as "threw".
                Safe("start " + chosen.Name, delegate { ok = chosen.Start(out why); });
                if (ok) return chosen;
                skipped.Add(chosen.Name + " rolled but: " + (why ?? "threw, see warning"));
                // A failed event is dropped so the next draw is among the rest; null comes back
                // when none start.
                red.Remove(chosen);
            }
            return null;
        }

        // Pick a number of weighted chaos at random, skipping anything that cannot run here or is switched off.
        // A roll of three or more needs a red one first.
        private bool Roll()
        {
            // Nothing new starts while a running one does not allow overlap.
            List<Chaos> active = _chaos.FindAll(delegate (Chaos c) { return c.IsRunning; });
            // Returning false makes Update retry in 1 s until the blocking event ends.
            foreach (Chaos c in active) if (!c.Cfg.AllowSimultaneous.Value) return false;

            // Random.Range on ints excludes its upper bound, hence max + 1: settings 1 and 3 give
            // 1, 2 or 3. min is at least 1 and max at least min.
            int min = Mathf.Max(1, S.PerRollMin.Value);
            int max = Mathf.Max(min, S.PerRollMax.Value);
            // A roll held back for a red one keeps the count it wanted.
            int want = _pendingWant > 0 ? _pendingWant : UnityEngine.Random.Range(min, max + 1);

            List<string> skipped = new List<string>();

            List<string> names = new List<string>();
            if (want >= 3)
            {
                bool wait;
                Chaos red = StartRed(active, skipped, out wait);
                // One is on its way, so hold the roll until it is clear, for at most RED_WAIT_MAX.
                if (red == null && wait && _pendingWant == 0 || red == null && wait && Time.time - _pendingSince < RED_WAIT_MAX)
                {
                    // _pendingSince is set only on the first hold, so the 90 s counts from then,
                    // not from each retry.
                    if (_pendingWant == 0) { _pendingWant = want; _pendingSince = Time.time; }
                    return false;
                }

                bool starved = red == null && wait;
                if (starved)
                    Log("red chaos was still starting after " + RED_WAIT_MAX.ToString("0") + "s - rolling the rest of this hell without it");
                if (red != null) { active.Add(red); names.Add(red.Name + " (red, required)"); }
            }
            // Cleared whether or not a red started, so the next roll draws a fresh count.
            _pendingWant = 0;

            // The eligible list is rebuilt on every pass because active grows and Fits depends on
            // it.
            while (names.Count < want)
            {
                skipped.Clear();
                List<Chaos> eligible = new List<Chaos>();
                foreach (Chaos c in _chaos)
                {
                    if (!c.Cfg.Enabled.Value) { skipped.Add(c.Name + " off"); continue; }
                    if (c.Cfg.Weight.Value <= 0f) { skipped.Add(c.Name + " weight 0"); continue; }
                    if (c.IsRunning || active.Contains(c)) { skipped.Add(c.Name + " running"); continue; }
                    if (!Fits(c, active)) { skipped.Add(c.Name + " does not fit (Allow Simultaneous off)"); continue; }
                    string missing;
                    if (!c.CanStart(out missing)) { skipped.Add(c.Name + ": " + missing); continue; }
                    eligible.Add(c);
                }

                Chaos winner = null;
                while (eligible.Count > 0 && winner == null)
                {
                    float total = 0f;
                    foreach (Chaos c in eligible) total += c.Cfg.Weight.Value;
                    float pick = UnityEngine.Random.Range(0f, total);
                    Chaos chosen = eligible[eligible.Count - 1];
                    foreach (Chaos c in eligible)
                    {
                        pick -= c.Cfg.Weight.Value;
                        if (pick <= 0f) { chosen = c; break; }
                    }
                    string why = null; bool ok = false;
                    Safe("start " + chosen.Name, delegate { ok = chosen.Start(out why); });
                    if (!ok)
                    {
                        // Normally that is a chaos with nothing to do (no scoutmaster, wrong map, no
                        // target). If it threw instead, its own warning is the real record.
                        skipped.Add(chosen.Name + " rolled but: " + (why ?? "threw, see warning") + (why == "no target" ? " (" + Scouts.ExplainTargets(false) + ")" : ""));
                        eligible.Remove(chosen); continue;
                    }
                    winner = chosen;
                }
                // Stops early when no event can start, leaving fewer than wanted.
                if (winner == null) break;
                active.Add(winner);
                names.Add(winner.Name + " (" + winner.Color.ToString().ToLower() + ")");
            }
            // True if anything started, including a lone red one, so Update draws a full interval
            // next.
            return names.Count > 0;
        }
    }
}
