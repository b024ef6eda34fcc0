/*
 * Builds the launcher's main window from the controller's definition. The left column holds the
 * game name, one navigation tab per page and the action bar; the right column holds the heading,
 * the current page, a status box and Apply/Revert. Each option gets an editor whose changes go
 * straight into controller.Draft through Edit. Refill copies the draft back into the editors with
 * syncing set, so those writes do not echo back. The status box joins the last readiness summary,
 * the last action's message and an unapplied-changes note, and Apply, Revert and Play all end by
 * refreshing it.
 */
using System.Drawing.Imaging;
using System.Text.Json;
using Companion.Launcher.Core;

namespace Companion.Launcher.Windows;

/// <summary>The main window: a page per settings section and the achievements, with the
/// action bar (Play first) in the left column.</summary>
public sealed class LauncherForm : Form
{
    private readonly LauncherController controller;
    private readonly Color background, surface, accent, textColor, muted;
    /// <summary>
    /// Maps each option id to the control that holds its value. Refill walks this map to push the
    /// draft back, and for path options it holds the TextBox, not the row that also carries the
    /// Browse button.
    /// </summary>
    private readonly Dictionary<string, Control> editors = new();
    /// <summary>
    /// Pages in navigation order. A page's index here is what its tab passes to ShowPage, and
    /// RenderSmokeTest numbers its screenshots from it.
    /// </summary>
    private readonly List<(string Name, Control Page, Button Tab)> pages = new();
    /// <summary>
    /// Cleared and refilled on every visit to the Achievements page; with one column, each added
    /// label takes its own row.
    /// </summary>
    private readonly TableLayoutPanel achievements = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
    private readonly Label heading;
    private readonly TextBox status = new();
    private readonly Button apply;
    private readonly Button revert;
    /// <summary>
    /// Outcome of the last Apply, Revert or Play; any edit clears it.
    /// </summary>
    private string message = "";
    // The readiness of the applied settings, which edits leave as they are.
    private string readiness = "";
    /// <summary>
    /// True while Refill sets editors from code, so their change events do not write back into the
    /// draft.
    /// </summary>
    private bool syncing;

