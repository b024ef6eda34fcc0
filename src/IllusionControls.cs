using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

// Model and file handling behind the Controls and Hotkeys panels.

public sealed class InputModel
{
    public static readonly string[] IniNames = { "a", "b", "x", "y", "l", "r", "start", "select",
        "up", "down", "left", "right" };   // keybinds.ini uses these; config.ini's GamepadMap uses the SNES bit order below

    /// <summary>
    /// Position i is item i+1 of the GamepadMap Controls list, so Select is item 5.
    /// </summary>
    public static readonly SnesButton[] ControlsOrder = {
        SnesButton.Up, SnesButton.Down, SnesButton.Left, SnesButton.Right,
        SnesButton.Select, SnesButton.Start, SnesButton.A, SnesButton.B, SnesButton.X, SnesButton.Y, SnesButton.L, SnesButton.R, };
    /// <summary>
    /// Entry i is the default for IniNames[i]. DefaultPad is copied into Pad, which is indexed by
    /// SnesButton value.
    /// </summary>
    public static readonly string[] DefaultKeys = { "X", "Z", "S", "A", "C", "V", "Return", "Right Shift",
        "Up", "Down", "Left", "Right" };
    public static readonly string[] DefaultPad = { "B", "A", "Y", "X", "L1", "R1", "Start", "Back",
        "DpadUp", "DpadDown", "DpadLeft", "DpadRight" };

    // [player][SNES button]
    public string[][] Keys = { new string[12], new string[12] };
    public string[][] Pad = { new string[12], new string[12] };
    public Dictionary<string, List<string>> Hotkeys = new Dictionary<string, List<string>>();
    public Dictionary<string, string> PadHotkeys = new Dictionary<string, string>();
    /// <summary>
    /// Player 1 starts on keyboard and controller (Device 0), player 2 on controller only (Device
    /// 1).
    /// </summary>
    public int[] Source = { 1, 0 };
    public bool[] Gamepad = { true, true };

    public static InputModel Defaults()
    {
        var m = new InputModel();
        for (int p = 0; p < 2; p++)
        {
            // Copies, so editing one player's array leaves the other player and the static
            // defaults alone.
            m.Keys[p] = (string[])DefaultKeys.Clone();
            m.Pad[p] = (string[])DefaultPad.Clone();
        }
        foreach (var d in HotkeyCatalog.All)
        {
            m.Hotkeys[HotkeyCatalog.Id(d)] = d.Keys.ToList();
            m.PadHotkeys[HotkeyCatalog.Id(d)] = d.Pad;
        }
        return m;
    }

    public InputModel Clone()
    {
        var c = new InputModel { Source = (int[])Source.Clone(), Gamepad = (bool[])Gamepad.Clone() };
        for (int p = 0; p < 2; p++) { c.Keys[p] = (string[])Keys[p].Clone(); c.Pad[p] = (string[])Pad[p].Clone(); }
        // Lists are copied so that editing the clone leaves the original's hotkeys alone.
        foreach (var kv in Hotkeys) c.Hotkeys[kv.Key] = kv.Value.ToList();
        foreach (var kv in PadHotkeys) c.PadHotkeys[kv.Key] = kv.Value;
        return c;
    }

    public bool UsesKeyboard(int player) => Source[player] == 1;
    public bool UsesPad(int player) => Gamepad[player];
    public int Device(int player)   // 0 either, 1 controller, 2 keyboard, 3 neither
    {
        if (player < 0 || player > 1)
            throw new ArgumentOutOfRangeException(nameof(player), "Players are 0 and 1.");
        // Only Source 1 counts as keyboard; 0 and 2 both read as controller or neither.
        if (Source[player] != 1) return Gamepad[player] ? 1 : 3;
        return Gamepad[player] ? 0 : 2;
    }
    public void SetDevice(int player, int device)
    {
        switch (device)
        {
            case 0: Source[player] = 1; Gamepad[player] = true; break;
            case 1:
                // Choosing controller only moves Source off keyboard: a Source of 0 stays 0
                // instead of becoming 2.
                if (Source[player] == 1) Source[player] = 2;
                Gamepad[player] = true;
                break;
            case 2: Source[player] = 1; Gamepad[player] = false; break;
            default: Source[player] = 0; Gamepad[player] = false; break;
        }
    }
}

