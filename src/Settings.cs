using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ServerSync;

namespace Rodnarok;

/// <summary>
/// Every getter falls back to a default until Bind has run, so reads before binding never throw.
/// </summary>
internal static class Settings
{
	/// How hard the fishing is, in the five steps of the game's own combat setting. A level sets the
	/// hook window, how soon a held struggle snaps the line and how slowly easing off unstrains it,
	/// how fast an eased fish takes line, what holding through a struggle, a hooked fish and
	/// reeling it in cost, how wary a school is, how fast missed bites wear the bait down,
	/// and whether fish bump the float first. VeryEasy: 2.5 s to hook, a Perch snaps a held line
	/// after 2 s, half the game's stamina for a hooked fish and for reeling it in, schools are not
	/// wary, missed bites cost no bait. Easy: 2 s to hook, 1.5 s to snap, three quarters of that
	/// stamina, schools hear a quarter of the game's noise and leave at 12 frights. Normal: 1.5 s
	/// to hook, 1 s to snap, the game's own stamina for a hooked fish, schools hear 35% of the
	/// noise and leave at 8 frights. Hard: 1 s to hook, 0.75 s to snap, schools hear half the
	/// noise and leave at 6 frights, missed bites take the bait more often, fish bump the float
	/// first. VeryHard: the game's own half second to hook, 0.5 s to snap, schools hear the game's
	/// whole noise as the world's fish do and leave at 4 frights, the third miss always takes the
	/// bait. Picking a level writes its numbers into HookWindow, SnapSeconds, EaseSeconds,
	/// RunSpeed, StallStamina, ReelStamina, Wary, WaryHearing, WaryFrightsToLeave, WaryGivingUp,
	/// BaitLost, BaitLossChances and Bumps, so they show what is played; changing any of them by
	/// hand switches to Custom, which plays them as set. The other settings apply at every level.
	public static Difficulty Difficulty => _difficulty?.Value ?? Difficulty.Normal;

	/// Sets the fishing's difficulty level for the self-test mod, returning the level played
	/// beforehand.
	[ForTest]
	public static Difficulty DifficultyForTest(Difficulty level)
	{
		// Read before the write so the caller can restore it. Before Bind nothing is written and
		// Normal comes back. Writing a level fires SettingChanged, which refills the level fields.
		var previous = Difficulty;
		if (_difficulty is not null)
			_difficulty.Value = level;
		return previous;
	}

	/// Whether the wisp of a Wisplight you wear guards your float. While the float waits it
	/// drifts round it, searching, and now and then dips low; at a bite it dives in close and
	/// flares; through the fight it follows the float, and afterwards comes back to you. Your mist
	/// clearing stays with you and the wisp clears a small pocket round the float. Other players
	/// see it move but not the flare, since only your game learns of a bite. Your own display
	/// setting, not synced.
	public static bool FloatWisp => _floatWisp?.Value ?? true;

	/// Sets whether the wisp guards the float for the self-test mod, returning the play before.
	[ForTest]
	public static bool FloatWispForTest(bool on)
	{
		// Not synced, so this changes only this game's value.
		var previous = FloatWisp;
		if (_floatWisp is not null)
			_floatWisp.Value = on;
		return previous;
	}

	/// Whether a seated player with a rod shows the game's casting, reeling and rod-holding motions
	/// on the arms and head while the hips and legs stay as seated, as your game sees every player.
	/// Your own display setting, not synced.
	public static bool SeatedMotions => _seatedMotions?.Value ?? true;

	/// Sets whether the upper body joins the seated pose for the self-test mod, returning the
	/// previous play.
	[ForTest]
	public static bool SeatedMotionsForTest(bool on)
	{
		var previous = SeatedMotions;
		if (_seatedMotions is not null)
			_seatedMotions.Value = on;
		return previous;
	}

	/// Whether each cast shows a plain line at the top left saying which of the bait's fish can
	/// come to the water there, your own setting and not the server's.
	public static bool CastHints => _castHints is not null && _castHints.Value;

	/// <summary>
	/// _waitMin stands in for "Bind has run". Every entry is bound together, so _difficulty is set
	/// whenever _waitMin is.
	/// </summary>
	public static FishingRules Rules => _waitMin is null ? FishingRules.Default : DifficultyLevels.Rules(_difficulty!.Value, Fields);

