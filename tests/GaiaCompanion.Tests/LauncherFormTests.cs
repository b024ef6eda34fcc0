
/// <summary>
/// Drives the launcher window the way a user would. Each UI test builds a LauncherController over a
/// GameAdapter rooted in a scratch data folder, shows a LauncherForm, types into controls found by
/// their setting key and presses buttons by their caption. Results are read back from the status
/// box, from the engine's config.ini and from the settings the adapter stored. One test uses a
/// small adapter with a fixed launch plan, so that Launch can be checked without a ROM.
/// </summary>
public class LauncherFormTests
{
    private readonly string data = Support.Scratch();
    private readonly string engine = Support.Engine();

    /// <summary>Starts as Program does, shows the window and applies the game program set on
    /// the Game page.</summary>
    private (LauncherController, LauncherForm) Start()
    {
        var controller = new LauncherController(new GameAdapter(data));
        var form = new LauncherForm(controller);
        form.Show();
        // Applying right away makes the engine path part of the applied settings, so each test's
        // own edits are measured against it.
        Support.Find<TextBox>(form, "engine.path").Text = Path.Combine(engine, "babel-recomp.exe");
        Click(form, "Apply");
        return (controller, form);
    }

    /// <summary>
    /// Single throws unless exactly one button has the caption, so a renamed or duplicated button
    /// fails the test at once.
    /// </summary>
    private static void Click(Control form, string text) => Program.Descendants(form).OfType<Button>().Single(b => b.Text == text).PerformClick();

    /// <summary>
    /// The status box is found by accessible name and its whole text is returned, so the tests
    /// match messages with Contains.
    /// </summary>
    private static string Status(Control form) => Program.Descendants(form).OfType<TextBox>().Single(t => t.AccessibleName == "Launcher status").Text;

    [Fact]
    public void AnEditAppliedReachesTheStoreAndConfigIni() => Support.Ui(() =>
    {
        var (controller, form) = Start();
        using (form)
        {
            Support.Find<NumericUpDown>(form, "audio.volume").Value = 55;
            // Index 1 of the mode list is stored as 'babel', as the check below shows.
            Support.Find<ComboBox>(form, "launch.mode").SelectedIndex = 1;
            Assert.True(controller.HasChanges);
            Click(form, "Apply");
            Assert.False(controller.HasChanges);
            Assert.Contains("Settings applied.", Status(form));
            Assert.Contains("Volume = 55", File.ReadAllText(Path.Combine(engine, "config.ini")));
            // A new adapter over the same data folder reads what Apply persisted, rather than
            // state the controller holds in memory.
            var stored = new GameAdapter(data).ReadSettings(controller.Profile).Values;
            Assert.Equal("babel", stored["launch.mode"].GetString());
            Assert.Equal(Path.Combine(engine, "babel-recomp.exe"), stored["engine.path"].GetString());
        }
    });

    [Fact]
    public void RevertDropsAnEditAndInvalidValuesAreListed() => Support.Ui(() =>
    {
        var (controller, form) = Start();
        using (form)
        {
            var rom = Support.Find<TextBox>(form, "rom.path");
            var applied = rom.Text;
            // A relative path is refused on Apply, and the status names the field's key.
            rom.Text = "gaia.sfc";
            Click(form, "Apply");
            Assert.Contains("rom.path: enter an absolute path.", Status(form));
            // Revert restores the last applied value and clears the pending change.
            Click(form, "Revert");
            Assert.Equal(applied, rom.Text);
            Assert.False(controller.HasChanges);
        }
    });

