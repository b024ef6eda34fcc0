/*
 * Holds ready-made binding sets for the keyboard and the controller, and copies one into a
 * player's row of an InputModel. Each preset's Values array is read by position, so entry b of a
 * preset lands in slot b of that player's keyboard or controller row.
 */
using System.Collections.Generic;

/// <summary>A full set of bindings someone might actually play with. Keyboard presets are chords,
/// controller presets controller-button names; applying one just fills the twelve game commands.</summary>
public sealed record InputPreset(string Name, string Kind, string[] Values, string Description);

public static class InputPresets
{
    public static void Apply(InputModel m, int player, InputPreset preset)
    {
        // Only a Kind of exactly "key" selects the keyboard row; any other Kind, such as "pad",
        // writes the controller row.
        var row = preset.Kind == "key" ? m.Keys[player] : m.Pad[player];
        // Copies by position with no checking or normalizing. A Values array shorter than twelve
        // throws after the earlier slots are already written, and entries past twelve are ignored.
        for (var b = 0; b < 12; b++) row[b] = preset.Values[b];
    }

    // Order is SnesButton: B Y Select Start Up Down Left Right A X L R.
    public static readonly IReadOnlyList<InputPreset> Keyboard = new[]
    {
        new InputPreset("Game default", "key", InputModel.DefaultKeys,
            "Arrows · X A · Z B · S X · A Y · C L · V R · Enter Start · Right Shift Select"),
        new InputPreset("WASD + JKL", "key",
            ["L", "K", "O", "J", "Q", "E", "Return", "Space", "W", "S", "A", "D"],
            "WASD move · K B · L A · J Y · O X · Q L · E R · Enter Start · Space Select"),
        new InputPreset("Arrows + ZXC", "key",
            ["C", "X", "D", "Z", "A", "S", "Return", "Right Shift", "Up", "Down", "Left", "Right"],
            "Arrows move · Z Y · X B · C A · D X · A L · S R (the SNES face layout on the bottom row)"),
        new InputPreset("Numpad (second player)", "key",
            ["Keypad 3", "Keypad 1", "Keypad 9", "Keypad 7", "Keypad /", "Keypad *", "Keypad Enter", "Keypad 0",
             "Keypad 8", "Keypad 5", "Keypad 4", "Keypad 6"],
            "Numpad 8 5 4 6 move · 7 Y · 9 X · 1 B · 3 A · / L · * R · Enter Start · 0 Select · for a second player on one keyboard"),
    };

    /// <summary>
    /// Controller-button names use the same positional order as the keyboard presets. For example,
    /// "Shoulders on triggers" puts "L2" and "R2" in slots 4 and 5, where "Matching letters" has
    /// "L1" and "R1".
    /// </summary>
    public static readonly IReadOnlyList<InputPreset> Controller = new[]
    {
        new InputPreset("Game default (SNES positions)", "pad", InputModel.DefaultPad,
            "Buttons in the SNES pad's positions: bottom = B, right = A, top = X, left = Y; bumpers L and R"),
        new InputPreset("Matching letters (Xbox)", "pad",
            ["A", "B", "X", "Y", "L1", "R1", "Start", "Back", "DpadUp", "DpadDown", "DpadLeft", "DpadRight"],
            "SNES A on the pad's A, B on B, X on X, Y on Y (Xbox labels)"),
        new InputPreset("Shoulders on triggers", "pad",
            ["B", "A", "Y", "X", "L2", "R2", "Start", "Back", "DpadUp", "DpadDown", "DpadLeft", "DpadRight"],
            "SNES positions; L and R on the triggers. Note: the built-in controller shortcuts use the left trigger as their function button."),
    };
}
