using System.Text.Json;

namespace Companion.Launcher.Core;

public enum OptionKind { Boolean, Integer, Choice, FilePath }

public sealed record ChoiceItem(string Value, string Label);

/// <summary>One setting a game offers. Section names the page it is shown on; "Hidden" is
/// read and written but never shown.</summary>
public sealed record OptionDefinition(string Id, string Section, string Label, OptionKind Kind, JsonElement DefaultValue,
    string Help, int? Minimum = null, int? Maximum = null, IReadOnlyList<ChoiceItem>? Choices = null);

/// <summary>Colours as HTML hex strings.</summary>
public sealed record Theme(string Background, string Surface, string Accent, string Text, string Muted);

/// <summary>What a game declares to the launcher.</summary>
public sealed record GameDefinition(string Id, string GameName, string Port, IReadOnlyList<OptionDefinition> Options,
    bool SupportsResume = false, bool SupportsProfiles = false, bool SupportsCloudSaves = false, Theme? Theme = null);

public sealed record ProfileDescriptor(string Id, string Name, string Folder);

/// <summary>Values by option id, and a token that changes whenever the stored values do.</summary>
public sealed record SettingsSnapshot(Dictionary<string, JsonElement> Values, string Revision);

public sealed record Readiness(bool Ready, string Summary);

public sealed record LaunchPlan(string FileName, string WorkingDirectory, IReadOnlyList<string> Arguments);

public static class OptionValue
{
    public static JsonElement From(string value) => JsonSerializer.SerializeToElement(value);
    public static JsonElement From(bool value) => JsonSerializer.SerializeToElement(value);
    public static JsonElement From(int value) => JsonSerializer.SerializeToElement(value);
}

public static class OptionValidation
{
    /// <summary>A message for each option of the definition that is missing or invalid. Values
    /// that no option names are ignored.</summary>
    public static IReadOnlyList<string> Validate(GameDefinition definition, IReadOnlyDictionary<string, JsonElement> values) =>
        definition.Options
            .Select(option => values.TryGetValue(option.Id, out var value) ? ValidateValue(option, value) : option.Label + ": a value is required.")
            .OfType<string>()
            .ToList();

    /// <summary>Null when the value fits the option's kind, range and choices.</summary>
    public static string? ValidateValue(OptionDefinition option, JsonElement value) => option.Kind switch
    {
        OptionKind.Boolean => value.ValueKind is JsonValueKind.True or JsonValueKind.False ? null : option.Label + ": choose on or off.",
        OptionKind.Integer => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            && number >= (option.Minimum ?? int.MinValue) && number <= (option.Maximum ?? int.MaxValue)
            ? null
            : $"{option.Label}: enter a whole number from {option.Minimum ?? int.MinValue} to {option.Maximum ?? int.MaxValue}.",
        OptionKind.Choice => value.ValueKind == JsonValueKind.String && option.Choices?.Any(choice => choice.Value == value.GetString()) == true
            ? null
            : option.Label + ": choose one of the listed values.",
        _ => value.ValueKind == JsonValueKind.String ? null : option.Label + ": enter a path.",
    };
}

public sealed class SettingsValidationException(IReadOnlyList<string> errors) : Exception(string.Join(Environment.NewLine, errors))
{
    public IReadOnlyList<string> Errors { get; } = errors;
}

public sealed class SettingsConflictException() : Exception(
    "The settings were changed elsewhere while you edited them. Revert to load the current settings, then apply your changes again.");

public static class CompanionDataPaths
{
    /// <summary>The launcher's data folder for this user.</summary>
    public static string DesktopRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Companion");
}
