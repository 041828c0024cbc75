/*
 * Binds the mod's fishing and display options from a BepInEx config file and turns the fishing
 * ones into a FishingRules value. Bind must run first. It creates the ServerSync object, then
 * binds each fishing entry and passes it through Sync so the server's value applies. The three
 * Display entries are bound without Sync and stay each player's own. Until Bind has run every
 * entry field is null, so Rules falls back to FishingRules.Default and the display flags fall back
 * to their own defaults: FloatWisp and SeatedMotions on, CastHints off. The ForTest toggles write
 * straight into the bound entries and hand back the previous value so a test can put it back.
 */
using BepInEx.Configuration;

namespace Rodnarok
{
    /// <summary>
    /// The rules of the fishing, kept in one config file the server distributes.
    /// <para>
    /// IsLocked holds the server's entries against changes on the client.
    /// </para>
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Section shared by every synced rule entry; the display entries are bound under
        /// "Display", so the two groups sit apart in the file.
        /// </summary>
        private const string Section = "Fishing";

        /// <summary>
        /// Assigned in Bind before the first Sync call; Sync dereferences it, so registering an
        /// entry earlier would throw a NullReferenceException.
        /// </summary>
        private static ServerSync.ConfigSync _sync;

        /// <summary>
        /// Float rule entries; Rules reads each one and hands it to FishingRules.With under the
        /// matching parameter, and each carries an AcceptableValueRange from its description.
        /// </summary>
        private static ConfigEntry<float> _waitMin, _waitMax, _hookWindow, _stallStamina,
            _calmReach, _calmKeep, _snapSeconds, _easeSeconds, _runSpeed;
        /// <summary>
        /// Boolean rule entries; every one is passed through Sync in Bind, so the server's values
        /// govern them.
        /// </summary>
        private static ConfigEntry<bool> _schools, _bumps, _tension, _pullBySpeed, _biomeFishOnBait,
            _callWorldFish, _wary, _baitLost;
        /// <summary>
        /// Display entries, bound without Sync so each player's own file decides them; the getters
        /// treat a null field as not yet bound and return the default.
        /// </summary>
        private static ConfigEntry<bool> _castHints, _seatedMotions, _floatWisp;

        /// <summary>Whether the wisp of a worn Wisplight guards the float; on unless the config turns it off.</summary>
        public static bool FloatWisp => _floatWisp == null || _floatWisp.Value;

        /// <summary>A test's toggle: returns what the value was, while the entry is bound.</summary>
        [ForTest] public static bool FloatWispForTest(bool on)
        {
            // Read before the write so the caller gets the old value to restore later. If the
            // entry is unbound the write is skipped and the getter's default (true) comes back, so
            // restoring with it changes nothing.
            bool was = FloatWisp;
            if (_floatWisp != null) _floatWisp.Value = on;
            return was;
        }

        /// <summary>Whether a seated player with a rod shows the game's motions on the arms and head; on unless the config turns it off.</summary>
        public static bool SeatedMotions => _seatedMotions == null || _seatedMotions.Value;

        /// <summary>A test's toggle: returns what the value was, while the entry is bound.</summary>
        [ForTest] public static bool SeatedMotionsForTest(bool on)
        {
            // Same pattern as FloatWispForTest: the previous value is returned, and nothing is
            // written while the entry is unbound.
            bool was = SeatedMotions;
            if (_seatedMotions != null) _seatedMotions.Value = on;
            return was;
        }

        /// <summary>Whether each cast shows the line naming the fish that can come to the water; off unless the config turns it on.</summary>
        public static bool CastHints => _castHints != null && _castHints.Value;

