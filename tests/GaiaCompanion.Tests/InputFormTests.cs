/// <summary>
/// Tests the input window end to end. Keyboard keys and shortcut chords picked from the list
/// window, with conflicts answered by Swap, are saved into keybinds.ini and config.ini. A
/// controller button is saved under the engine's button names. Importing an exported profile undoes
/// a later change. The window lays out with no clipped or overlapping controls at three scales.
/// </summary>
public class InputFormTests
{
    private readonly string engine = Support.Engine();

    /// <summary>
    /// Finds a button by AccessibleName; Single fails the test if the name is missing or shared.
    /// </summary>
    private static Button Named(Control form, string name) => Program.Descendants(form).OfType<Button>().Single(b => b.AccessibleName == name);

    /// <summary>Picks the entry with this label in the list window, as arrows and Use do.</summary>
    private static void Pick(string label) => Support.Answer<PickForm>(pick =>
    {
        var list = Program.Descendants(pick).OfType<ListBox>().Single();
        list.SelectedIndex = list.Items.IndexOf(label);
        Program.Descendants(pick).OfType<Button>().Single(b => b.Text == "Use").PerformClick();
    });

    [Fact]
    public void AKeyAnotherButtonHoldsIsSwappedAndSavedIntoKeybindsIni() => Support.Ui(() =>
    {
        using var form = new InputForm(engine, PadStyle.Xbox);
        form.Show();
        // The answers for the list window and the conflict window are set up before the click that
        // opens them.
        Pick("Z");
        Support.Answer<ConflictForm>(ask => Program.Descendants(ask).OfType<Button>().Single(b => b.Text == "Swap").PerformClick());
        Named(form, "Player 1 A (keyboard) pick from list").PerformClick();
        // Z was held by B, so Swap hands A's old key X to B.
        Assert.Equal(("Z", "X"), (Named(form, "Player 1 A (keyboard)").Text, Named(form, "Player 1 B (keyboard)").Text));
        Program.Descendants(form).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
        var keybinds = File.ReadAllText(Path.Combine(engine, "keybinds.ini"));
        Assert.Contains("[player1]\na       = Z\nb       = X\n", keybinds);
        Assert.Contains("[player2]\na       = X\nb       = Z\n", keybinds);
    });

    [Fact]
    public void SwappingAOneChordShortcutTradesItsChordAndSavesBothIntoConfigIni() => Support.Ui(() =>
    {
        using var form = new InputForm(engine, PadStyle.Xbox);
        form.Show();
        // Selects the third tab, where the save and load state shortcuts are.
        Program.Descendants(form).OfType<TabControl>().Single().SelectedIndex = 2;
        Pick("F3");
        Support.Answer<ConflictForm>(ask => Program.Descendants(ask).OfType<Button>().Single(b => b.Text == "Swap").PerformClick());
        Named(form, "Save state 3 (keyboard shortcut) pick from list").PerformClick();
        // F3 belonged to Load state 3, so Swap gives Load state 3 the old chord of Save state 3,
        // Shift+F3.
        Assert.Equal(("F3", "Shift+F3"), (Named(form, "Save state 3 (keyboard shortcut)").Text, Named(form, "Load state 3 (keyboard shortcut)").Text));
        Program.Descendants(form).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
        var config = File.ReadAllText(Path.Combine(engine, "config.ini"));
        // The third entry of each saved list carries the swapped chord.
        Assert.Contains("SaveState = Shift+F1,Shift+F2,F3,", config);
        Assert.Contains("LoadState = F1,F2,Shift+F3,", config);
    });

    [Fact]
    public void AControllerButtonChosenFromTheListIsSavedIntoConfigIni() => Support.Ui(() =>
    {
        using var form = new InputForm(engine, PadStyle.Nintendo);
        form.Show();
        Pick("ZL");
        Named(form, "Player 1 L (controller) pick from list").PerformClick();
        Assert.Equal("ZL", Named(form, "Player 1 L (controller)").Text);
        Program.Descendants(form).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
        // The saved line uses the engine's button names, so the ZL pick appears as L2 in its slot.
        Assert.Contains("Controls = DpadUp, DpadDown, DpadLeft, DpadRight, Back, Start, B, A, Y, X, L2, R1\n", File.ReadAllText(Path.Combine(engine, "config.ini")));
    });

    [Fact]
    public void ImportRestoresWhatWasExported() => Support.Ui(() =>
    {
        using var form = new InputForm(engine, PadStyle.Xbox);
        form.Show();
        var profile = Path.Combine(engine, "controls.json");
        form.ExportTo(profile);
        // Player indices are zero-based here: index 1 is "Player 2" in the control names.
        form.Bind(BindingSlot.Key(1, SnesButton.Start), "Q");
        Assert.Equal("Q", Named(form, "Player 2 Start (keyboard)").Text);
        form.ImportFrom(profile);
        // Enter is the value in the exported profile for that button.
        Assert.Equal("Enter", Named(form, "Player 2 Start (keyboard)").Text);
    });

    [Fact]
    public void TheWindowHasNoClippedOrOverlappingControlsAtAnyScale() => Support.Ui(() =>
    {
        var folder = Support.Scratch();
        foreach (var scale in new[] { 1f, 1.5f, 2f })
            Assert.Empty(InputForm.RenderSmoke(Path.Combine(engine, "babel-recomp.exe"), folder, scale, "snes"));
        // Three screenshots per scale, nine in all, land in the one folder.
        Assert.Equal(9, Directory.GetFiles(folder, "*.png").Length);
    });
}