    [Fact]
    public void ASettingChangedElsewhereIsReloadedWhenTheWindowIsActivated() => Support.Ui(() =>
    {
        var (controller, form) = Start();
        using (form)
        {
            // The private reload hook is attached by reflection before the file changes, so that
            // the activation below picks up the outside edit.
            typeof(Program).GetMethod("ReloadWhenReturning", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                .Invoke(null, [form, controller]);
            var config = Path.Combine(engine, "config.ini");
            // Rewriting config.ini directly changes the volume outside the form; the replace only
            // has an effect if the file holds 'Volume = 100'.
            File.WriteAllText(config, File.ReadAllText(config).Replace("Volume = 100", "Volume = 30"));
            // OnActivated is protected, so it is invoked by reflection to raise Activated without
            // real window focus.
            typeof(Form).GetMethod("OnActivated", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(form, [EventArgs.Empty]);
            Assert.Equal(30, Support.Find<NumericUpDown>(form, "audio.volume").Value);
            Assert.Contains("Settings reloaded.", Status(form));
        }
    });

    [Fact]
    public void PlayRefusesUnappliedEditsAndAnUnverifiedRom() => Support.Ui(() =>
    {
        var (_, form) = Start();
        using (form)
        {
            var rom = Path.Combine(engine, "gaia.sfc");
            File.WriteAllBytes(rom, new byte[2_097_152]);
            Support.Find<TextBox>(form, "rom.path").Text = rom;
            // The ROM path edit is still pending, so Play refuses before it looks at the file.
            Click(form, "Play");
            Assert.Contains("Apply or Revert your settings before you play.", Status(form));
            Click(form, "Apply");
            Click(form, "Play");
            // After Apply succeeds, the zero-filled file reaches the ROM check and is refused
            // there.
            Assert.Contains("ROM does not match the supported USA revision.", Status(form));
            // No launch.log means the engine was never started.
            Assert.False(File.Exists(Path.Combine(engine, "launch.log")));
        }
    });

    [Fact]
    public void LaunchStartsTheEnginePerItsPlan()
    {
        var controller = new LauncherController(new PlannedAdapter(Path.Combine(engine, "babel-recomp.exe"), data));
        // The process handle is disposed after waiting up to ten seconds for the engine to exit
        // and finish its log.
        using (var process = controller.Launch()) process.WaitForExit(10_000);
        var log = File.ReadAllLines(Path.Combine(engine, "launch.log"));
        // The working directory is the executable's folder, and the argument containing a space
        // arrives whole, so plan arguments are passed without being split.
        Assert.Equal(new[] { "cwd=" + engine, "arg=--no-launcher", "arg=--rom", "arg=/roms/my gaia.sfc" }, log);
    }

    [Fact]
    public void SmokeTestRendersEveryPageIntoAFreshFolder() => Support.Ui(() =>
    {
        using var form = new LauncherForm(new LauncherController(new GameAdapter(data)));
        var folder = Path.Combine(Support.Scratch(), "smoke");
        // An empty list means that no page reported a layout failure.
        Assert.Empty(form.RenderSmokeTest(folder));
        var files = Directory.GetFiles(folder).OrderBy(file => file).ToArray();
        Assert.Equal(5, files.Length);
        Assert.All(files, file => Assert.True(new FileInfo(file).Length > 0));
        // After ordering by name, the fifth image is checked to have the form's client size.
        using (var page = Image.FromFile(files[4])) Assert.Equal(form.ClientSize, page.Size);
        // The folder now exists, so a second render into it is refused.
        var error = Assert.Throws<InvalidOperationException>(() => form.RenderSmokeTest(folder));
        Assert.Equal("Supply a fresh smoke-test directory.", error.Message);
        // A control laid over the pages is reported on every page.
        form.Controls.Add(new Label { Text = "Over", Bounds = new Rectangle(0, 0, 2000, 20) });
        // A new folder gets the call past the directory check, and the count of 5 matches the five
        // pages rendered above.
        Assert.Equal(5, form.RenderSmokeTest(Path.Combine(Support.Scratch(), "smoke")).Count(failure => failure.Contains("Label 'Over' is clipped")));
    });

    /// <summary>An integration whose launch plan needs no ROM: the real one verifies the
    /// player's own USA ROM, which no test has.</summary>
    private sealed class PlannedAdapter(string executable, string data)
        : JsonGameAdapterBase(new GameDefinition("planned", "Planned", "", []), [new("original", "Original", "original")], data)
    {
        /// <summary>
        /// Values and resume are ignored, so every launch gets the same executable, folder and
        /// three arguments.
        /// </summary>
        public override LaunchPlan BuildLaunchPlan(ProfileDescriptor profile, IReadOnlyDictionary<string, System.Text.Json.JsonElement> values, bool resume) =>
            new(executable, Path.GetDirectoryName(executable)!, ["--no-launcher", "--rom", "/roms/my gaia.sfc"]);
        public override AchievementSnapshot ReadAchievements(ProfileDescriptor profile) => throw new NotSupportedException();
        public override IReadOnlyList<string> ValidateCustom(ProfileDescriptor profile, IReadOnlyDictionary<string, System.Text.Json.JsonElement> values) => [];
        public override void ApplySettings(ProfileDescriptor profile, IReadOnlyDictionary<string, System.Text.Json.JsonElement> values, string expectedRevision) { }
        /// <summary>
        /// Always ready, so Launch never stops at the readiness check.
        /// </summary>
        public override Readiness CheckReady(ProfileDescriptor profile, IReadOnlyDictionary<string, System.Text.Json.JsonElement> values) => new(true, "");
    }
}
