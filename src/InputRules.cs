using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Where something is bound — one place that can be changed. Hotkeys hold up to eight
/// keyboard chords; the controller shortcuts hold one button each.</summary>
public sealed record BindingSlot(string Kind, int Player, SnesButton? Button, string HotkeyId)
{
    /// <summary>
    /// Player is zero-based; Describe shows it as Player + 1.
    /// </summary>
    public static BindingSlot Key(int player, SnesButton b) => new("key", player, b, null);
    public static BindingSlot PadButton(int player, SnesButton b) => new("pad", player, b, null);
    /// <summary>
    /// Shortcuts are not per player, so both shortcut kinds always carry Player 0.
    /// </summary>
    public static BindingSlot Hotkey(string id) => new("hotkey", 0, null, id);
    public static BindingSlot PadHotkey(string id) => new("padhotkey", 0, null, id);

    public string Describe(PadStyle style = PadStyle.Xbox) => Kind switch
    {
        "key" => $"Player {Player + 1} {Button} (keyboard)",
        "pad" => $"Player {Player + 1} {Button} (controller)",
        "hotkey" => HotkeyCatalog.Find(HotkeyId).Label + " (keyboard shortcut)",
        _ => HotkeyCatalog.Find(HotkeyId).Label + " (controller shortcut)",
    };
}

/// <summary>The rules that keep bindings unambiguous: what conflicts with what, and the three
/// single-writer edits (Replace, Swap, Set). Set is a dumb writer; Replace greedily clears the
/// conflicts first; Swap hands the target's old binding to the conflicting slots of its family.</summary>
public static class InputRules
{
    /// <summary>Physical key behind a chord, from either table.</summary>
    static string Physical(string binding)
        => KeyCatalog.ByName(binding)?.Name ?? (KeyCatalog.MouseNames.Contains(binding) ? binding : null);

    /// <summary>
    /// Lists every other slot already holding the same input as binding would give target. Empty or
    /// "None" never conflicts, and target itself is never listed.
    /// </summary>
    public static List<BindingSlot> Conflicts(InputModel m, BindingSlot target, string binding)
    {
        var found = new List<BindingSlot>();
        if (binding.Length == 0 || binding == "None") return found;

        if (target.Kind is "key" or "hotkey")
        {
            // A bare name and an unmodified chord mean the same physical key, so conflicts
            // between game keys and keyboard shortcuts run through that key.
            var mine = target.Kind == "key" ? Physical(binding)
                : Chord.HasModifier(binding) ? null
                : Chord.Key(binding)?.Name;
            // A modified chord leaves mine null, so a shortcut like Ctrl+S meets only shortcuts
            // with the same chord, never a game key.
            for (var p = 0; p < 2; p++)
                for (var b = 0; b < 12; b++)
                {
                    var s = BindingSlot.Key(p, (SnesButton)b);
                    if (s == target || m.Keys[p][b] == "None") continue;
                    // A keyboard shortcut clashes with the game keys of every player who uses the
                    // keyboard; a game key clashes only with its own player's keys.
                    if (!(target.Kind == "hotkey" ? m.UsesKeyboard(p) : p == target.Player)) continue;
                    if (mine != null && Physical(m.Keys[p][b]) == mine) found.Add(s);
                }
            foreach (var d in HotkeyCatalog.All)
            {
                var s = BindingSlot.Hotkey(HotkeyCatalog.Id(d));
                if (s == target) continue;
                foreach (var c in m.Hotkeys[HotkeyCatalog.Id(d)])
                {
                    // Shortcuts match on the whole chord, ignoring case. A game key matches any
                    // unmodified chord on the same physical key.
                    var same = target.Kind == "hotkey"
                        ? c.Equals(binding, StringComparison.OrdinalIgnoreCase)
                        : !Chord.HasModifier(c) && Chord.Key(c)?.Name == mine;
                    // One matching chord is enough, since the slot stands for the shortcut's whole
                    // chord list.
                    if (same) { found.Add(s); break; }
                }
            }
        }
        else
        {
            for (var b = 0; b < 12; b++)
            {
                var s = BindingSlot.PadButton(target.Player, (SnesButton)b);
                // Controller buttons conflict only within the target player's own pad.
                if (s != target && m.Pad[target.Player][b] == binding) found.Add(s);
            }
            // "A" is the game's A and also "press A". A controller binding to an unmodified hotkey
            // never gets at the game, so any [Hotkeys] row counts; a player's second pad shortcut
            // never fires at all, so that is not a conflict.
            if (target.Kind == "padhotkey" || target.Player == 0)
                foreach (var d in HotkeyCatalog.All)
                {
                    var s = BindingSlot.PadHotkey(HotkeyCatalog.Id(d));
                    if (s != target && m.PadHotkeys[HotkeyCatalog.Id(d)] == binding) found.Add(s);
                }
            // A controller shortcut also clashes with player 1's game buttons. Player 2's pad is
            // not checked.
            if (target.Kind == "padhotkey")
                for (var b = 0; b < 12; b++)
                {
                    var s = BindingSlot.PadButton(0, (SnesButton)b);
                    if (m.Pad[0][b] == binding && !found.Contains(s)) found.Add(s);
                }
        }
        // Distinct keeps a slot from being reported twice.
        return found.Distinct().ToList();
    }

