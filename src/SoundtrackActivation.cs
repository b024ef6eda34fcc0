/*
 * Reads and edits a mod state file, written in a small TOML subset, to switch the MSU-1 feature of
 * one package on or off and record which soundtrack folder it uses. Blocks splits the text into
 * [[table]] sections, Value reads one scalar key from a section, and Target picks a section by its
 * type and identity keys. Read reports the enabled flag and pack path, falling back to the
 * manifest's default_enabled when no feature section exists. Enable checks the pack folder and
 * then calls Edit, as Disable does; Edit holds a lock file, upserts sections, checks the file is
 * unchanged since it was read, and replaces it through a temp file.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public static class SoundtrackActivation
{
    private const string Package = "iog.enhancements";
    /// <summary>
    /// Matches only double-bracket headers alone on a line, with an optional trailing # comment;
    /// group 1 is the table type. A single-bracket [table] line is not matched, so its text ends up
    /// in the preceding block's body.
    /// </summary>
    private static readonly Regex Tables =
        new(@"(?m)^[ \t]*\[\[([\w.-]+)\]\][ \t]*(?:#.*)?\r?$", RegexOptions.Compiled);
    /// <summary>
    /// Identity keys decide which block is "ours"; a block matches only when every key here has
    /// exactly this value.
    /// </summary>
    private static readonly Dictionary<string, string> PackageKey =
        new() { ["id"] = Package };
    private static readonly Dictionary<string, string> FeatureKey =
        new() { ["package_id"] = Package, ["id"] = "msu1" };
    private static readonly Dictionary<string, string> ResourceKey =
        new() { ["package_id"] = Package, ["feature_id"] = "msu1", ["id"] = "pack" };

    private static string StatePath(string engineDirectory) =>
        Path.Combine(Path.GetFullPath(engineDirectory), "mods", "preloaded", "state.toml");

    /// <summary>
    /// Start is the header's index, BodyStart is just past the header, and End is the next header's
    /// index or the text length.
    /// </summary>
    private sealed record Block(string Type, int Start, int BodyStart, int End, string Body);

    private static IEnumerable<Block> Blocks(string text)
    {
        var matches = Tables.Matches(text);
        for (var i = 0; i < matches.Count; i++)
        {
            // A block runs up to the next header, so blank lines and comments before that header
            // belong to the preceding block.
            var match = matches[i]; var end = i + 1 < matches.Count ? matches[i + 1].Index : text.Length;
            yield return new(match.Groups[1].Value, match.Index, match.Index + match.Length, end, text[(match.Index + match.Length)..end]);
        }
    }

    private static string Value(string body, string key)
    {
        // The key must start its line after optional whitespace, so looking up "id" does not match
        // "package_id".
        var rows = Regex.Matches(body, @"(?m)^[ \t]*" + Regex.Escape(key) + @"[ \t]*=(.*)\r?$");
        if (rows.Count > 1) { throw new InvalidDataException($"Duplicate native mod setting: {key}"); }
        if (rows.Count == 0) { return null; }
        var raw = rows[0].Groups[1].Value.Trim();
        // Quoted values are decoded as JSON string literals, so "C:\\packs" yields C:\packs;
        // anything after the closing quote other than a # comment throws.
        if (raw.StartsWith('"'))
        {
            var literal = Regex.Match(raw, @"^""(?:\\.|[^""\\])*""");
            if (!literal.Success || raw[literal.Length..].Trim() is { Length: > 0 } rest && !rest.StartsWith('#')) { throw new InvalidDataException($"Unsupported native mod string: {key}"); }
            return JsonSerializer.Deserialize<string>(literal.Value);
        }
        // For `enabled = true # on` this yields "true"; only true, false and integers pass, so a
        // bare 1.0.0 would throw.
        raw = raw.Split('#')[0].Trim();
        if (raw is not ("true" or "false") && !int.TryParse(raw, out _)) { throw new InvalidDataException($"Unsupported native mod value: {key}"); }
        return raw;
    }

    /// <summary>
    /// Value is called on every block of the given type, so a duplicate or unsupported identity key
    /// in an unrelated block still throws.
    /// </summary>
    private static bool Target(Block b, string type, IReadOnlyDictionary<string, string> identity) =>
        b.Type == type && identity.All(pair => Value(b.Body, pair.Key) == pair.Value);

    public static SoundtrackActivationState Read(string engineDirectory)
    {
        var path = StatePath(engineDirectory);
        // With no state file, the pack path is null and the enabled flag comes from the manifest.
        if (!File.Exists(path)) { return new(DefaultEnabled(engineDirectory), null); }
        var text = ReadBytes(path).Text;
        var features = Blocks(text).Where(b => Target(b, "feature", FeatureKey)).ToArray();
        var resources = Blocks(text).Where(b => Target(b, "resource", ResourceKey)).ToArray();
        if (features.Length > 1 || resources.Length > 1) { throw new InvalidDataException("Duplicate MSU-1 selection; repair it in Babel tools."); }
        // An existing feature block with no enabled key reads as false, not as the manifest
        // default.
        return new(features.Length == 1 ? Value(features[0].Body, "enabled") == "true" : DefaultEnabled(engineDirectory),
            resources.Length == 1 ? Value(resources[0].Body, "path") : null);
    }

    private static bool DefaultEnabled(string engineDirectory)
    {
        var manifest = Path.Combine(Path.GetFullPath(engineDirectory), "mods/preloaded/packages/iog.enhancements/1.0.0/manifest.toml");
        if (!File.Exists(manifest)) { return false; }
        // SingleOrDefault throws if the manifest has two msu1 feature blocks.
        var b = Blocks(ReadManifest(manifest)).SingleOrDefault(b => b.Type == "feature" && Value(b.Body, "id") == "msu1");
        return b is not null && Value(b.Body, "default_enabled") == "true";
    }

    private static string ReadManifest(string path)
    {
        var info = new FileInfo(path);
        // Files over 1 MiB or that are reparse points are refused, and the strict UTF-8 decoder
        // throws on invalid bytes.
        if (info.Length > 1048576 || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) { throw new InvalidDataException("Native mod manifest is oversized or linked."); }
        return File.ReadAllText(path, new UTF8Encoding(false, true));
    }

    public static void Enable(string engineDirectory, string packDirectory)
    {
        // The trailing separator keeps sibling folders such as companion-packs-old outside the
        // prefix. It also rejects the root itself, because the pack's trailing separators are
        // trimmed.
        var root = Path.GetFullPath(Path.Combine(engineDirectory, "msu1", "companion-packs")) + Path.DirectorySeparatorChar;
        var pack = Path.GetFullPath(packDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The prefix test ignores case, and the folder must already exist.
        if (!pack.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(pack)) { throw new InvalidDataException("Select a soundtrack installed by this Companion importer."); }
        // Only the pack folder itself is checked for being a link, not its parents.
        if (File.GetAttributes(pack).HasFlag(FileAttributes.ReparsePoint)) { throw new InvalidDataException("Soundtrack folders cannot be links."); }
        Edit(engineDirectory, true, pack);
    }

    public static void Disable(string engineDirectory) => Edit(engineDirectory, false, null);

    private static (byte[] Original, string Text, bool Bom) ReadBytes(string path)
    {
        var info = new FileInfo(path);
        if (info.Length > 1048576 || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) { throw new InvalidDataException("Native mod state is oversized or linked."); }
        // The BOM is remembered so that Edit can write it back only if it was there.
        var bytes = File.ReadAllBytes(path); var bom = bytes.AsSpan().StartsWith(stackalloc byte[] { 0xEF, 0xBB, 0xBF });
        var text = new UTF8Encoding(false, true).GetString(bytes.AsSpan(bom ? 3 : 0));
        // format_version is read only from the text before the first [[ header, and it must be the
        // bare integer 1. Text containing NUL is also refused.
        if (text.Contains('\0') || Value(text[..(Tables.Match(text).Success ? Tables.Match(text).Index : text.Length)], "format_version") != "1") { throw new InvalidDataException("Unsupported native mod state format."); }
        return (bytes, text, bom);
    }

    private static string Upsert(string text, string type, Dictionary<string, string> identity,
        string key, string encoded, string newline)
    {
        var matches = Blocks(text).Where(b => Target(b, type, identity)).ToArray();
        if (matches.Length > 1) { throw new InvalidDataException("Duplicate MSU-1 selection; use Babel tools to repair it."); }
        // A missing block is appended after a blank line. For the feature this gives [[feature]],
        // then package_id = "iog.enhancements", id = "msu1", and enabled = true.
        if (matches.Length == 0)
        {
            var row = string.Join(newline, identity.Select(p => $"{p.Key} = {JsonSerializer.Serialize(p.Value)}"));
            return text.TrimEnd() + newline + newline + $"[[{type}]]" + newline + row + newline + $"{key} = {encoded}" + newline;
        }
        var block = matches[0]; var body = block.Body;
        // A missing key goes at the end of the body, followed by a blank line before the next
        // header.
        if (Value(body, key) is null) { body = body.TrimEnd() + newline + $"{key} = {encoded}" + newline + newline; }
        else
        {
            // Keeps the key's indentation and any text from the first # after a quoted value
            // onward, and replaces only the value.
            body = Regex.Replace(body, $@"(?m)^([ \t]*{Regex.Escape(key)}[ \t]*=)[^\r\n]*", m =>
            {
                // The quoted-string match lets the # search skip a # inside the value, so `path =
                // "a#b" # x` keeps only `# x`.
                var quoted = Regex.Match(m.Value[m.Groups[1].Length..], @"^[ \t]*""(?:\\.|[^""\\])*""");
                var comment = m.Value.IndexOf('#', m.Groups[1].Length + quoted.Length);
                return $"{m.Groups[1].Value} {encoded}" + (comment < 0 ? "" : " " + m.Value[comment..]);
            });
        }
        // The header and the text outside the block are kept as they are, and only the body is
        // spliced in.
        return text[..block.BodyStart] + body + text[block.End..];
    }

    private static void Edit(string engineDirectory, bool enabled, string pack)
    {
        var engine = Path.GetFullPath(engineDirectory);
        if (!File.Exists(Path.Combine(engine, "babel-recomp.exe"))) { throw new FileNotFoundException("Select the built Babel engine first."); }
        if (!File.Exists(Path.Combine(engine, "mods/preloaded/packages/iog.enhancements/1.0.0/manifest.toml"))) { throw new InvalidDataException("This engine has no compatible MSU-1 mod catalog."); }
        var path = StatePath(engine);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // FileShare.None makes a second Edit fail to open the lock until this one returns and
        // disposes it.
        using var locked = new FileStream(path + ".companion-lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // A new file starts as format_version = 1 with empty original bytes, so the later check
        // expects the file to be absent or empty.
        var first = File.Exists(path) ? ReadBytes(path) : ([], "format_version = 1\n", false);
        // New lines follow the file's existing newline style.
        var text = first.Text; var newline = text.Contains("\r\n") ? "\r\n" : "\n";
        var packages = Blocks(text).Where(b => Target(b, "package", PackageKey)).ToArray();
        if (packages.Length > 1 || packages.Length == 1 && Value(packages[0].Body, "version") != "1.0.0") { throw new InvalidDataException("Unexpected enhancement-package version; review it in Babel tools."); }
        // Disabling only writes enabled = false and leaves the package and resource blocks,
        // including the old path, in place.
        if (enabled) { text = Upsert(text, "package", PackageKey, "version", "\"1.0.0\"", newline); }
        text = Upsert(text, "feature", FeatureKey, "enabled", enabled ? "true" : "false", newline);
        if (enabled) { text = Upsert(text, "resource", ResourceKey, "path", JsonSerializer.Serialize(pack), newline); }
        // Re-reading catches writers that bypass the lock; nothing has been written at this point.
        if (!(File.Exists(path) ? File.ReadAllBytes(path) : []).SequenceEqual(first.Original)) { throw new IOException("Mod settings changed during import; reload the soundtrack window."); }
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // UTF8Encoding(first.Bom) has an empty preamble unless the original file started with
            // a BOM.
            var encoding = new UTF8Encoding(first.Bom); var bytes = encoding.GetPreamble().Concat(encoding.GetBytes(text)).ToArray();
            stream.Write(bytes); stream.Flush(true);
            // The handle is closed before Move, which overwrites the state file with the flushed
            // temp file.
            stream.Dispose();
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) { File.Delete(temp); } }
    }
}
