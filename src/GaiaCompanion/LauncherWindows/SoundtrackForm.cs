/*
 * A dialog for choosing between the game's original audio and an imported soundtrack pack stored
 * beside the engine directory. The constructor builds the whole layout, and the Shown event then
 * lists installed packs. Listing and importing both go through RunAsync, which stores one
 * CancellationTokenSource in operation; RefreshButtons treats that field as the busy flag when it
 * enables or disables controls. SoundtrackService results are wrapped as InstalledPack items in
 * the combo box, SoundtrackActivation records which audio is enabled, and UpdateActivation
 * re-reads that record after every change. Closing while work runs is deferred: the close is
 * refused, the work is cancelled, and RunAsync closes the form once the work has unwound.
 */
using System.Diagnostics;

namespace GaiaCompanion.LauncherWindows;

internal sealed class SoundtrackForm : Form
{
    /// <summary>
    /// Shared palette for every control; Success marks the installed-pack count and Error marks
    /// failed status messages.
    /// </summary>
    private static readonly Color Background = ColorTranslator.FromHtml("#101A23");
    private static readonly Color Surface = ColorTranslator.FromHtml("#1B2B37");
    private static readonly Color Accent = ColorTranslator.FromHtml("#D7B46A");
    private static readonly Color TextColor = ColorTranslator.FromHtml("#F2EBDD");
    private static readonly Color Muted = ColorTranslator.FromHtml("#A7B5BD");
    private static readonly Color Success = Color.FromArgb(158, 219, 179);
    private static readonly Color Error = Color.FromArgb(255, 166, 162);

    private readonly string engineDirectory;
    private readonly Label installed = new();
    private readonly Label active = new();
    private readonly TextBox status = new();
    private readonly ComboBox packs = new();
    private readonly Button download;
    private readonly Button zip;
    private readonly Button folder;
    private readonly Button useImported;
    private readonly Button useOriginal;
    private readonly Button cancel;
    private readonly ProgressBar progress = new();
    private readonly ToolTip tips = new();
    /// <summary>
    /// Non-null only while RunAsync is running work. The Cancel button, FormClosing and Dispose
    /// signal it, but only RunAsync creates, disposes and clears it.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Set by FormClosing when the user closes mid-operation, so that RunAsync's finally block can
    /// call Close once operation is null again.
    /// </summary>
    private bool closeAfterCancel;