    /// <summary>
    /// A hotkey index past the end of the list reads as "", the same as a cleared slot.
    /// </summary>
    public static string Get(InputModel m, BindingSlot s, int index = 0) => s.Kind switch
    {
        "key" => m.Keys[s.Player][(int)s.Button!.Value],
        "pad" => m.Pad[s.Player][(int)s.Button!.Value],
        "hotkey" => m.Hotkeys[s.HotkeyId].ElementAtOrDefault(index) ?? "",
        _ => m.PadHotkeys[s.HotkeyId],
    };

    /// <summary>Single-writer edit. Empty or "None" clears the slot. A single-chord hotkey always
    /// writes slot 0 — "set" means replace; others write slot i, or append when i is past the end.</summary>
    public static void Set(InputModel m, BindingSlot s, string binding, int index = 0)
    {
        switch (s.Kind)
        {
            // Keyboard slots store "None" when empty and controller slots store "". Each branch
            // turns the other side's empty form into its own.
            case "key": m.Keys[s.Player][(int)s.Button!.Value] = binding.Length == 0 ? "None" : binding; return;
            case "pad": m.Pad[s.Player][(int)s.Button!.Value] = binding == "None" ? "" : binding; return;
            case "padhotkey": m.PadHotkeys[s.HotkeyId] = binding == "None" ? "" : binding; return;
        }
        var list = m.Hotkeys[s.HotkeyId];
        var def = HotkeyCatalog.Find(s.HotkeyId);
        // Clearing an index past the end of the list does nothing.
        if (binding.Length == 0 || binding == "None") { if (index < list.Count) list.RemoveAt(index); }
        else if (def.Slot >= 0) { list.Clear(); list.Add(binding); }
        else if (index < list.Count) list[index] = binding;
        else if (!list.Contains(binding, StringComparer.OrdinalIgnoreCase)) list.Add(binding);
    }

    /// <summary>The empty value for a target.</summary>
    static string Empty(BindingSlot s) => s.Kind == "key" ? "None" : "";

    /// <summary>Atomic replace driven from the target side: clear every conflicting slot, then
    /// write the target. Callers ask Conflicts first to warn before this.</summary>
    public static void Replace(InputModel m, BindingSlot target, string binding, int index = 0)
    {
        // Conflicts are gathered before any write. Clearing them first leaves the new binding in
        // exactly one place.
        foreach (var c in Conflicts(m, target, binding)) Remove(m, c, binding);
        Set(m, target, binding, index);
    }

    /// <summary>Target-driven atomic swap: whatever the target held is traded to each conflicting
    /// slot of the same family (a hotkey gets it appended). Other conflicts are removed without a trade.</summary>
    public static void Swap(InputModel m, BindingSlot target, string binding, int index = 0)
    {
        // Example: player 1 A is on "X" and B is on "Z". Swapping A to "Z" clears B, hands it "X",
        // then writes "Z" to A.
        var old = Get(m, target, index);
        foreach (var c in Conflicts(m, target, binding))
        {
            Remove(m, c, binding);
            // Keyboard and controller slots never trade with each other.
            if (SameFamily(c, target) && old.Length != 0 && old != "None")
                Set(m, c, old, c.Kind == "hotkey" ? int.MaxValue : 0);
        }
        Set(m, target, binding, index);
    }

    /// <summary>
    /// True only when both kinds are equal, so a key never trades with a shortcut and a pad button
    /// never trades with a pad shortcut.
    /// </summary>
    public static bool SameFamily(BindingSlot a, BindingSlot b)
        => a.Kind == b.Kind;

    static void Remove(InputModel m, BindingSlot s, string binding)
    {
        if (s.Kind != "hotkey") { Set(m, s, Empty(s)); return; }
        // A keyboard shortcut folds one chord per physical key, so a curated name and a hand-typed
        // chord of the same key are the same binding and both go when either is bound to.
        var list = m.Hotkeys[s.HotkeyId];
        // Falls back to the chord's own key for a hand-typed chord that is not a catalog name.
        var phys = KeyCatalog.ByName(binding)?.Name ?? Chord.Key(binding)?.Name;
        // An unmodified binding also sweeps unmodified chords on the same physical key. A modified
        // binding removes only its exact chord, ignoring case.
        list.RemoveAll(c => c.Equals(binding, StringComparison.OrdinalIgnoreCase)
            || (!Chord.HasModifier(c) && Chord.Key(c)?.Name == phys && !Chord.HasModifier(binding)));
    }

    /// <summary>Named keys bound for both players when both use the keyboard.</summary>
    public static List<SnesButton> SharedKeyboardKeys(InputModel m)
    {
        var shared = new List<SnesButton>();
        if (!m.UsesKeyboard(0) || !m.UsesKeyboard(1)) return shared;
        // Matching is by exact string, so one key written two ways is not reported. Each match is
        // listed once, as player 1's button.
        var p2 = new HashSet<string>(m.Keys[1].Where(k => k != "None"));
        for (var b = 0; b < 12; b++)
            if (m.Keys[0][b] != "None" && p2.Contains(m.Keys[0][b])) shared.Add((SnesButton)b);
        return shared;
    }
}
