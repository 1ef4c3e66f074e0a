using System.Text;
using System.Text.Json.Nodes;

namespace MilaVan.Core;

/** Where Settings sync is - what the panel says */
public enum SettingsSyncStatus
{
    Off,            /** You never turned sync for this folder on */
    Synced,         /** Everything here is up to date */
    WaitingForFolder, /** The folder is missing (drive unplugged, Dropbox paused), so we wait for it to come back */
    CannotRead      /** The file is not ours, or is damaged */
}

/**
 * Keeps Settings shared between every PC that shares a folder. The app exports its settings and imports them back, so the
 * Settings type, its defaults and its validation stay in one place. The file, {app id}.json, lives inside "BelsaRel Settings"
 * in the folder - see SettingsFile.
 *
 * Conflicts: the file's Modified time decides. We remember the last one we dealt with in the sync state and take the file
 * in whole only when it is newer; a write always steps past any time already seen, so the last PC to write wins.
 *
 * Threading: public methods are called on the UI thread, and the watcher and the timers are posted there too.
 */
public sealed class SettingsSyncEngine : IDisposable
{
    public SettingsSyncStatus Status { get; private set; }

    public event Action? StatusChanged;

    public SettingsSyncEngine(string appId, string version, ISyncedSettings settings, ISettingsSyncState state, TimeProvider? time = null)
    {
        _appId = appId;
        _version = version;
        _settings = settings;
        _state = state;
        _time = time ?? TimeProvider.System;
        // Captured here, so the engine must be built on the UI thread for timer and watcher
        // callbacks to land there.
        _context = SynchronizationContext.Current;
        // Sync starts as waiting, not synced, until a read or write has reached the folder.
        Status = state.Enabled ? SettingsSyncStatus.WaitingForFolder : SettingsSyncStatus.Off;
    }

    /** Our own file inside the chosen folder, "{folder}\BelsaRel Settings\{app id}.json" - null if none is chosen */
    public string? FilePath => string.IsNullOrEmpty(_state.Folder) ? null : SettingsFile.PathFor(_state.Folder, _appId);

    /** True if we already wrote, or another PC wrote, a file for this app in that folder - so we may ask instead of assuming */
    public bool FolderHasSettings(string folder) => File.Exists(SettingsFile.PathFor(folder, _appId));

    /** Called once when the app starts - listens and reads, but does not create a file until sync is actually turned on */
    public void Start()
    {
        // The ??= keeps a second Start from adding another five-minute timer.
        _every ??= _time.CreateTimer(_ => Post(() => { Read(); }), null, Every, Every);
        Watch();
        Read();
    }

    /** Turned on - in a folder you chose, which may be a new one the user just picked */
    public void Enable(string folder, bool useFolderSettings)
    {
        _state.Folder = folder;
        _state.Enabled = true;
        // The identity is made once and kept, so turning sync off and on again keeps the same one.
        _state.SyncId ??= Guid.NewGuid().ToString("D");
        // Clearing the seen time makes the next read take the folder's file whatever its time.
        _state.LastModified = null;

        Watch();

        if (useFolderSettings && FolderHasSettings(folder))
            Read();             /** This folder went through another PC - take its Settings and start from them, since the user asked for it */
        else
            Write();            /** Otherwise this PC is first - take the folder over, with what it has now */
    }

    /** Turned off - the folder and its history stay, so turning it on again picks up where it left off */
    public void Disable()
    {
        _state.Enabled = false;
        _writeSoon?.Dispose();
        _writeSoon = null;
        Unwatch();
        SetStatus(SettingsSyncStatus.Off);
    }

    /** A setting was saved - push it once things are quiet, so changes close together go out as one write */
    public void LocalChanged()
    {
        // Skipped while importing, so applying a file does not schedule a write of the same values
        // straight back.
        if (_applying || !_state.Enabled) return;
        _writeSoon?.Dispose();
        // Each change replaces the pending timer, so only the last of a burst fires, Quiet after
        // it.
        _writeSoon = _time.CreateTimer(_ => Post(Write), null, Quiet, Timeout.InfiniteTimeSpan);
    }

