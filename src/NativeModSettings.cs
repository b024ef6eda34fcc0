/*
 * Reads and writes the engine's native mod selection, kept as TOML text in
 * mods/preloaded/state.toml, by rewriting only the targeted [[package]], [[feature]] and
 * [[resource]] blocks and carrying the rest of the text through. Readers such as Read,
 * ReadLanguage, ReadPrompts and ReadDisplay locate blocks with Find, Value and SplitValues.
 * Writers build new text with Upsert and publish it under a lock file through a temporary-file
 * rename. Apply depends on the revision hash that Read returns: the caller passes back the
 * revision it saw, and any change to the state or a package manifest in between raises a conflict.
 * Language ROMs are recognised by title bytes inside the file, not by name.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Companion.Launcher.Core;

/// <summary>The options offered for each native ordinary feature, reading the installation's existing catalog and selection files.</summary>
public static class NativeModSettings
{
    /// <summary>
    /// Code is the key stored in the state file; Name and Country only feed user messages.
    /// </summary>
    public sealed record LanguageInfo(string Code, string Name, string Country);
    /// <summary>
    /// Order matters: the first entry is the fallback code when an enabled language feature has no
    /// code, and ReadLanguage sorts found ROMs by position in this list.
    /// </summary>
    public static readonly IReadOnlyList<LanguageInfo> Languages =
    [
        new("es", "Español", "Spain"),
        new("fr", "Français", "France"),
        new("de", "Deutsch", "Germany"),
    ];
    /// <summary>
    /// Returns null for "original", for null, and for any code not listed, which callers use as the
    /// unknown-language test.
    /// </summary>
    public static LanguageInfo? Language(string? code) => Languages.FirstOrDefault(x => x.Code == code);

    /// <summary>
    /// Both the language feature and its ROM resources are keyed under this one package.
    /// </summary>
    private const string LanguagesPackage = "iog.languages", LanguageFeature = "language";
    /// <summary>
    /// Identity of the language [[feature]] block: Find matches a block only when every key here
    /// equals the block's own value.
    /// </summary>
    private static readonly Dictionary<string, string> LanguageKey = new()
    {
        ["package_id"] = LanguagesPackage,
        ["id"] = LanguageFeature,
    };
    /// <summary>
    /// Resources carry feature_id instead of sharing the feature's id, so they never collide with
    /// the feature block; for "fr" the id is "rom_fr".
    /// </summary>
    private static Dictionary<string, string> RomKey(string code) => new()
    {
        ["package_id"] = LanguagesPackage,
        ["feature_id"] = LanguageFeature,
        ["id"] = "rom_" + code,
    };

    /// <summary>Identifies a file as one country's release of Illusion of Gaia by its own
    /// cartridge header (title + country), not by its name - copies carry anything.</summary>
    public sealed record RomCheck(string? Code, string Message);
    /// <summary>
    /// Never throws for ordinary file problems: every outcome, success or not, comes back as a
    /// RomCheck whose Code is null on failure.
    /// </summary>
    public static RomCheck IdentifyLanguageRom(string path)
    {
        try
        {
            // Size checks come first so that a large or tiny file is rejected without being
            // opened.
            var info = new FileInfo(path);
            if (!info.Exists) return new(null, "That file does not exist.");
            // Files above 8 MiB are rejected outright.
            if (info.Length > 8 * 1024 * 1024) return new(null, "That file is too large to be a SNES ROM. Choose your Illusion of Time ROM (.sfc or .smc).");
            // A length that is 512 past a multiple of 0x8000 means an extra 512-byte block
            // precedes the image; for example 0x100200 bytes gives an offset of 512, while
            // 0x100000 gives 0.
            var header = info.Length % 0x8000 == 512 ? 512L : 0;
            // Without the extra block, the image must still reach past the 21 bytes read at
            // 0xFFC0, so anything under 0x10000 is refused.
            if (info.Length - header < 0x10000) return new(null, "That file is too small to be a SNES ROM. Choose your Illusion of Time ROM (.sfc or .smc).");
            var buffer = new byte[21];
            // ReadWrite sharing lets the check run even while another program has the ROM open.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The offset shifts by the extra block so the same title bytes are read from
                // either layout.
                stream.Position = header + 0xFFC0;
                // ReadExactly throws on a short read; that IOException is handled by the catch
                // below.
                stream.ReadExactly(buffer);
            }
            // Non-ASCII bytes decode as '?', so they can only fail the comparisons that follow.
            var title = Encoding.ASCII.GetString(buffer);
            if (title.StartsWith("ILLUSION OF TIME ", StringComparison.Ordinal))
            {
                // The prefix is 17 characters long, so characters 17 to 19 hold the three-letter
                // release tag that picks the code.
                var language = title[17..20] switch
                {
                    "SPN" => "es",
                    "FRA" => "fr",
                    "GRM" => "de",
                    _ => null,
                };
                // Language(language)! is safe here because each switch result is one of the codes
                // in Languages.
                return language == null
                    ? new(null, "This Illusion of Time ROM is not one of the supported releases. Choose the Spanish, French or German release.")
                    : new(language, $"Illusion of Time ({Language(language)!.Country}) ROM verified: {Language(language)!.Name}.");
            }
            // The second title is checked only to give a more specific message; both branches
            // return a null Code.
            return title.StartsWith("ILLUSION OF GAIA", StringComparison.Ordinal)
                ? new(null, "This is an Illusion of Gaia ROM, not a European one. Choose your Illusion of Time ROM from Spain, France or Germany.")
                : new(null, "This file is not an Illusion of Time ROM. Choose your own copy of the official release from Spain, France or Germany (.sfc or .smc).");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only I/O, access, path-format and unsupported-path errors become messages; anything
            // else propagates to the caller.
            return new(null, "Cannot read that file: " + error.Message);
        }
    }

    /// <summary>
    /// Yields .sfc or .smc files in ordinal name order; depth 1 descends one folder level, depth 0
    /// stays in dir. Names starting with a dot are skipped, and a missing or unreadable folder
    /// yields nothing.
    /// </summary>
    private static IEnumerable<string> RomFiles(string dir, int depth)
    {
        if (!Directory.Exists(dir)) yield break;
        string[] entries;
        try { entries = Directory.GetFileSystemEntries(dir); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { yield break; }
        foreach (var entry in entries.OrderBy(x => x, StringComparer.Ordinal))
        {
            if (Path.GetFileName(entry).StartsWith('.')) continue;
            // A nested folder is listed only while depth remains, and directories never fall
            // through to the extension test.
            if (Directory.Exists(entry)) { if (depth > 0) foreach (var nested in RomFiles(entry, depth - 1)) yield return nested; continue; }
            // The extension comparison ignores case, so .SFC also matches.
            if (Path.GetExtension(entry).ToLowerInvariant() is ".sfc" or ".smc") yield return entry;
        }
    }

    public sealed record LanguageRom(string Code, string Path, bool InLanguagesFolder);
    public sealed record LanguageState(string Selected, IReadOnlyList<LanguageRom> Found);

    /// <summary>The chosen language and every verified ROM: the fixed preset keys first, then
    /// one level of languages/&lt;anything&gt;/, re-verified by header (never trusted by name).</summary>
    public static LanguageState ReadLanguage(string engineDirectory)
    {
        // A missing state file is treated as a minimal version-1 file, so the method still reports
        // any ROMs in the languages folder.
        var bytes = ReadBounded(StatePath(engineDirectory));
        var text = bytes is null ? "format_version = 1\n" : Decode(bytes);
        var selection = Find(text, "feature", LanguageKey);
        // The code sits in the feature's [feature.values] table, so only that part of the body is
        // searched.
        var code = selection is null ? null : Value(SplitValues(selection.Body).Values, "code");
        // An enabled selection without a code selects the first language ("es"); an enabled
        // selection whose code is not listed, such as "it", or a disabled or absent one, reads as
        // "original".
        var selected = selection is not null && Enabled(selection) && Language(code ?? Languages[0].Code) is not null
            ? code ?? Languages[0].Code
            : "original";
        var found = new List<LanguageRom>();
        // Recorded paths come first and are re-checked by header; a recorded file that no longer
        // exists or belongs to another release is dropped silently.
        foreach (var language in Languages)
        {
            var resource = Find(text, "resource", RomKey(language.Code));
            var path = resource is null ? null : Value(resource.Body, "path");
            if (path is { Length: > 0 } && IdentifyLanguageRom(path).Code == language.Code) found.Add(new(language.Code, path, false));
        }
        // Adds only the first file found for each code not already covered, so a recorded path
        // wins over a folder copy and folder files are taken in ordinal order.
        foreach (var path in RomFiles(Path.Combine(Path.GetFullPath(engineDirectory), "languages"), 1))
        {
            var rom = IdentifyLanguageRom(path).Code;
            if (rom is not null && found.All(x => x.Code != rom)) found.Add(new(rom, path, true));
        }
        // OrderBy is stable, so ROMs end up in Languages order while keeping the preference
        // decided above.
        return new(selected, found.OrderBy(x => Languages.ToList().FindIndex(l => l.Code == x.Code)).ToList());
    }

    /// <summary>
    /// Produces a TOML basic string: the quote, backslash, newline, carriage return and tab are
    /// escaped and every other character is copied as it is.
    /// </summary>
    private static string QuoteToml(string value)
    {
        var builder = new StringBuilder("\"");
        foreach (var c in value)
            builder.Append(c switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                _ => c.ToString(),
            });
        return builder.Append('"').ToString();
    }

    /// <summary>Every argument is checked BEFORE anything is written: an invalid
    /// or refused language must not leave a half-switched installation.</summary>
    public static void CheckLanguage(string engineDirectory, string code, IReadOnlyDictionary<string, string> chosenRoms)
    {
        // "original" is accepted in addition to the listed codes.
        if (code != "original" && Language(code) is null) throw new ArgumentException("Unknown language.");
        var engine = Path.Combine(Path.GetFullPath(engineDirectory), "babel-recomp.exe");
        if (!File.Exists(engine)) throw new FileNotFoundException("Set the game program on the Game page first.");
        // Refuses while the engine executable is running; the check compares against that one path
        // only.
        if (IsEngineRunning(engine)) throw new InvalidOperationException("Close the game before changing its language here. While you play, Ctrl+L or the in-game settings switch language.");
        // Each supplied ROM must be an absolute path whose header names the very language it is
        // offered for; a French file given for "de" fails with a message naming both languages.
        foreach (var (language, file) in chosenRoms)
        {
            if (Language(language) is null) throw new ArgumentException("Unknown language.");
            if (!Path.IsPathFullyQualified(file)) throw new ArgumentException("Choose the ROM with its full path.");
            var check = IdentifyLanguageRom(file);
            if (check.Code != language) throw new InvalidDataException(check.Code is null ? check.Message : "That ROM is for " + Language(check.Code)!.Name + ", not " + Language(language)!.Name + ".");
        }
        // Switching to a language needs its ROM either in this call or already found by
        // ReadLanguage, which also re-reads the state file and can throw on a malformed one.
        if (code != "original" && !chosenRoms.ContainsKey(code) && ReadLanguage(engineDirectory).Found.All(x => x.Code != code))
        {
            var language = Language(code)!;
            throw new InvalidOperationException($"Choose your Illusion of Time ({language.Country}) ROM first: {language.Name} comes from it.");
        }
    }

    public static void ApplyLanguage(string engineDirectory, string code, IReadOnlyDictionary<string, string>? chosenRoms = null)
    {
        // A missing map is treated as empty so later loops and CheckLanguage need no null test.
        chosenRoms ??= new Dictionary<string, string>();
        CheckLanguage(engineDirectory, code, chosenRoms);
        // Every Upsert works on the text inside one locked Edit, so the package, feature and
        // resource changes land together or not at all.
        Edit(engineDirectory, (previous, newline) =>
        {
            // Creates the [[package]] entry if absent, so the feature below has a package to
            // belong to.
            var text = Upsert(previous, "package", new() { ["id"] = LanguagesPackage }, "version", "\"1.0.0\"", newline, false);
            text = Upsert(text, "feature", LanguageKey, "enabled", code == "original" ? "false" : "true", newline, false);
            // Choosing "original" only disables the feature and leaves any stored code in place
            // for a later switch back.
            if (code != "original") text = Upsert(text, "feature", LanguageKey, "code", QuoteToml(code), newline, true);
            // Ordering by key keeps the appended resource blocks in a stable order across runs.
            foreach (var (language, file) in chosenRoms.OrderBy(x => x.Key, StringComparer.Ordinal))
                text = Upsert(text, "resource", RomKey(language), "path", QuoteToml(Path.GetFullPath(file)), newline, false);
            return text;
        });
        var marker = Path.Combine(Path.GetFullPath(engineDirectory), "language.txt");
        // The marker file is removed only when switching to original and only when it names one of
        // these four codes; any other content is left alone.
        if (code == "original" && File.Exists(marker) && File.ReadAllText(marker).Trim() is "es" or "fr" or "de" or "it") File.Delete(marker);
    }

    /// <summary>
    /// Builds a boolean option whose stored value is the feature's enabled flag (ValueKey null).
    /// </summary>
    private static NativeModField Toggle(string id, string section, string label, string package, string feature, string help, bool fallback = false) =>
        new(package, feature, null, new OptionDefinition(id, section, label, OptionKind.Boolean, OptionValue.From(fallback), help, null, null, null));
    /// <summary>
    /// Builds an integer option in the Cheats section; its value lives under the given key in the
    /// feature's [feature.values] table, and min and max bound what validation accepts.
    /// </summary>
    private static NativeModField Number(string id, string label, string feature, string value, int fallback, int min, int max, string help = "") =>
        new("iog.cheats", feature, value, new OptionDefinition(id, "Cheats", label, OptionKind.Integer, OptionValue.From(fallback), help, min, max, null));

    /// <summary>
    /// Read, Apply and Revision all walk this list. A null ValueKey maps an option to a feature's
    /// enabled flag; otherwise the option is a value inside that feature's nested table. In Apply,
    /// a feature's toggle is listed before its value fields, so a toggle changed in the same call
    /// creates the block first.
    /// </summary>
    public static readonly IReadOnlyList<NativeModField> Fields =
    [
        Toggle("cheat.hp", "Cheats", "Refill HP", "iog.cheats", "infinite_hp", "Refill HP between frames. A single lethal hit can still kill you; this does not revive a death already in progress.", fallback: false),
        Toggle("cheat.dp", "Cheats", "Keep a minimum DP balance", "iog.cheats", "dp", "Keep at least the selected amount of Dark Power. Continuing after death costs 100 DP; a minimum of 99 does not cover that cost.", fallback: false),
        Number("cheat.dp-min", "Minimum DP", "dp", "amount", 99, 0, 999),
        new NativeModField("iog.cheats", "room_rewards", "multiplier", new("cheat.room-rewards", "Cheats", "Room-clear rewards", OptionKind.Choice, OptionValue.From("1"), "Multiply new room-clear stat rewards (HP cap 40; strength/defense 99). Original 1x is unchanged. Inactive with minimum stats, New Game+, randomizer or Apocalypse Gaia.", Choices: Enumerable.Range(1, 8).Select(n => new ChoiceItem(n.ToString(CultureInfo.InvariantCulture), n == 1 ? "Original · 1x" : n + "x rewards")).ToArray())),
        Toggle("cheat.stats", "Cheats", "Keep minimum stats", "iog.cheats", "stats", "Set at least one nonzero minimum below. Raised stats can be saved; switching off does not lower them. Overrides room-reward multiplication while active.", fallback: false),
        Number("cheat.strength", "Minimum strength", "stats", "strength", 0, 0, 99, "0 leaves this stat unchanged."),
        Number("cheat.defense", "Minimum defense", "stats", "defense", 0, 0, 99, "0 leaves this stat unchanged."),
        Number("cheat.max-hp", "Minimum maximum HP", "stats", "max_hp", 0, 0, 40, "0 leaves maximum HP unchanged."),
        Toggle("mod.run", "Convenience", "Run", "iog.enhancements", "run", "Run with the configured run button (default Y). Uses the game's existing dash and preserves your button binding. Choose the style below.", fallback: false),
        new NativeModField("iog.enhancements", "run", "style", new("mod.run-style", "Convenience", "Run style", OptionKind.Choice, OptionValue.From("auto"), "Auto-run (after mossfen's Gaia and Time): walk to build speed, hold the run button to start sooner; turning sideways keeps it, reversing or stopping resets it. Hold: hold the run button with a direction to sprint at once.", Choices: [new("auto", "Auto-run"), new("hold", "Hold to run")])),
        Toggle("mod.text-speed", "Convenience", "Text speed", "iog.enhancements", "text_speed", "Choose how dialogue types out, and hold the run button to hurry any line (after mossfen's Gaia and Time). Off leaves the game's own pacing.", fallback: true),
        new NativeModField("iog.enhancements", "text_speed", "speed", new("mod.text-speed-choice", "Convenience", "Dialogue speed", OptionKind.Choice, OptionValue.From("normal"), "Normal keeps the game's pacing. Cinematic types plain lines one letter per frame. Instant shows every line at once.", Choices: [new("normal", "Normal"), new("cinematic", "Cinematic"), new("instant", "Instant")])),
        Toggle("mod.auto-use", "Convenience", "Use key items on the spot", "iog.enhancements", "auto_use", "Press A where a key item you carry does something and Will uses it without equipping it first (after mossfen's Gaia and Time). Melodies and hieroglyphs still work as usual.", fallback: true),
        Toggle("mod.jewel-sparkles", "Convenience", "Red Jewel sparkles", "iog.enhancements", "jewel_sparkles", "A twinkle of light marks each hidden Red Jewel you have not found yet, and the people who would give you one (after mossfen's Gaia and Time).", fallback: true),
        Toggle("mod.stacking", "Convenience", "Stack common items", "iog.enhancements", "stacking", "Red Jewels, Herbs and Crystals each share one inventory slot, with a counter.", fallback: false),
        Toggle("mod.equipped", "Convenience", "Mark the equipped item", "iog.enhancements", "equipped", "Draw the equipped-item frame in the original inventory.", fallback: false),
        Toggle("mod.hotswap", "Convenience", "Quick item selection", "iog.enhancements", "hotswap", "Hold the configured modifier and press L/R. Existing modifier mapping is preserved (default X).", fallback: false),
        Toggle("mod.advance", "Convenience", "Hold to advance dialogue", "iog.enhancements", "hold_advance", "Hold a confirm button through dialogue. Questions still require a fresh press; existing speed choice is preserved.", fallback: false),
        new NativeModField("iog.enhancements", "rumble", "strength", new("mod.rumble", "Convenience", "Controller rumble", OptionKind.Choice, OptionValue.From("normal"), "Player 1's controller rumbles when Will is hit (harder hits rumble harder), longer when he falls, and lightly when the ground shakes. Keyboard play has no rumble; loading a state, rewinding or resetting never rumbles. Can also be changed in the in-game settings.", Choices: [new("off", "Off"), new("low", "Low"), new("normal", "Normal"), new("strong", "Strong")])),
        Toggle("mod.edge-hud", "Convenience", "Status display at the screen edges", "iog.graphics", "edge_hud", "In the wide view: your life at the left edge of the picture, the enemy's at the right edge, the DP ornament in the centre. Off keeps the original status display as one block in the centre. Can also be changed in the in-game settings.", fallback: false),
        Toggle("mod.world-map", "Convenience", "Enhanced world map", "iog.enhancements", "world_map", "On the walkable world map: smoother map picture, higher camera, markers over the places you can visit, a small map and a clearer entry prompt. Off shows the original walking view; in Wide view that includes the original's coarse ground with its horizontal streaks (Classic 16:9 and Original 4:3 smooth the ground with HD Mode 7 either way).", fallback: true),
        Toggle("gaialabs.jp-edward", "GaiaLabs", "Edward Castle background: JP", "iog.gaialabs", "jp_edward", "The Japanese release's mountains behind Edward Castle, with its own parallax layers (GaiaLabs). Off: the North American background.", fallback: true),
        Toggle("gaialabs.jp-itory", "GaiaLabs", "Itory background: JP", "iog.gaialabs", "jp_itory", "The Japanese release's mountains around Itory, with its own parallax layers (GaiaLabs). Off: the North American background.", fallback: true),
        Toggle("gaialabs.jp-wall", "GaiaLabs", "Great Wall background: JP", "iog.gaialabs", "jp_wall", "The Japanese release's dunes behind the Great Wall (GaiaLabs). Off: the North American background.", fallback: true),
        Toggle("gaialabs.red-fountain", "GaiaLabs", "Fountain colour: JP (red)", "iog.gaialabs", "red_fountain", "The fountain shimmers red as in the Japanese release (GaiaLabs). Off: the North American brown.", fallback: true),
        Toggle("gaialabs.jp-church", "GaiaLabs", "Church cross: JP", "iog.gaialabs", "jp_church", "The Japanese release's cross in the church instead of the North American statue (GaiaLabs).", fallback: true),
        Toggle("gaialabs.jp-mines", "GaiaLabs", "Diamond Mine colours: JP (purple)", "iog.gaialabs", "jp_mines", "The Japanese release's purple Diamond Mine (GaiaLabs). Off: the North American brown.", fallback: false),
        Toggle("gaialabs.jp-prologue", "GaiaLabs", "Prologue palettes: JP (dark)", "iog.gaialabs", "jp_prologue", "The Japanese release's darker palettes for the prologue's legends (GaiaLabs). Off: the lighter North American ones.", fallback: true),
        Toggle("gaialabs.jp-viper", "GaiaLabs", "Viper: JP", "iog.gaialabs", "jp_viper", "The Japanese release's Viper boss sprites (GaiaLabs). Off: the North American Viper.", fallback: false),
        Toggle("gaialabs.crystal-ring", "GaiaLabs", "Crystal Ring: new palette", "iog.gaialabs", "crystal_ring", "GaiaLabs' recoloured Crystal Ring in the inventory.", fallback: true),
        Toggle("gaialabs.no-shira", "GaiaLabs", "Shira's dream: no spotlight", "iog.gaialabs", "no_shira", "In Will's dream of his mother, the picture does not close in to a spotlight while she talks (GaiaLabs).", fallback: false),
        Toggle("gaialabs.freejia-shortcut", "GaiaLabs", "Shortcut: Mines to Freejia", "iog.gaialabs", "freejia_shortcut", "Sam offers to take you straight to Freejia from the Diamond Mine, skipping the walk back (GaiaLabs).", fallback: true),
        Toggle("gaialabs.angkor-shortcut", "GaiaLabs", "Shortcut: Angkor Wat", "iog.gaialabs", "angkor_shortcut", "A voice in Angkor Wat offers to take you back to its entrance (GaiaLabs).", fallback: true),
        Toggle("gaialabs.south-cape-return", "GaiaLabs", "South Cape: welcome back", "iog.gaialabs", "south_cape_return", "When you return to South Cape later in the story, its people greet you (GaiaLabs).", fallback: true),
        Toggle("gaialabs.thankful-flower", "GaiaLabs", "Thankful Flower", "iog.gaialabs", "thankful_flower", "The flower in the aqueduct doorway thanks you once you have played the melody (GaiaLabs).", fallback: true),
        Toggle("gaialabs.slave-return", "GaiaLabs", "Freejia: the runaway laborer returns", "iog.gaialabs", "slave_return", "If you keep the runaway laborer's secret, he thanks you later with the Red Jewel the slaver would have paid (GaiaLabs).", fallback: true),
        Toggle("gaialabs.kress-shortcut", "GaiaLabs", "Shortcut: Mt. Kress", "iog.gaialabs", "kress_shortcut", "At the top of Mt. Kress a spirit offers to take you back to the bottom (GaiaLabs).", fallback: true),
        Toggle("gaialabs.minimal-hud", "GaiaLabs", "Minimal HUD", "iog.gaialabs", "minimal_hud", "The status display shows only where you can fight; it is hidden in towns and cutscene rooms (GaiaLabs).", fallback: false),
        Toggle("gaialabs.blue-journal", "GaiaLabs", "Blue Journal", "iog.gaialabs", "blue_journal", "Lance's father gives you his journal when you return, and the journal reads with GaiaLabs' text (GaiaLabs).", fallback: true),
        Toggle("gaialabs.full-herb", "GaiaLabs", "Herbs heal fully", "iog.gaialabs", "full_herb", "A herb refills all of Will's HP instead of 8 (GaiaLabs).", fallback: true),
        Toggle("gaialabs.portal-exit", "GaiaLabs", "Pyramid portals: lower hall", "iog.gaialabs", "portal_exit", "The portals in the Pyramid's rooms take you to the lower main area of the entrance hall instead of its top (GaiaLabs).", fallback: true),
        Toggle("gaialabs.elevator", "GaiaLabs", "Pyramid moving floors: 2x", "iog.gaialabs", "elevator", "The Pyramid's moving floors travel twice as fast, over the same distance (GaiaLabs).", fallback: true),
    ];

    /// <summary>
    /// Collects every field's option into one definition so OptionValidation.Validate can check a
    /// whole values map in a single call in Apply.
    /// </summary>
    private static readonly GameDefinition ValidationDefinition = new("gaia-mod-options", "Gaia mods", "", [.. Fields.Select(x => x.Option)], false, false, false, null);
    /// <summary>
    /// Matches only double-bracket headers such as [[feature]], optionally followed by a comment,
    /// and captures the table name. Single-bracket tables like [feature.values] never match, so
    /// they stay inside the preceding block's body.
    /// </summary>
    private static readonly Regex Tables = new(@"(?m)^[ \t]*\[\[([\w.-]+)\]\][ \t]*(?:#.*)?\r?$", RegexOptions.Compiled);
    /// <summary>
    /// Identity of the feature block that holds the on-screen button guidance.
    /// </summary>
    private static readonly Dictionary<string, string> MapControls = new()
    {
        ["package_id"] = "iog.enhancements",
        ["id"] = "map_controls",
    };
    /// <summary>
    /// Identity of the wide-view feature; only its enabled flag is used.
    /// </summary>
    private static readonly Dictionary<string, string> WideViewKey = new()
    {
        ["package_id"] = "iog.graphics",
        ["id"] = "wide_view",
    };
    /// <summary>
    /// Identity of the HD feature, whose nested table also holds the scaling filter.
    /// </summary>
    private static readonly Dictionary<string, string> HdKey = new()
    {
        ["package_id"] = "iog.graphics",
        ["id"] = "hd",
    };

    /// <summary>Whether a shared value reaches the running program in this picture.
    /// The edge HUD exists only in the wide view, so the original 4:3 screen ignores it.</summary>
    public static bool AppliesToPicture(string id, bool wideView) => wideView || id != "mod.edge-hud";
    /// <summary>
    /// The state file lives under the engine folder at mods/preloaded/state.toml.
    /// </summary>
    private static string StatePath(string engine) => Path.Combine(Path.GetFullPath(engine), "mods", "preloaded", "state.toml");
    /// <summary>
    /// Each package's manifest sits in a folder named for its version, which is always 1.0.0 here.
    /// </summary>
    private static string Manifest(string engine, string package) => Path.Combine(Path.GetFullPath(engine), "mods", "preloaded", "packages", package, "1.0.0", "manifest.toml");
    /// <summary>
    /// An absent file hashes to the word "missing", so "no file" and "empty file" give different
    /// digests.
    /// </summary>
    private static string Digest(byte[]? bytes) => bytes is null ? "missing" : Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Returns null when the file does not exist; refuses files above 1 MiB and files that are
    /// reparse points such as links.
    /// </summary>
    private static byte[]? ReadBounded(string path)
    {
        if (!File.Exists(path)) return null;
        var info = new FileInfo(path);
        if (info.Length > 1024 * 1024 || (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Native mod file is oversized or linked.");
        return File.ReadAllBytes(path);
    }
    /// <summary>
    /// The decoder is strict, so invalid UTF-8 throws instead of turning into replacement
    /// characters; a leading byte-order mark is skipped first.
    /// </summary>
    private static string Decode(byte[] bytes) => new UTF8Encoding(false, true).GetString(bytes.AsSpan(bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0));

    /// A table-array body: the bytes of its other [[features]] entries are returned
    /// verbatim on save, whatever catalog revision wrote them.
    private sealed record Block(string Type, int Start, int BodyStart, int End, string Body);
    /// <summary>
    /// Cuts the text into spans from each [[...]] header to the next one or to the end. BodyStart
    /// falls just past the header line, before its line break, so each body starts with a newline
    /// and includes any nested single-bracket tables. Text before the first header belongs to no
    /// block.
    /// </summary>
    private static IEnumerable<Block> Blocks(string text)
    {
        var matches = Tables.Matches(text);
        for (var i = 0; i < matches.Count; i++)
        {
            var match = matches[i];
            var end = i + 1 < matches.Count ? matches[i + 1].Index : text.Length;
            yield return new(match.Groups[1].Value, match.Index, match.Index + match.Length, end, text[(match.Index + match.Length)..end]);
        }
    }

    /// Babel's [feature.values] TABLE belongs to the feature section that precedes
    /// it: a scalar set after a [[package]] button must not land inside that nested
    /// table, or Babel refuses the file as a package addition.
    private static (string Outer, string Values) SplitValues(string body)
    {
        // Only the first [feature.values] header counts; Outer holds everything before it, and
        // Values starts at that header and runs to the end of the body, or is empty when there is
        // none.
        var match = Regex.Match(body, @"(?m)^[ \t]*\[feature\.values\][ \t]*(?:#.*)?\r?$");
        return match.Success ? (body[..match.Index], body[match.Index..]) : (body, "");
    }

    /// <summary>
    /// Looks up key = value at the start of any line in body and returns the decoded value, or null
    /// when the key is absent.
    /// </summary>
    private static string? Value(string body, string key)
    {
        var matches = Regex.Matches(body, @"(?m)^[ \t]*" + Regex.Escape(key) + @"[ \t]*=(.*)\r?$");
        // A key appearing twice in the searched text throws instead of choosing one, which is why
        // callers narrow the text with SplitValues first.
        if (matches.Count > 1) throw new InvalidDataException("Duplicate native mod value: " + key);
        if (matches.Count == 0) return null;
        var result = matches[0].Groups[1].Value.Trim();
        if (result.StartsWith('"'))
        {
            // A quoted value must be a complete basic string followed by nothing, or only by a
            // comment; the quoted part is then decoded with JSON string escaping rules.
            var quoted = Regex.Match(result, @"^""(?:\\.|[^""\\])*""");
            if (!quoted.Success || (result[quoted.Length..].Trim().Length > 0 && !result[quoted.Length..].TrimStart().StartsWith('#'))) throw new InvalidDataException("Unsupported native mod string: " + key);
            return JsonSerializer.Deserialize<string>(quoted.Value);
        }
        // Unquoted values lose any trailing comment: "amount = 99 # note" yields "99". Only true,
        // false or an invariant-culture integer are accepted.
        result = result.Split('#')[0].Trim();
        if (result != "true" && result != "false" && !int.TryParse(result, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) throw new InvalidDataException("Unsupported native mod value: " + key);
        return result;
    }
    private static Block? Find(string text, string type, IReadOnlyDictionary<string, string> identity)
    {
        // A block matches when its type agrees and every identity key equals the decoded value in
        // the part before [feature.values], so keys in the nested table cannot influence identity.
        var found = Blocks(text).Where(b => b.Type == type && identity.All(pair => Value(SplitValues(b.Body).Outer, pair.Key) == pair.Value)).ToArray();
        // Two blocks with the same identity throw instead of picking one.
        if (found.Length > 1) throw new InvalidDataException("Duplicate native mod selection; repair it in Babel tools.");
        return found.SingleOrDefault();
    }

    /// <summary>
    /// A feature is identified by its package and feature ids.
    /// </summary>
    private static Dictionary<string, string> FeatureKey(NativeModField field) => new()
    {
        ["package_id"] = field.Package,
        ["id"] = field.Feature,
    };
    /// <summary>
    /// An absent block or an absent enabled key reads as false; anything other than true or false
    /// throws.
    /// </summary>
    private static bool Enabled(Block? block)
    {
        var value = block is null ? null : Value(SplitValues(block.Body).Outer, "enabled");
        return value is null or "false" ? false : value == "true" ? true : throw new InvalidDataException("Invalid native feature enable value.");
    }
    /// <summary>
    /// Marks a field as usable only when its package manifest exists, declares a [[feature]] with
    /// the field's id and, for value fields, an [[option]] naming that feature and key. Manifest
    /// bodies are searched whole, without SplitValues.
    /// </summary>
    private static bool Available(string engine, NativeModField field)
    {
        var bytes = ReadBounded(Manifest(engine, field.Package));
        if (bytes is null) return false;
        var text = Decode(bytes);
        return Blocks(text).Any(b => b.Type == "feature" && Value(b.Body, "id") == field.Feature)
            && (field.ValueKey is null || Blocks(text).Any(b => b.Type == "option" && Value(b.Body, "feature") == field.Feature && Value(b.Body, "id") == field.ValueKey));
    }
    /// <summary>
    /// Hashes the state digest together with each distinct package's manifest digest, so editing
    /// the state or any manifest, or adding or removing one, changes the revision that Apply
    /// compares.
    /// </summary>
    private static string Revision(string engine, byte[]? state) => Digest(Encoding.UTF8.GetBytes(Digest(state) + "\n" + string.Join("\n", Fields.Select(f => f.Package).Distinct().Select(p => p + ":" + Digest(ReadBounded(Manifest(engine, p)))))));

    public static NativeModSnapshot Read(string engineDirectory)
    {
        var bytes = ReadBounded(StatePath(engineDirectory));
        var text = bytes is null ? "format_version = 1\n" : Decode(bytes);
        // NUL characters are refused, and format_version must be 1 in the text before the first
        // [[...]] header; keys inside blocks do not count.
        if (text.Contains('\0') || Value(text[..(Tables.Match(text).Success ? Tables.Match(text).Index : text.Length)], "format_version") != "1") throw new InvalidDataException("Unsupported native mod state format.");
        var values = new Dictionary<string, JsonElement>();
        var available = new HashSet<string>();
        foreach (var field in Fields)
        {
            if (Available(engineDirectory, field)) available.Add(field.Option.Id);
            var block = Find(text, "feature", FeatureKey(field));
            JsonElement value;
            // A boolean field with no block takes its default; a present block reports its enabled
            // flag, absent enabled meaning false.
            if (field.ValueKey is null) value = block is null ? field.Option.DefaultValue.Clone() : OptionValue.From(Enabled(block));
            else
            {
                var raw = block is null ? null : Value(SplitValues(block.Body).Values, field.ValueKey);
                // Integer options are parsed from the raw text, whether it was quoted or bare; if
                // parsing fails the text is kept and validation below rejects it.
                value = raw is null ? field.Option.DefaultValue.Clone() : field.Option.Kind == OptionKind.Integer && int.TryParse(raw, out var number) ? OptionValue.From(number) : OptionValue.From(raw);
                // Room rewards read as 1x whenever the feature is not enabled, including when its
                // block is absent, because Apply disables the feature to store 1x.
                if (field.Option.Id == "cheat.room-rewards" && !Enabled(block)) value = OptionValue.From("1");
                // Rumble reads as off only when a block exists and is disabled; with no block it
                // keeps the "normal" default.
                if (field.Option.Id == "mod.rumble" && block is not null && !Enabled(block)) value = OptionValue.From("off");
            }
            // Any stored value the option would reject makes the whole read fail, so Apply never
            // starts from invalid state.
            var invalid = OptionValidation.ValidateValue(field.Option, value);
            if (invalid is not null) throw new InvalidDataException(invalid);
            values[field.Option.Id] = value;
        }
        // The revision is computed from the same bytes that were parsed here.
        return new(values, Revision(engineDirectory, bytes), available);
    }

    /// Trailing comments after the value are preserved.
    private static string SetValue(string body, string key, string encoded, string newline)
    {
        // An absent key is appended after trimming trailing whitespace and followed by a blank
        // line, so a newly added key sits at the end of the section.
        if (Value(body, key) is null) return body.TrimEnd() + newline + key + " = " + encoded + newline + newline;
        // Replaces the value on the matching line, keeping the indentation and key text, and keeps
        // everything from the first '#' onward as a trailing comment; Value above already
        // guarantees at most one such line.
        return Regex.Replace(body, @"(?m)^([ \t]*" + Regex.Escape(key) + @"[ \t]*=)[^\r\n]*", m => { var comment = m.Value.IndexOf('#'); return m.Groups[1].Value + " " + encoded + (comment < 0 ? "" : " " + m.Value[comment..]); });
    }
    /// <summary>
    /// Sets one key in the block identified by type and identity, creating the block when it is
    /// missing, and returns the whole new text. With nested true the key goes into the
    /// [feature.values] table.
    /// </summary>
    private static string Upsert(string text, string type, Dictionary<string, string> identity, string key, string encoded, string newline, bool nested = false)
    {
        var block = Find(text, type, identity);
        // A new block is appended after a blank line, with identity values written as JSON
        // strings. From "format_version = 1\n" with package id iog.languages this gives a
        // [[package]] header followed by id = "iog.languages". The block is then looked up again
        // so its offsets refer to the new text.
        if (block is null) { text = text.TrimEnd() + newline + newline + "[[" + type + "]]" + newline + string.Join(newline, identity.Select(pair => pair.Key + " = " + JsonSerializer.Serialize(pair.Value))) + newline; block = Find(text, type, identity)!; }
        var (outer, values) = SplitValues(block.Body);
        // A block without a nested table gets a fresh [feature.values] header before the key is
        // added.
        if (nested) values = SetValue(values.Length == 0 ? "[feature.values]" + newline : values, key, encoded, newline);
        else outer = SetValue(outer, key, encoded, newline);
        // The text before the block body and after its end is copied through unchanged; only this
        // one body is rebuilt.
        return text[..block.BodyStart] + outer + values + text[block.End..];
    }

    /// <summary>The chosen ON-SCREEN BUTTON GUIDANCE, read from the installation;
    /// a switched-off guidance feature reads as automatic.</summary>
    public static string ReadPrompts(string engineDirectory)
    {
        // A missing state file and a missing guidance block both read as "auto".
        var bytes = ReadBounded(StatePath(engineDirectory));
        if (bytes is null) return "auto";
        var block = Find(Decode(bytes), "feature", MapControls);
        // Only an explicit enabled = false forces "auto"; an absent enabled key still lets a
        // stored style through.
        if (block is not null && Value(SplitValues(block.Body).Outer, "enabled") == "false") return "auto";
        var style = block is null ? null : Value(SplitValues(block.Body).Values, "prompts");
        // Any stored style other than snes or xbox reads as "auto".
        return style is "snes" or "xbox" ? style! : "auto";
    }
    public static void ApplyPrompts(string engineDirectory, string style)
    {
        // "auto" is written as a style of its own rather than by disabling the feature.
        if (style is not ("auto" or "snes" or "xbox")) throw new ArgumentException("Unknown button prompt style.");
        Edit(engineDirectory, (text, newline) =>
        {
            text = Upsert(text, "package", new() { ["id"] = "iog.enhancements" }, "version", "\"1.0.0\"", newline);
            // Writing a style always switches the guidance feature on.
            text = Upsert(text, "feature", MapControls, "enabled", "true", newline); // the GUIDANCE switch
            return Upsert(text, "feature", MapControls, "prompts", JsonSerializer.Serialize(style), newline, true);
        });
    }

    /// <summary>The playing picture and its scaling filter, read from the installation
    /// (states are not synced between windows). Absent preferences take the scripts' own
    /// defaults: the wide view and sharp scaling.</summary>
    public sealed record DisplayState(bool WideView, bool Hd, string Filter);
    /// <summary>
    /// Absent features read as enabled, the opposite of Enabled's rule for an absent block, to
    /// match those defaults.
    /// </summary>
    public static DisplayState ReadDisplay(string engineDirectory)
    {
        var bytes = ReadBounded(StatePath(engineDirectory));
        if (bytes is null) return new(true, true, "sharp");
        var text = Decode(bytes);
        var wide = Find(text, "feature", WideViewKey);
        var hd = Find(text, "feature", HdKey);
        // The filter is read from the HD feature's nested table; any value other than "smooth", or
        // none, reads as sharp.
        var filter = hd is null ? null : Value(SplitValues(hd.Body).Values, "filter");
        return new(wide is null || Enabled(wide), hd is null || Enabled(hd), filter == "smooth" ? "smooth" : "sharp");
    }
    public static void ApplyDisplay(string engineDirectory, DisplayState state)
    {
        // Rejects the filter before anything is written, so a bad value changes nothing.
        if (state.Filter is not ("sharp" or "smooth")) throw new ArgumentException("Unknown scaling filter.");
        Edit(engineDirectory, (text, newline) =>
        {
            text = Upsert(text, "package", new() { ["id"] = "iog.graphics" }, "version", "\"1.0.0\"", newline);
            text = Upsert(text, "feature", WideViewKey, "enabled", state.WideView ? "true" : "false", newline);
            text = Upsert(text, "feature", HdKey, "enabled", state.Hd ? "true" : "false", newline);
            return Upsert(text, "feature", HdKey, "filter", JsonSerializer.Serialize(state.Filter), newline, true);
        });
    }

    /// Serialises READ-MODIFY-WRITE behind a lock and publishes the complete old-or-new file by
    /// an explicit-flush, durable rename. Equal content is not rewritten at all.
    private static void Edit(string engineDirectory, Func<string, string, string> change)
    {
        // The change function receives the current text and the newline sequence to use, and
        // returns the full new text.
        var path = StatePath(engineDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The lock file is opened with no sharing for the whole read-modify-write, so another Edit
        // or Apply opening it cannot interleave; it is released when the method returns.
        using var lockFile = new FileStream(path + ".companion-lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var original = ReadBounded(path);
        var previous = original is null ? "format_version = 1\n" : Decode(original);
        // A file containing any CRLF gets CRLF for every inserted line; otherwise LF is used.
        var updated = change(previous, previous.Contains("\r\n") ? "\r\n" : "\n");
        // Unchanged text leaves the file, including its timestamp, untouched; a missing file is
        // always written.
        if (original is not null && updated == Decode(original)) return;
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // A byte-order mark is written only when the old file had one; a new file gets none.
            var utf8 = new UTF8Encoding(original is not null && original.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }));
            // CreateNew on a GUID-named path guarantees a fresh temporary file instead of reusing
            // a stray one.
            using (var temp = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                temp.Write([.. utf8.GetPreamble(), .. utf8.GetBytes(updated)]);
                // Flush(true) pushes the bytes to disk before the rename, so the replaced file is
                // never left partly written.
                temp.Flush(true);
            }
            // The overwriting move replaces the state in one step, so readers see either the old
            // or the new file.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Delegates entirely to RunningImage.IsRunning for the given executable path.
    /// </summary>
    public static bool IsEngineRunning(string executable) => RunningImage.IsRunning(executable);

    /// <summary>
    /// Saves launcher option values only if the installation still matches expectedRevision, the
    /// revision the caller got from Read. All edits are made in memory and written once, so any
    /// exception before the write leaves the file untouched.
    /// </summary>
    public static void Apply(string engineDirectory, IReadOnlyDictionary<string, JsonElement> values, string expectedRevision)
    {
        var engine = Path.Combine(Path.GetFullPath(engineDirectory), "babel-recomp.exe");
        if (!File.Exists(engine)) throw new FileNotFoundException("Set the game program on the Game page first.");
        if (IsEngineRunning(engine)) throw new InvalidOperationException("Close the game before applying launcher mods. In-game settings can change the live session.");
        // The map is validated against every field's option before any file access; errors are
        // raised together in one exception.
        var errors = OptionValidation.Validate(ValidationDefinition, values);
        if (errors.Count > 0) throw new SettingsValidationException(errors);
        var path = StatePath(engineDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Same lock file as Edit, held from the revision check until the write finishes.
        using var lockFile = new FileStream(path + ".companion-lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Read re-parses the state and manifests; a revision that differs from the caller's means
        // something changed since the caller's snapshot.
        var before = Read(engineDirectory);
        if (before.Revision != expectedRevision) throw new SettingsConflictException();
        var original = ReadBounded(path);
        var previous = original is null ? "format_version = 1\n" : Decode(original);
        var newline = previous.Contains("\r\n") ? "\r\n" : "\n";
        // Only fields whose JSON text differs from the stored value are touched, so unchanged
        // features keep their exact text even if unavailable.
        foreach (var field in Fields.Where(field => values[field.Option.Id].GetRawText() != before.Values[field.Option.Id].GetRawText()))
        {
            // Changing an option that the installed manifest does not declare is refused.
            if (!before.Available.Contains(field.Option.Id)) throw new InvalidOperationException("This engine's mod catalog does not implement " + field.Option.Label + ". Build its matching engine and catalog first.");
            var packageKey = new Dictionary<string, string> { ["id"] = field.Package };
            var packageBlock = Find(previous, "package", packageKey);
            // An existing package entry with another version stops the save instead of being
            // overwritten.
            if (packageBlock is not null && Value(packageBlock.Body, "version") != "1.0.0") throw new InvalidDataException("Unexpected native mod version; review it in Babel tools.");
            previous = Upsert(previous, "package", packageKey, "version", "\"1.0.0\"", newline);
            var key = FeatureKey(field);
            if (field.ValueKey is null) previous = Upsert(previous, "feature", key, "enabled", values[field.Option.Id].GetBoolean() ? "true" : "false", newline);
            else
            {
                // Room rewards of "1" store the feature as disabled; any other multiplier enables
                // it, and the multiplier is still written below.
                if (field.Option.Id == "cheat.room-rewards") previous = Upsert(previous, "feature", key, "enabled", values[field.Option.Id].GetString() == "1" ? "false" : "true", newline);
                else if (field.Option.Id == "mod.rumble")
                {
                    var off = values[field.Option.Id].GetString() == "off";
                    previous = Upsert(previous, "feature", key, "enabled", off ? "false" : "true", newline);
                    // With rumble off only the enabled flag changes; the stored strength is kept
                    // for the next time it is turned on.
                    if (off) continue;
                }
                else if (Find(previous, "feature", key) is null) previous = Upsert(previous, "feature", key, "enabled", "false", newline);
                // Integers are formatted with the invariant culture and then written as quoted
                // text, as strings are; Read parses that quoted text back into a number.
                var value = field.Option.Kind == OptionKind.Integer ? values[field.Option.Id].GetInt32().ToString(CultureInfo.InvariantCulture) : values[field.Option.Id].GetString()!;
                previous = Upsert(previous, "feature", key, field.ValueKey, JsonSerializer.Serialize(value), newline, true);
            }
        }
        // Re-checks both the revision and the raw state bytes just before writing, so a change
        // made while the new text was being built is reported as a conflict rather than
        // overwritten.
        if (Read(engineDirectory).Revision != expectedRevision || Digest(ReadBounded(path)) != Digest(original)) throw new SettingsConflictException();
        // Unchanged text is not rewritten, as in Edit.
        if (original is not null && previous == Decode(original)) return;
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The write below follows the same keep-the-BOM, temporary-file, flush and rename
            // sequence as Edit.
            var utf8 = new UTF8Encoding(original is not null && original.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }));
            using (var temp = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                temp.Write([.. utf8.GetPreamble(), .. utf8.GetBytes(previous)]);
                temp.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