/// <summary>A parsed INI file that can be written back without changing a byte of anything
/// it does not own. Keeps the blank lines between groups, names and values
/// are left exactly as written, so a file hand-aligned with spaces stays hand-aligned, and
/// an unrecognised setting is preserved untouched.</summary>
public sealed class IniText
{
    readonly List<string> lines;         // without trailing newline on the final element
    readonly bool hashComments;          // game's rule: config yes, keybinds no
    public string Newline { get; }
    public bool Bom { get; }

    public IniText(string text, bool hashCommentsInline, bool bom = false)
    {
        // Null, as passed for a missing file, is an empty file.
        if (text == null) text = "";
        // A file that is not text is refused rather than cleaned up.
        if (text.Contains('\0'))
            throw new InvalidDataException("The file contains binary data.");
        // One "\r\n" anywhere makes every line be written back with "\r\n".
        Newline = text.Contains("\r\n") ? "\r\n" : "\n";
        Bom = bom;
        hashComments = hashCommentsInline;
        // A final newline leaves an empty last element, which is dropped below and put back by
        // ToString; a file without a final newline gains one on write.
        lines = text.Length == 0 ? new List<string>() : text.Replace("\r\n", "\n").Split('\n').ToList();
        if (lines.Count > 0 && lines[lines.Count - 1] == "") lines.RemoveAt(lines.Count - 1);
    }

