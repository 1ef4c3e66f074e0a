namespace MilaVan.Foundation;

using MilaVan.Core;
using MilaVan.Direct;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Windows.Input;

/// <summary>What the app remembers between runs.</summary>
public sealed class Preferences : INotifyPropertyChanged
{
    /// <summary>
    /// The fallback whenever a prefix outside Prefixes is assigned, including from a hand-edited
    /// file.
    /// </summary>
    public const string DefaultPrefix = ";";

    /// <summary>Punctuation a trigger can open with.</summary>
    public static readonly IReadOnlyList<string> Prefixes =
        [";", ".", ",", "/", "\\", "!", "#", "-", "_", "=", "+", ""];

    public static readonly HotKey DefaultSearchShortcut =
        new(ModifierKeys.Control | ModifierKeys.Alt, Key.Space);

    public static readonly HotKey DefaultClipboardHistoryShortcut =
        new(ModifierKeys.Alt | ModifierKeys.Shift, Key.Space);

    public Preferences() { }

    /// <summary>
    /// Loaded on first read and kept for the life of the process; only Reload replaces this
    /// instance.
    /// </summary>
    public static Preferences Shared => s_shared ??= Load();

    private static Preferences? s_shared;

    /// <summary>Read settings.json again, so the running app stops serving the
    /// copy it loaded at launch.</summary>
    internal static void Reload() => s_shared = Load();

    public event PropertyChangedEventHandler? PropertyChanged;

    // ── The settings file ────────────────────────────────────────────────────

    public static string Folder => AppInfo.SettingsFolder;

    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>One source of truth for how the file is written and read.</summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public string? Language
    {
        get;
        set => Set(ref field, value);
    }

    public bool HasCompletedOnboarding
    {
        get;
        set => Set(ref field, value);
    }

    /// <summary>The folder the snippet library lives in. Empty until the library
    /// has a home.</summary>
    public string? SnippetsFolder
    {
        get;
        set => Set(ref field, value);
    }

    public HotKey? SearchShortcut { get; set => Set(ref field, value); } = DefaultSearchShortcut;

    public bool MadeStarterSnippets
    {
        get;
        set => Set(ref field, value);
    }

    public bool ExpandAbbreviations { get; set => Set(ref field, value); } = true;

    /// <summary>When set and in the future, triggers are inert.</summary>
    public DateTimeOffset? PausedUntil
    {
        get;
        set => Set(ref field, value);
    }

    public bool PlaySound
    {
        get;
        set => Set(ref field, value);
    }

    /// <summary>What precedes a trigger keyword. Empty means a bare keyword.</summary>
    public string Prefix
    {
        get;
        // A value not in Prefixes, including null from the file, is stored as DefaultPrefix, so
        // the expander only ever sees a listed prefix.
        set => Set(ref field, Prefixes.Contains(value) ? value : DefaultPrefix);
    } = DefaultPrefix;

    /// <summary>Applications where the app ignores triggers.</summary>
    public IReadOnlyList<ExcludedApp> ExcludedApps
    {
        get;
        set => Set(ref field, value);
    } = [];

    /// <summary>The persisted form.</summary>
    public string ExpansionAnimation
    {
        get;
        // An id ReplaceMotion cannot resolve is stored as "off", so a bad file value turns the
        // animation off.
        set => Set(ref field, ReplaceMotion.FromId(value) is { } animation
            ? ReplaceMotion.Id(animation) : "off");
    } = "off";

    /// <summary>How the replacement appears while it is being typed.</summary>
    [JsonIgnore]
    public ReplaceAnimation Animation => ReplaceMotion.Parse(ExpansionAnimation);

    /// <summary>Which keys insert a line break while typing a snippet, because
    /// applications disagree about what a plain Return means.
    /// The persisted form. Stored as a plain string rather than the enum
    /// because an enum key added now is one an older copy of the app cannot
    /// read back.</summary>
    public string TypedLineBreakId
    {
        get;
        // Parsing and re-serialising stores the canonical id, so equivalent spellings compare
        // equal in Set and do not trigger a second save.
        set => Set(ref field, ReplaceMotion.Id(ReplaceMotion.ParseLineBreak(value)));
    } = "shift_return";

    [JsonIgnore]
    public TypedLineBreak TypedLineBreak => ReplaceMotion.ParseLineBreak(TypedLineBreakId);

    [JsonIgnore]
    public bool IsPaused => PausedUntil is { } until && until > DateTimeOffset.UtcNow;

    public bool ClipboardHistoryEnabled
    {
        get;
        set => Set(ref field, value);
    }

    /// <summary>Stops new copies without changing whether history is enabled.</summary>
    public bool ClipboardHistoryPaused
    {
        get;
        set => Set(ref field, value);
    }

    /// <summary>Either <c>"days"</c> or <c>"items"</c>; anything else is stored
    /// as <c>"items"</c>.</summary>
    public string ClipboardHistoryKeepMode
    {
        get;
        set => Set(ref field, value == ClipLimit.DaysMode ? ClipLimit.DaysMode : ClipLimit.ItemsMode);
    } = ClipLimit.ItemsMode;