    /** The app is about to quit - write now, so a change does not stay on this PC because it was not idle yet */
    public void Flush()
    {
        // Only a pending timer means an unsent change, so quitting with nothing pending writes
        // nothing.
        if (_writeSoon is not null) Write();
    }

    /** Sync now - the manual button and reopening the tab; reads first, and writes our file if nothing newer came in */
    public void SyncNow()
    {
        if (!_state.Enabled) return;
        // A read that took something in means the folder was newer, and writing then would only
        // echo it back.
        if (!Read()) Write();
    }

    /** Take in anything newer in the folder - true if a setting changed here, so its tab can show it now */
    public bool Read()
    {
        if (!_state.Enabled || string.IsNullOrEmpty(_state.Folder)) return false;
        if (!Directory.Exists(_state.Folder)) { SetStatus(SettingsSyncStatus.WaitingForFolder); return false; }

        var path = SettingsFile.PathFor(_state.Folder, _appId);
        // A missing file is seeded from here, so Read can also write.
        if (!File.Exists(path)) { Write(); return false; }               /** First time in this folder - seed it with what we have */

        var file = Load(path);
        if (file is null) { SetStatus(SettingsSyncStatus.CannotRead); return false; }

        var changed = false;
        // Only a strictly newer time is taken; an equal time counts as already handled.
        if (_state.LastModified is not { } seen || file.Modified > seen)
        {
            _applying = true;
            // The finally clears the flag even when Import throws, or every later change would be
            // ignored.
            try { _settings.Import(file.Shared, file.OwnSystem); }
            finally { _applying = false; }
            _state.LastModified = file.Modified;
            changed = true;
        }
        _state.LastSynced = _time.GetUtcNow();
        SetStatus(SettingsSyncStatus.Synced);
        return changed;
    }

    /** Write our file now, with the settings as they stand here */
    public void Write()
    {
        _writeSoon?.Dispose();
        _writeSoon = null;
        if (!_state.Enabled || string.IsNullOrEmpty(_state.Folder)) return;
        if (!Directory.Exists(_state.Folder)) { SetStatus(SettingsSyncStatus.WaitingForFolder); WriteLater(); return; }

        var path = SettingsFile.PathFor(_state.Folder, _appId);

        /** Keep what other apps wrote into our file, and when it last changed - so a PC a few minutes fast cannot win next time */
        JsonObject? other = null;
        DateTimeOffset? previous = null;
        if (File.Exists(path))
        {
            var file = Load(path);
            // An unreadable file is left alone rather than overwritten, so another app's data in
            // it is not lost.
            if (file is null) { SetStatus(SettingsSyncStatus.CannotRead); return; }
            other = file.Root;
            previous = file.Modified;
        }

        var modified = SettingsFile.Whole(_time.GetUtcNow());
        // Example: now 10:00:00, file says 10:03:00 from a fast clock, so this writes 10:03:01.
        foreach (var seen in new[] { previous, _state.LastModified })
            if (seen is { } time && modified <= time) modified = time.AddSeconds(1);   /** A second steps past anything already seen - the file stores whole seconds, so less would tie, and a tie means not changed */

        var (shared, own) = _settings.Export();
        _state.SyncId ??= Guid.NewGuid().ToString("D");
        var json = SettingsFile.Write(other, _appId, _version, _state.SyncId, modified, shared, own);

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The random name keeps two writers from sharing one temp file, and the leading dot
            // marks it as not the settings file.
            var temp = Path.Combine(Path.GetDirectoryName(path)!, $".{_appId}.{Guid.NewGuid():N}.tmp");
            File.WriteAllText(temp, json, new UTF8Encoding(false));
            File.Move(temp, path, true);            /** Same folder, so the folder's own app picks up only a finished file */
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            SetStatus(SettingsSyncStatus.WaitingForFolder);     /** Dropbox holds a file for a moment - the next write or the timer tries again */
            WriteLater();
            return;
        }

