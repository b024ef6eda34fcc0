/*
 * Connects one game to the launcher's JSON profile store. It declares the game's options, finds
 * the native engine executable, and keeps the prompt, picture and scaling choices in the engine's
 * own files rather than in the profile. Reading settings first repairs a missing or stale engine
 * path through Stored. It then adds defaults and native values, and derives the Picture, Scaling
 * and prompt choices from them. Applying settings validates the input, takes an exclusive lock
 * file and checks the revision against a fresh read before it writes. The launch plan depends on
 * CheckReady, which checks both files and hashes the ROM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Companion.Launcher.Core;

/// Adapter for Babel Recomp's stock distribution.
public sealed class GameAdapter(string? dataRoot = null)
    : JsonGameAdapterBase(Game, [new("original", "Original USA", "original")],
        dataRoot ?? Environment.GetEnvironmentVariable("COMPANION_DATA_ROOT") ?? CompanionDataPaths.DesktopRoot())
{
    /// <summary>
    /// The same edition string names a folder in the progress path and is passed to the achievement
    /// reader, so the two stay matched.
    /// </summary>
    const string AchievementEdition = "stock-companion";

    // The native engine sits next to the launcher in the released layout;
    // otherwise the project's build folder is used.
    static readonly string Project = FindProject();
    static readonly string EngineName = OperatingSystem.IsWindows() ? "babel-recomp.exe" : "babel-recomp";
    /// <summary>
    /// This is evaluated once, at type initialization, so an engine copied next to the launcher
    /// later is not picked up here. OwnEngine checks at call time instead.
    /// </summary>
    static readonly string DefaultEngine = File.Exists(Path.Combine(AppContext.BaseDirectory, EngineName))
        ? Path.Combine(AppContext.BaseDirectory, EngineName)
        : Path.Combine(Project, "build", EngineName);
    /// <summary>
    /// Project is declared before DefaultEngine, and static initializers run in textual order, so
    /// this runs first. The loop ends at the filesystem root, where Parent is null.
    /// </summary>
    static string FindProject()
    {
        // The project root is the first parent holding the ROM identity file;
        // without one, the launcher's own folder is used.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null;
             directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, "rom_identity.txt")))
                return directory.FullName;
        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Options are ordered by group: the Game options first, then the Display options from
    /// OrderedDisplay, then the two Input options. The ID constants declared further down can be
    /// used here because they are constants.
    /// </summary>
    static readonly GameDefinition Game = new(
        Id: "illusion-of-gaia",
        GameName: "Illusion of Gaia Companion",
        Port: "Babel Recomp by allalio · Companion edition in development",
        Options:
        [
            new("engine.path", "Game", "Game program", OptionKind.FilePath,
                OptionValue.From(DefaultEngine),
                "The full path to babel-recomp.exe. It is already set when the launcher sits in the same folder. Saves, mods and settings live in that folder."),
            new("rom.path", "Game", "Original USA ROM", OptionKind.FilePath,
                OptionValue.From(Path.Combine(Project, "Illusion of Gaia (USA).sfc")),
                "The full path to your own Illusion of Gaia (USA) ROM, .sfc or .smc. It is checked, never copied or uploaded. To play in Spanish, French or German, also choose your Illusion of Time ROM under Language in the left column."),
            new("launch.mode", "Game", "When you press Play", OptionKind.Choice,
                OptionValue.From("game"),
                "Start the game is the normal choice. The setup screen is the game's own menu for changing keys and controller buttons and for the language and randomizer mods; start the game from there afterwards.",
                Choices:
                [
                    new("game", "Start the game"),
                    new("babel", "Open the setup screen (remapping)")
                ]),
            .. OrderedDisplay(),
            new(PromptsId, "Input", "Button prompts", OptionKind.Choice,
                OptionValue.From("auto"),
                "Which button names the game shows. Auto uses SNES letters and colours on an SNES-style pad (8BitDo, Switch Online) and Xbox letters otherwise. The same setting is in the in-game settings.",
                Choices:
                [
                    new("auto", "Auto"),
                    new("snes", "SNES (classic)"),
                    new("xbox", "Xbox")
                ]),
            new(KeysId, "Input", "Keyboard shortcuts", OptionKind.Choice,
                OptionValue.From("list"),
                "Esc settings (achievements are there) · Enter (Start) area map · F1-F10 load state, Shift+F1-F10 save state · F11 all save states · F12 rewind · Tab fast forward · P pause · Alt+Enter fullscreen · PrtSc screenshot. These are the defaults. To change keys, controller buttons and shortcuts, use Controls in the left column.",
                Choices:
                [
                    new("list", "Reference")
                ])
        ],
        Theme: new("#101A23", "#1B2B37", "#D7B46A", "#F2EBDD", "#A7B5BD"));

    /// <summary>
    /// Returns the absolute path of an engine beside the given folder, or beside the launcher when
    /// none is given. It returns null when no file is there, and Stored treats null as nothing to
    /// repair.
    /// </summary>
    internal static string? OwnEngine(string? baseDirectory = null)
    {
        var path = Path.Combine(baseDirectory ?? AppContext.BaseDirectory, EngineName);
        return File.Exists(path) ? Path.GetFullPath(path) : null;
    }

    /// <summary>
    /// When set, Stored uses this path instead of probing the launcher folder.
    /// </summary>
    internal string? OwnEngineOverride { get; init; }

    /// <summary>Resolve and persist a missing or stale engine location when the
    /// launcher still sits with it.</summary>
    SettingsSnapshot Stored(ProfileDescriptor profile)
    {
        // Example: the stored engine.path points to a deleted file and an engine sits beside the
        // launcher. The path is replaced with that engine's path and saved. A stored value that is
        // not a string, is empty or is relative is replaced the same way.
        var stored = base.ReadSettings(profile);
        var own = OwnEngineOverride ?? OwnEngine();
        if (own is null) return stored;
        var path = stored.Values.TryGetValue("engine.path", out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // A missing key is left alone; ReadSettings fills it with the option default instead.
        if (path is null && !stored.Values.ContainsKey("engine.path")) return stored;
        if (path is { Length: > 0 } && Path.IsPathFullyQualified(path) && File.Exists(path)) return stored;
        // Each JsonElement is cloned so the new dictionary no longer depends on the document the
        // snapshot was parsed from.
        var values = stored.Values.ToDictionary(pair => pair.Key, pair => pair.Value.Clone());
        values["engine.path"] = OptionValue.From(own);
        // The store is read again after writing so the returned revision reflects the write. If
        // the write fails, the repaired values are returned with the old revision and nothing is
        // saved.
        try { base.Store(profile).Write(values, stored.Revision); return base.ReadSettings(profile); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return new(values, stored.Revision); }
    }

    /// <summary>
    /// The Single call requires exactly one fullscreen option among the native options, and throws
    /// otherwise.
    /// </summary>
    static IEnumerable<OptionDefinition> OrderedDisplay()
    {
        var native = NativeSettings.Options.ToList();
        // Mode first.
        var mode = native.Single(static x => x.Id == "video.fullscreen");
        yield return mode;
        yield return new(PictureId, "Display", "Picture", OptionKind.Choice,
            OptionValue.From("wide"),
            "Pick one; they do not combine. Wide view shows more of each area around "
            + "the original picture, with square pixels and a sharp status display. "
            + "Classic 16:9 is the older, simpler widescreen. Original 4:3 is the SNES picture. "
            + "Takes effect the next time the game starts.",
            Choices:
            [
                new("wide", "Wide view (recommended)"),
                new("classic", "Classic 16:9"),
                new("original", "Original 4:3")
            ]);
        yield return new(ScalingId, "Display", "Scaling", OptionKind.Choice,
            OptionValue.From("sharp"),
            "How the picture is enlarged to your screen. Works with every Picture "
            + "choice. Sharp keeps each pixel a clean square. Smooth edges redraws "
            + "curves and diagonals at screen resolution. Soft blurs. Plain is "
            + "unfiltered and can look uneven at odd window sizes.",
            Choices:
            [
                new("sharp", "Sharp pixels (recommended)"),
                new("smooth", "Smooth edges (xBR)"),
                new("soft", "Soft (blurred)"),
                new("plain", "Plain")
            ]);
        // Every other native option follows in its original order after Picture and Scaling.
        foreach (var item in native.Where(x => x != mode)) yield return item;
    }

    const string PromptsId = "input.prompts";
    const string KeysId = "input.keys";
    const string PictureId = "video.picture";
    const string ScalingId = "video.scaling";

    /// <summary>Prompts, keyboard and display choices live in Babel Recomp's own
    /// configuration files (they are its settings). Every other profile value
    /// keeps the named-profile store.</summary>
    public override SettingsSnapshot ReadSettings(ProfileDescriptor profile)
    {
        // Only non-native options get defaults here; native values come from NativeSettings.Read
        // on the next line.
        var stored = Stored(profile);
        foreach (var option in Definition.Options.Where(x => !NativeSettings.IsNative(x.Id)))
            stored.Values.TryAdd(option.Id, option.DefaultValue.Clone());
        var snapshot = NativeSettings.Read(stored);
        try
        {
            // The prompt choice is read from the folder that holds the engine. If reading fails,
            // the error is swallowed and the snapshot's existing value is kept.
            snapshot.Values[PromptsId] = OptionValue.From(NativeModSettings.ReadPrompts(
                Path.GetDirectoryName(snapshot.Values["engine.path"].GetString()!)));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException) { }
        // The shortcuts option is reference text only, so it is always reported as "list".
        snapshot.Values[KeysId] = OptionValue.From("list");
        // These defaults apply when the display file cannot be read, and they map to Picture
        // "wide" and Scaling "sharp".
        var display = new NativeModSettings.DisplayState(true, true, "sharp");
        try { display = NativeModSettings.ReadDisplay(Path.GetDirectoryName(snapshot.Values["engine.path"].GetString()!)); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException) { }
        // WideView takes priority. Otherwise the native widescreen flag chooses between the two.
        // Example: WideView false with video.widescreen true gives "classic".
        snapshot.Values[PictureId] = OptionValue.From(!display.WideView
            ? snapshot.Values["video.widescreen"].GetBoolean() ? "classic" : "original"
            : "wide");
        // Without HD, the native filter flag picks "soft" or "plain". With HD, only a filter of
        // exactly "smooth" gives "smooth"; any other filter gives "sharp".
        snapshot.Values[ScalingId] = OptionValue.From(!display.Hd
            ? snapshot.Values["video.filter"].GetBoolean() ? "soft" : "plain"
            : display.Filter == "smooth" ? "smooth" : "sharp");
        return snapshot;
    }

    public override AchievementSnapshot ReadAchievements(ProfileDescriptor profile)
    {
        // The stored engine path is used only if it is a fully qualified file path. A value that
        // is not a string, is relative, ends in a separator or names a directory throws. With no
        // stored key, DefaultEngine is used.
        var stored = Stored(profile);
        var engine = DefaultEngine;
        if (stored.Values.TryGetValue("engine.path", out var selected))
        {
            if (selected.ValueKind != JsonValueKind.String
                || selected.GetString() is not { } path
                || !Path.IsPathFullyQualified(path)
                || Path.GetFileName(path).Length == 0
                || Directory.Exists(path))
                throw new InvalidDataException("Set the game program on the Game page to view achievements.");
            engine = path;
        }
        var catalog = Path.Combine(AppContext.BaseDirectory, "assets", "achievements", "catalog.json");
        var progress = Path.Combine(Path.GetDirectoryName(engine)!, "UserData",
            "Achievements", Definition.Id, AchievementEdition, "unseeded", "progress.json");
        return AchievementJsonReader.Read(catalog, progress, Definition.Id, AchievementEdition);
    }

    /// <summary>
    /// A null string counts as empty, so it is also reported as not absolute. The result has one
    /// message per failing key.
    /// </summary>
    public override IReadOnlyList<string> ValidateCustom(ProfileDescriptor profile,
        IReadOnlyDictionary<string, JsonElement> values)
        => new[] { "engine.path", "rom.path" }
            .Where(key => !Path.IsPathFullyQualified(values[key].GetString() ?? ""))
            .Select(key => $"{key}: enter an absolute path.")
            .ToArray();

    public override void ApplySettings(ProfileDescriptor profile,
        IReadOnlyDictionary<string, JsonElement> values, string expectedRevision)
    {
        // Generic and custom errors are combined so every problem is reported in one exception.
        var errors = OptionValidation.Validate(Definition, values)
            .Concat(ValidateCustom(profile, values)).ToArray();
        if (errors.Length > 0) throw new SettingsValidationException(errors);
        // FileShare.None makes a second apply that opens this file while the first holds it fail
        // with an IOException, so writes are not interleaved. The using declaration keeps the file
        // open until the method returns.
        Directory.CreateDirectory(ProfileDirectory(profile));
        using var lockFile = new FileStream(
            Path.Combine(ProfileDirectory(profile), "native-settings.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // The revision is compared under the lock. A mismatch means another save happened after
        // the caller read the settings.
        var current = ReadSettings(profile);
        if (current.Revision != expectedRevision) throw new SettingsConflictException();
        // Read the profile's own values before any native write.
        var stored = base.ReadSettings(profile);
        // These are the profile-store values: the stored non-native values, overlaid with the
        // non-native values being applied.
        var paths = stored.Values.Where(x => !NativeSettings.IsNative(x.Key))
            .ToDictionary(x => x.Key, x => x.Value.Clone());
        foreach (var pair in values.Where(x => !NativeSettings.IsNative(x.Key))) paths[pair.Key] = pair.Value.Clone();
        // A new engine location: only the profile's own values are written.
        if (values["engine.path"].GetString()
            != current.Values["engine.path"].GetString())
        {
            NativeSettings.Read(new SettingsSnapshot(new(paths), stored.Revision));
            // When the engine path changes, only profile values are written. Native, prompt and
            // display choices in this request are not saved.
            base.Store(profile).Write(paths, stored.Revision);
            return;
        }
        var prompts = values[PromptsId].GetString()!;
        var picture = values[PictureId].GetString()!;
        var scaling = values[ScalingId].GetString()!;
        // Changes are detected against the current derived values, so an unchanged choice never
        // touches the engine's files.
        var promptsChanged = prompts != current.Values[PromptsId].GetString();
        var displayChanged = picture != current.Values[PictureId].GetString()
            || scaling != current.Values[ScalingId].GetString();
        // This is the engine's folder, where the prompt and display files are read and written.
        var engine = Path.GetDirectoryName(values["engine.path"].GetString()!)!;
        // A running engine writes these files itself, so they are not changed under it.
        if ((promptsChanged || displayChanged) && NativeModSettings.IsEngineRunning(
            values["engine.path"].GetString()))
            throw new InvalidOperationException("Close the game before changing Picture, Scaling or Button prompts here. While you play, the in-game settings can change HD scaling and Button prompts; Picture changes only here.");
        // The native booleans change only when their choice changed; otherwise the current value
        // is kept. Example: Picture changed to "original" sets widescreen false, and Scaling
        // "soft" sets filter true.
        var native = values.ToDictionary(pair => pair.Key, pair => pair.Value.Clone());
        native["video.widescreen"] = picture == current.Values[PictureId].GetString()
            ? current.Values["video.widescreen"].Clone() : OptionValue.From(picture != "original");
        native["video.filter"] = scaling == current.Values[ScalingId].GetString()
            ? current.Values["video.filter"].Clone() : OptionValue.From(scaling == "soft");
        // The validate callback repeats the revision check by re-reading settings. The commitPaths
        // callback writes the profile values with the revision read earlier.
        NativeSettings.Apply(current, native,
            validate: () => { if (ReadSettings(profile).Revision != expectedRevision) throw new SettingsConflictException(); },
            commitPaths: () => base.Store(profile).Write(paths, stored.Revision));
        // The files are written after the native apply, and only for choices that changed.
        if (promptsChanged) NativeModSettings.ApplyPrompts(engine, prompts);
        // This mirrors the mapping in ReadSettings: "wide" enables wide view, "sharp" or "smooth"
        // enable HD, and "soft" or "plain" disable HD. For "soft", the native filter flag set
        // earlier makes it read back as "soft".
        if (displayChanged) NativeModSettings.ApplyDisplay(engine,
            new(picture == "wide", scaling is "sharp" or "smooth",
                scaling == "smooth" ? "smooth" : "sharp"));
    }

    /// <summary>
    /// Checks run in order: the engine file, the ROM file, then the ROM hash. IO and access errors
    /// during hashing become a not-ready summary instead of an exception.
    /// </summary>
    public override Readiness CheckReady(ProfileDescriptor profile,
        IReadOnlyDictionary<string, JsonElement> values)
    {
        var engine = values["engine.path"].GetString() ?? "";
        var rom = values["rom.path"].GetString() ?? "";
        if (!Path.IsPathFullyQualified(engine) || !File.Exists(engine))
            return new(false, "Set the game program on the Game page, then Apply.");
        if (!Path.IsPathFullyQualified(rom) || !File.Exists(rom))
            return new(false, "Select your original USA ROM, then Apply.");
        try
        {
            return VerifyRom(rom)
                ? new(true, "USA ROM verified · Babel runtime; native coverage under audit.")
                : new(false, "ROM does not match the supported USA revision.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { return new(false, "Cannot verify ROM: " + exception.Message); }
    }

    /// <summary>
    /// Two sizes are accepted: exactly 2,097,152 bytes, or 2,097,664 bytes with a 512-byte header
    /// skipped before hashing. The uppercase hex SHA-256 of the rest must equal the expected digest
    /// exactly.
    /// </summary>
    public static bool VerifyRom(string path)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length == 512L + 2_097_152L) stream.Position = 512;
        else if (stream.Length != 2_097_152L) return false;
        return Convert.ToHexString(SHA256.HashData(stream))
            .Equals("32ADC048FD89228A4310C03DF243E83DE7D436CDB2460B4CC83ADE20D359B2BD", StringComparison.Ordinal);
    }

    public override LaunchPlan BuildLaunchPlan(ProfileDescriptor profile,
        IReadOnlyDictionary<string, JsonElement> values, bool resume)
    {
        // Resuming is always rejected for this game.
        if (resume) throw new NotSupportedException("Resume is not qualified for this integration.");
        var ready = CheckReady(profile, values);
        if (!ready.Ready) throw new InvalidOperationException(ready.Summary);
        var engine = values["engine.path"].GetString()!;
        // Only "babel" opens the setup screen; any other mode value starts the game directly. The
        // engine's folder is the working directory, and the ROM path is passed after --rom.
        var mode = values["launch.mode"].GetString() == "babel" ? "--launcher" : "--no-launcher";
        return new(engine, Path.GetDirectoryName(engine)!,
            [mode, "--rom", values["rom.path"].GetString()!]);
    }
}
