using System;
using System.Collections.Generic;
using System.Linq;

// The key, controller-button and shortcut tables that keybinds.ini, config.ini and the Controls
// window share.

/// <summary>One key the game reads. Name is its keybinds.ini spelling; Hotkey the spelling a
/// [KeyMap] chord uses, null for a key config.ini reserves.</summary>
public sealed record KeyInfo(string Name, string Label, int Scan, bool Extended, int VirtualKey, string? Hotkey);

public static class KeyCatalog
{
    /// <summary>Name|label|scan code|extended|virtual key; the label is the name when empty.</summary>
    static readonly string[] Rows =
    [
        "Escape|Esc|01||1B", "1||02||31", "2||03||32", "3||04||33", "4||05||34", "5||06||35", "6||07||36", "7||08||37",
        "8||09||38", "9||0A||39", "0||0B||30", "-||0C||BD", "=||0D||BB", "Backspace||0E||08", "Tab||0F||09",
        "Q||10||51", "W||11||57", "E||12||45", "R||13||52", "T||14||54", "Y||15||59", "U||16||55", "I||17||49",
        "O||18||4F", "P||19||50", "[||1A||DB", "]||1B||DD", "Return|Enter|1C||0D", "Left Ctrl||1D||11",
        "A||1E||41", "S||1F||53", "D||20||44", "F||21||46", "G||22||47", "H||23||48", "J||24||4A", "K||25||4B",
        "L||26||4C", ";||27||BA", "'||28||DE", "`||29||C0", "Left Shift||2A||10", "\\||2B||DC",
        "Z||2C||5A", "X||2D||58", "C||2E||43", "V||2F||56", "B||30||42", "N||31||4E", "M||32||4D",
        ",||33||BC", ".||34||BE", "/||35||BF", "Right Shift||36||A1", "Keypad *||37||6A", "Left Alt||38||12",
        "Space||39||20", "CapsLock|Caps Lock|3A||14",
        "F1||3B||70", "F2||3C||71", "F3||3D||72", "F4||3E||73", "F5||3F||74", "F6||40||75", "F7||41||76",
        "F8||42||77", "F9||43||78", "F10||44||79", "F11||57||7A", "F12||58||7B",
        "Keypad 7||47||67", "Keypad 8||48||68", "Keypad 9||49||69", "Keypad -||4A||6D", "Keypad 4||4B||64",
        "Keypad 5||4C||65", "Keypad 6||4D||66", "Keypad +||4E||6B", "Keypad 1||4F||61", "Keypad 2||50||62",
        "Keypad 3||51||63", "Keypad 0||52||60", "Keypad .||53||6E",
        "Keypad Enter||1C|e|0D", "Right Ctrl||1D|e|A3", "Keypad /||35|e|6F", "PrintScreen|Print Screen|37|e|2C",
        "Right Alt||38|e|A5", "Home||47|e|24", "Up||48|e|26", "PageUp|Page Up|49|e|21", "Left||4B|e|25",
        "Right||4D|e|27", "End||4F|e|23", "Down||50|e|28", "PageDown|Page Down|51|e|22", "Insert||52|e|2D",
        "Delete||53|e|2E",
    ];

    /// <summary>A comma separates a [KeyMap] row's chords, and '#' starts a comment.</summary>
    public static readonly IReadOnlyList<KeyInfo> All = Rows.Select(row => row.Split('|')).Select(f => new KeyInfo(f[0],
        f[1].Length == 0 ? f[0] : f[1], Convert.ToInt32(f[2], 16), f[3] == "e", Convert.ToInt32(f[4], 16),
        f[0] is "," or "#" ? null : f[0])).ToList();

    /// <summary>The mouse buttons a game key may hold.</summary>
    public static readonly string[] MouseNames = { "Mouse Left", "Mouse Right", "Mouse Middle", "Mouse X1", "Mouse X2" };