        /// <summary>The rules in force; the defaults until Bind has run.</summary>
        public static FishingRules Rules
        {
            get
            {
                // Bind assigns _waitMin first of the rule entries; this check takes a non-null
                // _waitMin as the sign that the rest are bound too.
                if (_waitMin == null) return FishingRules.Default;
                // Builds a new FishingRules on every read, starting from Default and overriding
                // each synced value. A change the server pushes therefore shows on the next read
                // with no caching, and any field of FishingRules not named here keeps its default.
                return FishingRules.Default.With(hookWindow: _hookWindow.Value,
                    waitMin: _waitMin.Value, waitMax: _waitMax.Value,
                    stallStaminaPerSecond: _stallStamina.Value,
                    calmReach: _calmReach.Value, calmKeep: _calmKeep.Value,
                    snapSeconds: _snapSeconds.Value, easeSeconds: _easeSeconds.Value,
                    runSpeed: _runSpeed.Value,
                    schools: _schools.Value, bumps: _bumps.Value,
                    callWorldFish: _callWorldFish.Value, wary: _wary.Value,
                    tension: _tension.Value, baitLost: _baitLost.Value,
                    pullBySpeed: _pullBySpeed.Value, biomeFishOnBait: _biomeFishOnBait.Value);
            }
        }

