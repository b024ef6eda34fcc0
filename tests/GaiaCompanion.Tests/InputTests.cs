/// <summary>
/// Tests the input-binding layer. InputFiles loads and saves the engine's config and keybind files,
/// InputRules edits slots and resolves conflicts, InputProfile moves a model to and from JSON, and
/// the catalogs normalise key, chord and pad names. Models are compared through their exported
/// JSON. XInputPad's static Source hook is replaced for one test and always restored.
/// </summary>
public class InputTests
{
    private readonly InputFiles files = new(Support.Engine());

    /// <summary>
    /// Compares by serialized form, so any state that Export leaves out is not checked.
    /// </summary>
    private static void Same(InputModel expected, InputModel actual) =>
        Assert.Equal(InputProfile.Export(expected), InputProfile.Export(actual));

    [Fact]
    public void TheEnginesDefaultFilesLoadAsTheDefaultsAndAnUnchangedSaveWritesNothing()
    {
        var warnings = new List<string>();
        var loaded = files.Load(warnings);
        Assert.Empty(warnings);
        Same(InputModel.Defaults(), loaded);
        // Raw bytes are captured so that the later check catches any rewrite, even one that keeps
        // the same meaning.
        var config = File.ReadAllBytes(files.ConfigPath);
        var keybinds = File.ReadAllBytes(files.KeybindsPath);
        // Saving the model against an identical clone finds no differences, so both files must
        // stay byte-for-byte the same.
        files.Save(loaded, loaded.Clone());
        Assert.Equal(config, File.ReadAllBytes(files.ConfigPath));
        Assert.Equal(keybinds, File.ReadAllBytes(files.KeybindsPath));
    }

    [Fact]
    public void AChangedChordAndPadButtonRoundTripThroughConfigIni()
    {
        var before = files.Load();
        var after = before.Clone();
        InputRules.Set(after, BindingSlot.Hotkey("SaveState.3"), "Ctrl+Alt+F3");
        InputRules.Set(after, BindingSlot.PadHotkey("Rewind"), "L2+Back");
        InputRules.Set(after, BindingSlot.PadButton(1, SnesButton.Select), "R3");
        // Save compares before with after and returns the number of changed slots: one hotkey, one
        // pad hotkey and one pad button make 3.
        Assert.Equal(3, files.Save(before, after));
        var config = File.ReadAllText(files.ConfigPath);
        // Only the third SaveState entry changed, so that one entry is rewritten in place and its
        // neighbours in the comma list keep their defaults.
        Assert.Contains("SaveState = Shift+F1,Shift+F2,Ctrl+Alt+F3,Shift+F4,", config);
        // Player index 1 is written as ControlsP2, and Select is the fifth entry after the four
        // d-pad entries, so R3 lands there.
        Assert.Contains("ControlsP2 = DpadUp, DpadDown, DpadLeft, DpadRight, R3, Start,", config);
        Same(after, files.Load());
    }

    [Fact]
    public void AProfileExportedImportsAsTheSameModelAndAnUnknownKeyAbortsTheImport()
    {
        var model = InputModel.Defaults();
        InputPresets.Apply(model, 1, InputPresets.Keyboard[3]);
        model.SetDevice(1, 2);
        InputRules.Set(model, BindingSlot.Hotkey("Pause"), "Space", 1);
        var json = InputProfile.Export(model);
        Same(model, InputProfile.Import(json, InputModel.Defaults()));
        // Replacing one key name in the JSON with an unknown name makes Import throw, and the
        // message names the player and button whose value could not be read.
        var error = Assert.Throws<InvalidDataException>(() => InputProfile.Import(json.Replace("\"Keypad 3\"", "\"Hyper\""), InputModel.Defaults()));
        Assert.Equal("Player 2 a: 'Hyper' is not a key.", error.Message);
    }

