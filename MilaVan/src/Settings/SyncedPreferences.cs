/*
 * Converts the synced subset of Preferences to and from JSON for the sync engine. Export splits
 * the values into a shared map and a machine-specific map. Import reads the same keys back,
 * checking each value's JSON kind and allowed values, and leaves a preference untouched when its
 * key is missing or invalid. Hotkeys round-trip through the two Shortcut overloads as a
 * virtual-key code, modifier names and a display string, with an empty object meaning no shortcut.
 * Properties names the twelve Preferences members whose change Follow forwards, one for each
 * exported key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using MilaVan.Core;
using MilaVan.Foundation;

namespace MilaVan.Settings;

/// <summary>The Preferences strip the sync replicates. Hotkeys travel as
/// virtual-key codes: Key's enum order is not a stable format to write down.</summary>
internal sealed class SyncedPreferences(Preferences preferences) : ISyncedSettings
{
    /// <summary>What Follow watches: a change to any of these publishes.</summary>
    public static readonly IReadOnlySet<string> Properties = new HashSet<string>
    {
        nameof(Preferences.ExpandAbbreviations),
        nameof(Preferences.Prefix),
        nameof(Preferences.PlaySound),
        nameof(Preferences.SearchShortcut),
        nameof(Preferences.ExcludedApps),
        nameof(Preferences.ExpansionAnimation),
        nameof(Preferences.TypedLineBreakId),
        nameof(Preferences.ClipboardHistoryKeepMode),
        nameof(Preferences.ClipboardHistoryKeepItems),
        nameof(Preferences.ClipboardHistoryKeepDays),
        nameof(Preferences.ClipboardHistoryShortcut),
        nameof(Preferences.CheckForUpdates),
    };

    /// <summary>
    /// Returns two maps: Shared holds plain values that mean the same on every computer, Own
    /// holds excluded apps and hotkeys, which depend on the machine's files and keyboard. Each
    /// hotkey is written as an object, and an empty object stands for "no shortcut".
    /// </summary>
    public (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> Own) Export() =>
    (
        new Dictionary<string, JsonNode?>
        {
            ["expansion.enabled"] = preferences.ExpandAbbreviations,
            ["expansion.prefix"] = preferences.Prefix,
            ["expansion.play_sound"] = preferences.PlaySound,
            ["expansion.animation"] = preferences.ExpansionAnimation,
            ["expansion.typed_line_break"] = preferences.TypedLineBreakId,
            ["clipboard.keep_mode"] = preferences.ClipboardHistoryKeepMode,
            ["clipboard.keep_items"] = preferences.ClipboardHistoryKeepItems,
            ["clipboard.keep_days"] = preferences.ClipboardHistoryKeepDays,
            ["updates.check_automatically"] = preferences.CheckForUpdates,
        },
        new Dictionary<string, JsonNode?>
        {
            ["expansion.excluded_apps"] = new JsonArray(
                preferences.ExcludedApps.Select(a => (JsonNode?)JsonValue.Create(a.File)).ToArray()),
            ["shortcuts.search"] = Shortcut(preferences.SearchShortcut),
            ["shortcuts.clipboard_history"] = Shortcut(preferences.ClipboardHistoryShortcut),
        }
    );

    /// <summary>
    /// Each key is applied on its own, so a file with some bad values still imports the rest;
    /// system is read with the same keys Export puts in its Own map.
    /// </summary>
    public void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system)
    {
        if (Bool(shared, "expansion.enabled") is { } enabled)
            preferences.ExpandAbbreviations = enabled;
        // The prefix must be a string listed in Preferences.Prefixes; once the kind is String,
        // GetString cannot return null.
        if (shared.TryGetValue("expansion.prefix", out var prefix)
            && prefix.ValueKind == JsonValueKind.String
            && Preferences.Prefixes.Contains(prefix.GetString()!))
            preferences.Prefix = prefix.GetString()!;
        if (Bool(shared, "expansion.play_sound") is { } sound)
            preferences.PlaySound = sound;
        // The stored value is whatever ReplaceMotion.Id gives for the parsed motion, not the
        // incoming text.
        if (shared.TryGetValue("expansion.animation", out var animation)
            && animation.ValueKind == JsonValueKind.String
            && ReplaceMotion.FromId(animation.GetString()) is { } motion)
            preferences.ExpansionAnimation = ReplaceMotion.Id(motion);
        // Only the two line-break ids shown are accepted; any other string is ignored.
        if (shared.TryGetValue("expansion.typed_line_break", out var lineBreak)
            && lineBreak.ValueKind == JsonValueKind.String
            && lineBreak.GetString() is "shift_return" or "return")
            preferences.TypedLineBreakId = lineBreak.GetString()!;
        if (shared.TryGetValue("clipboard.keep_mode", out var keepMode)
            && keepMode.ValueKind == JsonValueKind.String
            && keepMode.GetString() is ClipLimit.ItemsMode or ClipLimit.DaysMode)
            preferences.ClipboardHistoryKeepMode = keepMode.GetString()!;
        // Counts must be whole Int32 values found in the ClipLimit choice lists; a number outside
        // those lists is dropped, not clamped to the nearest choice.
        if (Number(shared, "clipboard.keep_items") is { } items
            && ClipLimit.ItemChoices.Contains(items))
            preferences.ClipboardHistoryKeepItems = items;
        if (Number(shared, "clipboard.keep_days") is { } days
            && ClipLimit.DayChoices.Contains(days))
            preferences.ClipboardHistoryKeepDays = days;
        if (Bool(shared, "updates.check_automatically") is { } check)
            preferences.CheckForUpdates = check;

        // The excluded apps travel as file names: one not already known gets
        // its name from the file.
        if (system.TryGetValue("expansion.excluded_apps", out var apps)
            && apps.ValueKind == JsonValueKind.Array)
        {
            // Existing entries are looked up by file name ignoring case, so a file that is already
            // known keeps its local entry and display name.
            var known = preferences.ExcludedApps.ToDictionary(a => a.File, StringComparer.OrdinalIgnoreCase);
            // Entries are dropped when they are not strings, are blank after trimming, or contain
            // characters invalid in a file name, which rules out paths with separators; names
            // differing only in case collapse to the first.
            var files = apps.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!.Trim())
                .Where(f => f.Length > 0 && f.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            // The list is replaced, not merged: apps missing from the incoming array are removed
            // here, and an empty array clears the list. An unknown "Code.exe" becomes
            // ExcludedApp("Code.exe", "Code").
            preferences.ExcludedApps = files
                .Select(f => known.TryGetValue(f, out var a)
                    ? a
                    : new ExcludedApp(f, Path.GetFileNameWithoutExtension(f)))
                .ToList();
        }

        // A value that is not a valid shortcut is ignored.
        if (system.TryGetValue("shortcuts.search", out var search)
            && Shortcut(search) is { } s)
            preferences.SearchShortcut = s.Shortcut;
        // Shortcut returns null for anything it cannot read, leaving the preference as is, while
        // an empty object yields (null, true) and so clears the shortcut.
        if (system.TryGetValue("shortcuts.clipboard_history", out var clipboard)
            && Shortcut(clipboard) is { } c)
            preferences.ClipboardHistoryShortcut = c.Shortcut;
    }

    /// <summary>
    /// Only JSON true and false count; the string "true" or the number 1 gives null and leaves the
    /// preference alone.
    /// </summary>
    private static bool? Bool(IReadOnlyDictionary<string, JsonElement> values, string key) =>
        values.TryGetValue(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : null;

    /// <summary>
    /// TryGetInt32 fails for fractions such as 7.5 and for values beyond Int32, which then give
    /// null.
    /// </summary>
    private static int? Number(IReadOnlyDictionary<string, JsonElement> values, string key) =>
        values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
            ? n
            : null;

    /// <summary>
    /// A null hotkey becomes an empty object. Otherwise modifiers are written in the fixed order
    /// control, alt, shift, windows, and the key as its Windows virtual-key code: Ctrl+Shift+Space
    /// gives key_code 32 with ["control","shift"]. Display is for readers only; Import never reads
    /// it.
    /// </summary>
    internal static JsonObject Shortcut(HotKey? shortcut)
    {
        if (shortcut is not { } s)
            return new JsonObject();
        var modifiers = new JsonArray();
        if (s.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)) modifiers.Add("control");
        if (s.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt)) modifiers.Add("alt");
        if (s.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift)) modifiers.Add("shift");
        if (s.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Windows)) modifiers.Add("windows");
        return new JsonObject
        {
            ["key_code"] = System.Windows.Input.KeyInterop.VirtualKeyFromKey(s.Key),
            ["modifiers"] = modifiers,
            ["display"] = s.ToString(),
        };
    }

    /// <summary>The hotkey a value names, or nothing when it is not one.
    /// An empty object is the explicit "no shortcut" - a shortcut cannot be
    /// removed by sending nothing, because nothing reads as "not synced".</summary>
    internal static (HotKey? Shortcut, bool Valid)? Shortcut(JsonElement value)
    {
        // Three outcomes: null for input to ignore, (null, true) for an empty object meaning
        // clear, or the parsed hotkey; Valid is true in every tuple returned, so callers only test
        // for null.
        if (value.ValueKind != JsonValueKind.Object)
            return null;
        if (!value.EnumerateObject().Any())
            return (null, true);
        // Virtual-key codes run from 1 to 254, so 0, negatives, larger values, non-integers and a
        // missing key_code are rejected; an object holding only display is therefore ignored
        // rather than read as empty.
        if (!value.TryGetProperty("key_code", out var code) || code.ValueKind != JsonValueKind.Number || !code.TryGetInt32(out var virtualKey)
            || virtualKey is <= 0 or > 254)
            return null;
        // Modifiers are OR-ed together, so a repeated name is harmless, and a missing or non-array
        // modifiers field means no modifiers.
        var modifiers = System.Windows.Input.ModifierKeys.None;
        // Unknown modifier names add nothing, and so do entries that are not strings.
        if (value.TryGetProperty("modifiers", out var names) && names.ValueKind == JsonValueKind.Array)
            foreach (var name in names.EnumerateArray())
                modifiers |= (name.ValueKind == JsonValueKind.String ? name.GetString() : null) switch
                {
                    "control" => System.Windows.Input.ModifierKeys.Control,
                    "alt" => System.Windows.Input.ModifierKeys.Alt,
                    "shift" => System.Windows.Input.ModifierKeys.Shift,
                    "windows" => System.Windows.Input.ModifierKeys.Windows,
                    _ => System.Windows.Input.ModifierKeys.None,
                };
        // A combination that HotKey.IsValid rejects returns null, leaving the local shortcut
        // unchanged rather than clearing it.
        var hotKey = new HotKey(modifiers, System.Windows.Input.KeyInterop.KeyFromVirtualKey(virtualKey));
        return hotKey.IsValid ? (hotKey, true) : null;
    }
}
