/*
 * A Windows Forms dialog that edits an engine directory's native mod settings and its game
 * language. The constructor builds one tab per distinct section of NativeModSettings.Fields, with
 * one editor per field stored in editors by option id, then adds a Language tab and calls Reload
 * to fill every control from disk. Each editor change runs RefreshDraft, which compares the
 * current values and language state with the last loaded snapshot to enable Apply and Revert. The
 * syncing flag silences that check while Reload or ShowLanguages set controls from code. Apply
 * checks the language first, writes the settings, then writes the language, and finally reloads
 * from disk.
 */
using System.Text.Json;
using Companion.Launcher.Core;

internal sealed class CheatsModsForm : Form
{
    /// <summary>
    /// Title of the language tab page, kept internal so it is visible outside this class within the
    /// assembly.
    /// </summary>
    internal const string LanguageTab = "Language";

    /// <summary>
    /// Shared palette for the form, the label and button helpers and DrawSectionTab; the fields are
    /// static because DrawSectionTab is static and reads them.
    /// </summary>
    private static readonly Color Background = ColorTranslator.FromHtml("#101A23");
    private static readonly Color Surface = ColorTranslator.FromHtml("#1B2B37");
    private static readonly Color Accent = ColorTranslator.FromHtml("#D7B46A");
    private static readonly Color TextColor = ColorTranslator.FromHtml("#F2EBDD");
    private static readonly Color Muted = ColorTranslator.FromHtml("#A7B5BD");

    /// <summary>
    /// Maps each option id to its editor control. Values and Reload look up every field in
    /// NativeModSettings.Fields here, and the constructor adds one editor for each of those fields.
    /// </summary>
    private readonly Dictionary<string, Control> editors = new();
    private readonly string engineDirectory;
    private readonly TextBox status = new();
    private readonly ComboBox language = new();
    private readonly Label languageRoms = new();
    /// <summary>
    /// Language code to full path of ROMs chosen in this session but not yet applied; a later pick
    /// for the same code replaces the earlier one. Any entry makes LanguageDirty true, and Reload
    /// empties it.
    /// </summary>
    private readonly Dictionary<string, string> pickedRoms = new();
    private readonly Button apply;
    private readonly Button revert;
    /// <summary>
    /// Snapshot from the last successful Reload; it stays null until one succeeds, and RefreshDraft
    /// does nothing while it is null. Its Revision is passed to NativeModSettings.Apply.
    /// </summary>
    private NativeModSnapshot? saved;
    /// <summary>
    /// Starts as English with no ROMs found and is replaced by ReadLanguage on each successful
    /// Reload.
    /// </summary>
    private NativeModSettings.LanguageState savedLanguage =
        new("original", Array.Empty<NativeModSettings.LanguageRom>());
    /// <summary>
    /// True while controls are filled from code, so change handlers that call RefreshDraft return
    /// early instead of reporting half-loaded values as edits.
    /// </summary>
    private bool syncing;