        _state.LastModified = modified;
        _state.LastSynced = _time.GetUtcNow();
        SetStatus(SettingsSyncStatus.Synced);
    }

    /** Read our file - a few tries, since Dropbox or OneDrive holds it for a moment while it syncs */
    private static SettingsFile? Load(string path)
    {
        // Three tries 100 ms apart; access denied stops at once, since waiting would not change
        // it.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // Sharing ReadWrite and Delete lets the sync client keep writing or replace the
                // file while it is read.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                var text = reader.ReadToEnd();
                return SettingsFile.Parse(text, Path.GetFileNameWithoutExtension(path));
            }
            catch (IOException) { Thread.Sleep(100); }
            catch (UnauthorizedAccessException) { break; }
        }
        return null;
    }

    /** Notice when our file changes in the folder */
    private void Watch()
    {
        // Any old watcher goes first, so a folder change never leaves two watching.
        Unwatch();
        if (!_state.Enabled || string.IsNullOrEmpty(_state.Folder) || !Directory.Exists(_state.Folder)) return;
        try
        {
            var settings = Path.Combine(_state.Folder, SettingsFile.Folder);
            Directory.CreateDirectory(settings);
            _watcher = new FileSystemWatcher(settings, _appId + ".json")
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            // The full path is checked again because the filter also lets similar names through.
            FileSystemEventHandler changed = (_, e) => { if (IsOurs(e.FullPath)) ReadSoon(); };
            _watcher.Changed += changed;
            _watcher.Created += changed;
            _watcher.Renamed += (_, e) => { if (IsOurs(e.FullPath)) ReadSoon(); };
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { /** Read on its own is enough */ }
    }

    /// <summary>
    /// Paths compare ignoring case, as Windows file names do.
    /// </summary>
    private bool IsOurs(string path) => _state.Folder is not null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(SettingsFile.PathFor(_state.Folder, _appId)), StringComparison.OrdinalIgnoreCase);

    /** Let the file finish writing, then read - reading twice does no harm, so no guard needed */
    private void ReadSoon()
    {
        _readSoon?.Dispose();
        // Another event within 500 ms restarts the wait, so a burst of events gives one read.
        _readSoon = _time.CreateTimer(_ => Post(() => { Read(); }), null, TimeSpan.FromMilliseconds(500), Timeout.InfiniteTimeSpan);
    }

    /** A write that could not reach the folder stays pending, so the timer or Flush sends it once the folder is back */
    private void WriteLater() => _writeSoon = _time.CreateTimer(_ => Post(Write), null, Every, Timeout.InfiniteTimeSpan);

    private void Unwatch() { _watcher?.Dispose(); _watcher = null; }

    private void Post(Action action)
    {
        if (_context is null) action();
        else _context.Post(_ => action(), null);
    }

    private void SetStatus(SettingsSyncStatus status) { Status = status; StatusChanged?.Invoke(); }

    public void Dispose()
    {
        Unwatch();
        _writeSoon?.Dispose();
        _readSoon?.Dispose();
        _every?.Dispose();
    }

    /** Changes made here go out this long after the last one */
    public static readonly TimeSpan Quiet = TimeSpan.FromSeconds(2);

    /** The fallback for a change the watcher missed - Dropbox and OneDrive are good, but every so often an event still does not arrive */
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(5);

    private readonly string _appId;
    private readonly string _version;
    private readonly ISyncedSettings _settings;
    private readonly ISettingsSyncState _state;
    private readonly TimeProvider _time;
    private readonly SynchronizationContext? _context;      /** The UI one at construction, so events from the watcher and the timers run there */
    private FileSystemWatcher? _watcher;
    private ITimer? _writeSoon, _readSoon, _every;
    private bool _applying;     /** Importing our own values fires the setting-changed events - they must not echo back as unsaved changes */
}
