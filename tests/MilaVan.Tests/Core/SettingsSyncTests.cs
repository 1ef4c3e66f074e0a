/*
 * Tests the engine that keeps an app's settings in step with a settings file in a shared folder.
 * It runs against fake settings, a fake sync state and a clock whose timers fire only when a test
 * says so. Settings leave through Export and arrive through Import, so the fake records what was
 * taken in and can be made to fail. Files are seeded with SettingsFile.Write as another computer
 * would write them, and read back with SettingsFile.Parse. Each test instance gets its own
 * temporary folder, which the constructor creates and Dispose deletes after disposing every engine
 * built.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MilaVan.Core;

namespace MilaVan.Tests.Core;

public sealed class SettingsSyncTests : IDisposable
{
    /// <summary>
    /// The app name picks the file's path inside the folder through PathFor, and Parse checks it
    /// against the file's own app field.
    /// </summary>
    const string App = "snippets";
    /// <summary>
    /// Fixed starting time; tests step from it in seconds and minutes, so file times can be
    /// compared exactly.
    /// </summary>
    static readonly DateTimeOffset Noon = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>A clock that stands still, and timers that fire only when told to.</summary>
    sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        /// <summary>
        /// Public and writable so a test can move time; GetUtcNow returns it unchanged.
        /// </summary>
        public DateTimeOffset Now = now;
        public readonly List<Timer> Timers = [];
        public override DateTimeOffset GetUtcNow() => Now;
        /// <summary>
        /// Every timer is recorded and never runs by itself. The period is ignored, so a repeating
        /// timer also runs once per Fire call.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan due, TimeSpan period)
        {
            var timer = new Timer(() => callback(state), due);
            lock (Timers) Timers.Add(timer);
            return timer;
        }
        /// <summary>
        /// Returns the newest live timer made with this due time, or null. A disposed timer no
        /// longer counts, which is how a test sees that a wait was cancelled.
        /// </summary>
        public Timer? Pending(TimeSpan due)
        {
            lock (Timers) return Timers.LastOrDefault(t => t.Due == due && !t.Disposed);
        }

        public sealed class Timer(Action fire, TimeSpan due) : ITimer
        {
            public readonly TimeSpan Due = due;
            public bool Disposed;
            public void Fire() => fire();
            /// <summary>
            /// Change is accepted but leaves Due as it was, so Pending keeps finding a timer by the
            /// time it was created with.
            /// </summary>
            public bool Change(TimeSpan dueTime, TimeSpan period) => true;
            public void Dispose() => Disposed = true;
            public ValueTask DisposeAsync() { Disposed = true; return default; }
        }
    }

    sealed class Settings : ISyncedSettings
    {
        public Dictionary<string, JsonNode?> Shared = [], Own = [];
        public IReadOnlyDictionary<string, JsonElement>? Took, TookOwn;
        public bool Fail;
        public (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> Own) Export() => (Shared, Own);
        /// <summary>
        /// The arguments are stored before the possible throw, so a test can still see what a
        /// failing import was given.
        /// </summary>
        public void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system)
        {
            (Took, TookOwn) = (shared, system);
            if (Fail) throw new InvalidOperationException();
        }
    }

    sealed class State : ISettingsSyncState
    {
        public bool Enabled { get; set; }
        public string? Folder { get; set; }
        public string? SyncId { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public DateTimeOffset? LastSynced { get; set; }
    }

    /// <summary>
    /// A new random folder per test instance, so tests never see each other's files.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "milavan-sync-" + Guid.NewGuid().ToString("N"));
    readonly List<SettingsSyncEngine> _engines = [];

    public SettingsSyncTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        // Every engine made through Engine is disposed here, including ones a test replaced with a
        // new engine.
        foreach (var engine in _engines) engine.Dispose();
        Directory.Delete(_folder, true);
    }

    string FilePath => SettingsFile.PathFor(_folder, App);

    /// <summary>An engine as the app builds one on its UI thread, where posted work runs at once.</summary>
    SettingsSyncEngine Engine(Settings settings, State state, Clock clock)
    {
        var context = SynchronizationContext.Current;
        // The caller's SynchronizationContext is cleared only for the constructor and is put back
        // in finally, even if construction throws.
        SynchronizationContext.SetSynchronizationContext(null);
        try { _engines.Add(new SettingsSyncEngine(App, "1.2.3", settings, state, clock)); }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
        return _engines[^1];
    }

    /// <summary>
    /// The ! means that a file Parse rejects makes the next member access throw, failing the test.
    /// </summary>
    SettingsFile Saved() => SettingsFile.Parse(File.ReadAllText(FilePath), App)!;

    [Fact]
    public void SettingsTravelToAnotherPcThroughTheFolder()
    {
        var first = new Settings { Shared = { ["theme"] = "dark" }, Own = { ["hotkey"] = "Ctrl+Space" } };
        var firstState = new State();
        // The first computer writes its own settings into the empty folder, stamped with its
        // clock's time.
        Engine(first, firstState, new Clock(Noon)).Enable(_folder, useFolderSettings: false);

        var second = new Settings { Shared = { ["theme"] = "light" } };
        var secondState = new State();
        var engine = Engine(second, secondState, new Clock(Noon.AddMinutes(1)));
        // The second computer takes the folder's settings in instead of writing its own, although
        // its clock is a minute later.
        engine.Enable(_folder, useFolderSettings: true);

        Assert.Equal(SettingsSyncStatus.Synced, engine.Status);
        Assert.Equal("dark", second.Took!["theme"].GetString());
        Assert.Equal("Ctrl+Space", second.TookOwn!["hotkey"].GetString());
        // LastModified records the file's time, not this computer's clock.
        Assert.Equal(Noon, secondState.LastModified);
        Assert.NotEqual(firstState.SyncId, secondState.SyncId);
        // The writer id in the file is still the first computer's, so taking settings in did not
        // rewrite the file.
        Assert.Equal(firstState.SyncId, Saved().Root["writer"]!["sync_id"]!.GetValue<string>());
        // Nothing is newer than the import, so a second read takes nothing.
        Assert.False(engine.Read());
    }

    [Fact]
    public void OnlyANewerFileIsTakenIn()
    {
        var settings = new Settings();
        var clock = new Clock(Noon);
        var engine = Engine(settings, new State { Enabled = true, Folder = _folder, LastModified = Noon }, clock);
        // The file's time equals LastModified, and only a strictly newer time is taken in.
        Write(Noon, "old");

        Assert.False(engine.Read());
        Assert.Null(settings.Took);
        Write(Noon.AddSeconds(1), "new");
        Assert.True(engine.Read());
        Assert.Equal("new", settings.Took!["theme"].GetString());
    }

    [Fact]
    public void SyncNowTakesANewerFileInElseWritesThisComputersSettings()
    {
        var settings = new Settings { Shared = { ["theme"] = "dark" } };
        var state = new State { Folder = _folder, LastModified = Noon };
        var engine = Engine(settings, state, new Clock(Noon));

        // Sync is not enabled yet, so SyncNow writes nothing.
        engine.SyncNow();
        Assert.False(File.Exists(FilePath));

        state.Enabled = true;
        var later = Noon.AddMinutes(1);
        Write(later, "light");
        // The folder's file is a minute newer than LastModified, so it is taken in and not
        // overwritten.
        engine.SyncNow();
        Assert.Equal("light", settings.Took!["theme"].GetString());
        Assert.Equal(later, Saved().Modified);

        settings.Shared["theme"] = "blue";
        // Nothing in the folder is newer now, so this computer's settings are written. The clock
        // still reads Noon, behind the file, so the new time is the file's time plus one second.
        engine.SyncNow();
        Assert.Equal(later.AddSeconds(1), Saved().Modified);
        Assert.Equal("blue", Saved().Shared["theme"].GetString());
        Assert.Equal(SettingsSyncStatus.Synced, engine.Status);
    }

    [Fact]
    public void WriteKeepsWhatOthersWroteAndStepsPastTheirTime()
    {
        var ahead = Noon.AddMinutes(3);
        // The existing document carries fields the engine does not write itself, including another
        // system's settings, and the file is three minutes ahead of the clock.
        Write(ahead, "light", """{"format":1,"app":"snippets","modified":"x","future":[1],"system_settings":{"mac":{"dock":true},"windows":3}}""");
        var settings = new Settings { Shared = { ["theme"] = "dark", ["gone"] = null }, Own = { ["hotkey"] = "F9" } };

        Engine(settings, new State(), new Clock(Noon)).Enable(_folder, useFolderSettings: false);

        var saved = Saved();
        // With the clock three minutes behind, the written time steps one second past the file's
        // time.
        Assert.Equal(ahead.AddSeconds(1), saved.Modified);
        Assert.Equal("dark", saved.Shared["theme"].GetString());
        // Unknown root fields and other systems' settings survive the rewrite.
        Assert.Equal("[1]", saved.Root["future"]!.ToJsonString());
        Assert.Equal("true", saved.Root["system_settings"]!["mac"]!["dock"]!.ToJsonString());
        // A null setting is written as JSON null rather than dropped.
        Assert.Equal(JsonValueKind.Null, saved.Shared["gone"].ValueKind);
        // This computer's own settings go into its system's slot.
        Assert.Equal("F9", saved.OwnSystem["hotkey"].GetString());
        // Only the settings file is left in its folder after the write.
        Assert.Equal([FilePath], Directory.GetFiles(Path.GetDirectoryName(FilePath)!));
    }

    [Fact]
    public void AFileItCannotReadIsLeftAlone()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, "{not json");
        var engine = Engine(new Settings(), new State(), new Clock(Noon));

        // Enabling with useFolderSettings false still does not replace a file it could not parse.
        engine.Enable(_folder, useFolderSettings: false);

        Assert.Equal(SettingsSyncStatus.CannotRead, engine.Status);
        Assert.Equal("{not json", File.ReadAllText(FilePath));
        Assert.False(engine.Read());
        Assert.Equal(SettingsSyncStatus.CannotRead, engine.Status);
    }

    [Fact]
    public void AMissingFolderIsWaitedForAndAMissingFileSeeded()
    {
        var state = new State { Enabled = true, Folder = Path.Combine(_folder, "unplugged") };
        var engine = Engine(new Settings(), state, new Clock(Noon));

        // The folder does not exist, so nothing is read or written, and the engine waits.
        Assert.False(engine.Read());
        Assert.Equal(SettingsSyncStatus.WaitingForFolder, engine.Status);
        state.Folder = _folder;
        // The folder exists but holds no file. It is seeded from this computer's settings at the
        // clock's time, and Read still returns false because nothing was taken in.
        Assert.False(engine.Read());
        Assert.Equal(SettingsSyncStatus.Synced, engine.Status);
        Assert.Equal(Noon, Saved().Modified);
        Assert.Equal(Noon, state.LastModified);

        // A change made while the folder was gone goes out once it is back.
        var clock = new Clock(Noon.AddMinutes(1));
        state.Folder = Path.Combine(_folder, "unplugged");
        // A second engine on the same state, with the folder gone again and the clock a minute on.
        engine = Engine(new Settings(), state, clock);
        engine.LocalChanged();
        // The quiet wait ends while the folder is still missing, so the change cannot go out yet.
        clock.Pending(SettingsSyncEngine.Quiet)!.Fire();
        Assert.Equal(SettingsSyncStatus.WaitingForFolder, engine.Status);
        Directory.CreateDirectory(state.Folder);
        // The repeating check finds the folder back and writes the held change at the clock's
        // time.
        clock.Pending(SettingsSyncEngine.Every)!.Fire();
        Assert.Equal(Noon.AddMinutes(1), SettingsFile.Parse(File.ReadAllText(SettingsFile.PathFor(state.Folder, App)), App)!.Modified);
    }

    [Fact]
    public void ChangesGoOutOnceQuietOrOnQuit()
    {
        var clock = new Clock(Noon);
        var state = new State { Enabled = true, Folder = _folder };
        var engine = Engine(new Settings(), state, clock);

        engine.LocalChanged();
        var first = clock.Pending(SettingsSyncEngine.Quiet)!;
        // A second change during the wait replaces the pending timer, so changes close together
        // are written once.
        engine.LocalChanged();
        Assert.True(first.Disposed);
        clock.Pending(SettingsSyncEngine.Quiet)!.Fire();
        Assert.Equal(Noon, Saved().Modified);

        // Nothing changed since the last write, so Flush writes nothing.
        engine.Flush();
        Assert.Equal(Noon, Saved().Modified);
        engine.LocalChanged();
        // The pending change is written at once and its wait is cancelled. The file's time already
        // equals the clock, so the new time steps one second past it.
        engine.Flush();
        Assert.Equal(Noon.AddSeconds(1), Saved().Modified);
        Assert.Null(clock.Pending(SettingsSyncEngine.Quiet));

        engine.Disable();
        // Once sync is disabled, a change neither schedules a write nor moves the status away from
        // Off.
        engine.LocalChanged();
        Assert.Equal(SettingsSyncStatus.Off, engine.Status);
        Assert.Null(clock.Pending(SettingsSyncEngine.Quiet));
    }

    [Fact]
    public void AFailedImportIsTriedAgainAndStillLetsChangesOut()
    {
        var settings = new Settings { Fail = true };
        var clock = new Clock(Noon);
        var state = new State { Enabled = true, Folder = _folder };
        var engine = Engine(settings, state, clock);
        Write(Noon, "dark");

        // The import's exception reaches the caller, and LastModified stays unset, so the same
        // file still counts as new next time.
        Assert.Throws<InvalidOperationException>(() => engine.Read());
        Assert.Null(state.LastModified);
        engine.LocalChanged();
        // A failed import does not stop local changes from being scheduled.
        Assert.NotNull(clock.Pending(SettingsSyncEngine.Quiet));
        settings.Fail = false;
        Assert.True(engine.Read());
    }

    /// <summary>
    /// Single quotes stand in for double quotes. The first case shows that trailing commas and
    /// comments are accepted. The others show that a different format number, another app, a
    /// non-string time, an array for settings or a non-object root all make Parse return null.
    /// </summary>
    [Theory]
    [InlineData("{'format':1,'app':'snippets','modified':'2025-03-01T12:00:00.75Z',}//", true)]
    [InlineData("{'format':2,'app':'snippets','modified':'2025-03-01T12:00:00Z'}", false)]
    [InlineData("{'format':1,'app':'other','modified':'2025-03-01T12:00:00Z'}", false)]
    [InlineData("{'format':1,'app':'snippets','modified':3}", false)]
    [InlineData("{'format':1,'app':'snippets','modified':'2025-03-01T12:00:00Z','settings':[]}", false)]
    [InlineData("[1]", false)]
    public void OnlyAFileOfThisFormatAndAppIsRead(string json, bool read)
    {
        var file = SettingsFile.Parse(json.Replace('\'', '"'), App);

        Assert.Equal(read, file is not null);
        // The .75 second fraction is dropped, leaving exactly Noon.
        if (read) Assert.Equal(Noon, file!.Modified);
    }

    [Fact]
    public void FileIsWrittenTheSameOnEverySystem()
    {
        // The time is given at a +2 hour offset with 900 milliseconds. It is written as UTC at
        // whole seconds, so 14:00+02:00 becomes 12:00Z.
        var json = SettingsFile.Write(null, App, "1.0.0", "id", new DateTimeOffset(2025, 3, 1, 14, 0, 0, 900, TimeSpan.FromHours(2)),
            new Dictionary<string, JsonNode?> { ["name"] = "Zoë" }, new Dictionary<string, JsonNode?>());

        Assert.Contains("\"modified\": \"2025-03-01T12:00:00Z\"", json);
        // Non-ASCII text is written as it is, not escaped.
        Assert.Contains("Zoë", json);
        // Lines end with a bare newline on every system, and the file ends with one.
        Assert.DoesNotContain('\r', json);
        Assert.EndsWith("}\n", json);
        // All three system slots are written, in this order, even when no system settings are
        // given.
        Assert.Equal(["mac", "windows", "linux"], ((JsonObject)JsonNode.Parse(json)!["system_settings"]!).Select(p => p.Key));
    }

    /// <summary>
    /// Seeds the file as another writer would, optionally on top of an existing document whose
    /// extra fields Write keeps. The file's directory is created first so the write does not fail
    /// on a missing folder.
    /// </summary>
    void Write(DateTimeOffset modified, string theme, string? existing = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, SettingsFile.Write(existing is null ? null : (JsonObject)JsonNode.Parse(existing)!, App, "9.9.9",
            "other", modified, new Dictionary<string, JsonNode?> { ["theme"] = theme }, new Dictionary<string, JsonNode?>()));
    }
}