    /// <summary>
    /// When openLanguage is true, the Language tab is selected at startup instead of the first
    /// section.
    /// </summary>
    internal CheatsModsForm(string engineDirectory, bool openLanguage = false)
    {
        // Resolved once here so that every later read and write uses the same absolute directory.
        this.engineDirectory = Path.GetFullPath(engineDirectory);
        Text = "Illusion of Gaia · Cheats and Mods";
        BackColor = Background;
        ForeColor = TextColor;
        Font = new Font("Segoe UI", 11F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(900, 790);
        MinimumSize = new Size(820, 710);
        StartPosition = FormStartPosition.CenterParent;
        // Four rows: a 96 px header, the tabs filling the remaining height, a 74 px status box and
        // a 50 px button bar.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(28, 20, 28, 20) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
        Controls.Add(root);

        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        header.Controls.Add(Label("Cheats and Mods", 24F, Accent, FontStyle.Bold), 0, 0);
        header.Controls.Add(Label("Cheats disable local achievement eligibility for the session. Open Convenience for hold-to-run and item controls.", 10F, Muted), 0, 1);
        root.Controls.Add(header, 0, 0);

        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 11F),
            DrawMode = TabDrawMode.OwnerDrawFixed,
            SizeMode = TabSizeMode.Fixed,
            ItemSize = new Size(200, 48),
            Padding = new Point(20, 10),
            AccessibleName = "Cheats and convenience sections"
        };
        // Tabs are owner-drawn by DrawSectionTab. The repaint on selection and focus changes keeps
        // the highlighted tab and the focus rectangle in step with the current state.
        tabs.DrawItem += (_, e) => DrawSectionTab(tabs, e);
        tabs.SelectedIndexChanged += (_, _) => tabs.Invalidate();
        tabs.GotFocus += (_, _) => tabs.Invalidate();
        tabs.LostFocus += (_, _) => tabs.Invalidate();
        // Sections appear in the order they first occur in Fields, and each section's fields keep
        // their order within Fields.
        foreach (var section in NativeModSettings.Fields.Select(x => x.Option.Section).Distinct())
        {
            var page = new TabPage(section) { BackColor = Background, ForeColor = TextColor, Padding = new Padding(12) };
            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                Margin = Padding.Empty
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            // The body is auto-sized and docked to the top inside an auto-scrolling panel, so long
            // sections scroll instead of being squeezed.
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Background };
            scroll.Controls.Add(body);
            page.Controls.Add(scroll);
            foreach (var field in NativeModSettings.Fields.Where(x => x.Option.Section == section))
            {
                // RowCount++ yields the old count, so the new row's index is used for both cells
                // while the table grows by one row.
                var row = body.RowCount++;
                // Rows with help text get 100 px of height; rows without help get 58 px.
                body.RowStyles.Add(new RowStyle(SizeType.Absolute, string.IsNullOrEmpty(field.Option.Help) ? 58F : 100F));
                var text = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 0, 16, 10) };
                text.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
                text.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                text.Controls.Add(Label(field.Option.Label, 11F, TextColor, FontStyle.Bold), 0, 0);
                text.Controls.Add(Label(field.Option.Help, 9F, Muted), 0, 1);
                body.Controls.Add(text, 0, row);

                Control editor;
                // Boolean options get a check box and Integer options a number box; every other
                // kind gets a drop-down filled from its Choices.
                if (field.Option.Kind == OptionKind.Boolean)
                {
                    editor = new CheckBox { Text = "Enabled", AutoSize = true, ForeColor = TextColor, Margin = new Padding(4, 5, 0, 0) };
                    ((CheckBox)editor).CheckedChanged += (_, _) => RefreshDraft();
                }
                else if (field.Option.Kind == OptionKind.Integer)
                {
                    // When the option has no bounds, the range falls back to 0..999. If Reload
                    // assigns a stored value outside the range, NumericUpDown throws, and Reload's
                    // catch reports the error.
                    var number = new NumericUpDown
                    {
                        Minimum = field.Option.Minimum ?? 0,
                        Maximum = field.Option.Maximum ?? 999,
                        Width = 174,
                        BackColor = Surface,
                        ForeColor = TextColor,
                        BorderStyle = BorderStyle.FixedSingle,
                        Margin = new Padding(0, 4, 0, 0)
                    };
                    number.ValueChanged += (_, _) => RefreshDraft();
                    editor = number;
                }
                else
                {
                    var combo = new ComboBox
                    {
                        DropDownStyle = ComboBoxStyle.DropDownList,
                        Width = 206,
                        FlatStyle = FlatStyle.Flat,
                        BackColor = Surface,
                        ForeColor = TextColor,
                        Margin = new Padding(0, 4, 0, 0)
                    };
                    // Each choice is wrapped so the list shows its Label, while Values reads back
                    // Item.Value.
                    foreach (var choice in field.Option.Choices) combo.Items.Add(new Choice(choice));
                    combo.SelectedIndexChanged += (_, _) => RefreshDraft();
                    editor = combo;
                }
                // The option id names the control, and its label is what assistive tools announce.
                editor.Name = field.Option.Id;
                editor.AccessibleName = field.Option.Label;
                editors[field.Option.Id] = editor;
                body.Controls.Add(editor, 1, row);
            }
            tabs.TabPages.Add(page);
        }
        // The Language tab is always added last, which is why openLanguage selects TabCount - 1
        // and why DrawSectionTab's last-tab fill lands on it.
        tabs.TabPages.Add(BuildLanguageTab());
        if (openLanguage) tabs.SelectedIndex = tabs.TabCount - 1;
        root.Controls.Add(tabs, 0, 1);
        status.ReadOnly = true;
        status.Multiline = true;
        status.Dock = DockStyle.Fill;
        status.BorderStyle = BorderStyle.None;
        status.BackColor = Background;
        status.ForeColor = Muted;
        status.AccessibleName = "Mods status";
        status.Margin = new Padding(0, 12, 0, 8);
        root.Controls.Add(status, 0, 2);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        // With right-to-left flow, Close sits at the far right, then Apply changes, then Revert.
        // Revert calls Reload, which discards the draft.
        var close = Button("Close", Close, 100);
        apply = Button("Apply changes", Apply, 168, true);
        revert = Button("Revert", Reload, 112);
        actions.Controls.AddRange(new Control[] { close, apply, revert });
        root.Controls.Add(actions, 0, 3);
        // Reload runs last because it sets apply.Enabled and revert.Enabled, and both buttons must
        // exist by then.
        Reload();
    }

    /// <summary>
    /// Builds two fixed 150 px rows: the language drop-down with its description, then the list of
    /// found ROMs with the button to choose one.
    /// </summary>
    private TabPage BuildLanguageTab()
    {
        var page = new TabPage(LanguageTab) { BackColor = Background, ForeColor = TextColor, Padding = new Padding(12) };
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 2,
            Margin = Padding.Empty
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70F));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 150F));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 150F));
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Background };
        scroll.Controls.Add(body);
        page.Controls.Add(scroll);

        // Builds the same bold title over help layout that field rows use, but it takes any
        // control as the help, so the ROM list label can take that place.
        Control Describe(string title, Control help)
        {
            var cell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 0, 16, 10) };
            cell.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            cell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            cell.Controls.Add(Label(title, 11F, TextColor, FontStyle.Bold), 0, 0);
            cell.Controls.Add(help, 0, 1);
            return cell;
        }

        body.Controls.Add(
            Describe("Game language",
                Label("Spanish, French and German come from your own copy of the official European release, Illusion of Time (Spain, France or Germany). Nothing is included: the game reads the text and font from your ROM, which is checked here and never copied. Untranslated lines stay in English. While you play, Ctrl+L switches language.",
                    9F, Muted)), 0, 0);
        language.DropDownStyle = ComboBoxStyle.DropDownList;
        language.Width = 206;
        language.FlatStyle = FlatStyle.Flat;
        language.BackColor = Surface;
        language.ForeColor = TextColor;
        language.Margin = new Padding(0, 4, 0, 0);
        language.Name = "language.code";
        language.AccessibleName = "Game language";
        // Changing the language marks the draft dirty like any other editor unless syncing is set.
        language.SelectedIndexChanged += (_, _) => RefreshDraft();
        body.Controls.Add(language, 1, 0);

        languageRoms.Font = new Font("Segoe UI", 9F);
        languageRoms.ForeColor = Muted;
        languageRoms.Dock = DockStyle.Fill;
        // Mnemonics are off so that an ampersand in a ROM path is shown as written.
        languageRoms.UseMnemonic = false;
        languageRoms.Margin = Padding.Empty;
        languageRoms.AccessibleName = "Language ROMs found";
        body.Controls.Add(Describe("Illusion of Time ROM", languageRoms), 0, 1);
        var pick = Button("Choose Illusion of Time ROM…", ChooseLanguageRom, 260);
        pick.Margin = new Padding(0, 4, 0, 0);
        pick.AccessibleName = "Choose Illusion of Time ROM";
        body.Controls.Add(pick, 1, 1);
        return page;
    }

    /// <summary>
    /// Yields "original" (English) when nothing is selected.
    /// </summary>
    private string SelectedLanguage =>
        language.SelectedItem is LanguageChoice choice ? choice.Code : "original";

    /// <summary>
    /// Rebuilds the language list from the ROMs found on disk plus those picked this session, then
    /// selects the given code. Picked entries override found ones for the same code and are marked
    /// as not applied yet.
    /// </summary>
    private void ShowLanguages(string select)
    {
        var found = savedLanguage.Found.ToDictionary(x => x.Code,
            x => x.Path + (x.InLanguagesFolder ? " (languages folder)" : ""));
        foreach (var (code, path) in pickedRoms) found[code] = path + " (not applied yet)";
        // The previous flag is restored, not cleared, so a call from inside Reload leaves syncing
        // on. Setting it here stops Clear and the reselection from triggering RefreshDraft on a
        // half-built list.
        var wasSyncing = syncing;
        syncing = true;
        language.Items.Clear();
        language.Items.Add(new LanguageChoice("original", "English"));
        // English is always first; other languages follow NativeModSettings.Languages order, and
        // only those with a found or picked ROM are listed.
        foreach (var info in NativeModSettings.Languages.Where(x => found.ContainsKey(x.Code)))
            language.Items.Add(new LanguageChoice(info.Code, info.Name));
        // Keep the saved language selectable even when its ROM is missing (moved or deleted).
        if (select != "original" && !found.ContainsKey(select) && NativeModSettings.Language(select) is { } missing)
            language.Items.Add(new LanguageChoice(missing.Code, missing.Name + " (ROM missing)"));
        // First throws if no item matches, which happens when select is not "original", has no
        // ROM, and NativeModSettings.Language does not recognise it.
        language.SelectedItem = language.Items.Cast<LanguageChoice>()
            .First(x => x.Code == select);
        syncing = wasSyncing;
        // Either shows a hint about where to put a ROM, or shows one line per listed language with
        // its path, in the same order as the drop-down.
        languageRoms.Text = found.Count == 0
            ? "None yet. Choose your ROM (.sfc or .smc), or put it in the languages folder beside babel-recomp.exe. The game takes it from where it is."
            : string.Join(Environment.NewLine, NativeModSettings.Languages
                .Where(x => found.ContainsKey(x.Code))
                .Select(x => x.Name + ": " + found[x.Code]));
    }

    private void ChooseLanguageRom()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose your Illusion of Time ROM (Spain, France or Germany)",
            Filter = "SNES ROM (*.sfc;*.smc)|*.sfc;*.smc|All files (*.*)|*.*",
            CheckFileExists = true
        };
        // Only an OK result is acted on; a cancelled dialog changes nothing.
        if (dialog.ShowDialog(this) == DialogResult.OK) UseLanguageRom(dialog.FileName);
    }

    /// <summary>
    /// Identifies the ROM, and on a null code shows the checker's message as an error and returns
    /// false. On success it records the path, selects that language, and refreshes the draft. The
    /// final Report then replaces the generic unapplied-changes text that RefreshDraft wrote.
    /// </summary>
    internal bool UseLanguageRom(string path)
    {
        var check = NativeModSettings.IdentifyLanguageRom(path);
        if (check.Code is null)
        {
            Report(check.Message, true);
            return false;
        }
        // The stored path is absolute, so a relative path given by a caller still points at the
        // same file when it is applied.
        pickedRoms[check.Code] = Path.GetFullPath(path);
        ShowLanguages(check.Code);
        RefreshDraft();
        Report(check.Message + " Apply changes to play in "
            + NativeModSettings.Language(check.Code)!.Name + ".", false);
        return true;
    }

    /// <summary>
    /// Any picked ROM counts as a change even if the selected language is the one already saved.
    /// </summary>
    private bool LanguageDirty =>
        pickedRoms.Count > 0 || SelectedLanguage != savedLanguage.Selected;

    /// <summary>
    /// Paints one tab. It clears the cell with the background colour, insets it by 4 px, fills and
    /// outlines it, then centres the bold caption. Under high contrast, system colours replace the
    /// palette, and the selected tab uses the highlight colours.
    /// </summary>
    internal static void DrawSectionTab(TabControl tabs, DrawItemEventArgs e)
    {
        var selected = tabs.SelectedIndex == e.Index;
        var fill = SystemInformation.HighContrast ? selected ? SystemColors.Highlight : SystemColors.Control : selected ? Accent : Surface;
        var textColor = SystemInformation.HighContrast ? selected ? SystemColors.HighlightText : SystemColors.ControlText : selected ? Background : TextColor;
        using var clear = new SolidBrush(SystemInformation.HighContrast ? SystemColors.Control : Background);
        e.Graphics.FillRectangle(clear, e.Bounds);
        if (e.Index == tabs.TabCount - 1)
        {
            var last = tabs.GetTabRect(e.Index);
            // For the last tab, the strip from its right edge to the control's width is also
            // cleared, down to 2 px below the tab, so the default tab strip background does not
            // show there.
            e.Graphics.FillRectangle(clear, last.Right, 0, tabs.Width - last.Right, last.Bottom + 2);
        }
        var raised = Rectangle.Inflate(e.Bounds, -4, -4);
        using var brush = new SolidBrush(fill);
        using var border = new Pen(SystemInformation.HighContrast ? SystemColors.ControlText : selected ? Accent : Muted);
        e.Graphics.FillRectangle(brush, raised);
        // Width and height are reduced by 1 because DrawRectangle covers one pixel more than the
        // given size.
        e.Graphics.DrawRectangle(border, raised.X, raised.Y, raised.Width - 1, raised.Height - 1);
        using var font = new Font(tabs.Font, FontStyle.Bold);
        TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, font, raised,
            textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        // The focus rectangle appears only on the selected tab and only while the tab control has
        // keyboard focus.
        if (selected && tabs.Focused)
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(raised, -4, -4), textColor, fill);
    }

    /// <summary>
    /// Docked-fill label with mnemonics off, so the text shows ampersands literally.
    /// </summary>
    private static Label Label(string text, float size, Color color, FontStyle style = FontStyle.Regular) =>
        new()
        {
            Text = text,
            Font = new Font("Segoe UI", size, style),
            ForeColor = color,
            Dock = DockStyle.Fill,
            UseMnemonic = false,
            Margin = Padding.Empty
        };

    /// <summary>
    /// A primary button is filled with the accent colour and has dark text; other buttons use the
    /// surface colour with a muted border. Clicking runs the given action.
    /// </summary>
    private static Button Button(string text, Action action, int width, bool primary = false)
    {
        var button = new Button { Text = text, Width = width, Height = 42, FlatStyle = FlatStyle.Flat, BackColor = primary ? Accent : Surface, ForeColor = primary ? Background : TextColor, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(10, 0, 0, 0), UseMnemonic = false };
        button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(64, 81, 92);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Reads every field's current editor value into a JSON element keyed by option id, in the
    /// format that NativeModSettings.Apply and the snapshot comparison expect. A control of an
    /// unexpected type throws.
    /// </summary>
    private Dictionary<string, JsonElement> Values() =>
        NativeModSettings.Fields.ToDictionary(field => field.Option.Id, field => editors[field.Option.Id] switch
        {
            CheckBox box => OptionValue.From(box.Checked),
            NumericUpDown slider => OptionValue.From((int)slider.Value),
            ComboBox choice => OptionValue.From(((Choice)choice.SelectedItem!).Item.Value),
            _ => throw new InvalidOperationException("Unknown mod control.")
        });

    /// <summary>
    /// Compares each field's raw JSON text with the snapshot. For example, a check box turned on
    /// gives "true" against a saved "false", which makes the draft dirty and enables both buttons.
    /// Turning it back off clears dirty, provided no language change is pending.
    /// </summary>
    private void RefreshDraft()
    {
        if (syncing || saved is null) return;
        var values = Values();
        var dirty = LanguageDirty || values.Any(pair => pair.Value.GetRawText() != saved.Values[pair.Key].GetRawText());
        apply.Enabled = revert.Enabled = dirty;
        // An empty report clears the status box when nothing differs from the saved state.
        Report(dirty ? "Unapplied changes. Apply to use them on the next launch, or Revert to reload native settings." : "");
    }

    private void Report(string text, bool error = false)
    {
        status.Text = text;
        status.ForeColor = error ? Color.FromArgb(255, 166, 162) : Muted;
    }

    /// <summary>
    /// Loads the settings snapshot and the display mode, fills every editor with syncing set,
    /// reloads the language state, and clears pending picks. Only then does it store the snapshot
    /// and disable both buttons. On failure, syncing is cleared, Apply is disabled and the message
    /// is shown, while editors may be partly filled and saved keeps its previous value.
    /// </summary>
    private void Reload()
    {
        try
        {
            var snapshot = NativeModSettings.Read(engineDirectory);
            syncing = true;
            // Wide view is assumed when the display settings cannot be read. Only these four
            // exception types are ignored; any other reaches the outer catch.
            bool wide = true;
            try
            {
                wide = NativeModSettings.ReadDisplay(engineDirectory).WideView;
            }
            catch (Exception display) when (display is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
            {
            }
            foreach (var field in NativeModSettings.Fields)
            {
                var editor = editors[field.Option.Id];
                var value = snapshot.Values[field.Option.Id];
                // An editor is usable only if this engine's catalog lists its id and
                // AppliesToPicture allows it for the current picture mode.
                editor.Enabled = snapshot.Available.Contains(field.Option.Id)
                    && NativeModSettings.AppliesToPicture(field.Option.Id, wide);
                if (editor is CheckBox box) box.Checked = value.GetBoolean();
                else if (editor is NumericUpDown slider) slider.Value = value.GetInt32();
                else if (editor is ComboBox choice) choice.SelectedItem = choice.Items.Cast<Choice>().Single(item => item.Item.Value == value.GetString());
            }
            savedLanguage = NativeModSettings.ReadLanguage(engineDirectory);
            pickedRoms.Clear();
            ShowLanguages(savedLanguage.Selected);
            saved = snapshot;
            syncing = false;
            apply.Enabled = revert.Enabled = false;
            // The fuller message appears only when the catalog provides every field; a note about
            // Wide view is added when the picture is not wide.
            Report((snapshot.Available.Count == NativeModSettings.Fields.Count
                ? "Native mod settings loaded. Changes apply on the next launch. All 50 Red Jewels remains an in-game action."
                : "Some controls are unavailable in this engine's catalog. Build its matching engine and catalog to use those features.")
                + (wide ? "" : " Status display at the screen edges works in Wide view only; Picture is on the Display page."));
        }
        catch (Exception exception) { syncing = false; apply.Enabled = false; Report(exception.Message, true); }
    }

    internal string StatusText => status.Text;

    internal IReadOnlyList<string> LanguageChoices =>
        language.Items.Cast<LanguageChoice>().Select(x => x.Label).ToList();

    /// <summary>
    /// Throws via First if no listed item has the code. Unless syncing is set, the selection change
    /// runs RefreshDraft.
    /// </summary>
    internal void SelectLanguage(string code) =>
        language.SelectedItem = language.Items.Cast<LanguageChoice>().First(x => x.Code == code);

    internal void ApplyChanges() => Apply();

    /// <summary>
    /// The language is checked before anything is written, so a bad ROM stops the save before the
    /// settings change. The settings are then written against the loaded revision, and the language
    /// is written after them. Any exception leaves the draft as it is and is shown as an error.
    /// </summary>
    private void Apply()
    {
        try
        {
            // Captured before writing, because the Reload that follows clears pickedRoms and
            // resets the selection.
            var changingLanguage = LanguageDirty;
            if (changingLanguage) NativeModSettings.CheckLanguage(engineDirectory, SelectedLanguage, pickedRoms);
            NativeModSettings.Apply(engineDirectory, Values(), saved!.Revision);
            if (changingLanguage) NativeModSettings.ApplyLanguage(engineDirectory, SelectedLanguage, pickedRoms);
            // Reload clears pickedRoms and resets the draft from disk. The report after it
            // replaces Reload's own status message, unless Reload reported an error.
            Reload();
            if (status.ForeColor == Muted) Report("Native mod settings saved. Launch the game to use them. Existing saves, soundtrack and button bindings were preserved.");
        }
        catch (Exception exception) { Report(exception.Message, true); }
    }

    sealed record Choice(ChoiceItem Item)
    {
        public override string ToString() => Item.Label;
    }

    /// <summary>
    /// Value equality covers both Code and Label, so ShowLanguages and SelectLanguage find entries
    /// by Code rather than by instance.
    /// </summary>
    sealed record LanguageChoice(string Code, string Label)
    {
        public override string ToString() => Label;
    }
}
