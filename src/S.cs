/*
 * Declares the option enums and the static class S, which binds every mod setting to a BepInEx
 * ConfigFile, one section (tab) per feature. Bind must run once before anything reads a field:
 * every ConfigEntry here stays null until then. The ChaosCfg objects exist from type
 * initialisation, but they only get their Enabled, Weight and AllowSimultaneous entries inside
 * Bind, through Head and Tail. Head and Tail reach the file through C, which Bind sets on its
 * first line. U turns a metre value from these settings into the game's units.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace WELDETEC
{
    /// <summary>
    /// BepInEx stores enum settings by member name, so renaming a member changes what an existing
    /// config file has to contain for that setting.
    /// </summary>
    enum TornadoTarget { Luggage, Player, Both }
    enum TargetMode { Random, Highest, Lowest }
    enum GhostType { Chaser, Stationary, Both }
    enum DynamiteStyle { Falling }
    enum Load { Green, Yellow, Red }

    // All settings, in one place.
    static class S
    {
        /// <summary>
        /// Master switch bound in the General section; each chaos tab and Auto Dethorn also have a
        /// key named Enabled, which don't clash because BepInEx pairs every key with its section.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Interval bounds are in seconds and both radii in metres, as their key names state; U
        /// converts metres for placement in game units.
        /// </summary>
        internal static ConfigEntry<float> IntervalMin, IntervalMax, SafeRadius, GroupRadius;
        internal static ConfigEntry<bool> SkipPassedOut;
        internal static ConfigEntry<int> PerRollMin, PerRollMax;

        /// <summary>
        /// One ChaosCfg per chaos tab, created when S is first used; Bind assigns their Enabled,
        /// Weight and AllowSimultaneous entries through Head and Tail.
        /// </summary>
        internal static ChaosCfg
            Dyn = new ChaosCfg(), Hot = new ChaosCfg(), Ban = new ChaosCfg(), Shr = new ChaosCfg(),
            Tor = new ChaosCfg(), Tum = new ChaosCfg(), Tik = new ChaosCfg(), Bal = new ChaosCfg(),
            Eq = new ChaosCfg(), Bri = new ChaosCfg(), Sm = new ChaosCfg(), Zom = new ChaosCfg(),
            Bou = new ChaosCfg(), Ant = new ChaosCfg(), Rop = new ChaosCfg(), Cha = new ChaosCfg(),
            Man = new ChaosCfg(), Gho = new ChaosCfg(), Bee = new ChaosCfg(),
            Tre = new ChaosCfg(), Swp = new ChaosCfg(), Ske = new ChaosCfg();

        internal static ConfigEntry<DynamiteStyle> DynStyle;
        /// <summary>
        /// Integer counts; each range comes from the Ri call at its binding in Bind, such as 1 to
        /// 20 for DynAmount and 0 to 100 for TreAllBuffs.
        /// </summary>
        internal static ConfigEntry<int> DynAmount, HotAmount, BanAmount, ShrAmount, TorAmount,
            TumAmount, TikAmount, BalAmount, BriAmount, ZomAmount, TreAllBuffs;
        /// <summary>
        /// Float settings, named by their tab prefix; the Ex group belongs to the Explosions tab
        /// and DtRate to Auto Dethorn, the two tabs that have no ChaosCfg.
        /// </summary>
        internal static ConfigEntry<float> DynMin, DynMax, DynHeight, HotMin, HotMax, BanMin, BanMax, BanHeight, BanLifetime, BanSlipPower,
            ShrMin, ShrMax, ShrHeight, ShrLifetime, TorMinDist, TorLifetime, TorSpeed, TorThrowPower,
            TumMin, TumMax, TumLifetime, TumSpeed, TumHitPower, TumBouncePower, SmThrowPower, BalPopTime, EqFallTime, EqShake,
            SkeMin, SkeMax, EqGustPower, ExDynamite, ExSpore, ExGeyser, ExEnergy, DtRate,
            ZomMin, ZomMax, ZomLifetime, BouPerScout, BouLifetime, AntPerScout, RopPerScout, RopLifetime,
            ChaPerScout, ChaMaxLen, ChaLifetime,
            ManPerScout, ManMin, ManMax, ManHeight, ManLifetime, GhoPerScout, BeePerScout, BeeLifetime;
        /// <summary>
        /// On/off settings; BanUnshackled and the Dt entries are read by Weather.Tick on every
        /// call, so a change to them takes effect on its next call.
        /// </summary>
        internal static ConfigEntry<bool> ShrScorpions, TorNice, TumBouncy, EqGust, SmSurprise, ExDastardly, DtEnabled, DtOnlyPassedOut,
            BanDastardly, BanUnshackled, TorThrowUp, SmVision, ZomAwake, ManScream,
            TreCureAll, TrePandora, TreEnergy, TreLollipop, TreMilk;
        internal static ConfigEntry<int> ShrScorpionChance;
        internal static ConfigEntry<TornadoTarget> TorTarget;
        internal static ConfigEntry<TargetMode> SmTarget;
        internal static ConfigEntry<GhostType> GhoType;

        /// <summary>
        /// Both helpers build a description with empty text and an AcceptableValueRange; BepInEx
        /// clamps the entry to that range, so a Weight of 12 in the file is read as 10 under Rf(0f,
        /// 10f).
        /// </summary>
        static ConfigDescription Rf(float min, float max) => new ConfigDescription("", new AcceptableValueRange<float>(min, max));
        static ConfigDescription Ri(int min, int max) => new ConfigDescription("", new AcceptableValueRange<int>(min, max));
        /// <summary>
        /// Set by Bind; Head and Tail take no ConfigFile and read this one, so calling them before
        /// Bind fails on a null C.
        /// </summary>
        static ConfigFile C;
        // every chaos gets Enabled + Weight at its tab's top, Allow Simultaneous at the
        // bottom, and its own settings between - so the same row is always in the same place
        static void Head(ChaosCfg c, string tab, bool on)
        {
            // The default comes from the caller: every tab passes true except Anti-Ropes, which
            // starts off.
            c.Enabled = C.Bind(tab, "Enabled", on);
            // Weight defaults to 1 within 0 to 10, so 0 is a valid stored value.
            c.Weight = C.Bind(tab, "Weight", 1f, Rf(0f, 10f));
        }
        /// <summary>
        /// Every call in Bind passes true, so every Allow Simultaneous entry defaults to true.
        /// </summary>
        static void Tail(ChaosCfg c, string tab, bool sim) => c.AllowSimultaneous = C.Bind(tab, "Allow Simultaneous", sim);

        /// <summary>
        /// Binds in this order: General, then each chaos tab, then Explosions and Auto Dethorn,
        /// which get no Head or Tail. BepInEx keeps a value already saved in the file under a bound
        /// key and uses the given default only when none is saved.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Has to come first: Head and Tail below read C.
            C = cfg;
            string g = "General";
            Enabled = C.Bind(g, "Enabled", true);
            IntervalMin = C.Bind(g, "Chaos Interval Min (s)", 20f, Rf(5f, 600f));
            IntervalMax = C.Bind(g, "Chaos Interval Max (s)", 40f, Rf(5f, 600f));
            SafeRadius = C.Bind(g, "Campfire Safe Radius (m)", 50f, Rf(0f, 200f));
            SkipPassedOut = C.Bind(g, "Skip Passed Out", true);
            GroupRadius = C.Bind(g, "Group Radius (m)", 25f, Rf(5f, 100f));
            PerRollMin = C.Bind(g, "Chaos per Roll Min", 1, Ri(1, 5));
            PerRollMax = C.Bind(g, "Chaos per Roll Max", 3, Ri(1, 5));

            // From here each section string also carries the Head and Tail keys of its ChaosCfg,
            // so renaming a tab moves all its keys to a new section, and values saved under the
            // old name are no longer read.
            string t = "Dynamite Rain";
            Head(Dyn, t, true);
            DynStyle = C.Bind(t, "Style", DynamiteStyle.Falling);
            DynAmount = C.Bind(t, "Amount per Scout", 5, Ri(1, 20));
            // Spread Min accepts 0 to 100 m and Spread Max 0 to 150 m; each range is applied to
            // its own entry only.
            DynMin = C.Bind(t, "Spread Min (m)", 0f, Rf(0f, 100f));
            DynMax = C.Bind(t, "Spread Max (m)", 3f, Rf(0f, 150f));
            DynHeight = C.Bind(t, "Spawn Height (m)", 32f, Rf(1f, 100f));
            Tail(Dyn, t, true);

            t = "Caldera Hotspot";
            Head(Hot, t, true);
            HotAmount = C.Bind(t, "Eruptions per Group", 2, Ri(1, 5));
            HotMin = C.Bind(t, "Spread Min (m)", 0f, Rf(0f, 100f));
            HotMax = C.Bind(t, "Spread Max (m)", 34f, Rf(0f, 150f));
            Tail(Hot, t, true);

            t = "Banana Rain";
            Head(Ban, t, true);
            BanAmount = C.Bind(t, "Amount per Scout", 40, Ri(1, 100));
            BanMin = C.Bind(t, "Spread Min (m)", 2f, Rf(0f, 100f));
            BanMax = C.Bind(t, "Spread Max (m)", 12f, Rf(0f, 150f));
            BanHeight = C.Bind(t, "Spawn Height (m)", 16f, Rf(1f, 100f));
            BanLifetime = C.Bind(t, "Lifetime (s)", 20f, Rf(5f, 300f));
            // Slip Power cannot go below 1; the range is 1 to 16.
            BanSlipPower = C.Bind(t, "Slip Power", 1f, Rf(1f, 16f));
            BanDastardly = C.Bind(t, "Dastardly", false);
            // Weather.Tick runs the Unshackled peel check every 0.1 s while this is true.
            BanUnshackled = C.Bind(t, "Unshackled", false);
            Tail(Ban, t, true);

            t = "Healing Shroom Rain";
            Head(Shr, t, true);
            ShrAmount = C.Bind(t, "Amount (total)", 8, Ri(1, 50));
            ShrMin = C.Bind(t, "Spread Min (m)", 0f, Rf(0f, 100f));
            ShrMax = C.Bind(t, "Spread Max (m)", 20f, Rf(0f, 150f));
            ShrHeight = C.Bind(t, "Spawn Height (m)", 3.2f, Rf(0.5f, 100f));
            ShrLifetime = C.Bind(t, "Lifetime (s)", 20f, Rf(5f, 300f));
            ShrScorpions = C.Bind(t, "Scorpions", true);
            ShrScorpionChance = C.Bind(t, "Scorpion Chance (%)", 50, Ri(0, 100));
            Tail(Shr, t, true);

            t = "Tornado";
            Head(Tor, t, true);
            TorAmount = C.Bind(t, "Amount (total)", 1, Ri(1, 5));
            TorMinDist = C.Bind(t, "Min Distance (m)", 30f, Rf(0f, 200f));
            TorLifetime = C.Bind(t, "Lifetime (s)", 20f, Rf(5f, 300f));
            TorTarget = C.Bind(t, "Target", TornadoTarget.Both);
            TorSpeed = C.Bind(t, "Speed", 1f, Rf(0.2f, 3f));
            TorNice = C.Bind(t, "Nice Tornados", false);
            // Throw Power may be 0, unlike Slip Power and Hit Power, whose ranges start at 1.
            TorThrowPower = C.Bind(t, "Throw Power", 1f, Rf(0f, 3f));
            TorThrowUp = C.Bind(t, "Throw Upwards", false);
            Tail(Tor, t, true);

            t = "Tumbleweed";
            Head(Tum, t, true);
            TumAmount = C.Bind(t, "Amount per Scout", 12, Ri(1, 40));
            TumMin = C.Bind(t, "Spread Min (m)", 30f, Rf(0f, 100f));
            TumMax = C.Bind(t, "Spread Max (m)", 45f, Rf(0f, 150f));
            TumLifetime = C.Bind(t, "Lifetime (s)", 20f, Rf(5f, 300f));
            TumSpeed = C.Bind(t, "Speed", 1f, Rf(0.1f, 5f));
            TumHitPower = C.Bind(t, "Hit Power", 1f, Rf(1f, 5f));
            TumBouncy = C.Bind(t, "Bouncy", false);
            TumBouncePower = C.Bind(t, "Bounce Power", 1f, Rf(0f, 5f));
            Tail(Tum, t, true);

            t = "Ticks";
            Head(Tik, t, true);
            TikAmount = C.Bind(t, "Ticks per Scout", 1, Ri(1, 10));
            Tail(Tik, t, true);

            t = "Balloons";
            Head(Bal, t, true);
            BalAmount = C.Bind(t, "Balloons per Scout", 12, Ri(1, 30));
            BalPopTime = C.Bind(t, "Pop Time (s)", 10f, Rf(1f, 60f));
            Tail(Bal, t, true);

            t = "Earthquake";
            Head(Eq, t, true);
            // Fall Time may be 0 s; Shake Strength runs up to 2000, with 400 as default.
            EqFallTime = C.Bind(t, "Fall Time (s)", 1f, Rf(0f, 5f));
            EqShake = C.Bind(t, "Shake Strength", 400f, Rf(0f, 2000f));
            EqGust = C.Bind(t, "Gust", false);
            EqGustPower = C.Bind(t, "Gust Power", 1f, Rf(0f, 5f));
            Tail(Eq, t, true);

            t = "Bridge Collapse";
            Head(Bri, t, true);
            BriAmount = C.Bind(t, "Amount", 1, Ri(1, 10));
            Tail(Bri, t, true);

            t = "Scoutmaster";
            Head(Sm, t, true);
            SmTarget = C.Bind(t, "Target", TargetMode.Random);
            SmThrowPower = C.Bind(t, "Throw Power", 0.7f, Rf(0f, 2f));
            SmVision = C.Bind(t, "Scoutmaster Vision", true);
            Tail(Sm, t, true);
            SmSurprise = C.Bind(t, "Kikis Surprise", false);

            t = "Zombies";
            Head(Zom, t, true);
            ZomAmount = C.Bind(t, "Zombies per Group", 2, Ri(1, 6));
            ZomMin = C.Bind(t, "Spread Min (m)", 3f, Rf(0f, 100f));
            ZomMax = C.Bind(t, "Spread Max (m)", 8f, Rf(0f, 150f));
            ZomLifetime = C.Bind(t, "Lifetime (s)", 25f, Rf(5f, 300f));
            ZomAwake = C.Bind(t, "Awake On Spawn", true);
            Tail(Zom, t, true);

            t = "Bounce Shrooms";
            Head(Bou, t, true);
            // Per-scout rates from here on are floats from 0.1 to 5, so fractional values such as
            // 0.5 are stored as given.
            BouPerScout = C.Bind(t, "Shrooms per Scout", 1f, Rf(0.1f, 5f));
            BouLifetime = C.Bind(t, "Lifetime (s)", 30f, Rf(5f, 300f));
            Tail(Bou, t, true);

            t = "Antigravity Fields";
            Head(Ant, t, true);
            AntPerScout = C.Bind(t, "Fields per Scout", 1f, Rf(0.1f, 5f));
            Tail(Ant, t, true);

            t = "Anti-Ropes";
            Head(Rop, t, false);
            // Narrower than the other per-scout floats: 0.5 to 2, with a 3 to 120 s lifetime.
            RopPerScout = C.Bind(t, "Ropes per Scout", 1f, Rf(0.5f, 2f));
            RopLifetime = C.Bind(t, "Lifetime (s)", 30f, Rf(3f, 120f));
            Tail(Rop, t, true);

            t = "Chains";
            Head(Cha, t, true);
            ChaPerScout = C.Bind(t, "Chains per Scout", 1f, Rf(0.1f, 5f));
            ChaMaxLen = C.Bind(t, "Max Length (m)", 95f, Rf(5f, 200f));
            ChaLifetime = C.Bind(t, "Lifetime (s)", 120f, Rf(5f, 600f));
            Tail(Cha, t, true);

            t = "Mandrake Rain";
            Head(Man, t, true);
            ManPerScout = C.Bind(t, "Mandrakes per Scout", 1f, Rf(0.1f, 5f));
            ManMin = C.Bind(t, "Spread Min (m)", 3f, Rf(0f, 100f));
            ManMax = C.Bind(t, "Spread Max (m)", 10f, Rf(0f, 150f));
            ManHeight = C.Bind(t, "Spawn Height (m)", 16f, Rf(1f, 100f));
            ManLifetime = C.Bind(t, "Lifetime (s)", 20f, Rf(5f, 300f));
            ManScream = C.Bind(t, "Scream Right Away", true);
            Tail(Man, t, true);

            t = "Ghosts";
            Head(Gho, t, true);
            GhoPerScout = C.Bind(t, "Ghosts per Scout", 1f, Rf(0.1f, 5f));
            GhoType = C.Bind(t, "Ghost Type", GhostType.Both);
            Tail(Gho, t, true);

            t = "Bees";
            Head(Bee, t, true);
            BeePerScout = C.Bind(t, "Swarms per Scout", 1f, Rf(0.1f, 5f));
            // Bee lifetime is 1 to 60 s with a 3 s default, far shorter than the other lifetimes.
            BeeLifetime = C.Bind(t, "Lifetime (s)", 3f, Rf(1f, 60f));
            Tail(Bee, t, true);

            t = "Treats";
            Head(Tre, t, true);
            TreCureAll = C.Bind(t, "Cure-All", true);
            TrePandora = C.Bind(t, "Pandoras Lunchbox", true);
            TreEnergy = C.Bind(t, "Energy Drink", true);
            TreLollipop = C.Bind(t, "Lollipop", true);
            TreMilk = C.Bind(t, "Milk", true);
            TreAllBuffs = C.Bind(t, "All Buffs At Once (%)", 6, Ri(0, 100));
            Tail(Tre, t, true);

            t = "Swap Places";
            Head(Swp, t, true);
            Tail(Swp, t, true);

            t = "Skeleton";
            Head(Ske, t, true);
            SkeMin = C.Bind(t, "Min Duration (s)", 30f, Rf(5f, 300f));
            SkeMax = C.Bind(t, "Max Duration (s)", 60f, Rf(5f, 300f));
            Tail(Ske, t, true);

            t = "Explosions";
            // Explosions has no Head or Tail, so it has no ChaosCfg and no Weight; each power
            // takes 1 to 5, with 1 as default.
            ExDynamite = C.Bind(t, "Dynamite Power", 1f, Rf(1f, 5f));
            ExSpore = C.Bind(t, "Spore Puff Power", 1f, Rf(1f, 5f));
            ExGeyser = C.Bind(t, "Geyser Power", 1f, Rf(1f, 5f));
            ExEnergy = C.Bind(t, "Energy Drink Power", 1f, Rf(1f, 5f));
            ExDastardly = C.Bind(t, "Dastardly", false);

            t = "Auto Dethorn";
            // Its own Enabled key, separate from General; Weather.Tick reads it together with
            // DtRate.
            DtEnabled = C.Bind(t, "Enabled", false);
            DtOnlyPassedOut = C.Bind(t, "Only While Passed Out", false);
            // 0.2 s is also the floor Weather.Tick applies when it schedules the next pass.
            DtRate = C.Bind(t, "Dethorn Rate (s)", 1f, Rf(0.2f, 10f));
        }

        // placements are in metres; the game measures in its own "units", which only equal a
        // metre when unitsToMeters is 1
        internal static float U(float meters)
        {
            // U(30) with unitsToMeters 1.5 returns 20; a value of 0 or below returns the metres
            // unchanged instead of dividing by it.
            float per = CharacterStats.unitsToMeters;
            return per > 0 ? meters / per : meters;
        }
    }
}
