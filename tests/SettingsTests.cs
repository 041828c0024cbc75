/*
 * Tests how the fishing settings are written to the config file, read back after hand edits, and
 * clamped to their ranges. It also checks that picking a difficulty level fills the rule fields,
 * and that a hand edit turns the level to Custom except while a server update is being applied.
 * Each test builds a fresh World, sometimes seeded with config text. Results are checked both
 * through Settings and by scanning the written file, and the tests also check which entries are
 * synchronized.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ServerSync;
using Xunit;

namespace Rodnarok.Tests;

public class SettingsTests
{
    /// <summary>
    /// Binding a key that is already bound returns the existing entry, so the default passed here
    /// never resets the stored value. The tests use it to set values the way a user or a server
    /// would.
    /// </summary>
    private static ConfigEntry<T> Entry<T>(World world, string key, string section = "Fishing") =>
        world.Plugin.Config.Bind(section, key, default(T));

    /// <summary>
    /// Single throws if the key is missing or written twice, so every use also proves the key
    /// appears exactly once in the file.
    /// </summary>
    private static string Line(World world, string key) =>
        File.ReadAllLines(world.ConfigPath).Single(l => l.StartsWith(key + " = "));

    [Fact]
    public void TheFileIsWrittenWithNormalsNumbersAndReadBackWithAHandEditThatPlays()
    {
        using (var world = new World())
        {
            var text = File.ReadAllText(world.ConfigPath);
            // On first start the file gets both sections and the Normal values, and a range note
            // is written for ranged entries such as HookWindow.
            Assert.Contains("[Display]", text);
            Assert.Equal("Difficulty = Normal", Line(world, "Difficulty"));
            Assert.Equal("HookWindow = 1.5", Line(world, "HookWindow"));
            Assert.Equal("BaitLossChances = 10, 40, 90, 98", Line(world, "BaitLossChances"));
            Assert.Equal("CastHints = false", Line(world, "CastHints"));
            Assert.Contains("# Acceptable value range: From 0.5 to 5", text);

            // Raising HookWindow from Normal's 1.5 to 3 and lowering WaitMin from 10 to 2 leaves
            // the file matching no level, so after Reload both values reach Settings.Rules and the
            // difficulty reads Custom.
            File.WriteAllText(world.ConfigPath, text.Replace("HookWindow = 1.5", "HookWindow = 3").Replace("WaitMin = 10", "WaitMin = 2"));
            world.Plugin.Config.Reload();
            Assert.Equal(3f, Settings.Rules.HookWindow);
            Assert.Equal(2f, Settings.Rules.WaitMin);
            Assert.Equal(Difficulty.Custom, Settings.Difficulty);
        }

        // A HookWindow of 99 is clamped to the range top of 5. An unparsable chance list falls
        // back to the default chances, while the file keeps the text as typed.
        using (var world = new World(config: "[Fishing]\nDifficulty = Custom\nHookWindow = 99\nBaitLossChances = lots\n[Display]\nCastHints = true\n"))
        {
            Assert.Equal(5f, Settings.Rules.HookWindow);
            Assert.Equal(FishingRules.Default.BaitTakeChances, Settings.Rules.BaitTakeChances);
            Assert.Equal("BaitLossChances = lots", Line(world, "BaitLossChances"));
            Assert.True(Settings.CastHints);
        }

        // With a named level, the level's values win over the file: Hard replaces the written 4
        // with 1, in Settings and in the file.
        using (var world = new World(config: "[Fishing]\nDifficulty = Hard\nHookWindow = 4\n"))
        {
            Assert.Equal(1f, Settings.Rules.HookWindow);
            Assert.Equal("HookWindow = 1", Line(world, "HookWindow"));
        }
    }

    [Fact]
    public void ALevelFillsItsFieldsAHandEditGoesCustomAndAServerUpdateDoesNeither()
    {
        using var world = new World();
        // For every named level, the fields, the Matches check and the written file must all agree
        // with DifficultyLevels.Rules applied to the defaults.
        foreach (var level in new[] { Difficulty.VeryEasy, Difficulty.Easy, Difficulty.Hard, Difficulty.VeryHard, Difficulty.Normal })
        {
            Settings.DifficultyForTest(level);
            var expected = DifficultyLevels.Rules(level, FishingRules.Default);
            var fields = Settings.FieldsForTest;
            Assert.Equal(level, Settings.Difficulty);
            Assert.True(DifficultyLevels.Matches(level, fields));
            Assert.Equal(expected.HookWindow, fields.HookWindow);
            Assert.Equal(expected.Bumps, fields.Bumps);
            Assert.Equal(expected.BaitTakeChances, fields.BaitTakeChances);
            // The invariant culture keeps the decimal point a dot, as in the file, whatever the
            // machine's locale.
            Assert.Equal("HookWindow = " + expected.HookWindow.ToString(System.Globalization.CultureInfo.InvariantCulture), Line(world, "HookWindow"));
        }

        Settings.DifficultyForTest(Difficulty.Hard);
        // HookWindow 1 is already Hard's value, and WaitMin and CalmReach are not among Hard's
        // fields, so none of these edits leaves Hard.
        Entry<float>(world, "HookWindow").Value = 1f;
        Entry<float>(world, "WaitMin").Value = 3f;
        Entry<float>(world, "CalmReach").Value = 20f;
        Assert.Equal(Difficulty.Hard, Settings.Difficulty);

        // While ProcessingServerUpdate is set, a changed field does not turn the level to Custom,
        // and a new level does not overwrite the fields: SnapSeconds stays 3 after Difficulty
        // becomes Easy. The finally clears the static flag for later tests.
        ConfigSync.ProcessingServerUpdate = true;
        try
        {
            Entry<float>(world, "SnapSeconds").Value = 3f;
            Assert.Equal(Difficulty.Hard, Settings.Difficulty);
            Entry<Difficulty>(world, "Difficulty").Value = Difficulty.Easy;
            Assert.Equal(3f, Settings.FieldsForTest.SnapSeconds);
        }
        finally
        {
            ConfigSync.ProcessingServerUpdate = false;
        }

        // Outside a server update, changing one of Hard's own fields makes the level Custom, and
        // the file is rewritten to say so.
        Settings.DifficultyForTest(Difficulty.Hard);
        Entry<float>(world, "SnapSeconds").Value = 2f;
        Assert.Equal(Difficulty.Custom, Settings.Difficulty);
        Assert.Equal(2f, Settings.Rules.SnapSeconds);
        Assert.Equal("Difficulty = Custom", Line(world, "Difficulty"));
    }

    [Fact]
    public void OnlyTheFishingEntriesAreSynced()
    {
        using var world = new World();
        // The ConfigSync instance lives in a private static field, so it is read by reflection.
        var sync = (ConfigSync)typeof(Settings).GetField("_sync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null);
        Assert.All(sync.Entries, e => Assert.Equal("Fishing", e.BaseConfig.Section));
        Assert.All(sync.Entries, e => Assert.True(e.SynchronizedConfig));
        // Counts the assignment lines written before the [Display] header, which holds only
        // because the Fishing section comes first. Each of those lines must be a synced entry.
        Assert.Equal(File.ReadAllLines(world.ConfigPath).TakeWhile(l => l != "[Display]").Count(l => l.Contains(" = ")), sync.Entries.Count);
    }
}

public class DifficultyRuleTests
{
    [Fact]
    public void MatchesComparesOnlyTheLevelsFieldsWithinHalfAThousandth()
    {
        var hard = DifficultyLevels.Rules(Difficulty.Hard, FishingRules.Default);
        // Hard ignores WaitMin and CalmReach, so changing them still matches. A hook window 0.0004
        // above Hard's 1 matches, but 0.001 above does not.
        Assert.True(DifficultyLevels.Matches(Difficulty.Hard, hard.With(waitMin: 1f, calmReach: 3f)));
        Assert.True(DifficultyLevels.Matches(Difficulty.Hard, hard.With(hookWindow: 1.0004f)));
        Assert.False(DifficultyLevels.Matches(Difficulty.Hard, hard.With(hookWindow: 1.001f)));
        Assert.False(DifficultyLevels.Matches(Difficulty.Hard, hard.With(baitTakeChances: new[] { 0.2, 0.6, 0.95 })));
        Assert.False(DifficultyLevels.Matches(Difficulty.VeryHard, hard));
        // Custom matches any rules, and Rules for Custom returns the very object it was given.
        Assert.True(DifficultyLevels.Matches(Difficulty.Custom, hard));
        Assert.Same(hard, DifficultyLevels.Rules(Difficulty.Custom, hard));
    }

    [Fact]
    public void ChancesAreReadAsPercentagesAndWrittenBackTheSameWay()
    {
        // Chances are percentages in text and fractions in memory, so " 10, 30" gives 0.1 and 0.3.
        // An empty item, a value over 100, a word or blank text each give null.
        Assert.Equal(new[] { 0.1, 0.3 }, BaitLoss.ParseChances(" 10, 30"));
        Assert.Null(BaitLoss.ParseChances("10,,30"));
        Assert.Null(BaitLoss.ParseChances("10, 101"));
        Assert.Null(BaitLoss.ParseChances("ten"));
        Assert.Null(BaitLoss.ParseChances(" "));
        // Chances are written back with at most two decimals: 0.123456 becomes 12.35 and 1.0
        // becomes 100. Null gives an empty string.
        Assert.Equal("12.35, 100", BaitLoss.ChancesText(new[] { 0.123456, 1.0 }));
        Assert.Equal("", BaitLoss.ChancesText(null));
    }

    [Fact]
    public void ValuesOutsideTheirRangeAreClampedToIt()
    {
        // The key WaryFrightsToLeave is read into Rules.FrightToLeave. Out-of-range values go to
        // the nearest bound: 0 rises to 1, -1 rises to 0 and 12 falls to 10.
        using var world = new World(config: "[Fishing]\nDifficulty = Custom\nWaryFrightsToLeave = 0\nCalmKeep = -1\nRunSpeed = 12\n");
        Assert.Equal(1, Settings.Rules.FrightToLeave);
        Assert.Equal(0f, Settings.Rules.CalmKeep);
        Assert.Equal(10f, Settings.Rules.RunSpeed);
    }
}
