/*
 * Builds the achievement list the launcher shows. Read first checks that the catalog exists and
 * names the requested game. It then folds the optional progress file into a map from achievement
 * id to unlock time, and emits one Achievement per catalog entry in catalog order. Parse and Items
 * turn malformed JSON or a missing list into InvalidDataException, so callers handle one exception
 * type for bad data. Text yields null for any field that is absent or not a string.
 */
using System.Text.Json;

namespace Companion.Launcher.Core;

public sealed record Achievement(string Id, string Title, string Description, bool Unlocked, DateTimeOffset? UnlockedAt);

public sealed record AchievementSnapshot(IReadOnlyList<Achievement> Achievements);

/// <summary>Joins the launcher's catalog, {"game", "achievements": [{"id", "title",
/// "description"}]}, with the engine's progress file, {"game", "edition", "unlocked":
/// [{"id", "at"}]}.</summary>
public static class AchievementJsonReader
{
    public static AchievementSnapshot Read(string catalogPath, string progressPath, string gameId, string edition)
    {
        if (!File.Exists(catalogPath)) throw new InvalidDataException("The achievement catalog is missing. Reinstall the launcher.");
        var catalog = Parse(catalogPath);
        if (Text(catalog, "game") != gameId) throw new InvalidDataException("The achievement catalog belongs to another game.");
        var unlocked = new Dictionary<string, DateTimeOffset?>();
        // A missing progress file is not an error: every catalog entry then comes out locked, with
        // no time.
        if (File.Exists(progressPath))
        {
            var progress = Parse(progressPath);
            // Both game and edition must match, so progress kept for another edition of the same
            // game is refused rather than shown.
            if (Text(progress, "game") != gameId || Text(progress, "edition") != edition)
                throw new InvalidDataException("The achievement progress file belongs to another game or edition.");
            foreach (var entry in Items(progress, "unlocked"))
                unlocked[Text(entry, "id")] = Text(entry, "at") is { } at ? DateTimeOffset.Parse(at, System.Globalization.CultureInfo.InvariantCulture) : null;
        }
        return new(Items(catalog, "achievements").Select(entry => new Achievement(Text(entry, "id"), Text(entry, "title"), Text(entry, "description"),
            unlocked.ContainsKey(Text(entry, "id")), unlocked.TryGetValue(Text(entry, "id"), out var at) ? at : null)).ToList());
    }

    private static JsonElement Parse(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            // Clone copies the root out of the document, so it stays valid after the using
            // disposes the document.
            return document.RootElement.Clone();
        }
        catch (JsonException error) { throw new InvalidDataException(Path.GetFileName(path) + " is not valid JSON: " + error.Message); }
    }

    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static IEnumerable<JsonElement> Items(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray() : throw new InvalidDataException($"The achievement file has no \"{name}\" list.");
}
