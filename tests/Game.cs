/*
 * A shared test fixture that loads the plug-in once. Before loading, it routes all console output
 * into one growing buffer and writes a config file with out-of-range values, then records the load
 * log and the config file as the plug-in left it. Tests reset between cases with Scene, which
 * despawns every chaos and restores each setting to its default before building a new scene. They
 * read output by taking a Mark and calling Since. The buffer, the scene counter and the plug-in
 * state are static and shared, so the collection must never run in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WELDETEC.Tests
{
    /// <summary>
    /// Binds Game as the fixture of the "game" collection, so xUnit builds it once and hands the
    /// same instance to every test class tagged with that name.
    /// </summary>
    [CollectionDefinition("game", DisableParallelization = true)]
    public class GameCollection : ICollectionFixture<Game> { }

    // The plug-in keeps static state and patches the game once, so it is loaded once per run, as
    // the loader would; every test then gets a fresh run scene and the default settings.
    public class Game
    {
        public const string CfgPath = "BepInEx/config/" + Plugin.GUID + ".cfg";
        /// <summary>
        /// Never cleared, so an offset taken by Mark stays valid for the whole run; Since slices
        /// from that offset to the current end.
        /// </summary>
        private static readonly StringBuilder _out = new StringBuilder();
        /// <summary>
        /// Numbers each built scene, so every call to Scene gets a distinct name: "Run 1", then
        /// "Run 2", and so on.
        /// </summary>
        private static int _scenes;
        public string LoadLog { get; }
        public string FirstCfg { get; }

        public Game()
        {
            // Must come before LoadPlugin, otherwise the load summary checked by LoadTests would
            // never reach _out or LoadLog.
            Console.SetOut(new StringWriter(_out));
            // A user's edit outside the range, read back at load.
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
            // Written before loading so the plug-in reads these values at startup; LoadTests
            // expects both to come back as 5.
            File.WriteAllText(CfgPath, "[General]\nChaos Interval Min (s) = 1\nChaos per Roll Max = 9\n");
            Example.Host.JoinRoom();
            Example.Host.LoadPlugin();
            LoadLog = _out.ToString();
            // Read after loading, so it holds the clamped values and every section the plug-in
            // wrote, not the two lines written above.
            FirstCfg = File.ReadAllText(CfgPath);
        }

        /// <summary>
        /// Reads the plug-in's private _chaos list through Harmony's Traverse; every lookup by name
        /// goes through this list.
        /// </summary>
        internal static List<Chaos> All => Traverse.Create(Plugin.Instance).Field<List<Chaos>>("_chaos").Value;
        /// <summary>
        /// Single throws when no chaos or more than one has the name, so a misspelt name fails the
        /// test instead of acting on nothing.
        /// </summary>
        internal static Chaos Get(string name) => All.Single(c => c.Name == name);
        /// <summary>
        /// Matches on the Unity object name; like Get, it throws unless exactly one character has
        /// that name.
        /// </summary>
        public static Character Scout(string name) => Character.AllCharacters.Single(c => c.name == name);
        public static Character Host => Scout("Host");
        public static Character Sam => Scout("Sam");
        public static Character Alex => Scout("Alex");

        // Fresh scene, default settings, the plug-in past its first frame in it.
        public static MapHandler Scene()
        {
            // Despawning first keeps anything a previous test started from running on into the new
            // scene.
            foreach (Chaos c in All) c.Despawn();
            // Only static non-public fields of S are visited. A plain config entry gets its
            // default back, and a ChaosCfg gets its Enabled, Weight and AllowSimultaneous entries
            // reset. Fields of any other type are left as they are.
            foreach (var f in typeof(S).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
            {
                if (f.GetValue(null) is ConfigEntryBase e) e.BoxedValue = e.DefaultValue;
                if (f.GetValue(null) is ChaosCfg c) foreach (ConfigEntryBase x in new ConfigEntryBase[] { c.Enabled, c.Weight, c.AllowSimultaneous }) x.BoxedValue = x.DefaultValue;
            }
            // Pre-increment, so the first scene is named "Run 1".
            MapHandler map = Example.Host.BuildScene("Run " + ++_scenes);
            Loop.Frame();
            Loop.Frame();
            return map;
        }

        /// <summary>
        /// A mark is just the buffer length at that moment. Count splits on '\n', so a line that
        /// contains the part twice still counts once.
        /// </summary>
        public static int Mark() => _out.Length;
        public static string Since(int mark) => _out.ToString(mark, _out.Length - mark);
        public static int Count(string log, string part) => log.Split('\n').Count(l => l.Contains(part));

        // Only these chaos may start.
        public static void Only(params string[] names)
        {
            // Every chaos is assigned, so any name not listed is switched off; calling Only with
            // no names disables them all.
            foreach (Chaos c in All) c.Cfg.Enabled.Value = names.Contains(c.Name);
        }

        public static bool Start(string name)
        {
            bool ok = Get(name).Start(out string why);
            // The refusal reason from Start is put into the failure message, so a failed start
            // explains itself.
            Assert.True(ok, name + " did not start: " + why);
            return ok;
        }

        public static string StartRefused(string name)
        {
            // The opposite of Start: it asserts the refusal and hands the reason back for the
            // caller to check.
            Assert.False(Get(name).Start(out string why));
            return why;
        }

        // Runs frames until the chaos is over, at most the given seconds.
        internal static void RunUntilOver(Chaos c, float maxSeconds)
        {
            // Each frame adds 1/60 s to t, so a limit of 30 s allows at most 1800 frames. The loop
            // stops early as soon as the chaos reports it is no longer running.
            for (float t = 0f; c.IsRunning && t < maxSeconds; t += 1f / 60f) Loop.Frame();
            Assert.False(c.IsRunning, c.Name + " still running after " + maxSeconds + " s");
        }
    }

    [Collection("game")]
    public class LoadTests
    {
        private readonly Game _game;
        public LoadTests(Game game) { _game = game; }

        [Fact]
        public void LoadingWritesEveryTabAndLogsAllHooksPresent()
        {
            Assert.Contains("loaded - 14 of 14 hooks ok, 16 of 16 game members ok | host-only | 22 chaos | ", _game.LoadLog);
            Assert.DoesNotContain("MISSING", _game.LoadLog);
            string[] tabs = { "General", "Dynamite Rain", "Caldera Hotspot", "Banana Rain", "Healing Shroom Rain", "Tornado", "Tumbleweed",
                "Ticks", "Balloons", "Earthquake", "Bridge Collapse", "Scoutmaster", "Zombies", "Bounce Shrooms", "Antigravity Fields",
                "Anti-Ropes", "Chains", "Mandrake Rain", "Ghosts", "Bees", "Treats", "Swap Places", "Skeleton", "Explosions", "Auto Dethorn" };
            foreach (string tab in tabs) Assert.Contains("[" + tab + "]", _game.FirstCfg);
            // Counts lines containing "[" in the whole file, so any extra section, or any other
            // line holding a bracket, breaks the equality.
            Assert.Equal(tabs.Length, Game.Count(_game.FirstCfg, "["));
        }

        [Fact]
        public void AValueEditedOutsideItsRangeIsClampedAtLoad()
        {
            // The values written before load were 1 for the minimum and 9 for the maximum; both
            // are read back as 5, one raised and one lowered into range.
            Assert.Contains("Chaos Interval Min (s) = 5\n", _game.FirstCfg);
            Assert.Contains("Chaos per Roll Max = 5\n", _game.FirstCfg);
        }
    }
}
