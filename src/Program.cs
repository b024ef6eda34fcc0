/*
 * Builds the launcher window around one shared LauncherController and adds extra buttons to its
 * action bar. It then either runs the window normally or runs one of three command-line modes: a
 * rendering smoke test, a controls-window layout check at three DPI scales, or a standalone
 * soundtrack preview. The added buttons find the action bar by searching the form's control tree
 * for the panel that holds the Play button, and they copy that bar's sizing and theme. Each button
 * refuses to open its dialog while settings are unapplied, the game path is invalid or the game is
 * running. Any startup failure is reported and returned as exit code 1.
 */
using System.Linq;
using System.Text.Json;
using Companion.Launcher.Core;
using Companion.Launcher.Windows;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // High-DPI mode and the compatible-text default must be set before any window is
            // created, so these calls run before the controller and form exist.
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            using Icon applicationIcon = LoadLauncherIcon();
            // One controller is shared by the form and every added button, so all their HasChanges
            // and Snapshot checks see the same state.
            LauncherController controller = new(new GameAdapter(null));
            using LauncherForm form = new(controller);
            form.Icon = applicationIcon;
            // Each Add call appends to the end of the action bar, so this call order is the order
            // the buttons appear: Soundtrack, Cheats and Mods, then Language.
            AddSoundtrackButton(form, controller);
            AddCheatsModsButton(form, controller);
            AddCheatsModsButton(form, controller, language: true);
            InputForm.AddLauncherButton(form, controller);
            UpdateFeature.Attach(form, controller);
            ReloadWhenReturning(form, controller);
            // --smoke-test is checked first and takes the next argument as its output directory.
            // --input-smoke is considered only when it is absent, and --soundtrack-preview only
            // when both are absent.
            int smokeTest = Array.IndexOf(args, "--smoke-test");
            if (smokeTest >= 0)
            {
                if (smokeTest + 1 >= args.Length)
                {
                    throw new ArgumentException("Supply a fresh smoke-test directory.");
                }

                IReadOnlyList<string> failures = form.RenderSmokeTest(args[smokeTest + 1]);
                // Prints one JSON line with the pass flag, the number of PNG files found in the
                // directory and the failure list, so a script can parse the result.
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    passed = failures.Count == 0,
                    pages = Directory.GetFiles(args[smokeTest + 1], "*.png").Length,
                    failures
                }));
                if (failures.Count != 0)
                {
                    // Throwing reaches the catch below, which turns a failed check into exit code
                    // 1.
                    throw new InvalidOperationException("Launcher smoke test failed.");
                }
            }
            else
            {
                int inputSmokeTest = Array.IndexOf(args, "--input-smoke");
                if (inputSmokeTest >= 0)
                {
                    if (inputSmokeTest + 2 >= args.Length)
                    {
                        throw new ArgumentException(
                            "Usage: --input-smoke <babel-recomp.exe> <fresh output directory>");
                    }

                    // The layout check runs at 100, 150 and 200 percent scaling with the auto
                    // option, and the failures from every scale are pooled into one list.
                    List<string> failures = new[] { 1f, 1.5f, 2f }
                        .SelectMany(scale => InputForm.RenderSmoke(
                            args[inputSmokeTest + 1], args[inputSmokeTest + 2], scale, "auto"))
                        .ToList();
                    Console.WriteLine(failures.Count == 0
                        ? "Controls window: no clipped or overlapping controls at 100, 150 and 200%"
                        : string.Join("\n", failures));
                    if (failures.Count != 0)
                    {
                        throw new InvalidOperationException("Controls window layout check failed.");
                    }
                }
                else if (args.Contains("--soundtrack-preview"))
                {
                    // A directory argument is made absolute. Without one, the preview opens the
                    // folder that holds the game executable stored in the current snapshot.
                    int previewIndex = Array.IndexOf(args, "--soundtrack-preview");
                    using SoundtrackForm preview = new(
                        previewIndex + 1 < args.Length
                            ? Path.GetFullPath(args[previewIndex + 1])
                            : Path.GetDirectoryName(controller.Snapshot.Values["engine.path"].GetString()))
                    { Icon = applicationIcon };
                    Application.Run(preview);
                }
                else
                {
                    Application.Run(form);
                }
            }

            return 0;
        }
        catch (Exception exception)
        {
            // In both smoke modes the full exception, with its stack trace, goes to standard error
            // and no message box appears, so an unattended run cannot block on a dialog.
            // Interactive runs show only the message.
            bool smoke = args.Contains("--smoke-test") || args.Contains("--input-smoke");
            Console.Error.WriteLine(smoke ? exception.ToString() : exception.Message);
            if (!smoke)
            {
                MessageBox.Show(
                    exception.Message,
                    "Companion could not start",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

            return 1;
        }
    }

    /// <summary>
    /// Refreshes the form from stored settings each time the window is activated. It does this only
    /// when the user has no unapplied edits and the stored revision differs from the snapshot's, so
    /// pending edits are never discarded.
    /// </summary>
    private static void ReloadWhenReturning(LauncherForm form, LauncherController controller)
    {
        // The lookup runs once, outside the handler. If LauncherForm has a non-public
        // parameterless instance method named Revert, it is used so the form refreshes itself;
        // otherwise controller.Reload is the fallback.
        var revert = typeof(LauncherForm).GetMethod("Revert",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
            Type.EmptyTypes);
        form.Activated += (_, _) =>
        {
            if (controller.HasChanges)
            {
                return;
            }

            // Any failure while reading or reloading settings is ignored, so window activation
            // itself never fails.
            try
            {
                if (controller.Adapter.ReadSettings(controller.Profile).Revision
                    == controller.Snapshot.Revision)
                {
                    return;
                }

                if (revert is not null)
                {
                    revert.Invoke(form, null);
                }
                else
                {
                    controller.Reload();
                }
            }
            catch (Exception)
            {
            }
        };
    }

    /// <summary>
    /// Uses the embedded launcher icon. No filesystem lookup keeps the EXE self-contained.
    /// </summary>
    private static Icon LoadLauncherIcon()
    {
        using Stream icon = typeof(Program).Assembly.GetManifestResourceStream("Gaia.Companion.Icon")
            ?? throw new InvalidDataException(
                "The embedded Companion icon is missing. Rebuild the launcher.");
        using Icon loaded = new(icon);
        // The clone is returned because loaded and the resource stream are disposed when this
        // method exits, and the caller needs an icon that outlives them.
        return (Icon)loaded.Clone();
    }

    /// <summary>
    /// Walks the whole control tree depth first, yielding each child before its own descendants;
    /// the root itself is not included.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Appends a Soundtrack button to the action bar, styled like the bar's first button, that
    /// opens SoundtrackForm on the game's folder as a modal dialog.
    /// </summary>
    private static void AddSoundtrackButton(LauncherForm form, LauncherController controller)
    {
        // Single requires exactly one panel with a Play button. Zero or several panels throw, and
        // during startup that lands in Main's catch and stops the launcher.
        FlowLayoutPanel actionBar = Descendants(form)
            .OfType<FlowLayoutPanel>()
            .Single(panel => panel.Controls.OfType<Button>()
                .Any(button => button.AccessibleName == "Play"));
        // Size, margin and font are copied from the first button in the bar so the new button
        // matches its neighbours.
        Button play = actionBar.Controls.OfType<Button>().First();
        Button soundtrack = new()
        {
            Text = "Soundtrack",
            Name = "gaia.soundtrack",
            AccessibleName = "Soundtrack download and import",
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
        // Setting the border to the bar's background colour makes the flat border invisible.
        soundtrack.FlatAppearance.BorderColor = actionBar.BackColor;
        soundtrack.FlatAppearance.MouseOverBackColor =
            ColorTranslator.FromHtml(controller.Definition.Theme.Surface);
        soundtrack.Click += (_, _) =>
        {
            // Unapplied edits are refused first because the game path is read from Snapshot, not
            // from the pending edits.
            if (controller.HasChanges)
            {
                MessageBox.Show(
                    form,
                    "Apply or Revert your settings before opening Soundtrack.",
                    "Unapplied settings",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            string executable = controller.Snapshot.Values["engine.path"].GetString() ?? "";
            // The path must be absolute and point to an existing file; the empty string used when
            // the value is null fails here.
            if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable))
            {
                MessageBox.Show(
                    form,
                    "Set the game program on the Game page, then Apply.",
                    "Select the game first",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // The soundtrack can be changed only while the game is not running.
            if (NativeModSettings.IsEngineRunning(executable))
            {
                MessageBox.Show(
                    form,
                    "Close the game before changing its soundtrack. "
                        + "In-game settings remain available during play.",
                    "Game is running",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            using SoundtrackForm soundtrackForm = new(Path.GetDirectoryName(executable)!)
            { Icon = form.Icon };
            soundtrackForm.ShowDialog(form);
        };
        actionBar.Controls.Add(soundtrack);
    }

    /// <summary>
    /// Adds either the Cheats and Mods button or, when language is true, the Language button. Both
    /// open CheatsModsForm on the game's folder and pass the flag through.
    /// </summary>
    private static void AddCheatsModsButton(
        LauncherForm form, LauncherController controller, bool language = false)
    {
        FlowLayoutPanel actionBar = Descendants(form)
            .OfType<FlowLayoutPanel>()
            .Single(panel => panel.Controls.OfType<Button>()
                .Any(button => button.AccessibleName == "Play"));
        Button play = actionBar.Controls.OfType<Button>().First();
        Button cheats = new()
        {
            Text = language ? "Language" : "Cheats and Mods",
            Name = language ? "gaia.language" : "gaia.cheats-mods",
            AccessibleName = language ? "Game language" : "Cheats and Mods",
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
        cheats.FlatAppearance.BorderColor = actionBar.BackColor;
        cheats.FlatAppearance.MouseOverBackColor =
            ColorTranslator.FromHtml(controller.Definition.Theme.Surface);
        cheats.Click += (_, _) =>
        {
            // Each guard throws instead of returning, so the single catch below shows guard
            // messages and any error from building or showing the dialog in the same way: an
            // information box titled for the button.
            try
            {
                if (controller.HasChanges)
                {
                    throw new InvalidOperationException(
                        "Apply or Revert your settings before opening " + (language ? "Language." : "Cheats and Mods."));
                }

                string executable = controller.Snapshot.Values["engine.path"].GetString() ?? "";
                if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable))
                {
                    throw new InvalidOperationException(
                        "Set the game program on the Game page, then Apply.");
                }

                if (NativeModSettings.IsEngineRunning(executable))
                {
                    throw new InvalidOperationException(
                        "Close the game before editing launcher mods. Use in-game settings for the live session.");
                }

                using CheatsModsForm cheatsForm = new(Path.GetDirectoryName(executable)!, language) { Icon = form.Icon };
                cheatsForm.ShowDialog(form);
            }
            catch (Exception error)
            {
                MessageBox.Show(
                    form,
                    error.Message,
                    language ? "Could not open Language" : "Could not open Cheats and Mods",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        };
        actionBar.Controls.Add(cheats);
    }
}