    public LauncherForm(LauncherController controller)
    {
        this.controller = controller;
        // When the definition has no theme, a built-in palette is used; each entry goes through
        // ColorTranslator.FromHtml.
        var theme = controller.Definition.Theme ?? new("#101A23", "#1B2B37", "#D7B46A", "#F2EBDD", "#A7B5BD");
        background = ColorTranslator.FromHtml(theme.Background);
        surface = ColorTranslator.FromHtml(theme.Surface);
        accent = ColorTranslator.FromHtml(theme.Accent);
        textColor = ColorTranslator.FromHtml(theme.Text);
        muted = ColorTranslator.FromHtml(theme.Muted);
        Text = controller.Definition.GameName;
        BackColor = background;
        ForeColor = textColor;
        Font = new Font("Segoe UI", 11F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1180, 820);
        MinimumSize = new Size(1100, 780);
        StartPosition = FormStartPosition.CenterScreen;

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300F));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        Controls.Add(root);

        var left = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = surface, Padding = new Padding(24, 22, 16, 16), Margin = Padding.Empty };
        left.Controls.Add(Label(controller.Definition.GameName, 16F, accent, 250, FontStyle.Bold));
        left.Controls.Add(Label(controller.Definition.Port, 9F, muted, 250));
        var nav = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Margin = new Padding(0, 14, 0, 14) };
        left.Controls.Add(nav);
        var actionBar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = surface, Margin = Padding.Empty };
        // UpdateFeature finds this action bar through Play's AccessibleName, so that name must
        // stay "Play" for the update link to be placed.
        var play = Button("Play", Play, 240, true);
        play.AccessibleName = "Play";
        play.Height = 48;
        play.Margin = new Padding(0, 0, 0, 8);
        actionBar.Controls.Add(play);
        left.Controls.Add(actionBar);
        root.Controls.Add(left, 0, 0);

        // Four rows: the heading (56), the current page (fills the rest), the status box (100) and
        // the Apply/Revert row (54).
        var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(28, 20, 28, 16) };
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 100F));
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
        heading = Label("", 22F, accent, 700, FontStyle.Bold);
        heading.Dock = DockStyle.Fill;
        right.Controls.Add(heading, 0, 0);
        var host = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        right.Controls.Add(host, 0, 1);

        // One page per section in the order the sections first appear; Hidden is never shown.
        foreach (var section in controller.Definition.Options.Select(x => x.Section).Where(x => x != "Hidden").Distinct())
            AddPage(nav, host, section, BuildSection(section));
        var achievementsPage = new Panel { AutoScroll = true };
        achievementsPage.Controls.Add(achievements);
        AddPage(nav, host, "Achievements", achievementsPage);

        status.ReadOnly = true;
        status.Multiline = true;
        status.Dock = DockStyle.Fill;
        status.BorderStyle = BorderStyle.None;
        status.BackColor = background;
        status.ForeColor = muted;
        status.AccessibleName = "Launcher status";
        status.Margin = new Padding(0, 10, 0, 6);
        right.Controls.Add(status, 0, 2);
        // RightToLeft puts the first control added, Apply, at the right edge, with Revert to its
        // left.
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        apply = Button("Apply", Apply, 130, true);
        revert = Button("Revert", Revert, 112);
        actions.Controls.AddRange(new Control[] { apply, revert });
        right.Controls.Add(actions, 0, 3);
        root.Controls.Add(right, 1, 0);

        // Refill runs last because it needs every editor built, and its RefreshStatus touches
        // apply and revert. ShowPage(0) then opens the first section, or Achievements when no
        // section is shown.
        Refill();
        ShowPage(0);
    }

    private void AddPage(TableLayoutPanel nav, Panel host, string name, Control page)
    {
        page.Dock = DockStyle.Fill;
        // Pages start hidden; ShowPage makes exactly one visible.
        page.Visible = false;
        host.Controls.Add(page);
        // index is taken before the add, so it equals the page's position in pages; each tab's
        // lambda captures its own copy.
        var index = pages.Count;
        var tab = Button(name, () => ShowPage(index), 240);
        tab.Margin = new Padding(0, 0, 0, 6);
        tab.TextAlign = ContentAlignment.MiddleLeft;
        nav.Controls.Add(tab);
        pages.Add((name, page, tab));
    }

    private Control BuildSection(string section)
    {
        var body = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = Padding.Empty };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 470F));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        foreach (var option in controller.Definition.Options.Where(x => x.Section == section))
        {
            // RowCount++ yields the old count, so the first option lands in row 0 and each later
            // one in the next row.
            var row = body.RowCount++;
            var help = Label(option.Help, 9F, muted, 450);
            // The row is as tall as the measured help text plus 44 pixels for the bold label and
            // spacing. For example, help measured at 40 gives an 84-pixel row.
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, help.Height + 44F));
            var text = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 16, 10) };
            text.Controls.Add(Label(option.Label, 11F, textColor, 450, FontStyle.Bold));
            text.Controls.Add(help);
            body.Controls.Add(text, 0, row);
            body.Controls.Add(Editor(option), 1, row);
        }
        // The body is docked to the top inside an AutoScroll panel, so a long section scrolls
        // instead of being squeezed.
        var scroll = new Panel { AutoScroll = true };
        scroll.Controls.Add(body);
        return scroll;
    }

    /// <summary>The control that edits one option, by its kind; a path gets a Browse… button.</summary>
    private Control Editor(OptionDefinition option)
    {
        Control editor;
        Control cell;
        switch (option.Kind)
        {
            case OptionKind.Boolean:
                var box = new CheckBox { Text = "Enabled", AutoSize = true, ForeColor = textColor };
                box.CheckedChanged += (_, _) => Edit(option.Id, OptionValue.From(box.Checked));
                cell = editor = box;
                break;
            case OptionKind.Integer:
                // Without bounds in the definition, the range is 0 to int.MaxValue.
                var number = new NumericUpDown { Minimum = option.Minimum ?? 0, Maximum = option.Maximum ?? int.MaxValue, Width = 174, BackColor = surface, ForeColor = textColor, BorderStyle = BorderStyle.FixedSingle };
                number.ValueChanged += (_, _) => Edit(option.Id, OptionValue.From((int)number.Value));
                cell = editor = number;
                break;
            case OptionKind.Choice:
                var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, FlatStyle = FlatStyle.Flat, BackColor = surface, ForeColor = textColor };
                // A null choice list leaves the box empty. Each item wraps its ChoiceItem in
                // Choice, so the box displays the label while Edit stores the value.
                foreach (var choice in option.Choices ?? []) combo.Items.Add(new Choice(choice));
                combo.SelectedIndexChanged += (_, _) => Edit(option.Id, OptionValue.From(((Choice)combo.SelectedItem!).Item.Value));
                cell = editor = combo;
                break;
            default:
                // Any kind not listed above is edited as free text, with a Browse… button beside
                // it.
                var path = new TextBox { Width = 220, BackColor = surface, ForeColor = textColor, BorderStyle = BorderStyle.FixedSingle };
                path.TextChanged += (_, _) => Edit(option.Id, OptionValue.From(path.Text));
                var browse = Button("Browse…", () => Browse(option, path), 92);
                browse.Height = 30;
                browse.Margin = new Padding(8, 0, 0, 0);
                var flow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
                flow.Controls.AddRange(new Control[] { path, browse });
                editor = path;
                cell = flow;
                break;
        }
        // Naming the editor after the option id lets Controls.Find locate it; AccessibleName
        // carries the visible label.
        editor.Name = option.Id;
        editor.AccessibleName = option.Label;
        cell.Margin = new Padding(0, 4, 0, 0);
        // Because the map is keyed by id, a duplicate option id leaves only the last editor for
        // Refill.
        editors[option.Id] = editor;
        return cell;
    }

    private void Browse(OptionDefinition option, TextBox path)
    {
        using var dialog = new OpenFileDialog { Title = option.Label, CheckFileExists = true };
        // The dialog opens in the current file's folder only when the text is an absolute path
        // whose folder exists; otherwise the dialog's own default applies.
        if (Path.IsPathFullyQualified(path.Text) && Directory.Exists(Path.GetDirectoryName(path.Text))) dialog.InitialDirectory = Path.GetDirectoryName(path.Text);
        // Setting Text fires TextChanged, so a picked file reaches the draft through Edit, just as
        // typing does.
        if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.FileName;
    }

    private void Edit(string id, JsonElement value)
    {
        // Refill's own assignments land here too. Returning early keeps them from rewriting the
        // draft and from wiping the message of the Apply or Revert that triggered the refill.
        if (syncing) return;
        controller.Draft[id] = value;
        // Clearing the message stops "Settings applied." from standing next to newer, unapplied
        // edits.
        message = "";
        RefreshStatus();
    }

    /// <summary>Sets every editor from the controller's draft.</summary>
    private void Refill()
    {
        syncing = true;
        try
        {
            foreach (var (id, editor) in editors)
            {
                // Every editor must have an entry in the draft, and its JSON kind must match the
                // editor: a boolean for a check box, a number for a spinner and a string
                // otherwise.
                var value = controller.Draft[id];
                if (editor is CheckBox box) box.Checked = value.GetBoolean();
                else if (editor is NumericUpDown number) number.Value = value.GetInt32();
                else if (editor is ComboBox combo) combo.SelectedItem = combo.Items.Cast<Choice>().FirstOrDefault(x => x.Item.Value == value.GetString());
                else editor.Text = value.GetString() ?? "";
            }
        }
        finally { syncing = false; }
        // Readiness is recomputed only here. If the check throws, its message is shown in the
        // status box in place of a summary.
        try { readiness = controller.CheckReady().Summary; }
        catch (Exception error) { readiness = error.Message; }
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        var changed = controller.HasChanges;
        // Apply and Revert are enabled only while the controller reports changes.
        apply.Enabled = revert.Enabled = changed;
        // Empty parts are dropped. For example, a readiness text plus unapplied edits gives two
        // lines, with no blank line for the cleared message.
        status.Text = string.Join(Environment.NewLine, new[] { readiness, message,
            changed ? "Unapplied changes: Apply to save them, or Revert." : "" }.Where(x => x.Length > 0));
    }

    private void ShowPage(int index)
    {
        for (var i = 0; i < pages.Count; i++)
        {
            pages[i].Page.Visible = i == index;
            // The selected tab takes the accent fill with background-colored text, the same style
            // primary buttons use.
            pages[i].Tab.BackColor = i == index ? accent : surface;
            pages[i].Tab.ForeColor = i == index ? background : textColor;
        }
        heading.Text = pages[index].Name;
        // The list is reread on every visit, so unlocks recorded while the launcher is open appear
        // without a restart. The page is recognized by its name.
        if (pages[index].Name == "Achievements") ShowAchievements();
    }

    private void ShowAchievements()
    {
        // Layout is suspended while the old rows are cleared and the new ones added, and it is
        // resumed after the try either way.
        achievements.SuspendLayout();
        achievements.Controls.Clear();
        achievements.RowCount = 0;
        try
        {
            var list = controller.Adapter.ReadAchievements(controller.Profile).Achievements;
            // The first row is a count, for example "3 of 12 unlocked".
            achievements.Controls.Add(Label($"{list.Count(x => x.Unlocked)} of {list.Count} unlocked", 11F, textColor, 700, FontStyle.Bold));
            foreach (var item in list)
            {
                achievements.Controls.Add(Label((item.Unlocked ? "✓ " : "") + item.Title, 11F, item.Unlocked ? accent : textColor, 700, FontStyle.Bold));
                achievements.Controls.Add(Label(item.Description + (item.Unlocked
                    ? " · Unlocked" + (item.UnlockedAt is { } at ? " " + at.LocalDateTime.ToString("g") : "")
                    : " · Locked"), 9F, muted, 700));
            }
        }
        catch (Exception error) { achievements.Controls.Add(Label(error.Message, 10F, Color.FromArgb(255, 166, 162), 700)); }
        achievements.ResumeLayout();
    }

    private void Apply()
    {
        try
        {
            controller.Apply();
            message = "Settings applied.";
        }
        catch (SettingsValidationException error) { message = string.Join(Environment.NewLine, error.Errors); }
        catch (Exception error) { message = error.Message; }
        // Refill runs on success and failure alike, putting the controller's draft back into the
        // editors and recomputing readiness.
        Refill();
    }

    /// <summary>Reloads the stored settings into every editor. Program also calls this by
    /// reflection when the settings changed while the window was in the background.</summary>
    private void Revert()
    {
        try
        {
            controller.Reload();
            message = "Settings reloaded.";
        }
        catch (Exception error) { message = error.Message; }
        Refill();
    }

    private void Play()
    {
        // The checks run in order. Pending edits block play first, then a failed readiness check
        // shows its summary, and only after both is the game launched.
        if (controller.HasChanges) message = "Apply or Revert your settings before you play.";
        else if (controller.CheckReady() is { Ready: false } readiness) message = readiness.Summary;
        else
        {
            try
            {
                // The object Launch returns is disposed at once; the window keeps nothing of the
                // running game.
                controller.Launch().Dispose();
                message = "The game is starting.";
            }
            catch (Exception error) { message = "The game could not start: " + error.Message; }
        }
        RefreshStatus();
    }

    /// <summary>Shows each page in turn, saves a PNG of the window for each and returns the
    /// controls each page clips or overlaps.</summary>
    public IReadOnlyList<string> RenderSmokeTest(string directory)
    {
        // A directory that already holds anything is refused, so screenshots from two runs never
        // mix.
        if (Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any())
            throw new InvalidOperationException("Supply a fresh smoke-test directory.");
        Directory.CreateDirectory(directory);
        // The window must be on screen, because SaveScreenshot copies pixels from the screen.
        Show();
        var failures = new List<string>();
        for (var i = 0; i < pages.Count; i++)
        {
            ShowPage(i);
            // Files are numbered from 01 in page order and named after the lowercased page, for
            // example 01-audio.png for a first page named Audio.
            SaveScreenshot(this, Path.Combine(directory, $"{i + 1:00}-{pages[i].Name.ToLowerInvariant()}.png"));
            // Layout problems from every page are gathered instead of stopping at the first one.
            failures.AddRange(InputForm.LayoutFailures(this, pages[i].Name));
        }
        return failures;
    }

    /// <summary>Saves the window as it stands on screen: Mono's DrawToBitmap paints a control
    /// without its children.</summary>
    internal static void SaveScreenshot(Form form, string file)
    {
        // Six rounds of DoEvents with 30 ms pauses, about 180 ms in all, let pending layout and
        // paint messages run before the capture.
        for (var i = 0; i < 6; i++)
        {
            Application.DoEvents();
            Thread.Sleep(30);
        }
        // Clipping to the screen's bounds limits the copy to the part of the window that is
        // actually visible.
        var bounds = Rectangle.Intersect(form.RectangleToScreen(form.ClientRectangle), Screen.FromControl(form).Bounds);
        using var bitmap = new Bitmap(bounds.Width, bounds.Height);
        using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        bitmap.Save(file, ImageFormat.Png);
    }

    private static Label Label(string text, float size, Color color, int width, FontStyle style = FontStyle.Regular)
    {
        var font = new Font("Segoe UI", size, style);
        // Height is the text's wrapped height at the given width plus 6, so a help text that wraps
        // to three lines gets a label three lines tall.
        return new()
        {
            Text = text,
            Font = font,
            ForeColor = color,
            Width = width,
            Height = TextRenderer.MeasureText(text, font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height + 6,
            UseMnemonic = false,
            Margin = new Padding(0, 0, 0, 4),
        };
    }

    /// <summary>
    /// Primary buttons (Play, Apply) use the accent fill with background-colored text; the others
    /// use the surface color with a fixed border color.
    /// </summary>
    private Button Button(string text, Action action, int width, bool primary = false)
    {
        var button = new Button { Text = text, Width = width, Height = 42, FlatStyle = FlatStyle.Flat, BackColor = primary ? accent : surface, ForeColor = primary ? background : textColor, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(10, 0, 0, 0), Cursor = Cursors.Hand, UseMnemonic = false };
        button.FlatAppearance.BorderColor = primary ? accent : Color.FromArgb(64, 81, 92);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Wraps a ChoiceItem so the combo box shows its label; Refill finds the item to select by
    /// comparing Item.Value.
    /// </summary>
    sealed record Choice(ChoiceItem Item)
    {
        public override string ToString() => Item.Label;
    }
}
