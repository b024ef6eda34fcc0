/*
 * Checks the update notice. A one-shot HttpListener on the loopback address serves a release feed,
 * COMPANION_UPDATE_URL points the check at it, and the launcher window is pumped until the notice
 * appears or time runs out. A newer version shows a link captioned with that version, and an older
 * one shows nothing.
 */
using System.Net;
using System.Net.Sockets;

public class UpdateTests
{
    /// <summary>Shows the launcher window with the update check reading a feed served here on
    /// 127.0.0.1, and returns the update link it shows, if any.</summary>
    private static string? LinkShownFor(string version)
    {
        // Binding to port 0 lets the system pick a free port, which is read and then released for
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var served = Task.Run(() =>
        {
            // GetContext blocks until the first request arrives, and only that one request is
            // answered.
            var context = server.GetContext();
            var body = System.Text.Encoding.UTF8.GetBytes($$"""{"version": "{{version}}", "url": "http://127.0.0.1:{{port}}/notes"}""");
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        });
        string? shown = null;
        Environment.SetEnvironmentVariable("COMPANION_UPDATE_URL", $"http://127.0.0.1:{port}/latest.json");
        try
        {
            Support.Ui(() =>
            {
                var controller = new LauncherController(new GameAdapter(Support.Scratch()));
                using var form = new LauncherForm(controller);
                UpdateFeature.Attach(form, controller);
                form.Show();
                // Pumps until the link shows, or for two seconds after the feed was served.
                var deadline = DateTime.UtcNow.AddSeconds(15);
                while (DateTime.UtcNow < deadline && (shown = form.Controls.Find("gaia.update", true).SingleOrDefault()?.Text) is null)
                {
                    // Once the feed has been served, the wait is cut to two seconds, which is how
                    // the loop ends when no link is coming.
                    if (served.IsCompleted && deadline > DateTime.UtcNow.AddSeconds(2)) deadline = DateTime.UtcNow.AddSeconds(2);
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
            });
        }
        finally { Environment.SetEnvironmentVariable("COMPANION_UPDATE_URL", null); }
        // Fails if the window never requested the feed, since a null link would then prove
        // nothing.
        Assert.True(served.Wait(1000), "the feed was not read");
        return shown;
    }

    [Fact]
    public void ANewerReleaseShowsALinkAndAnOlderOneNothing()
    {
        Assert.Equal("Companion 9.1.0 is available", LinkShownFor("9.1.0"));
        Assert.Null(LinkShownFor("0.9.0"));
    }
}
