/*
 * Adapts Preferences to ISettingsSyncState: each of the five properties reads and writes one
 * Preferences setting directly, with no caching or checks, so the engine and the settings UI
 * always see the same values.
 */
using System;
using MilaVan.Core;
using MilaVan.Foundation;

namespace MilaVan.Settings;

/// <summary>The sync's connection, backed by local preferences. Those are
/// never replicated: they are about this computer.</summary>
internal sealed class SyncState(Preferences preferences) : ISettingsSyncState
{
    public bool Enabled
    {
        get => preferences.SettingsSyncEnabled;
        set => preferences.SettingsSyncEnabled = value;
    }

    public string? Folder
    {
        get => preferences.SettingsSyncFolder;
        set => preferences.SettingsSyncFolder = value;
    }

    public string? SyncId
    {
        get => preferences.SettingsSyncId;
        set => preferences.SettingsSyncId = value;
    }

    public DateTimeOffset? LastModified
    {
        get => preferences.SettingsSyncLastModified;
        set => preferences.SettingsSyncLastModified = value;
    }

    /// <summary>
    /// This is the same value SettingsSyncSection.StatusText formats for the status line.
    /// </summary>
    public DateTimeOffset? LastSynced
    {
        get => preferences.SettingsSyncLastSynced;
        set => preferences.SettingsSyncLastSynced = value;
    }
}
