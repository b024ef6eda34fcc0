/*
 * Shows a three-tab Controls dialog that edits both players' keyboard and controller bindings and
 * the shortcuts, and holds its own modal helpers for capturing, picking and settling conflicts.
 * InputForm loads a model from the game's folder, keeps an untouched copy beside an edited one,
 * and writes both back on Save. Every edit goes through Bind or InputRules, then Refresh reruns
 * each row's action to show the model again. CaptureForm, PickForm and ConflictForm return their
 * answer through DialogResult, plus Binding or Value. The static members add a launcher button and
 * render each tab for layout checks.
 */
namespace GaiaCompanion;

/// <summary>The Controls window: each player's keyboard and controller bindings, and the
/// shortcuts, read from and saved to keybinds.ini and config.ini beside the game.</summary>
internal sealed class InputForm : Form
{
    /// <summary>
    /// Palette shared by every form here; the helper dialogs read these fields rather than keeping
    /// their own.
    /// </summary>
    internal static readonly Color Background = ColorTranslator.FromHtml("#101A23");
    internal static readonly Color Surface = ColorTranslator.FromHtml("#1B2B37");
    internal static readonly Color Accent = ColorTranslator.FromHtml("#D7B46A");
    internal static readonly Color TextColor = ColorTranslator.FromHtml("#F2EBDD");
    internal static readonly Color Muted = ColorTranslator.FromHtml("#A7B5BD");

    /// <summary>
    /// Order matters: a device's position here is the index passed to model.SetDevice and returned
    /// by model.Device.
    /// </summary>
    private static readonly string[] Devices = ["Keyboard and controller", "Controller", "Keyboard", "Neither"];

    private readonly InputFiles files;
    private readonly PadStyle style;
    private readonly TabControl tabs;
    private readonly TextBox status = new();
    // Each row puts the model's current bindings into its controls.
    private readonly List<Action> rows = new();
    /// <summary>
    /// Messages from the last Load; Refresh appends them to every status text until the next Reload
    /// clears them.
    /// </summary>
    private readonly List<string> warnings = new();
    /// <summary>
    /// The model as last loaded from disk; Save receives it together with the edited model, and
    /// Revert rebuilds the edited one from it.
    /// </summary>
    private InputModel saved = InputModel.Defaults();
    private InputModel model = InputModel.Defaults();
    /// <summary>
    /// True while Refresh pushes the model into the combo boxes, so their SelectedIndexChanged
    /// handlers don't treat that as a user's choice.
    /// </summary>
    private bool syncing;

    internal InputForm(string engineDirectory, PadStyle style, float scale = 1f)
    {
        files = new InputFiles(engineDirectory);
        this.style = style;
        Text = "Illusion of Gaia · Controls";
        BackColor = Background;
        ForeColor = TextColor;
        Font = new Font("Segoe UI", 11F * scale);
        // Every size below follows the font, as in CaptureForm.
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.CenterParent;
        // One font height is the layout unit; at scale 1.25 the font is 13.75 pt, and every width
        // and offset grows with it.
        var u = Font.Height;
        // Without a primary screen the window keeps its full 48 by 40 units; otherwise it is cut
        // down to the work area.
        var area = Screen.PrimaryScreen?.WorkingArea.Size ?? new Size(u * 48, u * 40);
        ClientSize = new Size(Math.Min(u * 48, area.Width), Math.Min(u * 40, area.Height));

        tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            DrawMode = TabDrawMode.OwnerDrawFixed,
            SizeMode = TabSizeMode.Fixed,
            ItemSize = new Size(u * 9, u * 2),
            AccessibleName = "Controls sections"
        };
        // Tabs are owner drawn, so the selected tab's look comes from the drawing code, and
        // changing the selection has to invalidate the strip to repaint it.
        tabs.DrawItem += (_, e) => CheatsModsForm.DrawSectionTab(tabs, e);
        tabs.SelectedIndexChanged += (_, _) => tabs.Invalidate();
        // Pages are built before Reload runs, because building them is what fills rows; Reload's
        // Refresh then has every control to update.
        tabs.TabPages.Add(PlayerPage(0));
        tabs.TabPages.Add(PlayerPage(1));
        tabs.TabPages.Add(ShortcutsPage());

