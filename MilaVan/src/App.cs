using System.Runtime.InteropServices;
using System.Windows.Interop;
using MilaVan.Foundation;

namespace MilaVan;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The mutex name is shared by every copy in the session; the first to create it owns the
    /// single-instance role.
    /// </summary>
    private const string InstanceName = "MilaVan.SingleInstance";
    /// <summary>
    /// A later copy sets this named event so the running one shows its library instead of starting
    /// twice.
    /// </summary>
    private const string ShowLibrarySignal = "MilaVan.ShowLibrary";
    private System.Threading.Mutex? _instance;
    private System.Threading.EventWaitHandle? _showLibrary;
    /// <summary>The shelf of everything you write, rooted at the folder you choose.</summary>
    public static Library.SnippetStore? Store { get; internal set; }
    /// <summary>Replaces typed abbreviations with their content.</summary>
    internal static Expansion.ExpansionEngine? Engine { get; private set; }
    /// <summary>Keeps the preferences in step between computers.</summary>
    internal static Core.SettingsSyncEngine? SettingsSync { get; set; }
    /// <summary>Remembers what has been copied.</summary>
    internal static ClipboardHistory.ClipboardHistoryService? ClipboardHistory { get; set; }

    private Shell.TrayIcon? _tray;
    private Expansion.ClipboardKeeper? _clipboard;
    private Search.ForegroundTracker? _foreground;
    private System.Windows.Threading.DispatcherTimer? _resume;
    private bool _restart;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        MenuPlacement.UseStandardAlignment();
        base.OnStartup(e);
        if (e.Args.Contains("--quit", StringComparer.OrdinalIgnoreCase))
        {
            Direct.DirectApp.QuitRunningCopy();
            Shutdown();
            return;
        }
        // Creating the mutex with initial ownership tells this process whether it is the first
        // copy; the handle is kept open until exit so later copies keep seeing it taken.
        _instance = new System.Threading.Mutex(true, InstanceName, out var first);
        if (!first)
        {
            // A second copy gives up and lets the first one know.
            Native.AllowSetForegroundWindow(-1);
            // The event can vanish between the mutex check and this open, so failure here only
            // means there is nobody left to wake.
            try
            {
                System.Threading.EventWaitHandle.OpenExisting(ShowLibrarySignal).Set();
            }
            catch
            {
                // The first copy was closed between the two checks.
            }
            Shutdown();
            return;
        }
        // Auto-reset, so each Set from a later copy wakes the listener exactly once.
        _showLibrary = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowLibrarySignal);
        var signal = _showLibrary;
        // A background thread, so a blocked wait never keeps the process alive; the window is
        // shown on the dispatcher because WPF windows belong to the UI thread.
        new System.Threading.Thread(() =>
        {
            try
            {
                // Disposing the handle in OnExit ends this wait with ObjectDisposedException,
                // which is the normal way out.
                while (signal.WaitOne())
                    Dispatcher.BeginInvoke(() => Library.LibraryView.ShowSingle());
            }
            catch (ObjectDisposedException)
            {
                // The application closed while the listener was waiting.
            }
        }) { IsBackground = true, Name = "MilaVan second-instance listener" }.Start();
        // Speak the chosen language, before any window is built.
        AppLanguage.Apply();
        DispatcherUnhandledException += OnUnhandledException;
        AppIcons.Start();
        AccessibleNames.Start();
        var preferences = Preferences.Shared;
        // The first run turns on starting with Windows.
        if (!preferences.MadeStarterSnippets && !preferences.HasCompletedOnboarding)
            Settings.Startup.Set(true);
        // The store is opened before the engine, because the engine is seeded from its snippets
        // and re-seeded on every change.
        Store = OpenStore();
        Store.SaveFailed += ReportSaveFailed;
        _clipboard = new Expansion.ClipboardKeeper();
        _foreground = new Search.ForegroundTracker();
        Engine = new Expansion.ExpansionEngine(new Expansion.DesktopOutput(_clipboard, Dispatcher))
        {
            Language = System.Globalization.CultureInfo.CurrentUICulture,
            PictureData = picture => Store?.Pictures.Data(picture),
        };
        Engine.SetSnippets(Store.Library.Snippets);
        Store.Changed += () => Engine.SetSnippets(Store.Library.Snippets);
        ApplyExpansionSettings();
        preferences.PropertyChanged += OnPreferenceChanged;
        // Remember the clips you copy, so a search can paste them later.
        ClipboardHistory = MilaVan.ClipboardHistory.ClipboardHistoryService.Start(Dispatcher);
        // When a clip cannot be pasted into the target it is left on the clipboard, and the
        // balloon names its first line.
        ClipboardHistory.CopiedInstead = item => _tray?.ShowBalloon("MilaVan",
            string.Format(MilaVan.Resources.Strings.Search_Copied,
                Core.CsvImport.FirstLine(MilaVan.ClipboardHistory.ClipboardPanel.ItemTitle(item))));
        // Keep the preferences in step with other computers.
        var version = typeof(App).Assembly.GetName().Version ?? new Version(1, 0, 0);
        // The sync version is major.minor.build; Build is -1 when the assembly version has only
        // two parts, so it is clamped to 0, for example 2.3.-1 becomes 2.3.0.
        SettingsSync = new Core.SettingsSyncEngine("snippets",
            $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}",
            new Settings.SyncedPreferences(preferences), new Settings.SyncState(preferences));
        Settings.SettingsSyncSection.Follow(preferences, SettingsSync);
        SettingsSync.Start();
        // Reading on activation picks up changes made on another computer while this one sat in
        // the background.
        Activated += (_, _) => SettingsSync?.Read();
        _tray = new Shell.TrayIcon();
        var hotKeys = Shell.HotKeyManager.Shared;
        hotKeys.Pressed += () => ShowSearch(false);
        hotKeys.Register(preferences.SearchShortcut);
        hotKeys.ClipboardHistoryPressed += () => ShowClipboardHistory(false);
        RegisterClipboardHistoryShortcut();
        // The callback reports whether a search or history panel is open, so the running copy can
        // tell when one of them is showing.
        Direct.DirectApp.Start(() => Search.SearchPanel.Current is not null
            || MilaVan.ClipboardHistory.ClipboardPanel.Current is not null,
            e.Args.Contains("--install-update-now", StringComparer.OrdinalIgnoreCase));
        // An update can relaunch without ceremony; it must not force the welcome window onto the user.
        var background = e.Args.Contains("--background", StringComparer.OrdinalIgnoreCase);
        if (!preferences.HasCompletedOnboarding && !background)
            Settings.WelcomeWindow.ShowSingle();
    }

    /// <summary>
    /// Tells the user their shelf is no longer being saved, once no window is closing.
    /// </summary>
    internal static void ReportSaveFailed(string message) =>
        WindowClosing.WhenNoneClosing(() => MessageDialog.Show(
            string.Format(MilaVan.Resources.Strings.Store_SaveFailed, message), "MilaVan",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning));

    private static Library.SnippetStore OpenStore()
    {
        var preferences = Preferences.Shared;
        var folder = preferences.SnippetsFolder;
        // A chosen folder that no longer exists falls back to the settings folder rather than
        // failing to open.
        var chosen = folder is not null && System.IO.Directory.Exists(folder)
            ? folder : AppInfo.SettingsFolder;
        // The starters are part of the first snippets file, written once, so deleting
        // every one of them keeps them deleted. The text is built lazily, so it is only
        // chosen and spoken for when the shelf has to be seeded.
        System.Func<Core.SnippetLibrary>? seed = preferences.MadeStarterSnippets ? null
            : () => Core.LibraryEdits.Starter(StarterTexts(), preferences.Prefix,
                DateTimeOffset.UtcNow);
        var store = new Library.SnippetStore(chosen, seed);
        // Set after the store is built, so a seed is only ever offered on the very first open;
        // later opens pass null even if the file was emptied.
        preferences.MadeStarterSnippets = true;
        return store;
    }

    /// <summary>
    /// The built-in starters, in the language that is showing now.
    /// </summary>
    internal static Core.StarterTexts StarterTexts() => new(
        MilaVan.Resources.Strings.Starter_Group,
        MilaVan.Resources.Strings.Starter_DateName,
        MilaVan.Resources.Strings.Starter_EmailName, MilaVan.Resources.Strings.Starter_EmailText,
        MilaVan.Resources.Strings.Starter_SignatureName, MilaVan.Resources.Strings.Starter_SignatureText,
        MilaVan.Resources.Strings.Starter_ThanksName, MilaVan.Resources.Strings.Starter_ThanksText);

    private void OnPreferenceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(Preferences.ExpandAbbreviations):
            case nameof(Preferences.PausedUntil):
            case nameof(Preferences.ExcludedApps):
            case nameof(Preferences.PlaySound):
            case nameof(Preferences.ExpansionAnimation):
            case nameof(Preferences.TypedLineBreakId):
                ApplyExpansionSettings();
                break;
            case nameof(Preferences.SearchShortcut):
                Shell.HotKeyManager.Shared.Register(Preferences.Shared.SearchShortcut);
                break;
            case nameof(Preferences.ClipboardHistoryShortcut):
            case nameof(Preferences.ClipboardHistoryEnabled):
                // Either field changes whether the one registration exists.
                RegisterClipboardHistoryShortcut();
                break;
        }
    }

    private void ApplyExpansionSettings()
    {
        var preferences = Preferences.Shared;
        // Preference changes can arrive before the engine exists; there is nothing to apply to
        // yet.
        if (Engine is null) return;
        Engine.Excluded = preferences.ExcludedApps.Select(a => a.File)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Engine.PlaysSound = preferences.PlaySound;
        Engine.Animation = preferences.Animation;
        // The first overlay animation must not wait for the first abbreviation to fire.
        if (Core.ReplaceMotion.UsesOverlay(preferences.Animation))
            Expansion.ReplaceOverlay.WarmUp(Dispatcher);
        Engine.LineBreak = preferences.TypedLineBreak;
        // A pause with an expiry that has passed is nothing; resume by itself.
        if (preferences.PausedUntil is not null && !preferences.IsPaused)
            preferences.PausedUntil = null;
        // Listens only while switched on and not paused.
        Engine.Listening = preferences.ExpandAbbreviations && !preferences.IsPaused;
        _resume?.Stop();
        // MaxValue stands for an open-ended pause, which never needs a timer.
        if (preferences.PausedUntil is { } expiry
            && expiry != DateTimeOffset.MaxValue)
        {
            // One timer is reused; checking once a minute means a pause ends at most about a
            // minute late.
            _resume ??= new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMinutes(1),
                System.Windows.Threading.DispatcherPriority.Background,
                (_, _) => ApplyExpansionSettings(), Dispatcher);
            _resume.Start();
        }
    }

    /// <summary>Shows the snippet search over the current working window, from the
    /// tray or the global shortcut.</summary>
    public static void ShowSearch(bool fromMenu)
    {
        // Nothing is shown until startup has built the tracker and the store.
        if (Running is not { _foreground: { } foreground } app || Store is not { } store) return;
        // From the tray the menu itself is the foreground, so the window that held
        // the text cursor is remembered instead.
        var target = fromMenu ? foreground.Last : foreground.Target();
        // The menu path always opens; the shortcut path toggles, so pressing it again closes the
        // panel.
        if (fromMenu)
        {
            Search.SearchPanel.Show(() => store.Library.Snippets, CaretOrPointer(target),
                snippet => app.InsertChosen(snippet, target), false);
            return;
        }
        Search.SearchPanel.Toggle(() => store.Library.Snippets, CaretOrPointer(target),
            snippet => app.InsertChosen(snippet, target), false);
    }

    /// <summary>Asks the operating system for the clipboard-history shortcut while history
    /// is turned on, and releases it otherwise.</summary>
    private static void RegisterClipboardHistoryShortcut()
    {
        var preferences = Preferences.Shared;
        Shell.HotKeyManager.Shared.RegisterClipboardHistory(
            preferences.ClipboardHistoryEnabled ? preferences.ClipboardHistoryShortcut : null);
    }

    /// <summary>
    /// Shows the clipboard history over the current working window, from the tray or
    /// its global shortcut.
    /// </summary>
    public static void ShowClipboardHistory(bool fromMenu)
    {
        if (Running is not { } app || ClipboardHistory is not { } history
            || app._foreground is not { } foreground) return;
        // As for the ordinary search, the tray menu has taken the foreground already on
        // this path, so the remembered window is where a pasted clip is meant to go.
        var target = fromMenu ? foreground.Last : foreground.Target();
        if (fromMenu)
        {
            MilaVan.ClipboardHistory.ClipboardPanel.Show(history, CaretOrPointer(target),
                item => history.Paste(item, target), MakeSnippet, false);
            return;
        }
        MilaVan.ClipboardHistory.ClipboardPanel.Toggle(history, CaretOrPointer(target),
            item => history.Paste(item, target), MakeSnippet, false);
    }

    /// <summary>Saves a chosen clip as a snippet and shows it in the library.</summary>
    private static void MakeSnippet(Core.ClipItem item)
    {
        if (Store is not { } store || ClipboardHistory?.MakeSnippet(item, store) is not { } snippet)
            return;
        Library.LibraryView.ShowSingle();
        if (Library.LibraryView.Current is not { } library) return;
        library.Flush();
        library.SearchText = "";
        library.ShowGroup(null);
        library.Select(snippet.Id);
    }

    /// <summary>Where the search window should appear: just under the text caret,
    /// when the foreground window reports one.</summary>
    private static System.Drawing.Point CaretOrPointer(nint window)
    {
        // A zero handle means no window was remembered, so the pointer is used instead.
        if (window != nint.Zero)
        {
            var thread = Native.GetWindowThreadProcessId(window, out _);
            var info = new Native.GUITHREADINFO { cbSize = Marshal.SizeOf<Native.GUITHREADINFO>() };
            if (Native.GetGUIThreadInfo(thread, ref info) && info.hwndCaret != nint.Zero)
            {
                // Six pixels below the caret's bottom edge keeps the panel from covering the line
                // being typed.
                var at = new Native.POINT { X = info.rcCaret.Left, Y = info.rcCaret.Bottom + 6 };
                if (Native.ClientToScreen(info.hwndCaret, ref at))
                    return new System.Drawing.Point(at.X, at.Y);
            }
        }
        Native.GetCursorPos(out var cursor);
        // Twelve pixels below the pointer keeps the panel clear of the cursor image.
        return new System.Drawing.Point(cursor.X, cursor.Y + 12);
    }

    /// <summary>Puts the chosen snippet where the text cursor was, through the same
    /// safe path as an expansion, or onto the clipboard when that cannot be done.</summary>
    private void InsertChosen(Core.Snippet snippet, nint target)
    {
        if (Engine is not { } engine) return;
        // A window that has closed, or one whose process is not reachable by Integrity.Reachable,
        // gets the snippet on the clipboard instead.
        var reachable = target != nint.Zero && Native.IsWindow(target)
            && Native.GetWindowThreadProcessId(target, out var processId) != 0
            && Expansion.Integrity.Reachable(processId);
        if (!reachable) { Copy(snippet); return; }
        Native.SetForegroundWindow(target);
        // The miss callback can run off the UI thread, so the copy is marshalled back to the
        // dispatcher.
        engine.Insert(snippet, target, missed => Dispatcher.BeginInvoke(
            () => Copy(missed)));
    }

    private void Copy(Core.Snippet snippet)
    {
        if (Engine is { } engine)
            _clipboard?.Put(Core.ClipboardPayload.For(engine.Expand(snippet),
                Library.PictureImages.ForRtf));
        _tray?.ShowBalloon("MilaVan", string.Format(MilaVan.Resources.Strings.Search_Copied,
            Library.LibraryView.DisplayName(snippet)));
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // Teardown runs roughly in reverse of startup; settings are flushed before disposal so the
        // last change is written.
        Direct.DirectApp.Stop();
        // Finish anything waiting on the way out, so the last change is not left behind.
        SettingsSync?.Flush();
        SettingsSync?.Dispose();
        ClipboardHistory?.Dispose();
        Engine?.Dispose();
        _foreground?.Dispose();
        _clipboard?.Dispose();
        Store?.Dispose();
        _tray?.Dispose();
        Shell.HotKeyManager.Shared.Dispose();
        // Disposing the event ends the listener thread's wait.
        _showLibrary?.Dispose();
        // The mutex is released before a restart launches, so the new copy sees itself as the
        // first.
        _instance?.Dispose();
        // Restart launches the installed copy only once this one has let go of its files.
        if (_restart && Environment.ProcessPath is { } path)
            System.Diagnostics.Process.Start(path);
        base.OnExit(e);
    }

    /// <summary>
    /// Quits through the windows, so each one gets to shut down instead of disappearing.
    /// Only the first request does anything; later ones find the guard up and leave.
    /// </summary>
    public static void Quit() => Leave(restart: false);

    /// <summary>
    /// As <see cref="Quit"/>, then starts the installed copy again.
    /// </summary>
    public static void Restart() => Leave(restart: true);

    /// <summary>The application this process was started as; absent only under a host
    /// that was never asked to run one.</summary>
    private static App? Running => Current as App;

    private static void Leave(bool restart)
    {
        // Quitting is set before anything else, so a second Quit or Restart during the close
        // sequence returns at once.
        if (WindowClosing.Quitting || Current is not { } application) return;
        WindowClosing.Quitting = true;
        if (restart && Running is { } running) running._restart = true;
        // The library goes first and writes its own copy.
        try { Library.LibraryView.Current?.Flush(); }
        catch (Exception e) { Log(e); }
        // Windows that refuse to finish closing are waited on for at most ten seconds, checked
        // every 30 ms, before shutdown goes ahead anyway.
        var until = DateTime.UtcNow.AddSeconds(10);
        var step = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background,
            application.Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(30) };
        step.Tick += (_, _) =>
        {
            var keep = false;
            try
            {
                // Closing can change application.Windows, hence the snapshot of the list.
                foreach (var window in application.Windows.OfType<System.Windows.Window>().ToList())
                    WindowClosing.CloseSafely(window);
                keep = application.Windows.OfType<System.Windows.Window>().Any(WindowClosing.IsClosing)
                    && DateTime.UtcNow < until;
            }
            catch (Exception e)
            {
                Log(e);
            }
            finally
            {
                // Shutdown runs from finally, so an exception while closing windows still ends the
                // application.
                if (!keep)
                {
                    step.Stop();
                    try { application.Shutdown(); }
                    catch (Exception e) { Log(e); Environment.Exit(0); }
                }
            }
        };
        step.Start();
    }

    /// <summary>Keeps a failed shutdown from taking the rest of it with it.</summary>
    private static void Log(Exception error)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Preferences.Folder);
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(Preferences.Folder, "log.txt"),
                $"{DateTime.Now:u}  {error}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // There is nowhere left to write to.
        }
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception);
        MessageDialog.Show(
            e.Exception.Message,
            MilaVan.Resources.Strings.App_UnexpectedErrorTitle,
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        // Marking it handled keeps the tray application running after the dialog is dismissed.
        e.Handled = true;
    }

}
