/*
 * Maps launcher options onto keys of a config.ini kept beside the engine executable. Read loads
 * each mapped key into a settings snapshot, using the option's default when the key is absent.
 * Apply reads the file again and edits only fields whose values differ from the current snapshot.
 * It then runs the caller's validation, checks that the file on disk still matches what was read,
 * and writes it through a temp file before the caller commits its own state. The nested Document
 * keeps lines, BOM and newline style so untouched content survives, and it puts the old bytes back
 * if the caller's commit fails.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Companion.Launcher.Core;

internal static class NativeSettings
{
    /// <summary>
    /// Section and Key locate the value in config.ini; Option is the definition the launcher works
    /// with.
    /// </summary>
    private sealed record Field(string Section, string Key, OptionDefinition Option);

    /// <summary>
    /// Fields on the "Hidden" page are still read and written, but they are left out of this
    /// visible list.
    /// </summary>
    internal static IEnumerable<OptionDefinition> Options => Fields.Where(x => x.Option.Section != "Hidden").Select(x => x.Option);
    /// <summary>
    /// Hidden fields count here too, so video.filter reports true even though Options omits it.
    /// </summary>
    internal static bool IsNative(string id) => Fields.Any(x => x.Option.Id == id);
    /// <summary>
    /// Read and Apply walk this array in order, so the first invalid entry is the one reported.
    /// </summary>
    private static readonly Field[] Fields =
    [
        new("Graphics", "Fullscreen", new OptionDefinition("video.fullscreen", "Display", "Window mode", OptionKind.Choice, OptionValue.From("0"), "Takes effect the next time the game starts. Alt+Enter switches while playing.", null, null,
            [new("0", "Windowed"), new("1", "Desktop fullscreen"), new("2", "Exclusive fullscreen")])),
        Int("video.scale", "Display", "Window size multiplier", "Graphics", "WindowScale", 3, 1, 10, "For Original 4:3 in a window. Wide view and Classic 16:9 open at 1280x720 instead; resize them or use fullscreen."),
        Bool("video.widescreen", "Hidden", "Classic 16:9 widescreen", "Graphics", "Widescreen", false),
        new("Graphics", "VSync", new OptionDefinition("video.vsync", "Display", "Vertical sync", OptionKind.Choice, OptionValue.From("1"), "Stops tearing. Adaptive allows a late frame to tear rather than stutter, where the graphics driver supports it. Takes effect the next time the game starts.", null, null,
            [new("0", "Off"), new("1", "On"), new("adaptive", "Adaptive")])),
        Bool("video.filter", "Hidden", "Smooth pixel filtering", "Graphics", "LinearFiltering", false),
        Bool("video.mode7", "Display", "HD Mode 7", "Graphics", "Mode7Enabled", true, "Sharper rotating and zooming scenes. Used with Classic 16:9 and Original 4:3 only: Wide view draws the walkable world map its own way and ignores this."),
        Bool("audio.enabled", "Audio", "Enable audio", "Sound", "EnableAudio", true, "Original SNES audio works offline without optional music. MSU-1 packs remain user supplied in the game folder."),
        Int("audio.volume", "Audio", "Master volume (%)", "Sound", "Volume", 100, 0, 100, "Same mixer setting as in-game shortcuts. Use Soundtrack to download/import optional music or select original audio."),
        Bool("input.gamepad", "Input", "Enable gamepad", "GamepadMap", "EnableGamepad1", true, "Xbox, PlayStation, Switch and 8BitDo pads all work. In game with a pad: Start area map, LT+R3 settings and achievements, LT+R save state, LT+L load state, LT+Start all save states, LT+RT fast forward. LT is the left trigger (ZL / L2)."),
        Int("input.deadzone", "Input", "Analog deadzone", "GamepadMap", "GamepadDeadzone", 3277, 0, 32767, "How far a stick must move before it counts, from 0 to 32767. The default is 3277 (10%). Raise it if the character drifts.")
    ];

    /// <summary>
    /// The fallback becomes the default when the key is absent, and Apply writes the value back as
    /// "1" or "0".
    /// </summary>
    private static Field Bool(string id, string page, string label, string section, string key, bool fallback, string help = "") =>
        new(section, key, new OptionDefinition(id, page, label, OptionKind.Boolean, OptionValue.From(fallback), help));
    /// <summary>
    /// Apply writes the number with invariant-culture digits.
    /// </summary>
    private static Field Int(string id, string page, string label, string section, string key, int fallback, int min, int max, string help = "") =>
        new(section, key, new OptionDefinition(id, page, label, OptionKind.Integer, OptionValue.From(fallback), help, min, max));

    /// <summary>
    /// The indexer throws if values has no engine.path entry.
    /// </summary>
    private static string Config(IReadOnlyDictionary<string, JsonElement> values) => Path.Combine(Path.GetDirectoryName(values["engine.path"].GetString())!, "config.ini");
    /// <summary>
    /// An absent file hashes to the fixed text "missing", so two reads of a missing file compare
    /// equal and differ from any content hash.
    /// </summary>
    private static string Hash(byte[]? bytes) => bytes is null ? "missing" : Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Parsed values are stored into paths.Values in place, so the returned snapshot shares that
    /// dictionary with the argument.
    /// </summary>
    internal static SettingsSnapshot Read(SettingsSnapshot paths)
    {
        var document = Document.Read(Config(paths.Values));
        foreach (var field in Fields)
        {
            var raw = document.Get(field.Section, field.Key);
            // Clone detaches the default from its backing JsonDocument, so the stored element
            // stands on its own.
            var value = raw is null ? field.Option.DefaultValue.Clone() : Parse(field.Option, raw);
            var error = OptionValidation.ValidateValue(field.Option, value);
            // One invalid value aborts the read, but values already stored for earlier fields stay
            // in paths.Values.
            if (error is not null) throw new InvalidDataException(error);
            paths.Values[field.Option.Id] = value;
        }
        // The revision chains the incoming revision, the file path and a hash of the raw bytes, so
        // editing, creating or deleting config.ini yields a new revision.
        return new SettingsSnapshot(paths.Values, Hash(Encoding.UTF8.GetBytes(paths.Revision + "\n" + document.Path + "\n" + Hash(document.Original))));
    }

    private static JsonElement Parse(OptionDefinition option, string text)
    {
        // Vertical sync accepts several spellings: "2" or adaptive become "adaptive", and
        // true/false become "1"/"0". For example, Vsync=true reads back as choice "1".
        if (option.Id == "video.vsync")
        {
            if (text == "2" || text.Equals("adaptive", StringComparison.OrdinalIgnoreCase)) return OptionValue.From("adaptive");
            if (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase)) return OptionValue.From("1");
            if (text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase)) return OptionValue.From("0");
            throw new InvalidDataException("Invalid native Vertical sync setting.");
        }
        // Boolean text other than 0/1/true/false falls through to the error below, as does integer
        // text that fails to parse. Choice text is returned verbatim for Read's validation call to
        // judge.
        if (option.Kind == OptionKind.Boolean)
        {
            if (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase)) return OptionValue.From(true);
            if (text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase)) return OptionValue.From(false);
        }
        else if (option.Kind == OptionKind.Integer && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            return OptionValue.From(number);
        else if (option.Kind == OptionKind.Choice) return OptionValue.From(text);
        throw new InvalidDataException("Invalid native setting: " + option.Label + ". Repair config.ini before applying changes.");
    }

    /// <summary>
    /// current is the snapshot the values were edited from, and commitPaths persists the caller's
    /// other state after the ini is written.
    /// </summary>
    internal static void Apply(SettingsSnapshot current, IReadOnlyDictionary<string, JsonElement> values, Action validate, Action commitPaths)
    {
        var doc = Document.Read(Config(values));
        // With no existing file there is nothing to preserve, so any difference is refused; an
        // apply with no differences still goes on to commitPaths.
        if (doc.Original is null && Fields.Any(field => values[field.Option.Id].GetRawText() != current.Values[field.Option.Id].GetRawText()))
            throw new InvalidOperationException("Launch the game once to initialize native settings, then Revert before editing Display, Audio or Input.");
        foreach (var field in Fields)
        {
            // Values are compared by raw JSON text, so only changed fields are rewritten, and
            // untouched keys keep their spelling and comments.
            if (values[field.Option.Id].GetRawText() == current.Values[field.Option.Id].GetRawText()) continue;
            // Booleans become "1"/"0", integers become invariant digits, and choices become their
            // stored string, such as "adaptive".
            doc.Set(field.Section, field.Key, field.Option.Kind switch
            {
                OptionKind.Boolean => values[field.Option.Id].GetBoolean() ? "1" : "0",
                OptionKind.Integer => values[field.Option.Id].GetInt32().ToString(CultureInfo.InvariantCulture),
                _ => values[field.Option.Id].GetString()!
            });
        }
        validate();
        // The bytes on disk are checked against those read at the start of this call, so an edit
        // made in between raises SettingsConflictException instead of being overwritten.
        doc.AssertUnchanged();
        // With no ini edits the file is left untouched.
        if (!doc.Changed) { commitPaths(); return; }
        doc.Commit();
        // If the caller's commit fails, the previous bytes are written back, so config.ini and the
        // caller's state stay in step.
        try { commitPaths(); }
        catch { doc.Restore(); throw; }
    }

    // Preserves comments, BOM, newline style and fields that Settings does not expose.
    private sealed class Document
    {
        internal string Path { get; }
        /// <summary>
        /// Holds the raw bytes as read, or null when the file did not exist; used by the conflict
        /// check and by Restore.
        /// </summary>
        internal byte[]? Original { get; }
        /// <summary>
        /// Set by any Set call, even one that writes the same text.
        /// </summary>
        internal bool Changed { get; private set; }
        private readonly List<string> lines;
        private readonly string newline;
        private readonly bool bom;

        private Document(string path, byte[]? original)
        {
            Path = path;
            Original = original;
            bom = original is not null && original.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF });
            // The strict decoder throws on invalid UTF-8 instead of substituting. The BOM bytes
            // are skipped so they do not become a character on the first line.
            var text = original is null ? "" : new UTF8Encoding(false, true).GetString(original.AsSpan(bom ? 3 : 0));
            if (text.Contains('\0')) throw new InvalidDataException("config.ini contains binary data.");
            // CRLF is used for the whole file if it appears anywhere; otherwise LF.
            newline = text.Contains("\r\n") ? "\r\n" : "\n";
            // A trailing newline leaves a final empty element: "a=1\n" gives ["a=1", ""], which
            // Commit joins back to "a=1\n" without adding another.
            lines = text.Length == 0 ? [] : text.Replace("\r\n", "\n").Split('\n').ToList();
            var section = "";
            // Keys are tracked per section and case-insensitively, so Volume and volume under
            // [Sound] clash. Keys before any header belong to section "".
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (line.Length > 0 && !line.StartsWith(';') && !line.StartsWith('#') && line.IndexOf('=') is var key and >= 0 && !seen.Add(section + "\0" + line[..key].Trim()))
                    throw new InvalidDataException("Duplicate config.ini key; no settings were written.");
            }
        }

        private static byte[]? ReadBytes(string path)
        {
            if (!File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            // Larger files are refused before any bytes are read.
            if (stream.Length > 1024 * 1024) throw new InvalidDataException("config.ini exceeds 1 MiB.");
            var bytes = new byte[(int)stream.Length];
            stream.ReadExactly(bytes);
            return bytes;
        }
        internal static Document Read(string path) => new(path, ReadBytes(path));

        /// <summary>
        /// Returns the last matching key line, or -1. It also returns an insert point: the list end
        /// if the wanted section is last, the next header after its final occurrence otherwise, or
        /// -1 if the section is absent.
        /// </summary>
        private (int setting, int insertAt) Locate(string wantedSection, string wantedKey)
        {
            var current = "";
            int setting = -1, sectionEnd = -1;
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    // For example, with [Graphics], Fullscreen = 0, a blank line, then [Sound],
                    // reaching [Sound] at index 3 sets sectionEnd to 3. A new key then goes before
                    // [Sound], after the blank line.
                    if (current.Equals(wantedSection, StringComparison.OrdinalIgnoreCase)) sectionEnd = i;
                    current = line[1..^1].Trim();
                    continue;
                }
                if (line.StartsWith(';') || line.StartsWith('#')) continue;
                var equals = line.IndexOf('=');
                if (equals < 0) continue;

                var key = line[..equals].Trim();
                // Graphics lookups also accept aliases: Vsync and LinearFilter under [Video] or
                // [Emulation] stand for VSync and LinearFiltering.
                var matches = current.Equals(wantedSection, StringComparison.OrdinalIgnoreCase) && key.Equals(wantedKey, StringComparison.OrdinalIgnoreCase) ||
                              wantedSection == "Graphics" && (current.Equals("Video", StringComparison.OrdinalIgnoreCase) || current.Equals("Emulation", StringComparison.OrdinalIgnoreCase)) &&
                              (wantedKey == "VSync" && key.Equals("Vsync", StringComparison.OrdinalIgnoreCase) || wantedKey == "LinearFiltering" && key.Equals("LinearFilter", StringComparison.OrdinalIgnoreCase));
                // Later matches overwrite earlier ones, so the last matching line in the file
                // wins.
                if (matches) setting = i;
            }
            return (setting, current.Equals(wantedSection, StringComparison.OrdinalIgnoreCase) ? lines.Count : sectionEnd);
        }

        internal string? Get(string section, string key)
        {
            var location = Locate(section, key);
            if (location.setting < 0) return null;
            var raw = lines[location.setting];
            // The value is the text after the first '=', cut at the first '#'. For example, "Scale
            // = 4 # big" gives "4"; a ';' after the value stays part of it.
            return raw[(raw.IndexOf('=') + 1)..].Split('#')[0].Trim();
        }

        internal void Set(string section, string key, string value)
        {
            var location = Locate(section, key);
            if (location.setting >= 0)
            {
                var raw = lines[location.setting];
                var comment = raw.IndexOf('#');
                // The key keeps its written form, so an alias like Vsync stays. Spacing becomes "
                // = ", and any '#' comment is reattached.
                lines[location.setting] =
                    raw[..raw.IndexOf('=')].TrimEnd() + " = " + value +
                    (comment < 0 ? "" : " " + raw[comment..]);
            }
            else if (location.insertAt >= 0) lines.Insert(location.insertAt, key + " = " + value);
            else
            {
                // A blank separator goes before a new section unless the file is empty or already
                // ends with one.
                if (lines.Count > 0 && lines[^1] != "") lines.Add("");
                lines.Add("[" + section + "]");
                lines.Add(key + " = " + value);
            }
            Changed = true;
        }

        internal void AssertUnchanged()
        {
            // Both sides hash a missing file as "missing", so creating or deleting the file since
            // it was read also counts as a conflict.
            if (Hash(ReadBytes(Path)) != Hash(Original)) throw new SettingsConflictException();
        }

        internal void Commit()
        {
            var text = String.Join(newline, lines);
            // The file always ends with one newline; the empty last element from Split already
            // supplies it when the original had one.
            if (!text.EndsWith(newline)) text += newline;
            // A BOM is written only if the original file began with one.
            Write([.. new UTF8Encoding(bom).GetPreamble(), .. Encoding.UTF8.GetBytes(text)]);
        }

        private void Write(byte[] content)
        {
            // The temp name sits beside the target with a random suffix, so File.Move replaces
            // config.ini in one step.
            var temp = Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew refuses to reuse an existing file, and Flush(true) pushes the bytes to
                // disk before the replace.
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(content);
                    output.Flush(true);
                }
                File.Move(temp, Path, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        internal void Restore()
        {
            // A file that did not exist before is deleted; otherwise the original bytes go back
            // through the same temp-and-move path.
            if (Original is null) File.Delete(Path);
            else Write(Original);
        }
    }
}