	/// What each bound value stands at, whatever the difficulty level picks; read by the built in
	/// self-test to build levels.
	[ForTest]
	public static FishingRules FieldsForTest => _waitMin is null ? FishingRules.Default : Fields;

	/// Sets the bound hook window for the self-test mod, returning the previous.
	[ForTest]
	public static float HookWindowForTest(float seconds)
	{
		// Writing a value off the current level's rules goes through FieldEdited and switches
		// Difficulty to Custom, which the caller undoes by restoring both.
		var previous = _hookWindow?.Value ?? FishingRules.Default.HookWindow;
		if (_hookWindow is not null)
			_hookWindow.Value = seconds;
		return previous;
	}

	/// The bound value fields as they stand, whatever the difficulty level picks.
	private static FishingRules Fields
	{
		get
		{
			var defaults = FishingRules.Default;
			// The bait chance text is parsed on every read. Text ParseChances rejects plays as the
			// default chances and is left in the file as typed.
			return defaults.With(_hookWindow!.Value, _waitMin!.Value, _waitMax!.Value, _stallStamina!.Value,
				_calmReach!.Value, _calmKeep!.Value, _signContrast!.Value, _struggleWarning!.Value, _heave!.Value, _schools!.Value, _bumps!.Value, null, _tension!.Value,
				_snapSeconds!.Value, _easeSeconds!.Value, _runSpeed!.Value, _callWorldFish!.Value, _wary!.Value, _baitLost!.Value, _pullBySpeed!.Value,
				_biomeFishOnBait!.Value, _reelStamina!.Value, _hearing!.Value, _frightsToLeave!.Value, _givingUp!.Value, BaitLoss.ParseChances(_baitChances!.Value) ?? defaults.BaitTakeChances);
		}
	}

	/// <summary>
	/// True while FillFields writes the level fields. Each write raises config.SettingChanged, and
	/// FieldEdited must ignore those writes. Otherwise the first write would not match the level
	/// yet and would flip Difficulty to Custom midway.
	/// </summary>
	private static bool _filling;

	/// Writes the level's rules into the bound value fields, so the files show what is played.
	private static void FillFields()
	{
		// Skipped during a server update so a level arriving from the server does not overwrite
		// the server's own field values here. Custom has no numbers to write; the fields play as
		// set.
		if (_filling || ConfigSync.ProcessingServerUpdate || _difficulty!.Value == Difficulty.Custom)
			return;
		// Rules are taken from the fields before any is overwritten, so values no level sets, such
		// as WaitMin, come through unchanged.
		var rules = DifficultyLevels.Rules(_difficulty.Value, Fields);
		// All level fields are bound in the same file as Difficulty, so this one file's save flag
		// covers every write below.
		var file = _difficulty!.ConfigFile;
		// Without this, each of the thirteen writes below would save the file on its own.
		var save = file.SaveOnConfigSet;
		// Set before the first write. It is cleared in finally, so an exception cannot leave every
		// later hand edit ignored.
		_filling = true;
		try
		{
			file.SaveOnConfigSet = false;
			_hookWindow!.Value = rules.HookWindow;
			_snapSeconds!.Value = rules.SnapSeconds;
			_easeSeconds!.Value = rules.EaseSeconds;
			_runSpeed!.Value = rules.RunSpeed;
			_stallStamina!.Value = rules.StallStaminaPerSecond;
			_reelStamina!.Value = rules.ReelStaminaShare;
			_wary!.Value = rules.Wary;
			_hearing!.Value = rules.Hearing;
			_frightsToLeave!.Value = rules.FrightToLeave;
			// The entry is a float, so the rule's value is cast to match the Bind below.
			_givingUp!.Value = (float)rules.MostGivingUp;
			_baitLost!.Value = rules.BaitLost;
			// Stored as text. Fields parses it back on each read.
			_baitChances!.Value = BaitLoss.ChancesText(rules.BaitTakeChances);
			_bumps!.Value = rules.Bumps;
		}
		finally
		{
			file.SaveOnConfigSet = save;
			_filling = false;
		}

		// One save for all thirteen writes, and only if the file saved on set before.
		if (save)
			file.Save();
	}