        var header = new Label { Text = "Controls", Dock = DockStyle.Top, Height = u * 2, Font = new Font(Font.FontFamily, Font.Size * 1.6f, FontStyle.Bold), ForeColor = Accent, Padding = new Padding(u, 0, 0, 0), UseMnemonic = false };
        status.ReadOnly = true;
        status.Multiline = true;
        status.Dock = DockStyle.Bottom;
        status.Height = u * 3;
        status.BorderStyle = BorderStyle.None;
        status.BackColor = Background;
        status.ForeColor = Muted;
        status.AccessibleName = "Controls status";
        // Right to left, so the first button added sits at the far right: Close, then Save,
        // Revert, Export and Import going left.
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = u * 5 / 2, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, u / 4, 0, 0) };
        actions.Controls.Add(MakeButton("Close", Close, false, Font));
        actions.Controls.Add(MakeButton("Save", Save, true, Font));
        actions.Controls.Add(MakeButton("Revert", Reload, false, Font));
        actions.Controls.Add(MakeButton("Export…", Export, false, Font));
        actions.Controls.Add(MakeButton("Import…", Import, false, Font));
        // Fill goes in first so the docked edges are laid out before it.
        Controls.Add(tabs);
        Controls.Add(header);
        Controls.Add(status);
        Controls.Add(actions);
        // Loading after the controls exist fills them at once; a load error appears in the status
        // box instead of stopping the window.
        Reload();
    }

    private TabPage PlayerPage(int player)
    {
        var u = Font.Height;
        var page = new TabPage("Player " + (player + 1)) { BackColor = Background, ForeColor = TextColor };
        var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        page.Controls.Add(body);
        var y = u / 2;
        // Adds a label and a combo at the current y and moves y down two units, so rows stack in
        // the order they are created.
        ComboBox Choice(string label, IEnumerable<string> items, Action<int> chosen)
        {
            body.Controls.Add(RowLabel(label, y, u * 10));
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Surface, ForeColor = TextColor, Location = new Point(u * 11, y), Width = u * 18, AccessibleName = $"Player {player + 1} {label}" };
            combo.Items.AddRange(items.ToArray<object>());
            combo.SelectedIndexChanged += (_, _) => { if (!syncing && combo.SelectedIndex >= 0) chosen(combo.SelectedIndex); };
            body.Controls.Add(combo);
            y += u * 2;
            return combo;
        }
        // Picking a device writes it straight into the model and redraws every row, because it may
        // change other bindings.
        var device = Choice("Device", Devices, index => { model.SetDevice(player, index); Refresh(""); });
        rows.Add(() => device.SelectedIndex = model.Device(player));
        foreach (var presets in new[] { InputPresets.Keyboard, InputPresets.Controller })
        {
            // Entry 0 is a placeholder, so a chosen index n applies preset n − 1; choosing the
            // placeholder does nothing.
            var combo = Choice(presets == InputPresets.Keyboard ? "Keyboard preset" : "Controller preset",
                ["Choose a preset…", .. presets.Select(p => p.Name)], index =>
                {
                    if (index == 0) return;
                    InputPresets.Apply(model, player, presets[index - 1]);
                    Refresh(presets[index - 1].Name + " applied. " + presets[index - 1].Description);
                });
            // Each Refresh puts the preset combos back on the placeholder, so the same preset can
            // be applied again later.
            rows.Add(() => combo.SelectedIndex = 0);
        }
        y += u / 2;
        body.Controls.Add(RowLabel("Button", y, u * 10, Muted));
        body.Controls.Add(RowLabel("Keyboard", y, u * 10, Muted, u * 11));
        body.Controls.Add(RowLabel("Controller", y, u * 10, Muted, u * 26));
        y += u * 2;
        // One row per SnesButton value; the enum value is also the index into model.Keys and
        // model.Pad, so values must run from 0 without gaps.
        foreach (var button in Enum.GetValues(typeof(SnesButton)).Cast<SnesButton>())
        {
            body.Controls.Add(RowLabel(button.ToString(), y, u * 10));
            // Index 0, since a button holds a single key and a single pad binding.
            var key = BindingRow(body, BindingSlot.Key(player, button), 0, y, u * 11);
            var pad = BindingRow(body, BindingSlot.PadButton(player, button), 0, y, u * 26);
            rows.Add(() =>
            {
                // A stored name the key catalog doesn't know is shown as it stands rather than
                // hidden.
                key.Text = KeyCatalog.ByName(model.Keys[player][(int)button])?.Label ?? model.Keys[player][(int)button];
                pad.Text = PadCatalog.Label(model.Pad[player][(int)button], style);
            });
            y += u * 2;
        }
        return page;
    }

    private TabPage ShortcutsPage()
    {
        var u = Font.Height;
        var page = new TabPage("Shortcuts") { BackColor = Background, ForeColor = TextColor };
        var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        page.Controls.Add(body);
        var y = u / 2;
        body.Controls.Add(RowLabel("Shortcut", y, u * 12, Muted));
        body.Controls.Add(RowLabel("Keyboard (click to add)", y, u * 14, Muted, u * 13));
        body.Controls.Add(RowLabel("Controller", y, u * 10, Muted, u * 33));
        y += u * 2;
        // Each shortcut row has keyboard chords, a Clear button and one controller binding, and
        // all three read and write by the catalog id.
        foreach (var definition in HotkeyCatalog.All)
        {
            var id = HotkeyCatalog.Id(definition);
            var slot = BindingSlot.Hotkey(id);
            body.Controls.Add(RowLabel(definition.Label, y, u * 12));
            // A slotted shortcut holds one chord, which a new one replaces; a whole row collects them.
            var keys = BindingRow(body, slot, -1, y, u * 13, u * 11);
            // Clear passes the last chord's index with an empty binding; with two chords, index 1.
            // Refresh disables the button when the list is empty, so Count − 1 is never −1 from a
            // click.
            var clear = MakeButton("Clear", () =>
            {
                // InputRules.Set gets the empty string; what it does with it at that index is left
                // to InputRules.
                InputRules.Set(model, slot, "", model.Hotkeys[id].Count - 1);
                Refresh("");
            }, false, Font);
            clear.Location = new Point(u * 27, y);
            clear.AccessibleName = definition.Label + " clear one chord";
            body.Controls.Add(clear);
            var pad = BindingRow(body, BindingSlot.PadHotkey(id), 0, y, u * 33);
            rows.Add(() =>
            {
                // Chords are joined with commas, and an empty list reads "None".
                keys.Text = model.Hotkeys[id].Count == 0 ? "None" : string.Join(", ", model.Hotkeys[id]);
                clear.Enabled = model.Hotkeys[id].Count > 0;
                pad.Text = PadCatalog.Label(model.PadHotkeys[id], style);
            });
            y += u * 2;
        }
        return page;
    }

    /// <summary>A binding's button, which captures, and its "…" button, which picks from a list.
    /// An index below 0 appends to a whole row's chords and picks a slotted shortcut's one.</summary>
    private Button BindingRow(Panel body, BindingSlot slot, int index, int y, int x, int width = 0)
    {
        var u = Font.Height;
        var bind = MakeButton("", () => CaptureBinding(slot, index), false, Font);
        // Without a given width the capture button is 11 units wide; the pick button goes a
        // quarter unit after its right edge.
        bind.Bounds = new Rectangle(x, y, width > 0 ? width : u * 11, bind.Height);
        bind.AccessibleName = slot.Describe(style);
        var pick = MakeButton("…", () => PickBinding(slot, index), false, Font);
        pick.Bounds = new Rectangle(bind.Right + u / 4, y, u * 2, bind.Height);
        pick.AccessibleName = slot.Describe(style) + " pick from list";
        body.Controls.Add(bind);
        body.Controls.Add(pick);
        return bind;
    }

    /// <summary>
    /// Labels are indented half a unit and dropped a quarter unit so their text lines up with the
    /// buttons in the same row; long text ends in an ellipsis.
    /// </summary>
    private Label RowLabel(string text, int y, int width, Color? color = null, int x = 0) =>
        new() { Text = text, Location = new Point(x + Font.Height / 2, y + Font.Height / 4), Size = new Size(width - Font.Height / 2, Font.Height * 3 / 2), ForeColor = color ?? TextColor, UseMnemonic = false, AutoEllipsis = true };

    /// <summary>
    /// Turns BindingRow's index into a real position. Zero or more is kept. Below zero, a slotted
    /// shortcut uses 0, and a whole row uses the chord count, which appends: with 2 chords the new
    /// one goes to index 2.
    /// </summary>
    private int Index(BindingSlot slot, int index) =>
        index >= 0 ? index : HotkeyCatalog.Find(slot.HotkeyId).Slot >= 0 ? 0 : model.Hotkeys[slot.HotkeyId].Count;

    private void CaptureBinding(BindingSlot slot, int index)
    {
        // Pad capture for pad and pad-shortcut slots, chord capture with modifiers for keyboard
        // shortcuts, and a single key otherwise.
        using var capture = new CaptureForm(slot.Describe(style), slot.Kind is "pad" or "padhotkey", slot.Kind == "hotkey", slot.Player, style, Font);
        var answer = capture.ShowDialog(this);
        // OK sets, Abort (Clear, Backspace or Delete) clears, and Cancel keeps what was there.
        if (answer == DialogResult.OK) Bind(slot, capture.Binding!, Index(slot, index));
        else if (answer == DialogResult.Abort) Bind(slot, "", index >= 0 ? index : 0);
    }

    private void PickBinding(BindingSlot slot, int index)
    {
        // Each list pairs the stored id with the label shown. Pad lists start with an empty id for
        // None, keyboard-button lists with "None", and shortcut lists offer only keys that have a
        // shortcut name.
        List<(string Id, string Label)> items = slot.Kind switch
        {
            "pad" or "padhotkey" => [("", "None"), .. PadCatalog.Names.Select(n => (n, PadCatalog.Label(n, style)))],
            "hotkey" => [.. KeyCatalog.All.Where(k => k.Hotkey is not null).Select(k => (k.Hotkey!, k.Label))],
            _ => [("None", "None"), .. KeyCatalog.All.Select(k => (k.Name, k.Label)), .. KeyCatalog.MouseNames.Select(m => (m, m))],
        };
        // The current value is read at index 0 when the row appends, so the list opens on the
        // first chord there.
        using var pick = new PickForm(slot.Describe(style), items, InputRules.Get(model, slot, Math.Max(0, index)), Font);
        // Cancelling the list changes nothing; a choice goes through Bind, so conflicts are
        // checked as with capture.
        if (pick.ShowDialog(this) == DialogResult.OK) Bind(slot, pick.Value!, Index(slot, index));
    }

    /// <summary>Writes a binding, asking first how to settle a conflict: Swap, Replace or Cancel.</summary>
    internal void Bind(BindingSlot slot, string binding, int index = 0)
    {
        // With no conflict the binding is set without asking.
        var conflicts = InputRules.Conflicts(model, slot, binding);
        if (conflicts.Count == 0) InputRules.Set(model, slot, binding, index);
        else
        {
            // Pad bindings are stored as names, so the message shows them in the chosen pad style;
            // keys are shown as stored.
            var shown = slot.Kind is "pad" or "padhotkey" ? PadCatalog.Label(binding, style) : binding;
            using var ask = new ConflictForm($"{shown} is already used by {string.Join(", ", conflicts.Select(c => c.Describe(style)))}.",
                conflicts.Any(c => InputRules.SameFamily(c, slot)), Font);
            // Yes is Swap and No is Replace, matching ConflictForm's buttons; Swap is offered only
            // when a conflicting slot is in the same family.
            switch (ask.ShowDialog(this))
            {
                case DialogResult.Yes: InputRules.Swap(model, slot, binding, index); break;
                case DialogResult.No: InputRules.Replace(model, slot, binding, index); break;
                // Cancel or closing the dialog returns before Refresh, leaving the model and the
                // screen as they were.
                default: return;
            }
        }
        Refresh("");
    }

    private void Refresh(string message)
    {
        // The flag is cleared in finally, so a failing row can't leave the combos ignoring user
        // choices afterwards.
        syncing = true;
        try { rows.ForEach(row => row()); }
        finally { syncing = false; }
        // Shared keyboard keys are worked out again on each refresh, so the note goes away once
        // the players no longer overlap.
        var shared = InputRules.SharedKeyboardKeys(model);
        // Lines are the message, the shared-keys note, then load warnings; empty ones are dropped,
        // so Refresh("") shows only the notes.
        status.Text = string.Join(Environment.NewLine, new[] { message }
            .Concat(shared.Count == 0 ? [] : ["Both players use the same keys for " + string.Join(", ", shared) + "."])
            .Concat(warnings).Where(x => x.Length > 0));
    }

    private void Reload()
    {
        // Warnings are cleared first so a reload shows only the current files' problems.
        warnings.Clear();
        try
        {
            // If Load throws, saved and model keep their earlier values and the error becomes the
            // status text.
            saved = files.Load(warnings);
            // The edited model is a clone, so edits never change saved until the next load.
            model = saved.Clone();
            Refresh("Bindings loaded from " + files.Directory + ".");
        }
        catch (Exception error) { Refresh(error.Message); }
    }

    private void Save()
    {
        try
        {
            // Save gets the loaded copy and the edited model and returns a count of values
            // written.
            var written = files.Save(saved, model);
            // Reloading makes saved match what is now on disk; its status text is replaced on the
            // next line.
            Reload();
            // Singular for one: "Saved 1 value", "Saved 3 values".
            Refresh($"Saved {written} value{(written == 1 ? "" : "s")} to keybinds.ini and config.ini.");
        }
        catch (Exception error) { Refresh("Could not save: " + error.Message); }
    }

    private void Import()
    {
        using var dialog = new OpenFileDialog { Title = "Import bindings", Filter = "Bindings profile (*.json)|*.json", CheckFileExists = true };
        if (dialog.ShowDialog(this) == DialogResult.OK) ImportFrom(dialog.FileName);
    }

    internal void ImportFrom(string path)
    {
        try
        {
            // The profile is read over the current model, and nothing reaches the game's files
            // until Save.
            model = InputProfile.Import(File.ReadAllText(path), model);
            Refresh("Imported " + Path.GetFileName(path) + ". Save to use it.");
        }
        catch (Exception error) { Refresh("Could not import: " + error.Message); }
    }

    private void Export()
    {
        using var dialog = new SaveFileDialog { Title = "Export bindings", Filter = "Bindings profile (*.json)|*.json", FileName = "controls.json" };
        if (dialog.ShowDialog(this) == DialogResult.OK) ExportTo(dialog.FileName);
    }

    internal void ExportTo(string path)
    {
        try
        {
            // Exports the edited model, including changes not yet saved.
            File.WriteAllText(path, InputProfile.Export(model));
            Refresh("Exported to " + Path.GetFileName(path) + ".");
        }
        catch (Exception error) { Refresh("Could not export: " + error.Message); }
    }

    internal static Button MakeButton(string text, Action action, bool primary, Font font)
    {
        var u = font.Height;
        // The width is the bold text's measured width plus two units, so every button fits its
        // label with one unit each side.
        var button = new Button
        {
            Text = text,
            Font = new Font(font, FontStyle.Bold),
            Size = new Size(TextRenderer.MeasureText(text, new Font(font, FontStyle.Bold)).Width + u * 2, u * 2),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Accent : Surface,
            ForeColor = primary ? Background : TextColor,
            Margin = new Padding(0, 0, u / 2, 0),
            Cursor = Cursors.Hand,
            UseMnemonic = false
        };
        // Primary buttons are filled with the accent and bordered in it; others get a fixed
        // grey-blue border.
        button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(64, 81, 92);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Only "snes" gives Nintendo prompts; "auto" and every other value give Xbox prompts.
    /// </summary>
    private static PadStyle StyleOf(string prompts) => prompts == "snes" ? PadStyle.Nintendo : PadStyle.Xbox;

    internal static void AddLauncherButton(LauncherForm form, LauncherController controller)
    {
        // Single throws unless exactly one panel holds a button named "Play", so the button can't
        // be added to the wrong bar.
        FlowLayoutPanel actionBar = Program.Descendants(form)
            .OfType<FlowLayoutPanel>()
            .Single(panel => panel.Controls.OfType<Button>()
                .Any(button => button.AccessibleName == "Play"));
        // The new button copies size, margin and font from the bar's first button so it matches
        // its neighbours.
        Button play = actionBar.Controls.OfType<Button>().First();
        Button controls = new()
        {
            Text = "Controls",
            Name = "gaia.controls",
            AccessibleName = "Controls",
            Width = play.Width,
            Height = play.Height,
            Margin = play.Margin,
            Font = play.Font,
            FlatStyle = FlatStyle.Flat,
            BackColor = actionBar.BackColor,
            ForeColor = ColorTranslator.FromHtml(controller.Definition.Theme.Muted),
            Cursor = Cursors.Hand,
            UseMnemonic = false,
        };
        controls.FlatAppearance.BorderColor = actionBar.BackColor;
        controls.FlatAppearance.MouseOverBackColor = ColorTranslator.FromHtml(controller.Definition.Theme.Surface);
        controls.Click += (_, _) =>
        {
            try
            {
                // Each check throws so that the one catch below shows the reason; the form opens
                // only after all three pass.
                if (controller.HasChanges)
                {
                    throw new InvalidOperationException("Apply or Revert your settings before opening Controls.");
                }

                // engine.path is the game program; a missing value becomes an empty string, which
                // fails the check below.
                string executable = controller.Snapshot.Values["engine.path"].GetString() ?? "";
                if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable))
                {
                    throw new InvalidOperationException("Set the game program on the Game page, then Apply.");
                }

                // A running game would keep using what it read at start, so edits would do nothing
                // until a restart.
                if (NativeModSettings.IsEngineRunning(executable))
                {
                    throw new InvalidOperationException("Close the game before changing its controls. It reads them when it starts.");
                }

                using InputForm input = new(Path.GetDirectoryName(executable)!, StyleOf(controller.Snapshot.Values["input.prompts"].GetString() ?? "auto")) { Icon = form.Icon };
                input.ShowDialog(form);
            }
            catch (Exception error)
            {
                MessageBox.Show(form, error.Message, "Could not open Controls", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
        // Added last, so the button follows the existing ones in the bar's flow.
        actionBar.Controls.Add(controls);
    }

    /// <summary>Saves a PNG of each tab at this scale and returns a message for each visible
    /// control that its parent clips or that overlaps a visible sibling.</summary>
    internal static IEnumerable<string> RenderSmoke(string executable, string outputDirectory, float scale, string prompts)
    {
        Directory.CreateDirectory(outputDirectory);
        // StartPosition Manual and the origin location give fixed coordinates for the screenshots.
        using var form = new InputForm(Path.GetDirectoryName(Path.GetFullPath(executable))!, StyleOf(prompts), scale)
        {
            StartPosition = FormStartPosition.Manual,
            Location = Point.Empty
        };
        form.Show();
        var failures = new List<string>();
        // Each tab is selected before its screenshot so its page is the one shown.
        for (var i = 0; i < form.tabs.TabCount; i++)
        {
            form.tabs.SelectedIndex = i;
            // A file name is built from the scale and tab, as in "controls-125-player-1.png" at
            // 1.25.
            var name = form.tabs.TabPages[i].Text.Replace(' ', '-').ToLowerInvariant();
            LauncherForm.SaveScreenshot(form, Path.Combine(outputDirectory, $"controls-{scale * 100:0}-{name}.png"));
            // Layout is checked on the whole form while this tab is shown, so hidden pages are not
            // counted.
            failures.AddRange(LayoutFailures(form, $"{scale * 100:0}% {form.tabs.TabPages[i].Text}"));
        }
        form.Close();
        return failures;
    }

    internal static IEnumerable<string> LayoutFailures(Control parent, string where)
    {
        // Only visible controls are compared, so hidden ones are never reported.
        var shown = parent.Controls.Cast<Control>().Where(c => c.Visible).ToList();
        foreach (var child in shown)
        {
            // A child counts as clipped when any part lies outside the parent's display rectangle,
            // even by one pixel.
            if (!parent.DisplayRectangle.Contains(child.Bounds))
                yield return $"{where}: {Describe(child)} is clipped by {Describe(parent)}";
            // Each pair is checked once: a child is tested only against siblings after it, so an
            // overlap is reported once.
            foreach (var sibling in shown.Skip(shown.IndexOf(child) + 1).Where(s => s.Bounds.IntersectsWith(child.Bounds)))
                yield return $"{where}: {Describe(child)} overlaps {Describe(sibling)}";
            // A spin box lays out its own text box and buttons; Mono lets the two overlap.
            if (child is UpDownBase) continue;
            // The check goes down through every level of children except spin boxes.
            foreach (var failure in LayoutFailures(child, where)) yield return failure;
        }
    }

    /// <summary>
    /// Uses the accessible name if set, otherwise the text, so reports name controls as a screen
    /// reader would.
    /// </summary>
    private static string Describe(Control control) =>
        $"{control.GetType().Name} '{control.AccessibleName ?? control.Text}'";
}

/// <summary>Waits for the next key, or controller button, to bind. Esc cancels, Backspace or
/// Delete clears, and the form closes itself after ten seconds.</summary>
internal sealed class CaptureForm : Form
{
    /// <summary>
    /// True for pad capture, where keys other than Esc, Backspace and Delete are ignored.
    /// </summary>
    private readonly bool pad;
    /// <summary>
    /// True for keyboard-shortcut capture, which allows modifiers and chords.
    /// </summary>
    private readonly bool hotkey;
    private readonly int player;
    private readonly PadStyle style;
    /// <summary>
    /// The timer polls the pads about sixty times a second and also drives the ten-second timeout.
    /// </summary>
    private readonly System.Windows.Forms.Timer poll = new() { Interval = 16 };
    // What each pad already held when polling began, so a button held while the form opens isn't
    // taken as the answer. One per player.
    private readonly HashSet<int>[] ignore = [ [], [], [], [] ];
    // The buttons each pad holds in the current pass; they join a newly pressed button as a chord.
    private readonly HashSet<int>[] chord = [ [], [], [], [] ];
    private readonly Label hint;
    private readonly System.Diagnostics.Stopwatch opened = new();
    /// <summary>
    /// The whole seconds last shown, so the hint is rewritten only when the countdown changes; −1
    /// forces the first update.
    /// </summary>
    private int shownSeconds = -1;

    /// <summary>
    /// Set only by Finish, just before DialogResult becomes OK; null after Cancel or Clear.
    /// </summary>
    internal string? Binding { get; private set; }

    internal CaptureForm(string title, bool pad, bool hotkey, int player, PadStyle style, Font font)
    {
        this.pad = pad;
        this.hotkey = hotkey;
        this.player = player;
        this.style = style;
        Text = "Change binding";
        Font = font;
        BackColor = InputForm.Surface;
        ForeColor = InputForm.TextColor;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        // With KeyPreview the form sees keys before its buttons do.
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.None;
        AutoSize = true;
        // The window grows and shrinks to fit its labels, so long titles change its size rather
        // than clip.
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var padding = font.Height;
        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Padding = new Padding(padding * 3 / 2),
            WrapContents = false
        };
        layout.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font(font.FontFamily, font.Size * 1.4f, FontStyle.Bold), ForeColor = InputForm.Accent, UseMnemonic = false });
        layout.Controls.Add(new Label
        {
            Text = pad ? "Press a controller button (hold LT first for an LT + button chord)…" : hotkey ? "Press a key, with Shift, Ctrl or Alt if you like…" : "Press a key…",
            AutoSize = true,
            MaximumSize = new Size(padding * 26, 0),
            UseMnemonic = false,
            Margin = new Padding(0, padding / 2, 0, 0)
        });
        hint = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(padding * 26, 0),
            ForeColor = InputForm.Muted,
            UseMnemonic = false,
            Margin = new Padding(0, padding / 2, 0, 0)
        };
        layout.Controls.Add(hint);
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, padding, 0, 0) };
        buttons.Controls.Add(InputForm.MakeButton("Cancel", () => DialogResult = DialogResult.Cancel, false, font));
        buttons.Controls.Add(InputForm.MakeButton("Clear", () => DialogResult = DialogResult.Abort, false, font));
        // Cancel and Clear stay clickable but are off the Tab order: pressing the key being
        // typed would otherwise press whichever of them it follows.
        foreach (Control button in buttons.Controls)
        {
            button.TabStop = false;
        }
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        // Polling starts in Shown, not here, so the held-buttons snapshot is taken when the window
        // appears.
        poll.Tick += (_, _) => Poll();
        Shown += (_, _) =>
        {
            // Register what is already held on every pad.
            for (var p = 0; p < 4; p++)
            {
                // A pad that Read returns null for is treated as holding nothing, so it adds no
                // ignored buttons.
                foreach (var held in XInputPad.Read(p, out _, out _) ?? [])
                {
                    ignore[p].Add(held);
                }
            }

            opened.Restart();
            poll.Start();
        };
        // Stopping the timer on close keeps Poll from running after the dialog has returned.
        FormClosed += (_, _) => poll.Stop();
        UpdateHint();
    }

    private void UpdateHint()
    {
        // Whole seconds are dropped: after 3.4 s the hint reads 7, and it never shows less than 0.
        var remaining = Math.Max(0, 10 - (int)opened.Elapsed.TotalSeconds);
        shownSeconds = remaining;
        hint.Text = $"{(pad ? "Keyboard: " : "")}Esc cancels · Backspace or Delete clears{(pad ? "" : " · a controller's B cancels")} · closes in {remaining} s";
    }

    /// <summary>
    /// A key HandleKey deals with never reaches the base class, so Esc or Enter can't also press a
    /// button.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
        HandleKey(ref msg) || base.ProcessCmdKey(ref msg, keyData);

    protected override void WndProc(ref Message m)
    {
        // Keys reach the key-up path through WndProc so Print Screen, whose release never
        // comes in a key-down of its own, ends the wait like any other key.
        // 0x0101 is WM_KEYUP, 0x0105 is WM_SYSKEYUP.
        if (m.Msg is 0x0101 or 0x0105 && HandleKeyUp(ref m))
        {
            return;
        }

        // Other messages, and key-ups HandleKeyUp doesn't use, get the normal handling.
        base.WndProc(ref m);
    }

    private bool HandleKey(ref Message msg)
    {
        // 0x0100 is WM_KEYDOWN, 0x0104 is WM_SYSKEYDOWN.
        if (msg.Msg is not (0x0100 or 0x0104))
        {
            return false;
        }

        // wParam holds the virtual-key code.
        var key = (int)msg.WParam.ToInt64();
        // lParam carries the scan code in bits 16 to 23 and the extended-key flag in bit 24, read
        // below.
        var flags = msg.LParam.ToInt64();

        if (key == (int)Keys.Escape)
        {
            DialogResult = DialogResult.Cancel;
            return true;
        }

        if (key is (int)Keys.Back or (int)Keys.Delete)
        {
            DialogResult = DialogResult.Abort;
            return true;
        }

        // Esc, Backspace and Delete are already handled above, so they still work when waiting for
        // a controller.
        if (pad)
        {
            // A controller button is awaited; other keys do nothing.
            return true;
        }

        // The scan code and extended flag tell apart keys that share a virtual-key code; null
        // means the catalog has no such key.
        var info = KeyCatalog.FromScan((int)((flags >> 16) & 0xFF), (flags >> 24 & 1) != 0, key);
        if (info is null)
        {
            hint.Text = "That key is not one the game can read. Try another.";
            return true;
        }

        // A game button binds one key with no modifiers.
        if (!hotkey)
        {
            Finish(info.Name);
            return true;
        }

        // Modifier keys wait: a second key joins them as a chord, or releasing them binds the
        // modifier alone.
        if (key is (int)Keys.ShiftKey or (int)Keys.ControlKey or (int)Keys.Menu or
            (int)Keys.LShiftKey or (int)Keys.RShiftKey or (int)Keys.LControlKey or
            (int)Keys.RControlKey or (int)Keys.LMenu or (int)Keys.RMenu)
        {
            // If another key comes down first, it is bound with the modifiers held and this one is
            // dropped; if not, HandleKeyUp binds this.
            pendingModifier = info.Name;
            return true;
        }

        // A key without a shortcut name can't be written as a shortcut, so the wait goes on.
        if (info.Hotkey is null)
        {
            hint.Text = $"{info.Label} cannot be a shortcut key (config.ini reserves it). Pick another.";
            return true;
        }

        // Modifiers are read now, as held at the key-down, not from the message.
        var modifiers = ModifierKeys;
        Finish(Chord.Make(info,
            modifiers.HasFlag(Keys.Shift),
            modifiers.HasFlag(Keys.Control),
            modifiers.HasFlag(Keys.Alt)));
        return true;
    }

    private bool HandleKeyUp(ref Message m)
    {
        var key = (int)m.WParam.ToInt64();
        // Not used for pad capture, so Print Screen there is passed on like any other key.
        if (!pad && key == (int)Keys.PrintScreen)
        {
            // Print Screen arrives only as a release, so the release ends the wait. A key
            // held together with it joins as a modifier, the same as any other hotkey.
            var info = KeyCatalog.ByName("PrintScreen")!;
            var modifiers = ModifierKeys;
            Finish(hotkey
                ? Chord.Make(info, modifiers.HasFlag(Keys.Shift), modifiers.HasFlag(Keys.Control), modifiers.HasFlag(Keys.Alt))
                : info.Name);
            return true;
        }

        // Releasing a lone modifier binds it alone; this assumes each modifier in the catalog has
        // a shortcut name.
        if (hotkey && pendingModifier is not null)
        {
            var modifier = KeyCatalog.ByName(pendingModifier)!;
            pendingModifier = null;
            // The modifier's shortcut name is bound with no other key.
            Finish(modifier.Hotkey!);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Name of a modifier pressed during shortcut capture, waiting for another key or its own
    /// release.
    /// </summary>
    private string? pendingModifier;

    private void Poll()
    {
        // The timeout is checked first, so no button is read once ten seconds have passed.
        if (opened.Elapsed.TotalSeconds >= 10)
        {
            DialogResult = DialogResult.Cancel;
            return;
        }

        // Same whole-second figure as UpdateHint, so the hint is rewritten about once a second and
        // not each tick.
        if (10 - (int)opened.Elapsed.TotalSeconds != shownSeconds)
        {
            UpdateHint();
        }

        // The left trigger alone never answers at once, so it can start a chord.
        var trigger = PadCatalog.Index("L2"); // the left trigger
        // Every pad is polled; the first to answer wins.
        for (var p = 0; p < 4; p++)
        {
            // A pad that returns null counts as holding nothing, so an unplugged pad can't answer.
            var buttons = XInputPad.Read(p, out _, out _) ?? [];

            // A button held at opening counts again once it has been released.
            ignore[p].IntersectWith(buttons);
            // Only buttons pressed since the form opened count.
            var current = buttons.Where(b => !ignore[p].Contains(b)).ToHashSet();
            // In keyboard capture the pads are watched only for B; in pad capture they give the
            // answer.
            if (!pad)
            {
                // A controller's B cancels a keyboard capture.
                if (current.Contains(PadCatalog.Index("B")))
                {
                    DialogResult = DialogResult.Cancel;
                    return;
                }
            }
            else
            {
                // The chord is what the pad holds in this pass.
                chord[p].UnionWith(current);
                // After the union and the intersection the chord equals exactly what is held now.
                chord[p].IntersectWith(current);

                // A newly pressed button other than LT answers at once, together with whatever
                // else is held. LT pressed and released alone answers with just "L2".
                var lead = current.Where(b => b != trigger && !previous[p].Contains(b)).DefaultIfEmpty(-1).First();
                // −1 from DefaultIfEmpty means no new non-trigger button this pass.
                if (lead >= 0)
                {
                    // Held buttons except the lead are sorted by index and come first, the lead
                    // last: LT held and A newly pressed gives the trigger's name, '+', then A's
                    // name.
                    Finish(string.Join('+', chord[p].Where(b => b != lead).OrderBy(b => b).Select(b => PadCatalog.Names[b]).Append(PadCatalog.Names[lead])));
                    return;
                }

                // The previous pass held only the trigger and this one holds nothing, so the
                // trigger was pressed and let go alone.
                if (previous[p].SetEquals([ trigger ]) && current.Count == 0)
                {
                    Finish("L2");
                    return;
                }

                // Updated only when no answer came, so the next pass compares against this one.
                previous[p] = current;
            }
        }
    }

    // The set of buttons seen in the last pass, so a chord button held across passes isn't
    // taken for the next one.
    private readonly HashSet<int>[] previous = [ [], [], [], [] ];

    /// <summary>
    /// Setting DialogResult closes the modal form, and the caller reads Binding.
    /// </summary>
    private void Finish(string binding)
    {
        Binding = binding;
        DialogResult = DialogResult.OK;
    }
}

/// <summary>A list of the choices for one setting, with the one there now picked: arrows then
/// Enter, a double-click, or Use.</summary>
internal sealed class PickForm : Form
{
    /// <summary>
    /// Rows match items by position, so the selected index finds the chosen id.
    /// </summary>
    private readonly ListBox list = new();
    private readonly List<(string Id, string Label)> items;

    internal string? Value { get; private set; }

    /// <summary>
    /// Items are (stored id, shown label) pairs; current is an id.
    /// </summary>
    internal PickForm(string title, List<(string Id, string Label)> items, string current, Font font)
    {
        this.items = items;
        Text = $"Pick · {title}";
        Font = font;
        BackColor = InputForm.Surface;
        ForeColor = InputForm.TextColor;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.None;
        var padding = font.Height;
        ClientSize = new Size(padding * 24, padding * 26);

        list.Dock = DockStyle.Fill;
        list.BackColor = InputForm.Background;
        list.ForeColor = ForeColor;
        list.BorderStyle = BorderStyle.None;
        list.IntegralHeight = false;
        list.AccessibleName = title;
        foreach (var (_, label) in items)
        {
            list.Items.Add(label);
        }

        // Ids are compared without case; if current matches none, the first item is selected, so
        // the list never opens with nothing selected.
        list.SelectedIndex = Math.Max(0, items.FindIndex(i => i.Id.Equals(current, StringComparison.OrdinalIgnoreCase)));
        list.DoubleClick += (_, _) => Choose();
        list.KeyDown += (_, e) =>
        {
            // The key press is suppressed so Enter doesn't also reach the form after choosing.
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                Choose();
            }
        };

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, padding / 2, 0, 0) };
        var cancel = InputForm.MakeButton("Cancel", () => DialogResult = DialogResult.Cancel, false, font);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(InputForm.MakeButton("Use", Choose, true, font));
        // Esc and the window's close both give Cancel, and Value stays null.
        CancelButton = cancel;

        var layout = new Panel { Dock = DockStyle.Fill, Padding = new Padding(padding) };
        layout.Controls.Add(list);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
    }

    private void Choose()
    {
        // Nothing happens without a selection, so Value is set only with a real choice.
        if (list.SelectedIndex < 0)
        {
            return;
        }

        Value = items[list.SelectedIndex].Id;
        DialogResult = DialogResult.OK;
    }
}

