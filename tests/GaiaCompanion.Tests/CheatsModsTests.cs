/// <summary>
/// Tests the native mod settings window against an engine folder from Support. Every field's
/// control loads enabled. A toggle and a number survive ApplyChanges into state.toml and read back
/// through NativeModSettings. A deleted package manifest disables only that package's controls. A
/// language ROM is accepted or refused by the title in its header, and the chosen language is
/// recorded.
/// </summary>
public class CheatsModsTests
{
    /// <summary>
    /// Field initializers run for every test instance, so each test calls Support.Engine afresh.
    /// </summary>
    private readonly string engine = Support.Engine();

    /// <summary>
    /// Single fails the test if a field's control is missing or if its id is used by more than one
    /// control.
    /// </summary>
    private static IEnumerable<Control> Editors(Control form) =>
        NativeModSettings.Fields.Select(field => form.Controls.Find(field.Option.Id, true).Single());

    /// <summary>A ROM image whose cartridge header carries this title.</summary>
    private string Rom(string name, string title)
    {
        // A zero-filled 0x20000-byte image, with the title's ASCII bytes written from offset
        // 0xFFC0; nothing else in it is set.
        var bytes = new byte[0x20000];
        System.Text.Encoding.ASCII.GetBytes(title).CopyTo(bytes, 0xFFC0);
        var path = Path.Combine(engine, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void TheWindowLoadsEveryModFromTheEnginesCatalog() => Support.Ui(() =>
    {
        using var form = new CheatsModsForm(engine);
        Assert.All(Editors(form), editor => Assert.True(editor.Enabled, editor.Name));
        Assert.StartsWith("Native mod settings loaded.", form.StatusText);
    });

    [Fact]
    public void AToggleAndANumberAppliedLandInStateToml() => Support.Ui(() =>
    {
        using var form = new CheatsModsForm(engine);
        Support.Find<CheckBox>(form, "cheat.dp").Checked = true;
        Support.Find<NumericUpDown>(form, "cheat.dp-min").Value = 150;
        form.ApplyChanges();
        Assert.StartsWith("Native mod settings saved.", form.StatusText);
        var state = File.ReadAllText(Path.Combine(engine, "mods", "preloaded", "state.toml"));
        // The expected state.toml text holds 150 as a quoted string, while Read hands it back as
        // an int.
        Assert.Contains("amount = \"150\"", state);
        var read = NativeModSettings.Read(engine);
        Assert.True(read.Values["cheat.dp"].GetBoolean());
        Assert.Equal(150, read.Values["cheat.dp-min"].GetInt32());
        // An untouched toggle reads back false.
        Assert.False(read.Values["cheat.hp"].GetBoolean());
    });

    [Fact]
    public void AMissingPackageManifestDisablesItsControls() => Support.Ui(() =>
    {
        File.Delete(Path.Combine(engine, "mods", "preloaded", "packages", "iog.gaialabs", "1.0.0", "manifest.toml"));
        using var form = new CheatsModsForm(engine);
        // Only controls whose names start with "gaialabs." should be disabled; every other field
        // stays enabled.
        Assert.All(Editors(form), editor => Assert.Equal(!editor.Name.StartsWith("gaialabs."), editor.Enabled));
        Assert.StartsWith("Some controls are unavailable in this engine's catalog.", form.StatusText);
    });

    [Fact]
    public void ALanguageRomIsCheckedByItsHeaderAndTheChoiceIsRecorded() => Support.Ui(() =>
    {
        var spanish = Rom("tiempo.sfc", "ILLUSION OF TIME SPN ");
        using var form = new CheatsModsForm(engine, openLanguage: true);
        // A ROM with the wrong title is refused, with a status message, before the matching one is
        // accepted.
        Assert.False(form.UseLanguageRom(Rom("gaia.sfc", "ILLUSION OF GAIA USA ")));
        Assert.StartsWith("This is an Illusion of Gaia ROM, not a European one.", form.StatusText);
        Assert.True(form.UseLanguageRom(spanish));
        form.SelectLanguage("es");
        form.ApplyChanges();
        var language = NativeModSettings.ReadLanguage(engine);
        Assert.Equal("es", language.Selected);
        Assert.Equal(new NativeModSettings.LanguageRom("es", spanish, false), Assert.Single(language.Found));
        // CheckLanguage refuses a ROM whose header names a different language from the one
        // requested.
        var error = Assert.Throws<InvalidDataException>(() =>
            NativeModSettings.CheckLanguage(engine, "fr", new Dictionary<string, string> { ["fr"] = spanish }));
        Assert.Equal("That ROM is for Español, not Français.", error.Message);
    });
}