    internal SoundtrackForm(string engineDirectory)
    {
        // Normalised to an absolute path, so the path shown to the user, the tooltip and every
        // service call all use the same full form.
        this.engineDirectory = Path.GetFullPath(engineDirectory);
        Text = "Illusion of Gaia · Soundtrack";
        BackColor = Background;
        ForeColor = TextColor;
        Font = new Font("Segoe UI", 11);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(860, 730);
        MinimumSize = new Size(800, 710);
        StartPosition = FormStartPosition.CenterParent;

        // Seven rows from top to bottom: heading, source text, import actions, pack state panel,
        // progress bar, status box and footer. Only the status row is percent-sized, so it takes
        // whatever height is left.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            Padding = new Padding(30, 24, 30, 22)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var style in new[] { 82f, 106f, 100f, 148f, 30f })
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, style));
        }
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        Controls.Add(layout);

        var heading = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        heading.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
        heading.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        heading.Controls.Add(Label("Optional orchestral soundtrack", 23, Accent, FontStyle.Bold), 0, 0);
        heading.Controls.Add(Label("Original SNES audio always works offline, with no optional pack installed.", 10, Muted), 0, 1);
        layout.Controls.Add(heading, 0, 0);

        var source = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
        source.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
        source.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        source.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        source.Controls.Add(Label("Orchestra pack by ORCHESTRIX; individual performers and arrangers are credited in Artist Track Credit Link.docx.", 11, TextColor, FontStyle.Bold), 0, 0);
        source.Controls.Add(Label("Download opens the pack in your browser. When it finishes, import its ZIP or an extracted folder here. The music stays separate from game releases.", 10, Muted), 0, 1);
        var credit = new LinkLabel
        {
            Text = "Pack page and musician credits",
            AutoSize = true,
            LinkColor = Accent,
            ActiveLinkColor = TextColor,
            VisitedLinkColor = Accent,
            Margin = Padding.Empty
        };
        credit.LinkClicked += (_, _) => OpenLink("https://www.zeldix.net/t1604-illusion-of-gaiatime-gaia-trilogy-ii");
        source.Controls.Add(credit, 0, 2);
        layout.Controls.Add(source, 0, 1);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Margin = Padding.Empty };
        download = Button("Download soundtrack…", () => OpenLink("https://mega.nz/file/FILE_ID#FILE_KEY"), 238, true);
        zip = Button("Import ZIP…", ImportZip, 166);
        folder = Button("Import folder…", ImportFolder, 174);
        actions.Controls.AddRange([download, zip, folder]);
        var path = Label("Install beside this game: " + this.engineDirectory, 9, Muted);
        path.Dock = DockStyle.None;
        path.AutoEllipsis = true;
        path.AutoSize = false;
        path.Width = 760;
        path.Height = 24;
        tips.SetToolTip(path, this.engineDirectory);
        actions.Controls.Add(path);
        layout.Controls.Add(actions, 0, 2);

        var state = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Surface,
            ColumnCount = 2,
            RowCount = 3,
            Padding = new Padding(14, 10, 14, 8),
            Margin = new Padding(0, 0, 0, 12)
        };
        state.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // A fixed second column holds the 210-wide Use imported button beside the combo box.
        state.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        state.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        state.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        state.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        installed.Dock = DockStyle.Fill;
        installed.Text = "Checking installed packs…";
        installed.ForeColor = Muted;
        installed.AutoEllipsis = true;
        state.Controls.Add(installed, 0, 0);
        state.SetColumnSpan(installed, 2);
        packs.Dock = DockStyle.Fill;
        // DropDownList stops free text entry, so SelectedItem is either an InstalledPack or null,
        // which is the test RefreshButtons relies on.
        packs.DropDownStyle = ComboBoxStyle.DropDownList;
        packs.FlatStyle = FlatStyle.Flat;
        packs.BackColor = Background;
        packs.ForeColor = TextColor;
        packs.AccessibleName = "Verified imported soundtrack";
        packs.Margin = new Padding(0, 4, 12, 4);
        // Changing the selection re-evaluates whether Use imported soundtrack can be pressed.
        packs.SelectedIndexChanged += (_, _) => RefreshButtons();
        state.Controls.Add(packs, 0, 1);
        useImported = Button("Use imported soundtrack", UseImported, 210);
        useImported.Margin = Padding.Empty;
        state.Controls.Add(useImported, 1, 1);
        active.Dock = DockStyle.Fill;
        active.ForeColor = Muted;
        active.AutoEllipsis = true;
        active.Margin = new Padding(0, 7, 0, 0);
        state.Controls.Add(active, 0, 2);
        state.SetColumnSpan(active, 2);
        layout.Controls.Add(state, 0, 3);

        progress.Dock = DockStyle.Fill;
        progress.Style = ProgressBarStyle.Continuous;
        progress.Margin = new Padding(0, 0, 0, 8);
        progress.AccessibleName = "Soundtrack import progress";
        layout.Controls.Add(progress, 0, 4);

        status.Dock = DockStyle.Fill;
        status.ForeColor = Muted;
        status.BackColor = Background;
        status.BorderStyle = BorderStyle.None;
        status.Multiline = true;
        status.ReadOnly = true;
        // Starts without scrollbars; Report turns the vertical bar on only when the measured
        // message is taller than the box.
        status.ScrollBars = ScrollBars.None;
        status.AccessibleName = "Soundtrack status";
        status.Text = "Import verifies the pack before it becomes available. Existing music and saves are preserved.";
        status.Margin = new Padding(0, 8, 0, 8);
        layout.Controls.Add(status, 0, 5);

        // With RightToLeft flow, the first control added (Close) sits at the far right, followed
        // by Cancel and then Use original audio.
        var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty };
        var close = Button("Close", Close, 100);
        close.Margin = new Padding(12, 0, 0, 0);
        // Only signals the token; RunAsync catches the resulting cancellation and reports it.
        cancel = Button("Cancel import", () => operation?.Cancel(), 148);
        cancel.Margin = new Padding(12, 0, 0, 0);
        useOriginal = Button("Use original audio", UseOriginal, 188);
        useOriginal.Margin = Padding.Empty;
        footer.Controls.AddRange([close, cancel, useOriginal]);
        layout.Controls.Add(footer, 0, 6);

        // Loading starts on Shown rather than in the constructor, so the window is visible while
        // the marquee runs.
        Shown += async (_, _) => await LoadInstalledAsync();
        // While an operation runs, the close is refused and the work is cancelled. When the work
        // finishes, RunAsync calls Close again, and this handler then sees operation as null and
        // lets the close go through.
        FormClosing += (_, e) =>
        {
            if (operation is not null)
            {
                closeAfterCancel = true;
                operation.Cancel();
                e.Cancel = true;
                status.Text = "Cancelling safely…";
            }
        };
        // Initial state: the form is idle and the list is empty, so Cancel is disabled, progress
        // is hidden and Use imported is disabled.
        RefreshButtons();
    }

    /// <summary>
    /// UseMnemonic is off so ampersands in paths or titles display literally, and AutoSize is off
    /// so the label fills its table cell.
    /// </summary>
    private static Label Label(string text, float size, Color color, FontStyle style = FontStyle.Regular) => new()
    {
        Text = text,
        Font = new Font("Segoe UI", size, style),
        ForeColor = color,
        Dock = DockStyle.Fill,
        AutoSize = false,
        UseMnemonic = false,
        Margin = Padding.Empty
    };

    /// <summary>
    /// Primary buttons get the accent background with dark text. The 12-pixel right margin spaces
    /// siblings in flow panels, and callers that need other spacing override it.
    /// </summary>
    private static Button Button(string text, Action action, int width, bool primary = false)
    {
        var button = new Button
        {
            Text = text,
            Width = width,
            Height = 43,
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Accent : Surface,
            ForeColor = primary ? Background : TextColor,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Margin = new Padding(0, 0, 12, 9),
            Cursor = Cursors.Hand,
            UseMnemonic = false
        };
        button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(64, 81, 92);
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(227, 194, 121) : Color.FromArgb(38, 57, 70);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// UseShellExecute hands the URL to the system's default handler. A failure is shown in the
    /// status box instead of escaping the click handler.
    /// </summary>
    private void OpenLink(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception exception) { Report("Could not open your browser: " + exception.Message, true); }
    }

    /// <summary>
    /// Text is measured with word wrap at the box width minus 22, leaving room for a scrollbar.
    /// Math.Max keeps the width at least 1 when the box is collapsed; for example, a 500-wide box
    /// is measured at 478.
    /// </summary>
    private void Report(string message, bool error = false)
    {
        status.Text = message;
        status.ForeColor = error ? Error : Muted;
        var height = TextRenderer.MeasureText(message, status.Font, new Size(Math.Max(1, status.ClientSize.Width - 22), int.MaxValue), TextFormatFlags.WordBreak).Height;
        status.ScrollBars = height > status.ClientSize.Height ? ScrollBars.Vertical : ScrollBars.None;
    }

    /// <summary>
    /// While busy, only Cancel is enabled and the progress bar is visible. Use imported
    /// additionally needs a selected pack.
    /// </summary>
    private void RefreshButtons()
    {
        var idle = operation is null;
        download.Enabled = zip.Enabled = folder.Enabled = idle;
        cancel.Enabled = !idle;
        progress.Visible = !idle;
        useImported.Enabled = idle && packs.SelectedItem is InstalledPack;
        useOriginal.Enabled = idle;
    }

    /// <summary>
    /// Allows one operation at a time: a second call while busy returns without running its work.
    /// Cancellation gets a reassuring message and any other exception is shown as an error.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> work)
    {
        if (operation is not null) return;
        operation = new CancellationTokenSource();
        RefreshButtons();
        // The await resumes on the UI thread, so work delegates can update controls directly.
        try { await work(operation.Token); }
        catch (OperationCanceledException) { Report("Cancelled. Existing music, settings and saves were preserved."); }
        catch (Exception exception) { Report(exception.Message, true); }
        finally
        {
            // Cleanup runs on success, failure and cancellation alike, so the form always returns
            // to idle before any deferred close.
            operation.Dispose();
            operation = null;
            progress.Style = ProgressBarStyle.Continuous;
            RefreshButtons();
            if (closeAfterCancel) Close();
        }
    }

    /// <summary>
    /// The total amount of work is unknown while scanning, so the bar runs as a marquee.
    /// UpdateActivation runs after ShowInstalled so that it can select the currently active pack
    /// from the fresh list.
    /// </summary>
    private Task LoadInstalledAsync() => RunAsync(async token =>
    {
        progress.Style = ProgressBarStyle.Marquee;
        ShowInstalled(await SoundtrackService.FindInstalledAsync(engineDirectory, token));
        UpdateActivation();
    });

    /// <summary>
    /// Rebuilds the list and selects the item whose directory matches prefer, ignoring case, or
    /// else the first item. A null prefer never matches. The count text is pluralised, for example
    /// "1 verified imported pack" versus "3 verified imported packs".
    /// </summary>
    private void ShowInstalled(IReadOnlyList<SoundtrackImportResult> found, string? prefer = null)
    {
        packs.Items.Clear();
        foreach (var item in found) packs.Items.Add(new InstalledPack(item));
        if (packs.Items.Count > 0)
        {
            var selected = packs.Items.Cast<InstalledPack>().FirstOrDefault(item =>
                item.Result.PackDirectory.Equals(prefer, StringComparison.OrdinalIgnoreCase));
            packs.SelectedItem = selected ?? packs.Items[0];
        }
        installed.Text = found.Count == 0
            ? "No verified imported pack installed"
            : $"{found.Count} verified imported pack{(found.Count == 1 ? "" : "s")} available";
        installed.ForeColor = found.Count == 0 ? Muted : Success;
    }

    /// <summary>
    /// If activation is enabled with a pack directory that is in the list, that pack is selected;
    /// otherwise the current selection is kept. A read failure puts the exception message in the
    /// active label's tooltip.
    /// </summary>
    private void UpdateActivation()
    {
        try
        {
            var state = SoundtrackActivation.Read(engineDirectory);
            active.Text = state.Enabled ? "Active: MSU-1 soundtrack · original audio remains the fallback" : "Active: original SNES audio";
            if (state.Enabled && state.PackDirectory is { } path)
            {
                packs.SelectedItem = packs.Items.Cast<InstalledPack>()
                    .FirstOrDefault(item => item.Result.PackDirectory.Equals(path, StringComparison.OrdinalIgnoreCase)) ?? packs.SelectedItem;
            }
        }
        catch (Exception exception)
        {
            active.Text = "Active soundtrack status unavailable";
            tips.SetToolTip(active, exception.Message);
        }
    }

    /// <summary>
    /// async void because the Button helper invokes it as an Action; failures inside ImportAsync
    /// are caught by RunAsync. The picker opens in the user's Downloads folder when it exists and
    /// preselects the expected archive name if that file is there.
    /// </summary>
    private async void ImportZip()
    {
        using var picker = new OpenFileDialog
        {
            Title = "Import your Illusion of Gaia soundtrack ZIP",
            Filter = "Soundtrack ZIP (*.zip)|*.zip",
            CheckFileExists = true
        };
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(downloads))
        {
            picker.InitialDirectory = downloads;
            var suggestion = Path.Combine(downloads, "Illusion of Gaia Orchestra by ORCHESTRIX.zip");
            if (File.Exists(suggestion)) picker.FileName = suggestion;
        }
        if (picker.ShowDialog(this) == DialogResult.OK) await ImportAsync(picker.FileName);
    }

    /// <summary>
    /// Same flow as ImportZip, but for an already extracted pack folder.
    /// </summary>
    private async void ImportFolder()
    {
        using var picker = new FolderBrowserDialog
        {
            Description = "Choose your extracted Gaia MSU-1 pack",
            UseDescriptionForTitle = true
        };
        if (picker.ShowDialog(this) == DialogResult.OK) await ImportAsync(picker.SelectedPath);
    }

    /// <summary>
    /// The Progress instance is created on the UI thread, so its callbacks run there. The
    /// IsDisposed check guards against callbacks that arrive after the form is gone.
    /// </summary>
    private Task ImportAsync(string source) => RunAsync(async token =>
    {
        progress.Style = ProgressBarStyle.Continuous;
        progress.Value = 0;
        var report = new Progress<SoundtrackProgress>(value =>
        {
            if (IsDisposed) return;
            // Byte-based percentage: for example, 750 of 3000 bytes gives 25. A zero total shows 0
            // instead of dividing by zero.
            progress.Value = value.TotalBytes > 0
                ? (int)Math.Clamp(value.BytesCompleted * 100 / value.TotalBytes, 0, 100)
                : 0;
            Report($"{value.Phase} · {value.TracksCompleted}/{value.TotalTracks} tracks\r\n{value.FileName}");
        });
        // If the import throws, nothing below runs and RunAsync reports the error. An enable
        // failure is caught separately, so a verified pack is kept and the user can retry it.
        var result = await SoundtrackService.ImportAsync(source, engineDirectory, report, token);
        string message;
        try
        {
            SoundtrackActivation.Enable(engineDirectory, result.PackDirectory);
            message = $"Imported and enabled {result.TrackCount} tracks. Restart the game to hear the orchestral soundtrack.";
        }
        catch (Exception exception)
        {
            message = $"Imported {result.TrackCount} verified tracks, but could not enable them: {exception.Message}\r\nThe installed pack is preserved. Select it here and try Use imported soundtrack again.";
        }
        // Not cancellable, so a late cancel cannot hide the pack that was just imported. The new
        // pack is preferred in the selection, and UpdateActivation may then reselect the active
        // one.
        ShowInstalled(await SoundtrackService.FindInstalledAsync(engineDirectory, CancellationToken.None), result.PackDirectory);
        UpdateActivation();
        progress.Value = 100;
        Report(message);
    });

    /// <summary>
    /// Runs synchronously outside RunAsync; the button is already disabled while an operation is
    /// busy.
    /// </summary>
    private void UseImported()
    {
        if (packs.SelectedItem is not InstalledPack pack) return;
        try
        {
            SoundtrackActivation.Enable(engineDirectory, pack.Result.PackDirectory);
            UpdateActivation();
            Report("Imported soundtrack enabled. Restart the game to apply it.");
        }
        catch (Exception exception) { Report("Could not enable the imported soundtrack: " + exception.Message, true); }
    }

    /// <summary>
    /// Only turns activation off; imported packs stay installed and listed.
    /// </summary>
    private void UseOriginal()
    {
        try
        {
            SoundtrackActivation.Disable(engineDirectory);
            UpdateActivation();
            Report("Original SNES audio selected. Imported music remains installed for later. Restart the game to apply it.");
        }
        catch (Exception exception) { Report("Could not select original audio: " + exception.Message, true); }
    }

    /// <summary>
    /// Cancelling lets pending work stop. The tooltip component is not part of Controls, so it is
    /// disposed here explicitly.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            operation?.Cancel();
            tips.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Wraps a result so the combo box shows its ToString text. A null CatalogId gives the generic
    /// title; otherwise the orchestra title is used. The text ends with the track count and the
    /// first eight hex characters of Sha256 in lower case, for example "· 28 tracks · abcdef12".
    /// </summary>
    private sealed record InstalledPack(SoundtrackImportResult Result)
    {
        public override string ToString() =>
            $"{(Result.CatalogId is null ? "Imported pack" : "ORCHESTRIX Orchestra")} · {Result.TrackCount} tracks · {Result.Sha256[..8].ToLowerInvariant()}";
    }
}
