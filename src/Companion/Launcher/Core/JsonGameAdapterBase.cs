using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Companion.Launcher.Core;

/// <summary>A game integration whose profile values live as one JSON file per profile under the
/// data root.</summary>
public abstract class JsonGameAdapterBase(GameDefinition definition, IReadOnlyList<ProfileDescriptor> profiles, string dataRoot)
{
    public GameDefinition Definition { get; } = definition;
    public IReadOnlyList<ProfileDescriptor> Profiles { get; } = profiles;

    protected string ProfileDirectory(ProfileDescriptor profile) =>
        Path.Combine(Path.GetFullPath(dataRoot), Definition.Id, profile.Folder);

    protected JsonProfileStore Store(ProfileDescriptor profile) => new(ProfileDirectory(profile));

    /// <summary>The stored values only, with no defaults, and the store's revision.</summary>
    public virtual SettingsSnapshot ReadSettings(ProfileDescriptor profile) => Store(profile).Read();

    public abstract AchievementSnapshot ReadAchievements(ProfileDescriptor profile);
    public abstract IReadOnlyList<string> ValidateCustom(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values);
    public abstract void ApplySettings(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, string expectedRevision);
    public abstract Readiness CheckReady(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values);
    public abstract LaunchPlan BuildLaunchPlan(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, bool resume);
}

/// <summary>settings.json in a profile folder. The revision is a hash of the file's bytes, or
/// "missing" when there is no file.</summary>
public sealed class JsonProfileStore(string directory)
{
    private string FilePath => Path.Combine(directory, "settings.json");

    public SettingsSnapshot Read()
    {
        var bytes = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
        var values = new Dictionary<string, JsonElement>();
        if (bytes is not null)
        {
            using var document = JsonDocument.Parse(bytes);
            foreach (var property in document.RootElement.EnumerateObject()) values[property.Name] = property.Value.Clone();
        }
        return new(values, Revision(bytes));
    }

    /// <summary>Replaces the file atomically (InputFiles.AtomicWrite), under a lock, when its
    /// revision is still the expected one; otherwise throws SettingsConflictException and writes
    /// nothing.</summary>
    public void Write(IReadOnlyDictionary<string, JsonElement> values, string expectedRevision)
    {
        Directory.CreateDirectory(directory);
        using var lockFile = new FileStream(Path.Combine(directory, "settings.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (Read().Revision != expectedRevision) throw new SettingsConflictException();
        InputFiles.AtomicWrite(FilePath, JsonSerializer.SerializeToUtf8Bytes(values, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string Revision(byte[]? bytes) => bytes is null ? "missing" : Convert.ToHexString(SHA256.HashData(bytes));
}
