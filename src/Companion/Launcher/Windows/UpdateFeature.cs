/*
 * Checks a release feed once the main window is first shown. When the feed names a version newer
 * than this assembly, it adds a link under the Play button that opens the release page. The feed
 * address comes from the COMPANION_UPDATE_URL environment variable when it is set. Read runs on a
 * worker thread and returns null on any failure, so no network or a bad feed simply shows no link.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace Companion.Launcher.Windows;

/// <summary>Shows a link under the action bar when the release feed names a newer launcher.</summary>
public static class UpdateFeature
{
    private const string DefaultFeed = "https://updates.gaia-companion.example/latest.json";

    public static void Attach(LauncherForm form, LauncherController controller)
    {
        var feed = Environment.GetEnvironmentVariable("COMPANION_UPDATE_URL") ?? DefaultFeed;
        form.Shown += async (_, _) =>
        {
            var release = await Task.Run(() => Read(feed));
            // The window may have closed while the feed was being read, so a disposed form gets no
            // link.
            if (release is null || form.IsDisposed) return;
            // The action bar is found as the panel that holds the button whose AccessibleName is
            // Play.
            var actionBar = Program.Descendants(form).OfType<FlowLayoutPanel>()
                .First(panel => panel.Controls.OfType<Button>().Any(button => button.AccessibleName == "Play"));
            var link = new LinkLabel
            {
                Text = $"Companion {release.Value.Version} is available",
                Name = "gaia.update",
                AutoSize = true,
                LinkColor = ColorTranslator.FromHtml(controller.Definition.Theme.Accent),
                ActiveLinkColor = ColorTranslator.FromHtml(controller.Definition.Theme.Text),
                Margin = new Padding(0, 12, 0, 0),
            };
            link.LinkClicked += (_, _) =>
            {
                // Shell execution hands the URL to the system's default handler; a failure is
                // reported in a message box.
                try { Process.Start(new ProcessStartInfo(release.Value.Url) { UseShellExecute = true })?.Dispose(); }
                catch (Exception error) { MessageBox.Show(form, error.Message, "Could not open your browser", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };
            actionBar.Controls.Add(link);
        };
    }

    /// <summary>The feed's release when it is newer than this launcher; null for anything else.</summary>
    private static (Version Version, string Url)? Read(string feed)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var document = JsonDocument.Parse(client.GetStringAsync(feed).GetAwaiter().GetResult());
            var version = Version.Parse(document.RootElement.GetProperty("version").GetString()!);
            var url = document.RootElement.GetProperty("url").GetString()!;
            return version > typeof(UpdateFeature).Assembly.GetName().Version ? (version, url) : null;
        }
        catch (Exception) { return null; }
    }
}