        /// <summary>Read and bind the config, before the Configuration manager scans these entries.</summary>
        public static void Bind(ConfigFile config)
        {
            // The bound defaults are taken from FishingRules.Default, so a fresh config file
            // starts with the same values Rules returns before Bind.
            var d = FishingRules.Default;
            // ModRequired and IsLocked are ServerSync's switches for requiring the mod on
            // connecting clients and for holding the server's values against edits on the client.
            _sync = new ServerSync.ConfigSync("fennovex.Rodnarok")
                { DisplayName = "Rodnarök", CurrentVersion = "0.2.0",
                  ModRequired = true, IsLocked = true };

            // Each config.Bind returns the entry, reading the saved value from the file if there
            // is one; Sync then registers it and hands it back for the field.
            _waitMin = Sync(config.Bind(Section, "WaitMin", d.WaitMin,
                new ConfigDescription("Shortest time, in seconds, a school takes to swim in from out of" +
                    " sight after the float lands. A long way in takes as long as its fish need to stay together.",
                    new AcceptableValueRange<float>(0f, 300f))));
            // Bound with the same 0 to 300 second range as WaitMin.
            _waitMax = Sync(config.Bind(Section, "WaitMax", d.WaitMax,
                new ConfigDescription("Longest time, in seconds, a school takes to swim in from out of" +
                    " sight after the float lands, unless a long way in needs longer.",
                    new AcceptableValueRange<float>(0f, 300f))));
            // The floor of 0.5 s matches the game's own half second, so the window can be widened
            // but not made shorter than the game's.
            _hookWindow = Sync(config.Bind(Section, "HookWindow", d.HookWindow,
                new ConfigDescription("Seconds after a bite during which holding the line hooks the fish."
                    + " The game gives half a second.", new AcceptableValueRange<float>(0.5f, 5f))));
            _stallStamina = Sync(config.Bind(Section, "StallStamina", d.StallStaminaPerSecond,
                new ConfigDescription("Stamina a second for holding the line while a hooked fish struggles,"
                    + " before Fishing skill lowers it. The line gains nothing meanwhile.",
                    new AcceptableValueRange<float>(0f, 20f))));
            // Range 0 to 128 m, which is two of the 64 m water tiles the description names.
            _calmReach = Sync(config.Bind(Section, "CalmReach", d.CalmReach,
                new ConfigDescription("How far an item stand calming the waters with a Serpent trophy reaches,"
                    + " in metres. Waves are calmed by the corners of the game's 64 m water tiles, so the"
                    + " calm water fades out over a tile. Below 46 m a stand in the middle of a tile may"
                    + " reach no corner and calm nothing.",
                    new AcceptableValueRange<float>(0f, 128f))));
            // A share in 0 to 1, where 0 flattens the water and 1 leaves the waves as they are.
            _calmKeep = Sync(config.Bind(Section, "CalmKeep", d.CalmKeep,
                new ConfigDescription("The share of the waves left where a calming item stand reaches:"
                    + " 0 is flat water, 1 leaves the waves as they are.", new AcceptableValueRange<float>(0f, 1f))));
            // Plain-string descriptions like this one carry no AcceptableValueRange, which boolean
            // entries do not need.
            _schools = Sync(config.Bind(Section, "Schools", d.Schools,
                "Whether the bait draws a school of its fish, as many as the world spawns"
                + " together, of which one takes the bait. Off, a single fish comes."));
            _bumps = Sync(config.Bind(Section, "Bumps", d.Bumps,
                "Whether the fish that takes the bait first bumps the float lightly once or twice"
                + " before it goes for the hook. A bump is a short, light dip, far lighter than the bite,"
                + " and can never be hooked; reeling at one drags the float and startles a wary school."
                + " The real bite pulls the float under."));
            _tension = Sync(config.Bind(Section, "Tension", d.Tension,
                "Whether holding the line through a struggle strains it until it snaps, shown by the"
                + " crosshair ring filling. Easing off lets the strain go while the fish takes line out."
                + " Off, holding through a struggle only stalls."));
            // Range 0.5 to 10 s. This is the Perch's time; PullBySpeed scales it per fish
            // elsewhere.
            _snapSeconds = Sync(config.Bind(Section, "SnapSeconds", d.SnapSeconds,
                new ConfigDescription("Seconds of holding the line through a Perch's struggle until it"
                    + " snaps, with Tension on. With PullBySpeed on, a faster fish snaps it sooner and a slower one"
                    + " later.", new AcceptableValueRange<float>(0.5f, 10f))));
            // The floor of 0.1 s is above zero, unlike the lower bounds of WaitMin and RunSpeed.
            _easeSeconds = Sync(config.Bind(Section, "EaseSeconds", d.EaseSeconds,
                new ConfigDescription("Seconds of easing off, or of the fish resting, until a line"
                    + " strained to snapping is unstrained, with Tension on.",
                    new AcceptableValueRange<float>(0.1f, 10f))));
            // Range 0 to 10 m/s; at 0 a struggling fish takes no line out.
            _runSpeed = Sync(config.Bind(Section, "RunSpeed", d.RunSpeed,
                new ConfigDescription("Metres of line a second a struggling Perch takes out while the line"
                    + " is eased off with no strain left on it, with Tension on; with strain still on the"
                    + " line it runs slower, half as fast at half strain. With PullBySpeed on,"
                    + " a faster fish takes more line and a slower one less. The fish swims away as fast as"
                    + " the line goes out. The line breaks past the game's 30 m as ever.",
                    new AcceptableValueRange<float>(0f, 10f))));
            // The scaling in this text is the fourth root of speed over the Perch's 3. For a Pike
            // at 5, (5/3)^(1/4) ≈ 1.14, so a 1 s snap becomes 1/1.14 ≈ 0.88 s and a 2 m/s run
            // becomes 2 × 1.14 ≈ 2.3 m/s, the figures the description gives.
            _pullBySpeed = Sync(config.Bind(Section, "PullBySpeed", d.PullBySpeed,
                "Whether each fish pulls the line by its own swimming speed in the game, with Tension on."
                + " SnapSeconds and RunSpeed are a Perch's (speed 3); a faster fish snaps a held line"
                + " sooner and takes more line eased off, by the fourth root of its speed against the"
                + " Perch's: a Pike (5) snaps it after 0.88 s and runs 2.3 m/s, a Tuna (10) after 0.74 s"
                + " and 2.7 m/s, an Anglerfish (2) after 1.1 s and 1.8 m/s. Off, every fish pulls as a Perch."));
            _biomeFishOnBait = Sync(config.Bind(Section, "BiomeFishOnBait", d.BiomeFishOnBait,
                "Whether the plain Fishing Bait also brings the fish that live where the float lands,"
                + " as the world spawns them: in the Black Forest a Trollfish as well as a Perch or a"
                + " Pike, in the Swamp a Giant herring, at sea a Tuna, a Coral cod or a Pufferfish,"
                + " and so on; each fish that fits the water is as likely. A biome's own bait still"
                + " brings only its fish, in any water. The Tetra lives only in the Mountain caves and"
                + " keeps to its Cold Fishing Bait. Off, plain bait brings only the Perch and the Pike."));
            _callWorldFish = Sync(config.Bind(Section, "CallWorldFish", d.CallWorldFish,
                "Whether a fish of the world's own that takes the bait, within the float's reach"
                + " and able to swim to it, is called to the float instead of a school. Off, a"
                + " school comes wherever the water allows one."));
            // The listed chances of 10%, 40%, 90% and 98% are the description's own; this entry
            // only holds whether bait loss is on.
            _baitLost = Sync(config.Bind(Section, "BaitLost", d.BaitLost,
                "Whether missed bites wear the bait down. On, each bite not hooked in time may"
                + " take the bait, more likely each time (10%, 40%, 90%, then 98%): taken, the"
                + " float is bare, nothing bites it again, the school swims off, and reeling it"
                + " in gives no bait back. A fish that missed bites that float no more, and once"
                + " every fish of the school has missed, the school swims off and leaves the bait. Off,"
                + " fish bite the same bait again and again, as in the game."));
            // Only the on or off switch is configurable; the distances, times and fright counts in
            // the description are not exposed as entries here.
            _wary = Sync(config.Bind(Section, "Wary", d.Wary,
                "Whether a school is wary of the one fishing. On, a player walking or running close to"
                + " the school (35% of the game's own noise: walking about 5 m, running about 10.5 m;"
                + " sneaking, sitting and standing still make none) makes it dart 6 m off and come back"
                + " once all is quiet for 3 s; a short reel with the school near makes it flinch 2.5 m"
                + " aside, back once the float is still for 1.5 s. A dart counts 2 frights, a flinch 1;"
                + " at 8, or with the float reeled through it for 2 s, the school leaves. Close in"
                + " (within 4 m, not shy from 12 m) and in shallow water (under 1 m, not shy from 3 m)"
                + " a fish hesitates up to 12 s before biting and up to 30% of such schools give up and"
                + " swim off. Off, a school bites wherever it is."));
            // Bound without Sync, so the description's note that the server's setting does not
            // apply holds for this entry and the two after it.
            _castHints = config.Bind("Display", "CastHints", false,
                "Whether each cast shows a short line at the top left saying which of the bait's fish"
                + " can come to the water there, and which would need bigger or deeper water."
                + " Your own setting; the server's does not apply.");
            _seatedMotions = config.Bind("Display", "SeatedMotions", true,
                "Whether a seated player with a rod shows the game's casting, reeling and rod-holding"
                + " motions on the arms and head while the hips and legs stay as seated, as your"
                + " game sees every player. Your own setting; the server's does not apply.");
            _floatWisp = config.Bind("Display", "FloatWisp", true,
                "Whether the wisp of a Wisplight you wear guards your float. While the float waits it"
                + " drifts round it, searching, and now and then dips low; at a bite it dives in close"
                + " and flares; through the fight it follows the float, and afterwards comes back to you."
                + " Your mist clearing stays with you and the wisp clears a small pocket round the float."
                + " Other players see it move but not the flare, since only your game learns of a bite."
                + " Your own setting; the server's does not apply.");
        }

        /// <summary>Register a value with the server sync, so the server's value applies.</summary>
        private static ConfigEntry<T> Sync<T>(ConfigEntry<T> entry)
        {
            // AddConfigEntry registers the entry with the sync object, and setting
            // SynchronizedConfig to true makes this entry follow the server's value.
            _sync.AddConfigEntry(entry).SynchronizedConfig = true;
            // The original ConfigEntry is returned, so the fields read Value directly and see the
            // server's value once it is applied.
            return entry;
        }
    }
}