	/// Switches to Custom when a bound value moves off the level's rules, leaving the new value to
	/// play as set.
	private static void FieldEdited()
	{
		// Ignores the fill's own writes and values set by the server.
		if (_filling || ConfigSync.ProcessingServerUpdate)
			return;
		// An edit that lands back on the level's own number keeps the level. Writing Custom fires
		// SettingChanged, and FillFields then returns at once, so the edited value stays.
		if (!DifficultyLevels.Matches(_difficulty!.Value, Fields))
			_difficulty.Value = Difficulty.Custom;
	}

	public static void Bind(ConfigFile config)
	{
		const string section = "Fishing";
		var defaults = FishingRules.Default;
		// Every Sync call below uses _sync, so it is created before the first entry is bound.
		_sync = new ConfigSync(About.Guid) { DisplayName = About.Name, CurrentVersion = "0.3.1", ModRequired = true, IsLocked = true };

		// Difficulty is bound first but filled only after every field exists, since FillFields and
		// Fields read all of them.
		_difficulty = Sync(config.Bind(section, "Difficulty", Difficulty.Normal,
			"How hard the fishing is, in the five steps of the game's own combat setting. A level sets the hook window, how soon a held struggle snaps the line and how slowly easing off unstrains it, how fast an eased fish takes line, what holding through a struggle, a hooked fish and reeling it in cost, how wary a school is, how fast missed bites wear the bait down, and whether fish bump the float first. VeryEasy: 2.5 s to hook, a Perch snaps a held line after 2 s, half the game's stamina for a hooked fish and for reeling it in, schools are not wary, missed bites cost no bait. Easy: 2 s to hook, 1.5 s to snap, three quarters of that stamina, schools hear a quarter of the game's noise and leave at 12 frights. Normal: 1.5 s to hook, 1 s to snap, the game's own stamina for a hooked fish, schools hear 35% of the noise and leave at 8 frights. Hard: 1 s to hook, 0.75 s to snap, schools hear half the noise and leave at 6 frights, missed bites take the bait more often, fish bump the float first. VeryHard: the game's own half second to hook, 0.5 s to snap, schools hear the game's whole noise as the world's fish do and leave at 4 frights, the third miss always takes the bait. Picking a level writes its numbers into HookWindow, SnapSeconds, EaseSeconds, RunSpeed, StallStamina, ReelStamina, Wary, WaryHearing, WaryFrightsToLeave, WaryGivingUp, BaitLost, BaitLossChances and Bumps, so they show what is played; changing any of them by hand switches to Custom, which plays them as set. The other settings apply at every level."));
		_waitMin = Sync(config.Bind(section, "WaitMin", defaults.WaitMin,
			new ConfigDescription("Shortest time, in seconds, a school takes to swim in from out of sight after the float lands. A long way in takes as long as its fish need to stay together.",
				new AcceptableValueRange<float>(0f, 300f))));
		_waitMax = Sync(config.Bind(section, "WaitMax", defaults.WaitMax,
			new ConfigDescription("Longest time, in seconds, a school takes to swim in from out of sight after the float lands, unless a long way in needs longer.",
				new AcceptableValueRange<float>(0f, 300f))));
		_hookWindow = Sync(config.Bind(section, "HookWindow", defaults.HookWindow,
			new ConfigDescription("Seconds after a bite during which holding the line hooks the fish. The game gives half a second. Set by Difficulty; changing it by hand switches Difficulty to Custom.",
				new AcceptableValueRange<float>(0.5f, 5f))));
		_stallStamina = Sync(config.Bind(section, "StallStamina", defaults.StallStaminaPerSecond,
			new ConfigDescription("Stamina a second for holding the line while a hooked fish struggles, before Fishing skill lowers it. The line gains nothing meanwhile. Set by Difficulty; changing it by hand switches Difficulty to Custom.",
				new AcceptableValueRange<float>(0f, 20f))));
		_reelStamina = Sync(config.Bind(section, "ReelStamina", defaults.ReelStaminaShare,
			new ConfigDescription("The share of the game's own stamina cost for a hooked fish, the drain it costs held or not and reeling it in while it rests: 1 is the game's, 0.5 half of it. Set by Difficulty; changing it by hand switches Difficulty to Custom.",
				new AcceptableValueRange<float>(0.1f, 2f))));
		_calmReach = Sync(config.Bind(section, "CalmReach", defaults.CalmReach,
			new ConfigDescription("How far an item stand calming the waters with a Serpent trophy reaches, in metres. Waves are calmed by the corners of the game's 64 m water tiles, so the calm water fades out over a tile. Below 46 m a stand in the middle of a tile may reach no corner and calm nothing.",
				new AcceptableValueRange<float>(0f, 128f))));
		_calmKeep = Sync(config.Bind(section, "CalmKeep", defaults.CalmKeep,
			new ConfigDescription("The share of the waves left where a calming item stand reaches: 0 is flat water, 1 leaves the waves as they are.",
				new AcceptableValueRange<float>(0f, 1f))));
		_signContrast = Sync(config.Bind(section, "SignContrast", defaults.SignContrast,
			new ConfigDescription("How strongly the signs of fish coming to a float show on the water, for everyone: 1 as made, 0.5 half as strong, 2 twice as strong with lines half again as wide. Rough water still shows them fainter than calm water.",
				new AcceptableValueRange<float>(0.5f, 2f))));
		_struggleWarning = Sync(config.Bind(section, "StruggleWarning", defaults.StruggleWarning,
			"Whether a hooked fish shows its next struggle coming, for everyone: the float lies still while there is time, grows restless in the last 1.5 s before the struggle, and the line goes taut and quivers a moment before the fish bolts, sooner for a slow fish and later for a fast or starred one. Through the struggle the line stays taut and quivers harder the closer it is to snapping."));
		_heave = Sync(config.Bind(section, "Heave", defaults.Heave,
			"Whether the rod's secondary attack heaves a hooked fish, for everyone. While the fish rests, a heave lifts it and the float 3 m toward you in 0.3 s for the rod's own secondary attack stamina, charged as the game charges an attack (20 on the game's rod at Fishing 0); the line hangs slack, and holding to reel winds slack in three times as fast with none of the fish's weight. No new heave lifts while its slack is still out, and each heave brings the fish's next struggle 2 s sooner, never sooner than the 1.5 s warning after the lift; a heave once the float is restless makes the fish bolt as the lift ends. If the fish starts to struggle with slack still out, the line is jolted by the slack, a whole heave's slack nearly snapping it. A heave while the fish struggles lifts nothing and strains the line a quarter of the way to snapping. The rod snaps up for the lift, or dips and comes back up if held up already."));
		_schools = Sync(config.Bind(section, "Schools", defaults.Schools,
			"Whether the bait draws a school of its fish, as many as the world spawns together, of which one takes the bait. Off, a single fish comes."));
		_bumps = Sync(config.Bind(section, "Bumps", defaults.Bumps,
			"Whether the fish that takes the bait first bumps the float lightly once or twice before it goes for the hook. A bump is a short, light dip, far lighter than the bite, and can never be hooked; reeling at one drags the float and startles a wary school. The real bite pulls the float under. Set by Difficulty; changing it by hand switches Difficulty to Custom."));
		_tension = Sync(config.Bind(section, "Tension", defaults.Tension,
			"Whether holding the line through a struggle strains it until it snaps, shown by the crosshair ring filling. Easing off lets the strain go while the fish takes line out. Off, holding through a struggle only stalls."));
		_snapSeconds = Sync(config.Bind(section, "SnapSeconds", defaults.SnapSeconds,
			new ConfigDescription("Seconds of holding the line through a Perch's struggle until it snaps, with Tension on. With PullBySpeed on, a faster fish snaps it sooner and a slower one later. Set by Difficulty; changing it by hand switches Difficulty to Custom.",
				new AcceptableValueRange<float>(0.5f, 10f))));
		_easeSeconds = Sync(config.Bind(section, "EaseSeconds", defaults.EaseSeconds,
			new ConfigDescription("Seconds of easing off, or of the fish resting, until a line strained to snapping is unstrained, with Tension on. Set by Difficulty; changing it by hand switches Difficulty to Custom.",
				new AcceptableValueRange<float>(0.1f, 10f))));
		_runSpeed = Sync(config.Bind(section, "RunSpeed", defaults.RunSpeed,
			new ConfigDescription("Metres of line a second a struggling Perch takes out while the line is eased off with no strain left on it, with Tension on; with strain still on the line it runs slower, half as fast at half strain. With PullBySpeed on, a faster fish takes more line and a slower one less. The fish swims away as fast as the line goes out. The line breaks past the game's 30 m as ever. Set by Difficulty; changing it by hand switches Difficulty to Custom.",
				new AcceptableValueRange<float>(0f, 10f))));
		_pullBySpeed = Sync(config.Bind(section, "PullBySpeed", defaults.PullBySpeed,
			"Whether each fish pulls the line by its own swimming speed in the game, with Tension on. SnapSeconds and RunSpeed are a Perch's (speed 3); a faster fish snaps a held line sooner and takes more line eased off, by the fourth root of its speed against the Perch's: a Pike (5) snaps it after 0.88 s and runs 2.3 m/s, a Tuna (10) after 0.74 s and 2.7 m/s, an Anglerfish (2) after 1.1 s and 1.8 m/s. Off, every fish pulls as a Perch."));
		_biomeFishOnBait = Sync(config.Bind(section, "BiomeFishOnBait", defaults.BiomeFishOnBait,
			"Whether the plain Fishing Bait also brings the fish that live where the float lands, as the world spawns them: in the Black Forest a Trollfish as well as a Perch or a Pike, in the Swamp a Giant herring, at sea a Tuna, a Coral cod or a Pufferfish, and so on; each fish that fits the water is as likely. A biome's own bait still brings only its fish, in any water. The Tetra lives only in the Mountain caves and keeps to its Cold Fishing Bait. Off, plain bait brings only the Perch and the Pike."));
		_callWorldFish = Sync(config.Bind(section, "CallWorldFish", defaults.CallWorldFish,
			"Whether a fish of the world's own that takes the bait, within the float's reach and able to swim to it, is called to the float instead of a school. Off, a school comes wherever the water allows one."));
		_baitLost = Sync(config.Bind(section, "BaitLost", defaults.BaitLost,
			"Whether missed bites wear the bait down. On, each bite not hooked in time may take the bait, more likely each time, by BaitLossChances (on Normal 10%, 40%, 90%, then 98%): taken, the float is bare, nothing bites it again, the school swims off, and reeling it in gives no bait back. A fish that missed bites that float no more, and once every fish of the school has missed, the school swims off and leaves the bait. Off, fish bite the same bait again and again, as in the game. Set by Difficulty; changing it by hand switches Difficulty to Custom."));
		_wary = Sync(config.Bind(section, "Wary", defaults.Wary,
			"Whether a school is wary of the one fishing. On, a player walking or running close to the school (WaryHearing of the game's own noise, on Normal 35%: walking about 5 m, running about 10.5 m; sneaking, sitting and standing still make none) makes it dart 6 m off and come back once all is quiet for 3 s; a short reel with the school near makes it flinch 2.5 m aside, back once the float is still for 1.5 s. A dart counts 2 frights, a flinch 1; at WaryFrightsToLeave (8 on Normal), or with the float reeled through it for 2 s, the school leaves. Close in (within 4 m, not shy from 12 m) and in shallow water (under 1 m, not shy from 3 m) a fish hesitates up to 12 s before biting and up to WaryGivingUp of such schools (30% on Normal) give up and swim off. Off, a school bites wherever it is. Set by Difficulty; changing it by hand switches Difficulty to Custom."));
		_hearing = Sync(config.Bind(section, "WaryHearing", defaults.Hearing,
			new ConfigDescription("The share of the game's own noise range a wary school hears under water: 1 is the game's whole range, as the world's fish hear it. Set by Difficulty; changing it by hand switches Difficulty to Custom.",
				new AcceptableValueRange<float>(0.05f, 1f))));
		_frightsToLeave = Sync(config.Bind(section, "WaryFrightsToLeave", defaults.FrightToLeave,
			new ConfigDescription("How many frights make a wary school leave, a dart at noise counting 2 and a flinch at a short reel 1. Set by Difficulty; changing it by hand switches Difficulty to Custom.",
				new AcceptableValueRange<int>(1, 30))));
		_givingUp = Sync(config.Bind(section, "WaryGivingUp", (float)defaults.MostGivingUp,
			new ConfigDescription("The share of the shyest schools, close in or over shallow water, that give up and swim off without biting; less shy ones give up less often. Set by Difficulty; changing it by hand switches Difficulty to Custom.",
				new AcceptableValueRange<float>(0f, 1f))));
		_baitChances = Sync(config.Bind(section, "BaitLossChances", BaitLoss.ChancesText(defaults.BaitTakeChances),
			"The chance, in percent, that the first, second, third and later missed bite on a float takes its bait, with BaitLost on, comma separated; the last stands for every later miss. Text that is no such list plays as Normal's. Set by Difficulty; changing it by hand switches Difficulty to Custom."));
		// The set must list exactly the entries FillFields writes. An entry missing here could be
		// hand-edited without leaving the level, and the next fill would overwrite it. WaitMin,
		// CalmReach and the other entries not listed apply at every level, so editing them never
		// switches to Custom.
		var levelFields = new HashSet<ConfigEntryBase> { _hookWindow, _snapSeconds, _easeSeconds, _runSpeed, _stallStamina, _reelStamina, _wary, _hearing, _frightsToLeave, _givingUp, _baitLost, _baitChances, _bumps };
		// Picking a level, by hand or from a test, writes its numbers into the fields.
		_difficulty.SettingChanged += (_, _) => FillFields();
		// One handler for the whole file. Only edits to level fields count, so Difficulty's own
		// change never reaches FieldEdited.
		config.SettingChanged += (_, e) =>
		{
			if (levelFields.Contains(e.ChangedSetting))
				FieldEdited();
		};
		// Runs once at load, so a file that names a level but holds other numbers in its level
		// fields gets the level's numbers written over them.
		FillFields();

		// Display entries are bound without Sync, so each player keeps their own value and the
		// server's does not apply.
		_castHints = config.Bind("Display", "CastHints", false,
			"Whether each cast shows a short line at the top left saying which of the bait's fish can come to the water there, and which would need bigger or deeper water. Your own setting; the server's does not apply.");
		_seatedMotions = config.Bind("Display", "SeatedMotions", true,
			"Whether a seated player with a rod shows the game's casting, reeling and rod-holding motions on the arms and head while the hips and legs stay as seated, as your game sees every player. Your own setting; the server's does not apply.");
		_floatWisp = config.Bind("Display", "FloatWisp", true,
			"Whether the wisp of a Wisplight you wear guards your float. While the float waits it drifts round it, searching, and now and then dips low; at a bite it dives in close and flares; through the fight it follows the float, and afterwards comes back to you. Your mist clearing stays with you and the wisp clears a small pocket round the float. Other players see it move but not the flare, since only your game learns of a bite. Your own setting; the server's does not apply.");
	}

	/// <summary>
	/// Marks the entry as synchronized, so while connected it follows the server's value rather
	/// than this file's. Needs _sync to exist first.
	/// </summary>
	private static ConfigEntry<T> Sync<T>(ConfigEntry<T> entry)
	{
		_sync!.AddConfigEntry(entry).SynchronizedConfig = true;
		return entry;
	}

	private static ConfigSync? _sync;
	private static ConfigEntry<Difficulty>? _difficulty;
	private static ConfigEntry<float>? _waitMin, _waitMax, _hookWindow, _stallStamina, _reelStamina, _calmReach, _calmKeep, _signContrast, _snapSeconds, _easeSeconds, _runSpeed, _hearing, _givingUp;
	private static ConfigEntry<bool>? _struggleWarning, _heave, _schools, _bumps, _tension, _pullBySpeed, _biomeFishOnBait, _callWorldFish, _wary, _baitLost;
	private static ConfigEntry<int>? _frightsToLeave;
	private static ConfigEntry<string>? _baitChances;
	private static ConfigEntry<bool>? _castHints;
	private static ConfigEntry<bool>? _seatedMotions;
	private static ConfigEntry<bool>? _floatWisp;
}
