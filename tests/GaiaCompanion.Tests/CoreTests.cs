/*
 * Tests the game adapter against scratch data and engine folders. It covers reading settings with
 * defaults, applying them into the engine's config.ini, refusing a stale revision, reporting each
 * bad value without writing any of them, and reading achievements from the engine's progress file.
 */
using System.Text.Json;

public class CoreTests
{
    private readonly string data = Support.Scratch();
    private readonly string engine = Support.Engine();
    private string Executable => Path.Combine(engine, "babel-recomp.exe");

    /// <summary>The adapter as Program creates it, with the engine path applied.</summary>
    private GameAdapter Adapter()
    {
        // Adapter goes through a full read and apply, so each test starts from a profile whose
        // engine path points into its own engine folder.
        var adapter = new GameAdapter(data);
        var profile = adapter.Profiles[0];
        var values = adapter.ReadSettings(profile).Values;
        values["engine.path"] = OptionValue.From(Executable);
        // A second ReadSettings supplies the current revision for the apply.
        adapter.ApplySettings(profile, values, adapter.ReadSettings(profile).Revision);
        return adapter;
    }

    [Fact]
    public void SettingsAreReadWithDefaultsAppliedAndReadBack()
    {
        var adapter = Adapter();
        var profile = adapter.Profiles[0];
        var before = adapter.ReadSettings(profile);
        Assert.Equal("game", before.Values["launch.mode"].GetString());
        Assert.Equal(100, before.Values["audio.volume"].GetInt32());
        before.Values["audio.volume"] = OptionValue.From(40);
        before.Values["launch.mode"] = OptionValue.From("babel");
        adapter.ApplySettings(profile, before.Values, before.Revision);
        // A new adapter over the same data folder shows the values were stored, not just kept in
        // memory.
        var after = new GameAdapter(data).ReadSettings(profile);
        Assert.Equal(40, after.Values["audio.volume"].GetInt32());
        Assert.Equal("babel", after.Values["launch.mode"].GetString());
        // Each apply changes the revision, which is what lets a stale snapshot be detected.
        Assert.NotEqual(before.Revision, after.Revision);
        Assert.Contains("Volume = 40", File.ReadAllText(Path.Combine(engine, "config.ini")));
    }

    [Fact]
    public void ApplyWithAStaleRevisionIsAConflict()
    {
        var adapter = Adapter();
        var profile = adapter.Profiles[0];
        // Both snapshots are taken before any apply, so they carry the same revision.
        var stale = adapter.ReadSettings(profile);
        var fresh = adapter.ReadSettings(profile);
        fresh.Values["audio.volume"] = OptionValue.From(10);
        adapter.ApplySettings(profile, fresh.Values, fresh.Revision);
        stale.Values["audio.volume"] = OptionValue.From(20);
        // Applying the fresh snapshot changed the revision, so the stale one, still holding the
        // old revision, must be refused.
        Assert.Throws<SettingsConflictException>(() => adapter.ApplySettings(profile, stale.Values, stale.Revision));
    }

    [Fact]
    public void BadValuesAreRefusedWithAMessageEach()
    {
        var adapter = Adapter();
        var profile = adapter.Profiles[0];
        var snapshot = adapter.ReadSettings(profile);
        snapshot.Values["audio.volume"] = OptionValue.From(101);
        snapshot.Values["launch.mode"] = OptionValue.From("turbo");
        snapshot.Values["rom.path"] = OptionValue.From("roms/gaia.sfc");
        snapshot.Values["video.mode7"] = OptionValue.From("yes");
        var error = Assert.Throws<SettingsValidationException>(() => adapter.ApplySettings(profile, snapshot.Values, snapshot.Revision));
        // There is one message per bad option: a volume out of range, an unknown launch mode, a
        // relative ROM path and a non-boolean value for video.mode7.
        Assert.Equal(4, error.Errors.Count);
        Assert.Contains(error.Errors, e => e.Contains("Master volume (%)") && e.Contains("0 to 100"));
        Assert.Contains(error.Errors, e => e.StartsWith("When you press Play"));
        Assert.Contains(error.Errors, e => e.StartsWith("HD Mode 7"));
        Assert.Contains("rom.path: enter an absolute path.", error.Errors);
        // No value reaches config.ini when any value fails.
        Assert.DoesNotContain("Volume = 101", File.ReadAllText(Path.Combine(engine, "config.ini")));
    }

    [Fact]
    public void AchievementsShowWhatTheProgressFileUnlocked()
    {
        var adapter = Adapter();
        // Progress is read from UserData/Achievements inside the engine folder, then the game,
        // edition and unseeded folder levels.
        var folder = Path.Combine(engine, "UserData", "Achievements", "illusion-of-gaia", "stock-companion", "unseeded");
        // Before the progress file exists, every achievement is locked.
        Assert.All(adapter.ReadAchievements(adapter.Profiles[0]).Achievements, a => Assert.False(a.Unlocked));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "progress.json"),
            """{"game": "illusion-of-gaia", "edition": "stock-companion", "unlocked": [{"id": "first-statue", "at": "2026-03-01T10:00:00Z"}]}""");
        var unlocked = adapter.ReadAchievements(adapter.Profiles[0]).Achievements.Where(a => a.Unlocked).ToList();
        Assert.Equal("First Mystic Statue", Assert.Single(unlocked).Title);
        // The "at" string is parsed into an exact DateTimeOffset with a zero offset.
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 10, 0, 0, TimeSpan.Zero), unlocked[0].UnlockedAt);

        File.WriteAllText(Path.Combine(folder, "progress.json"), """{"game": "illusion-of-gaia", "edition": "randomizer", "unlocked": []}""");
        // A progress file for another edition raises InvalidDataException.
        Assert.Throws<InvalidDataException>(() => adapter.ReadAchievements(adapter.Profiles[0]));
        File.WriteAllText(Path.Combine(folder, "progress.json"), "{ not json");
        // So does a file that is not JSON, because the reader wraps the JsonException.
        Assert.Throws<InvalidDataException>(() => adapter.ReadAchievements(adapter.Profiles[0]));
    }
}