    public int ClipboardHistoryKeepItems
    {
        get;
        // Any count outside ClipLimit.ItemChoices is stored as 50.
        set => Set(ref field, ClipLimit.ItemChoices.Contains(value) ? value : ClipLimit.DefaultItems);
    } = ClipLimit.DefaultItems;

    public int ClipboardHistoryKeepDays
    {
        get;
        // Any count outside ClipLimit.DayChoices is stored as 7.
        set => Set(ref field, ClipLimit.DayChoices.Contains(value) ? value : ClipLimit.DefaultDays);
    } = ClipLimit.DefaultDays;

    public HotKey? ClipboardHistoryShortcut
    {
        get;
        set => Set(ref field, value);
    } = DefaultClipboardHistoryShortcut;

    [JsonIgnore]
    public ClipLimit ClipboardHistoryLimit => ClipLimit.From(
        ClipboardHistoryKeepMode, ClipboardHistoryKeepItems, ClipboardHistoryKeepDays);

    public bool SettingsSyncEnabled
    {
        get;
        set => Set(ref field, value);
    }

    public string? SettingsSyncFolder
    {
        get;
        set => Set(ref field, value);
    }

    public string? SettingsSyncId
    {
        get;
        set => Set(ref field, value);
    }

    public DateTimeOffset? SettingsSyncLastModified
    {
        get;
        set => Set(ref field, value);
    }

    public DateTimeOffset? SettingsSyncLastSynced
    {
        get;
        set => Set(ref field, value);
    }

    public bool CheckForUpdates { get; set => Set(ref field, value); } = true;
    public StoredUpdate? AvailableUpdate { get; set => Set(ref field, value); }
    public string? AnnouncedUpdate { get; set => Set(ref field, value); }
    public UpdateAlert? CriticalUpdateAlert { get; set => Set(ref field, value); }
    public DateTimeOffset? LastUpdateCheck { get; set => Set(ref field, value); }

    public bool CountInstallation { get; set => Set(ref field, value); } = true;
    public string? InstallId { get; set => Set(ref field, value); }
    public string? LastInstallCount { get; set => Set(ref field, value); }

    public bool ReviewSent { get; set => Set(ref field, value); }
    public ReviewDraft? ReviewDraft { get; set => Set(ref field, value); }

    private static Preferences Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // The deserializer assigns properties through their setters, so Save is suppressed
                // until the finally clears the flag, even if parsing throws.
                s_loading = true;
                Preferences? loaded;
                try
                {
                    loaded = JsonSerializer.Deserialize<Preferences>(
                        File.ReadAllText(FilePath), Json);
                }
                finally
                {
                    s_loading = false;
                }

                // A file that parses to null falls through to defaults without being set aside,
                // because no exception is raised.
                if (loaded is not null)
                {
                    return loaded;
                }
            }
        }
        // A damaged file should not make the app refuse to launch, but it should not
        // be silently destroyed either. Set the file aside so a later save cannot overwrite
        // the only copy, and then run with defaults in memory.
        catch
        {
            try
            {
                // Overwriting means only the most recent damaged copy is kept.
                File.Copy(FilePath,
                    Path.Combine(Folder, "settings.damaged.json"), overwrite: true);
            }
            catch { }
        }

        // Defaults are not written to disk here; the file is rewritten only when a setter changes
        // a value.
        return new();
    }

    /// <summary>Loading assigns every property at once, which would write the
    /// file back to disk as many times as there are settings.</summary>
    private static bool s_loading;

    private void Save()
    {
        // Suppresses saves only while Load is deserializing, because s_loading is static and
        // shared by every instance.
        if (s_loading)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Folder);

            // Write to a sibling file and move it into place, so a failure
            // mid-write cannot leave settings.json half-written and discarded
            // on the next launch.
            var staging = FilePath + ".tmp";
            File.WriteAllText(staging, JsonSerializer.Serialize(this, Json));
            // Move with overwrite replaces the existing file only after the staging file has been
            // written in full.
            File.Move(staging, FilePath, overwrite: true);
        }
        catch { }
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Assigning an equal value neither writes the file nor raises PropertyChanged.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        // Every real change rewrites the whole file. A failed write is swallowed, so memory can
        // then hold a newer value than disk.
        Save();
        PropertyChanged?.Invoke(this, new(name));
        if (name == nameof(PausedUntil))
        {
            // IsPaused has no setter, so listeners only learn of its change here.
            PropertyChanged?.Invoke(this, new(nameof(IsPaused)));
        }

        // Callers see one `Animation` value, but the field that drives it is
        // the string, so a setter on it must also tell them to re-read.
        if (name == nameof(ExpansionAnimation))
        {
            PropertyChanged?.Invoke(this, new(nameof(Animation)));
        }

        // Same shape as the animation, for the same reason: callers see one
        // `TypedLineBreak` value, but the field that drives it is the string.
        if (name == nameof(TypedLineBreakId))
        {
            PropertyChanged?.Invoke(this, new(nameof(TypedLineBreak)));
        }

        if (name is nameof(ClipboardHistoryKeepMode)
            or nameof(ClipboardHistoryKeepItems)
            or nameof(ClipboardHistoryKeepDays))
        {
            // All three inputs feed ClipboardHistoryLimit, so a change to any one of them has to
            // announce it.
            PropertyChanged?.Invoke(this, new(nameof(ClipboardHistoryLimit)));
        }
    }
}