    public static IniText Read(string path, bool hashCommentsInline)
    {
        // A missing file reads as empty with no mark; the first Set creates the section it needs.
        if (!File.Exists(path)) return new IniText(null, hashCommentsInline);
        byte[] b = File.ReadAllBytes(path);
        // 1 << 20 is 1,048,576 bytes.
        if (b.Length > 1 << 20)
            throw new InvalidDataException($"{Path.GetFileName(path)} exceeds 1 MiB.");
        bool bom = b.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF });
        // Decoding starts after the mark, so no line begins with U+FEFF and the mark returns only
        // through Bom. Invalid UTF-8 throws instead of being replaced.
        return new IniText(new UTF8Encoding(false, true).GetString(b, bom ? 3 : 0, b.Length - (bom ? 3 : 0)),
            hashCommentsInline, bom);
    }

    public override string ToString() => string.Join(Newline, lines) + (lines.Count == 0 ? "" : Newline);
    /// <summary>
    /// Encoding.UTF8.GetBytes adds no mark, so one is written only when the file had one.
    /// </summary>
    public byte[] ToBytes() => (Bom ? new byte[] { 0xEF, 0xBB, 0xBF } : Array.Empty<byte>())
        .Concat(Encoding.UTF8.GetBytes(ToString())).ToArray();

    // A line is either blank, a comment, a [Section] header, or Key=Value.
    static string SectionOf(string line)
    {
        string t = line.Trim();
        // Only the text up to the first ']' is the name. A line starting with '[' but lacking ']'
        // is neither header nor pair, since Pair rejects '[', and is skipped.
        if (!t.StartsWith('[') || !t.Contains(']')) return null;
        return t.Substring(1, t.IndexOf(']') - 1).Trim();
    }
    (string key, string value)? Pair(string line)
    {
        string t = line.TrimStart();
        if (t.Length == 0 || t[0] == '#' || t[0] == ';' || t[0] == '[') return null;
        int eq = t.IndexOf('=');
        if (eq < 0) return null;
        string v = t.Substring(eq + 1);
        if (hashComments)
        {
            // In config.ini a value ends at the first '#', so it can never contain one. ';' starts
            // a comment only at the start of a line.
            int h = v.IndexOf('#');
            if (h >= 0) v = v.Substring(0, h);
        }
        return (t.Substring(0, eq).Trim(), v.Trim());
    }

    List<int> Find(string section, string key)
    {
        var hits = new List<int>();
        string cur = null;
        for (int i = 0; i < lines.Count; i++)
        {
            var s = SectionOf(lines[i]);
            if (s != null) { cur = s; continue; }
            // Lines before the first header never match, and a section that appears twice is
            // searched in both copies.
            if (cur == null || !cur.Equals(section, StringComparison.OrdinalIgnoreCase)) continue;
            var kv = Pair(lines[i]);
            if (kv != null && kv.Value.key.Equals(key, StringComparison.OrdinalIgnoreCase)) hits.Add(i);
        }
        return hits;
    }

    /// <summary>The value of the last line for a key. Null when the key is absent.</summary>
    public string Get(string section, string key)
    {
        var hits = Find(section, key);
        // The last line wins, which is also the line Set rewrites.
        return hits.Count == 0 ? null : Pair(lines[hits[hits.Count - 1]]).Value.value;
    }
    public int Count(string section, string key) => Find(section, key).Count;

    public bool HasSection(string section) => lines.Any(l => SectionOf(l)?.Equals(section, StringComparison.OrdinalIgnoreCase) == true);

    public IEnumerable<string> Keys(string section)
    {
        string cur = null;
        foreach (var l in lines)
        {
            var s = SectionOf(l);
            if (s != null) { cur = s; continue; }
            if (cur?.Equals(section, StringComparison.OrdinalIgnoreCase) != true) continue;
            var kv = Pair(l);
            if (kv != null) yield return kv.Value.key;
        }
    }

    /// <summary>Sets one key, adding it to its section, or to a new section, when the key is
    /// new. The existing line's spacing after the = is kept, because a hand-edited file
    /// is aligned in columns and rewriting it with " = " throughout reflows values the
    /// player cares about by eye. A trailing comment is kept too.
    /// <paramref name="newKeyFormat"/> formats a key that is not there yet; keeping
    /// keybinds.ini's reference alignment needs a different shape than config.ini's
    /// "k = v", which is what the default here is.</summary>
    public void Set(string section, string key, string value, string newKeyFormat = null)
    {
        var hits = Find(section, key);
        if (hits.Count > 0)
        {
            // Only the last line for the key is rewritten.
            int inline = hits[hits.Count - 1];
            string rest = lines[inline];
            int eq = rest.IndexOf('=');
            string after = rest.Substring(eq + 1);
            string suffix = "";
            if (hashComments)
            {
                int h = after.IndexOf('#');
                if (h >= 0)
                {
                    // A comment right after the value gets one space before it; an existing
                    // gap is kept as it was.
                    int gap = h - after.Substring(0, h).TrimEnd().Length;
                    suffix = (gap == 0 ? " " : "") + after.Substring(h - gap);
                }
            }
            int pad = after.Length - after.TrimStart().Length;
            // "a=X" becomes "a= Y"; "a =   X   # note" keeps the three spaces on each side and
            // becomes "a =   Y   # note". In keybinds.ini everything after the = is replaced, any
            // '#' included.
            lines[inline] = rest.Substring(0, eq + 1) + (pad > 0 ? after.Substring(0, pad) : " ") + value + suffix;
            return;
        }

        string addition = newKeyFormat != null
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, newKeyFormat, key, value)
            : key + " = " + value;

        // A key that does not exist yet goes where its section is, or a new
        // section is appended - never into the middle of someone else's group.
        int secEnd = -1, secStart = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            var s = SectionOf(lines[i]);
            if (s == null) continue;
            // This is checked before secStart is set, so the start header does not end its own
            // section. The end is the next header, and a section named twice only grows its first
            // copy.
            if (secStart >= 0 && secEnd < 0) secEnd = i;
            if (secStart < 0 && s.Equals(section, StringComparison.OrdinalIgnoreCase)) secStart = i;
        }
        if (secStart >= 0)
        {
            if (secEnd < 0) secEnd = lines.Count;
            int at = secEnd;
            while (at - 1 > secStart && lines[at - 1].Trim().Length == 0) at--;
            lines.Insert(at, addition);
            return;
        }
        // A blank line separates the new section unless the file is empty or already ends in one.
        if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length != 0) lines.Add("");
        lines.Add("[" + section + "]");
        lines.Add(addition);
    }
}

public sealed record Conflict(string Where, string Description);

