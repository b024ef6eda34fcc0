using System.Diagnostics;
using System.Text.Json;
using Companion.Launcher.Core;

namespace Companion.Launcher.Windows;

/// <summary>The main window's state: the applied settings of the first profile and the edits
/// not applied yet.</summary>
public sealed class LauncherController
{
    public LauncherController(JsonGameAdapterBase adapter)
    {
        Adapter = adapter;
        Reload();
    }

    public JsonGameAdapterBase Adapter { get; }
    public GameDefinition Definition => Adapter.Definition;
    public ProfileDescriptor Profile => Adapter.Profiles[0];
    public SettingsSnapshot Snapshot { get; private set; } = null!;

    /// <summary>The values as edited; equal to Snapshot's until an edit.</summary>
    public Dictionary<string, JsonElement> Draft { get; private set; } = null!;

    public bool HasChanges => Draft.Any(pair =>
        !Snapshot.Values.TryGetValue(pair.Key, out var saved) || saved.GetRawText() != pair.Value.GetRawText());

    /// <summary>Reads the stored settings again and drops every edit.</summary>
    public void Reload()
    {
        Snapshot = Adapter.ReadSettings(Profile);
        Draft = Snapshot.Values.ToDictionary(pair => pair.Key, pair => pair.Value.Clone());
    }

    public void Apply()
    {
        Adapter.ApplySettings(Profile, Draft, Snapshot.Revision);
        Reload();
    }

    public Readiness CheckReady() => Adapter.CheckReady(Profile, Snapshot.Values);

    /// <summary>Starts the engine per the applied settings' launch plan.</summary>
    public Process Launch()
    {
        var plan = Adapter.BuildLaunchPlan(Profile, Snapshot.Values, false);
        return Process.Start(new ProcessStartInfo(plan.FileName, string.Join(" ", plan.Arguments.Select(Quote)))
        {
            WorkingDirectory = plan.WorkingDirectory,
            UseShellExecute = false,
        }) ?? throw new InvalidOperationException("The game did not start.");
    }

    /// <summary>Quotes an argument the way the Windows command line splits it back.</summary>
    private static string Quote(string argument) =>
        argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0 ? argument : "\"" + argument.Replace("\"", "\\\"") + "\"";
}
