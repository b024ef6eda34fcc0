/*
 * Turns an InputModel's bindings into indented JSON and reads such JSON back onto a copy of a
 * baseline model. Export writes two players' source, controller flag and twelve keyboard and pad
 * bindings keyed by InputModel.IniNames, plus every catalog hotkey. Import checks the format tag
 * and version, then overlays only the parts present. Each key, chord or button goes through the
 * catalogs, and the first one they reject throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>The launcher's own bindings file format. Unknown key names and buttons are an error,
/// not a warning.</summary>
public static class InputProfile
{
    public const string Format = "illusion-of-gaia-companion-input";

    /// <summary>
    /// Writes every player and every hotkey in HotkeyCatalog.All, so importing the result replaces
    /// everything the format covers.
    /// </summary>
    public static string Export(InputModel m) => new JsonObject
    {
        ["format"] = Format,
        ["version"] = 1,
        ["players"] = new JsonArray(Enumerable.Range(0, 2).Select(p => (JsonNode)new JsonObject
        {
            ["source"] = m.Source[p],
            ["controller"] = m.Gamepad[p],
            ["keyboard"] = Obj(Enumerable.Range(0, 12).ToDictionary(b => InputModel.IniNames[b], b => m.Keys[p][b])),
            ["pad"] = Obj(Enumerable.Range(0, 12).ToDictionary(b => InputModel.IniNames[b], b => m.Pad[p][b])),
        }).ToArray()),
        ["hotkeys"] = new JsonObject(HotkeyCatalog.All.Select(d => KeyValuePair.Create<string, JsonNode>(HotkeyCatalog.Id(d),
            new JsonArray(m.Hotkeys[HotkeyCatalog.Id(d)].Select(c => (JsonNode)JsonValue.Create(c)).ToArray())))),
        ["padHotkeys"] = Obj(HotkeyCatalog.All.ToDictionary(HotkeyCatalog.Id, d => m.PadHotkeys[HotkeyCatalog.Id(d)])),
    }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    static JsonObject Obj(Dictionary<string, string> values)
        => new(values.Select(p => KeyValuePair.Create<string, JsonNode>(p.Key, JsonValue.Create(p.Value))));

    /// <summary>Apply a profile over a baseline (so absent parts keep the baseline's values).
    /// Throws InvalidDataException on a bad file.</summary>
    public static InputModel Import(string json, InputModel baseline)
    {
        // All edits go to the clone, which is returned only after every check has passed.
        var m = baseline.Clone();
        var root = JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("Not an input profile.");
        if (root["format"]?.GetValue<string>() != Format)
            throw new InvalidDataException("This file is not an Illusion of Gaia Companion input profile.");
        // Any version other than 1, including a missing one, is rejected with the newer-launcher
        // message.
        if (root["version"]?.GetValue<int>() != 1)
            throw new InvalidDataException("This input profile was made by a newer launcher.");

        // Only the first two entries are read. A non-object entry or a missing second entry leaves
        // that player's baseline values.
        if (root["players"] is JsonArray players)
            for (var p = 0; p < Math.Min(2, players.Count); p++)
                if (players[p] is JsonObject player)
                {
                    if (player["source"] is JsonValue s)
                    {
                        var src = s.GetValue<int>();
                        // A source outside 0–2 is dropped silently and does not throw, unlike bad
                        // keys and buttons.
                        if (src is >= 0 and <= 2) m.Source[p] = src;
                    }
                    if (player["controller"] is JsonValue c) m.Gamepad[p] = c.GetValue<bool>();
                    for (var b = 0; b < 12; b++)
                    {
                        // A missing keyboard or pad object, or a missing button name inside one,
                        // leaves that slot as the baseline had it.
                        if (player["keyboard"]?[InputModel.IniNames[b]] is JsonValue kv)
                            m.Keys[p][b] = KeyCatalog.NormalizeBinding(kv.GetValue<string>())
                                ?? throw new InvalidDataException($"Player {p + 1} {InputModel.IniNames[b]}: '{kv}' is not a key.");
                        if (player["pad"]?[InputModel.IniNames[b]] is JsonValue pv)
                            m.Pad[p][b] = PadCatalog.Normalize(pv.GetValue<string>())
                                ?? throw new InvalidDataException($"Player {p + 1} {InputModel.IniNames[b]}: '{pv}' is not a controller button.");
                    }
                }

        // A hotkey listed in the file has its whole chord list replaced. Because Select is lazy,
        // Take stops early: a single-chord hotkey (Slot >= 0) keeps only the first chord, and
        // later chords are never normalized. So a valid chord followed by an unknown one does not
        // throw. Other hotkeys keep up to eight chords.
        if (root["hotkeys"] is JsonObject hotkeys)
            foreach (var d in HotkeyCatalog.All)
                if (hotkeys[HotkeyCatalog.Id(d)] is JsonArray arr)
                    m.Hotkeys[HotkeyCatalog.Id(d)] = arr
                        .Select(c => Chord.Normalize(c.GetValue<string>()) ?? throw new InvalidDataException($"{d.Label}: '{c}' is not a key."))
                        .Take(d.Slot >= 0 ? 1 : 8)
                        .ToList();

        // Each listed controller shortcut is one button name, normalized like the pad bindings.
        // Unlisted ids keep the baseline's button.
        if (root["padHotkeys"] is JsonObject padHotkeys)
            foreach (var d in HotkeyCatalog.All)
                if (padHotkeys[HotkeyCatalog.Id(d)] is JsonValue v)
                    m.PadHotkeys[HotkeyCatalog.Id(d)] = PadCatalog.Normalize(v.GetValue<string>())
                        ?? throw new InvalidDataException($"{d.Label}: '{v}' is not a controller button.");

        return m;
    }
}