    public static KeyInfo? ByName(string name) => All.FirstOrDefault(k => k.Name.Equals(name?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The scan code decides; the virtual key answers when the scan code is unknown.
    /// Mono passes X11 key codes where Windows passes scan codes, so there the virtual key decides.</summary>
    public static KeyInfo? FromScan(int scan, bool extended, int virtualKey) => OperatingSystem.IsWindows()
        ? All.FirstOrDefault(k => k.Scan == scan && k.Extended == extended) ?? All.FirstOrDefault(k => k.VirtualKey == virtualKey)
        : All.FirstOrDefault(k => k.VirtualKey == virtualKey);

    /// <summary>A key or mouse button in the table's spelling; "None" stays "None"; unknown is null.</summary>
    public static string? NormalizeBinding(string binding) =>
        binding.Trim().Equals("None", StringComparison.OrdinalIgnoreCase) ? "None"
        : ByName(binding)?.Name ?? MouseNames.FirstOrDefault(m => m.Equals(binding.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>A [KeyMap] chord: Ctrl, Alt and Shift in that order, each followed by '+', then
/// the key's Hotkey spelling.</summary>
public static class Chord
{
    static readonly string[] Modifiers = { "Ctrl", "Alt", "Shift" };

    /// <summary>Peels modifiers off the front, so a key whose name ends in '+' still parses.</summary>
    static (HashSet<string> Modifiers, KeyInfo? Key) Parse(string chord)
    {
        var held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rest = chord.Trim();
        for (int plus; (plus = rest.IndexOf('+')) > 0 && plus < rest.Length - 1;)
        {
            var token = rest.Substring(0, plus).Trim();
            if (token.Equals("Control", StringComparison.OrdinalIgnoreCase)) token = "Ctrl";
            if (!Modifiers.Contains(token, StringComparer.OrdinalIgnoreCase)) break;
            held.Add(token);
            rest = rest.Substring(plus + 1).Trim();
        }
        return (held, KeyCatalog.ByName(rest));
    }

    public static string Make(KeyInfo key, bool shift, bool control, bool alt) =>
        (control ? "Ctrl+" : "") + (alt ? "Alt+" : "") + (shift ? "Shift+" : "") + key.Hotkey;

    /// <summary>The canonical chord, or null for an unknown or reserved key.</summary>
    public static string? Normalize(string chord)
    {
        var (held, key) = Parse(chord);
        return key?.Hotkey is null ? null : Make(key, held.Contains("Shift"), held.Contains("Ctrl"), held.Contains("Alt"));
    }

    public static bool HasModifier(string chord) => Parse(chord).Modifiers.Count > 0;

    public static KeyInfo? Key(string chord) => Parse(chord).Key;
}

/// <summary>Controller buttons by the number XInputPad.Read reports for them.</summary>
public static class PadCatalog
{
    public static readonly string[] Names = { "A", "B", "X", "Y", "L1", "R1", "L2", "R2", "Start", "Back", "L3", "R3",
        "DpadUp", "DpadDown", "DpadLeft", "DpadRight" };

    static readonly Dictionary<PadStyle, string[]> Labels = new()
    {
        [PadStyle.Xbox] = new[] { "A", "B", "X", "Y", "LB", "RB", "LT", "RT", "Start", "Back", "LS", "RS", "D-pad up", "D-pad down", "D-pad left", "D-pad right" },
        // The SNES letters by position: the bottom button is B, the right one A.
        [PadStyle.Nintendo] = new[] { "B", "A", "Y", "X", "L", "R", "ZL", "ZR", "Start", "Select", "L stick", "R stick", "D-pad up", "D-pad down", "D-pad left", "D-pad right" },
        [PadStyle.PlayStation] = new[] { "Cross", "Circle", "Square", "Triangle", "L1", "R1", "L2", "R2", "Options", "Share", "L3", "R3", "D-pad up", "D-pad down", "D-pad left", "D-pad right" },
    };

    public static int Index(string name) => Array.FindIndex(Names, n => n.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A button or '+' chord in canonical spelling; "" and "None" are the unbound "";
    /// unknown is null.</summary>
    public static string? Normalize(string name)
    {
        var text = name?.Trim() ?? "";
        if (text.Length == 0 || text.Equals("None", StringComparison.OrdinalIgnoreCase)) return "";
        var parts = text.Split('+').Select(p => Index(p.Trim())).ToArray();
        return parts.Any(i => i < 0) ? null : string.Join("+", parts.Select(i => Names[i]));
    }

    /// <summary>A button or chord as the pad style prints it.</summary>
    public static string Label(string name, PadStyle style) =>
        name.Length == 0 ? "None" : string.Join(" + ", name.Split('+').Select(p => Index(p) is var i and >= 0 ? Labels[style][i] : p));
}

/// <summary>A shortcut. Command is its config.ini row; Slot is its place in that row, or below 0
/// for the whole row. Keys are keyboard chords, Pad one controller button or chord.</summary>
public sealed record HotkeyDefinition(string Command, int Slot, string Label, string[] Keys, string Pad);

public static class HotkeyCatalog
{
    /// <summary>The game's default shortcuts; entries sharing a command come in slot order.</summary>
    public static readonly IReadOnlyList<HotkeyDefinition> All =
    [
        new("Settings", -1, "Settings and achievements", ["Escape"], "L2+R3"),
        .. Enumerable.Range(0, 10).Select(i => new HotkeyDefinition("LoadState", i, $"Load state {i + 1}", [$"F{i + 1}"], i == 0 ? "L2+L1" : "")),
        .. Enumerable.Range(0, 10).Select(i => new HotkeyDefinition("SaveState", i, $"Save state {i + 1}", [$"Shift+F{i + 1}"], i == 0 ? "L2+R1" : "")),
        new("SaveStates", -1, "All save states", ["F11"], "L2+Start"),
        new("Rewind", -1, "Rewind", ["F12"], ""),
        new("FastForward", -1, "Fast forward", ["Tab"], "L2+R2"),
        new("Pause", -1, "Pause", ["P"], ""),
        new("Fullscreen", -1, "Fullscreen", ["Alt+Return"], ""),
        new("Screenshot", -1, "Screenshot", ["PrintScreen"], ""),
        new("Language", -1, "Switch language", ["Ctrl+L"], ""),
    ];

    public static string Id(HotkeyDefinition d) => d.Slot < 0 ? d.Command : d.Command + "." + (d.Slot + 1);

    public static HotkeyDefinition Find(string id) =>
        All.FirstOrDefault(d => Id(d) == id) ?? throw new KeyNotFoundException("Unknown shortcut: " + id);
}