/// <summary>The conflict panel's modal: swap the bindings, or let this one win and unbind
/// the other. Replace takes the button from the other binding; Swap gives the other
/// binding back the old one's button.</summary>
internal sealed class ConflictForm : Form
{
    /// <summary>
    /// The caller reads Yes as Swap, No as Replace and Cancel as keep the current binding.
    /// </summary>
    internal ConflictForm(string message, bool canSwap, Font font)
    {
        Text = "Already in use";
        Font = font;
        BackColor = InputForm.Surface;
        ForeColor = InputForm.TextColor;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.None;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var padding = font.Height;
        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Padding = new Padding(padding * 3 / 2),
            WrapContents = false
        };
        layout.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new Size(padding * 30, 0), UseMnemonic = false });
        layout.Controls.Add(new Label { Text = (canSwap ? "Swap gives the other binding your old key. " : "") + "Replace takes it away from the other binding.", AutoSize = true, MaximumSize = new Size(padding * 30, 0), ForeColor = InputForm.Muted, UseMnemonic = false, Margin = new Padding(0, padding / 2, 0, 0) });
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, padding, 0, 0) };
        // Stays null without canSwap, so Enter falls to Replace below.
        Button? swap = null;
        if (canSwap)
        {
            buttons.Controls.Add(swap = InputForm.MakeButton("Swap", () => DialogResult = DialogResult.Yes, true, font));
        }

        // Replace takes the primary look only when Swap is not offered, so one button is
        // highlighted either way.
        var replace = InputForm.MakeButton("Replace", () => DialogResult = DialogResult.No, !canSwap, font);
        buttons.Controls.Add(replace);
        var cancel = InputForm.MakeButton("Cancel", () => DialogResult = DialogResult.Cancel, false, font);
        buttons.Controls.Add(cancel);
        CancelButton = cancel;
        // Enter presses Swap when it is shown and Replace otherwise.
        AcceptButton = swap ?? replace;
        layout.Controls.Add(buttons);
        Controls.Add(layout);
    }
}