    [Fact]
    public void ConflictsAreSwappedOrReplacedAcrossKeysPadButtonsAndShortcuts()
    {
        var model = InputModel.Defaults();
        var a = BindingSlot.Key(0, SnesButton.A);
        // Player 1's B holds Z; swapping A onto Z gives B the X that A had.
        Assert.Equal(new[] { BindingSlot.Key(0, SnesButton.B) }, InputRules.Conflicts(model, a, "Z"));
        InputRules.Swap(model, a, "Z");
        // Keys[0] holds player 1's keys in button order, with A at index 0 and B at index 1.
        Assert.Equal(("Z", "X"), (model.Keys[0][0], model.Keys[0][1]));
        // A game key on the pause key meets the shortcut; Replace takes it away.
        Assert.Equal(new[] { BindingSlot.Hotkey("Pause") }, InputRules.Conflicts(model, a, "P"));
        InputRules.Replace(model, a, "P");
        Assert.Empty(model.Hotkeys["Pause"]);
        // A modified chord never meets a game key.
        Assert.Empty(InputRules.Conflicts(model, BindingSlot.Hotkey("Rewind"), "Ctrl+P"));
        // A controller shortcut on player 1's Start meets that button and is not swapped with it.
        var fastForward = BindingSlot.PadHotkey("FastForward");
        Assert.Equal(new[] { BindingSlot.PadButton(0, SnesButton.Start) }, InputRules.Conflicts(model, fastForward, "Start"));
        InputRules.Swap(model, fastForward, "Start");
        Assert.Equal(("", "Start"), (model.Pad[0][(int)SnesButton.Start], model.PadHotkeys["FastForward"]));
        // Player 2's buttons never reach the controller shortcuts.
        Assert.Equal(new[] { BindingSlot.PadHotkey("Settings") }, InputRules.Conflicts(model, BindingSlot.PadButton(0, SnesButton.L), "L2+R3"));
        Assert.Empty(InputRules.Conflicts(model, BindingSlot.PadButton(1, SnesButton.L), "L2+R3"));
    }

    [Fact]
    public void ChordsAndPadNamesNormalise()
    {
        // Modifiers are reordered to Ctrl, Alt, Shift whatever their input order, 'control' is
        // accepted for Ctrl, case is fixed and outer spaces are dropped.
        Assert.Equal("Ctrl+Alt+Shift+F1", Chord.Normalize(" shift+ALT+control+f1 "));
        Assert.Equal("Alt+Return", Chord.Normalize("alt+return"));
        // A plus sign inside a key name such as 'Keypad +' is not taken as a separator.
        Assert.Equal("Ctrl+Keypad +", Chord.Normalize("Ctrl+Keypad +"));
        Assert.Null(Chord.Normalize("Ctrl+,"));
        Assert.Null(Chord.Normalize("Hyper+F1"));
        Assert.True(Chord.HasModifier("Shift+F1"));
        Assert.False(Chord.HasModifier("Keypad +"));
        Assert.Equal("Right Shift", KeyCatalog.NormalizeBinding("right shift"));
        Assert.Equal("None", KeyCatalog.NormalizeBinding("none"));
        Assert.Null(KeyCatalog.NormalizeBinding("Hyper"));
        Assert.Equal("Up", KeyCatalog.FromScan(0, false, 0x26)!.Name);
        Assert.Equal("L2+R3", PadCatalog.Normalize("l2 + r3"));
        // 'None' becomes an empty string, the same value an unbound pad slot holds in the model
        // above.
        Assert.Equal("", PadCatalog.Normalize("None"));
        Assert.Null(PadCatalog.Normalize("L2+Z"));
        Assert.Equal("ZL + R stick", PadCatalog.Label("L2+R3", PadStyle.Nintendo));
    }

    [Fact]
    public void XInputReadReportsTheSourcesButtonsAndTriggers()
    {
        try
        {
            // Only pad 0 reports input: button bits 0x1000, a left trigger of 200, a right trigger
            // of 20 and a stick x of -300; every other index reads as disconnected.
            XInputPad.Source = index => index == 0 ? new XInputPad.Report(0x1000, LeftTrigger: 200, RightTrigger: 20, ThumbLX: -300) : null;
            // Read returns pad-catalog indices, with the left trigger at 200 counted as L2 and the
            // right trigger at 20 not counted, and it hands back the stick's x through the first
            // out parameter.
            Assert.Equal(new[] { PadCatalog.Index("A"), PadCatalog.Index("L2") }, XInputPad.Read(0, out var x, out _));
            Assert.Equal(-300, x);
            Assert.Null(XInputPad.Read(1, out _, out _));
            Assert.Equal(new[] { 0 }, XInputPad.Connected());
        }
        finally { XInputPad.Source = null; }
    }
}