public sealed class InputFiles
{
    // The Controls and Hotkeys tabs rewrite these three sections of config.ini.
    static readonly string[] Managed = { "KeyMap", "GamepadMap", "Controller" };

    public string Directory { get; }
    public string ConfigPath => Path.Combine(Directory, "config.ini");
    public string KeybindsPath => Path.Combine(Directory, "keybinds.ini");

    /// <summary>A local override the game reads after config.ini.</summary>
    public string LocalOverridePath => Path.Combine(Directory, "config.local.ini");

    /// <summary>
    /// Resolved once, so a later change of working directory does not move the files.
    /// </summary>
    public InputFiles(string directory) => Directory = Path.GetFullPath(directory);

    public InputModel Load(List<string> warnings = null)
    {
        var m = InputModel.Defaults();
        var config = IniText.Read(ConfigPath, hashCommentsInline: true);
        var keybinds = IniText.Read(KeybindsPath, hashCommentsInline: false);

        // A key named twice in a managed section is ambiguous, so it is refused here
        // rather than guessing which copy counts.
        foreach (var sec in Managed)
            foreach (var dup in config.Keys(sec).GroupBy(k => k, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                throw new InvalidDataException(
                    $"config.ini names [{sec}] {dup.Key} twice. Remove one of them; nothing was changed.");

        for (int p = 0; p < 2; p++)
        {
            var number = p + 1;
            var section = "player" + number;
            // keybinds.ini may omit any row; the default stays in the array it started as.
            for (int i = 0; i < 12; i++)
            {
                string v = keybinds.Get(section, InputModel.IniNames[i]);
                if (v == null) continue;
                string n = KeyCatalog.NormalizeBinding(v);
                // A name the game's table does not carry is read as "None".
                if (n == null) { warnings?.Add($"keybinds.ini [{section}] {InputModel.IniNames[i]} = {v} is not a key the game knows; it is treated as unbound."); n = "None"; }
                m.Keys[p][i] = n;
            }

            var map = config.Get("GamepadMap", p == 0 ? "Controls" : "ControlsP2");
            if (map != null)
            {
                var bits = map.Split(',');
                for (int i = 0; i < 12; i++)
                {
                    // A list shorter than 12 leaves the missing buttons unbound rather than at
                    // their defaults. Items past the twelfth are ignored and are not written back.
                    var name = i < bits.Length ? PadCatalog.Normalize(bits[i]) : "";
                    if (name == null)
                    {
                        warnings?.Add($"config.ini [GamepadMap] {(p == 0 ? "Controls" : "ControlsP2")} item {i + 1} '{bits[i].Trim()}' is not a controller button; treated as unbound.");
                        name = "";
                    }
                    // Item i of the list is ControlsOrder[i], and Pad is indexed by that button's
                    // enum value.
                    m.Pad[p][(int)InputModel.ControlsOrder[i]] = name;
                }
            }
            // Only 0 to 2 are taken; anything else keeps the default.
            if (int.TryParse(config.Get("Controller", "SourceP" + number), System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.InvariantCulture, out int src) && src >= 0 && src <= 2)
                m.Source[p] = src;
            var enable = config.Get("GamepadMap", "EnableGamepad" + number);
            // Any value but "1" or "true", such as "yes", turns the controller off.
            if (enable != null) m.Gamepad[p] = enable == "1" || enable.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        // Hotkeys that share a command are read from one row, each from its own slot
        // or, without a slot, from the whole row.
        foreach (var group in HotkeyCatalog.All.GroupBy(d => d.Command))
        {
            string line = config.Get("KeyMap", group.Key);
            if (line != null)
            {
                // Trimmed here rather than at each use.
                var parts = line.Split(',').Select(x => x.Trim()).ToArray();
                // The row is read as a comma-separated list and each part is
                // validated on its own.
                foreach (var d in group)
                {
                    // A row without a slot keeps every known chord. Empty, "None" and "(unbound)"
                    // parts are skipped; unknown ones are warned about and dropped. An unknown
                    // chord in a slot becomes unbound without a warning.
                    m.Hotkeys[HotkeyCatalog.Id(d)] = d.Slot < 0
                        ? parts.Where(x => x.Length > 0 && !IsNone(x)).Select(x =>
                            Chord.Normalize(x) ?? Warn(warnings, $"[KeyMap] {group.Key}: '{x}' is not a key the game knows")).Where(x => x != null).ToList()
                        : (d.Slot < parts.Length && parts[d.Slot].Length > 0 && !IsNone(parts[d.Slot])
                            && Chord.Normalize(parts[d.Slot]) is { } c ? new List<string> { c } : new List<string>());
                }
            }
            string padLine = config.Get("GamepadMap", group.Key);
            if (padLine != null)
            {
                var parts = padLine.Split(',');
                foreach (var d in group)
                {
                    // An entry without a slot reads the first item.
                    int i = Math.Max(0, d.Slot);
                    string name = i < parts.Length ? PadCatalog.Normalize(parts[i]) : "";
                    // A name the table does not carry is shown as nothing bound.
                    m.PadHotkeys[HotkeyCatalog.Id(d)] = name ?? "";
                }
            }
        }

        if (File.Exists(LocalOverridePath))
            warnings?.Add("config.local.ini exists beside the game and is read after config.ini; its [KeyMap] or [GamepadMap] lines can override what is shown here.");
        return m;
    }

    static bool IsNone(string s) => s.Equals("None", StringComparison.OrdinalIgnoreCase)
        || s.Equals("(unbound)", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null so the Where after the ?? drops the unknown chord.
    /// </summary>
    static string Warn(List<string> warnings, string text)
    {
        warnings?.Add(text + "; it is ignored.");
        return null;
    }

    /// <returns>How many values were written, for the progress display.</returns>
    public int Save(InputModel before, InputModel after)
    {
        var config = IniText.Read(ConfigPath, hashCommentsInline: true);
        var keybinds = IniText.Read(KeybindsPath, hashCommentsInline: false);
        string configBefore = config.ToString(), keybindsBefore = keybinds.ToString();
        // This counts Set calls. Whether a file is actually written is decided by the byte
        // comparison at the end.
        int written = 0;
        for (int p = 0; p < 2; p++)
        {
            var section = "player" + (p + 1);
            // A new key in keybinds.ini is written in a fixed column ("a       = X").
            for (int i = 0; i < 12; i++)
                if (before.Keys[p][i] != after.Keys[p][i]) { keybinds.Set(section, InputModel.IniNames[i], after.Keys[p][i], "{0,-7} = {1}"); written++; }

            if (!before.Pad[p].SequenceEqual(after.Pad[p]))
            {
                // Buttons the panel did not change take what config.ini holds now.
                var now = Load().Pad[p];
                var merged = Enumerable.Range(0, 12)
                    .Select(i => before.Pad[p][i] != after.Pad[p][i] ? after.Pad[p][i] : now[i]).ToArray();
                config.Set("GamepadMap", p == 0 ? "Controls" : "ControlsP2",
                    string.Join(", ", InputModel.ControlsOrder.Select(s => merged[(int)s])));
                written++;
            }
            if (before.Source[p] != after.Source[p]) { config.Set("Controller", "SourceP" + (p + 1), after.Source[p].ToString(System.Globalization.CultureInfo.InvariantCulture)); written++; }
            if (before.Gamepad[p] != after.Gamepad[p]) { config.Set("GamepadMap", "EnableGamepad" + (p + 1), after.Gamepad[p] ? "true" : "false"); written++; }
        }

        // Hotkeys the panel did not change are filled from the files as they are now,
        // which are read again only when some hotkey changed.
        var current = HotkeyCatalog.All.Any(d => !Same(before, after, d)) ? Load() : null;
        foreach (var group in HotkeyCatalog.All.GroupBy(d => d.Command))
        {
            var ds = group.ToList();
            if (ds.Any(d => !before.Hotkeys[HotkeyCatalog.Id(d)].SequenceEqual(after.Hotkeys[HotkeyCatalog.Id(d)])))
            {
                string combined;
                if (ds[0].Slot < 0) combined = Join(after.Hotkeys[ds[0].Command]);
                else
                {
                    // Slots past the panel's own are kept from the file; trailing empty
                    // ones are dropped.
                    var parts = (config.Get("KeyMap", group.Key)?.Split(',').Select(x => x.Trim()) ?? Enumerable.Empty<string>()).ToList();
                    // Position in the group, not d.Slot, decides where each chord lands, so
                    // HotkeyCatalog.All must list a command's slotted entries in slot order. A
                    // slot the panel did not change takes its first chord from the reloaded file,
                    // or "None".
                    var replacement = ds.Select(d => (Changed(before, after, d) ? after : current)
                        .Hotkeys[HotkeyCatalog.Id(d)].FirstOrDefault() ?? "None").ToList();
                    replacement.AddRange(parts.Skip(ds.Count));
                    // Only entries past the panel's own slots are trimmed, so a "None" in a slot
                    // the panel owns stays in place. With two slots, "Ctrl+S,F5,None,," with slot
                    // 0 set to F6 becomes "F6,F5".
                    while (replacement.Count > ds.Count
                        && (replacement[replacement.Count - 1].Length == 0 || IsNone(replacement[replacement.Count - 1])))
                        replacement.RemoveAt(replacement.Count - 1);
                    combined = string.Join(",", replacement);
                }
                config.Set("KeyMap", group.Key, combined);
                written++;
            }
            if (ds.Any(d => before.PadHotkeys[HotkeyCatalog.Id(d)] != after.PadHotkeys[HotkeyCatalog.Id(d)]))
            {
                // TrimEnd drops trailing unbound slots: "Y", "", "" gives "Y", while an empty slot
                // before a bound one stays as an empty item.
                string combined = ds[0].Slot < 0
                    ? after.PadHotkeys[ds[0].Command]
                    : string.Join(", ", ds.Select(d => before.PadHotkeys[HotkeyCatalog.Id(d)] != after.PadHotkeys[HotkeyCatalog.Id(d)]
                        ? after.PadHotkeys[HotkeyCatalog.Id(d)] : current.PadHotkeys[HotkeyCatalog.Id(d)])).TrimEnd(',', ' ');
                config.Set("GamepadMap", group.Key, combined);
                written++;
            }
        }
        // Only writes that change the bytes on disk. Set spaces its keybinds.ini rows
        // in a fixed reference alignment, which differs from a file hand-formatted
        // any other way and would rewrite it with nothing clicked. A section nobody
        // has is added only when its first rename is being saved.
        if (keybinds.ToString() != keybindsBefore) AtomicWrite(KeybindsPath, keybinds.ToBytes());
        if (config.ToString() != configBefore) AtomicWrite(ConfigPath, config.ToBytes());
        return written;
    }

    static bool Changed(InputModel a, InputModel b, HotkeyDefinition d)
        => !a.Hotkeys[HotkeyCatalog.Id(d)].SequenceEqual(b.Hotkeys[HotkeyCatalog.Id(d)]);
    // A row is unchanged when its chords AND its controller button both read the same in
    // both models. Either field differing keeps the row on the write path.
    static bool Same(InputModel a, InputModel b, HotkeyDefinition d)
        => a.Hotkeys[HotkeyCatalog.Id(d)].SequenceEqual(b.Hotkeys[HotkeyCatalog.Id(d)])
        && a.PadHotkeys[HotkeyCatalog.Id(d)] == b.PadHotkeys[HotkeyCatalog.Id(d)];
    static string Join(List<string> chords) => chords.Count == 0 ? "None" : string.Join(", ", chords);

    /// <summary>Writes to a sibling .tmp and moves it over the target, so a failure leaves
    /// the previous file intact and no partial file exists anywhere.</summary>
    public static void AtomicWrite(string path, byte[] content)
    {
        // A unique name avoids clashing with another save, and CreateNew fails rather than reuse a
        // leftover file. A sibling keeps the move on the same volume.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally deletes the temp file when writing or moving fails; after a successful move
        // it no longer exists.
        try
        {
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(content);
                // Data reaches the disk before the move makes it visible under the real name.
                fs.Flush(flushToDisk: true);
            }
            File.Move(tmp, path, overwrite: true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
