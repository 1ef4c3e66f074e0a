using MilaVan.Expansion;
using MilaVan.Foundation;
using MilaVan.Resources;
using MilaVan.Settings;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace MilaVan.Direct;

/// <summary>
/// Keeps the update state for the tray, the settings window and the downloaded installer together.
/// </summary>
public sealed class UpdateNotifier
{
    /// <summary>
    /// The running version of the application.
    /// </summary>
    public static Version CurrentVersion { get; } = UpdateManifest.Normalize(typeof(UpdateNotifier).Assembly.GetName().Version ?? new Version(1, 0));
    /// <summary>
    /// Asks the shell whether a notice may interrupt now. A nonzero return means the query failed,
    /// and that case is read as accepting.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);
    // QUNS_ACCEPTS_NOTIFICATIONS
    private const int AcceptsNotifications = 5;
    /// <summary>
    /// Not readonly, yet only the constructor assigns it here.
    /// </summary>
    private UpdateChecker _checker;
    private readonly Func<bool> _busy;
    private AlertDialog? _dialog;
    /// <summary>
    /// Becomes true only after a check that reached the server. A failed check leaves it false, so
    /// the next hourly pass is again treated as the first of the launch.
    /// </summary>
    private bool _checkedSinceLaunch;
    /// <summary>
    /// Guards against a second menu check starting while one is still waiting for its answer or its
    /// dialog.
    /// </summary>
    private bool _menuCheck;
    public UpdateNotifier(UpdateChecker checker, Func<bool> isBusy)
    {
        _checker = checker;
        _busy = isBusy;
    }
    /// <summary>
    /// Installs an update the moment a check finds one with an installer, rather than announcing it.
    /// </summary>
    public bool InstallsAtOnce { get; init; }
    /// <summary>
    /// The stored update, when it is newer than the running version.
    /// </summary>
    public UpdateInfo? Available
    {
        get
        {
            var stored = Preferences.Shared.AvailableUpdate;
            var version = stored is null ? null : UpdateManifest.ParseVersion(stored.Version);
            if (stored is null || version is null || !UpdateManifest.IsNewer(version, CurrentVersion))
            {
                return null;
            }
            UpdateInstaller? installer = null;
            // An installer is rebuilt only when every field came back and the file link matches
            // what Link makes of it against the default download. Anything else leaves installer
            // null, and the dialog falls back to the download page.
            if (stored.File is { } file && stored.Length > 0 && stored.Sha256 is { } hash && stored.Signature is { } signature
                && Uri.TryCreate(file, UriKind.Absolute, out var installerFile) && UpdateManifest.Link(file, UpdateManifest.DefaultDownload) == installerFile)
            {
                try
                {
                    // A signature that is not valid Base64 throws FormatException, which is
                    // swallowed. The update is then still offered, only without an installer.
                    installer = new UpdateInstaller(installerFile, stored.Length, hash, Convert.FromBase64String(signature));
                }
                catch (FormatException)
                { }
            }
            return new UpdateInfo(version, UpdateManifest.Link(stored.Download, UpdateManifest.DefaultDownload), UpdateManifest.Link(stored.Notes, UpdateManifest.DefaultNotes), installer, stored.Critical);
        }
    }
    /// <summary>
    /// Clears the record of an update that is already installed, then checks a little after launch and
    /// every hour after that, while automatic checks are on or updates install at once.
    /// </summary>
    public async void Start(CancellationToken stop)
    {
        // Runs before the first delay, so a record of the version now running is gone before
        // Settings or the tray read Available.
        ForgetInstalled(Preferences.Shared, CurrentVersion);
        try
        {
            // Five seconds when updates install at once, so an install starts soon after launch.
            // Otherwise a minute, to keep startup quiet.
            await Task.Delay(TimeSpan.FromSeconds(InstallsAtOnce ? 5 : 60), stop);
            while (!stop.IsCancellationRequested)
            {
                var now = DateTimeOffset.UtcNow;
                // Checking once per launch, and then again the next day, catches an update that shipped
                // while this copy was already running.
                var firstOfLaunch = !_checkedSinceLaunch || Preferences.Shared.LastUpdateCheck is not { } last || now - last >= TimeSpan.FromDays(1) || now < last;
                try
                {
                    if (Preferences.Shared.CheckForUpdates || InstallsAtOnce)
                    {
                        if (firstOfLaunch)
                        {
                            await CheckAsync(true, stop);
                        }
                        // Between the daily checks a critical notice still gets repeated, because a person
                        // who dismissed it may yet not have taken the update.
                        else if (Available is { Critical: true } critical && ShouldAnnounce(critical, false))
                        {
                            await AnnounceAsync(critical, stop);
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { }
                await Task.Delay(TimeSpan.FromHours(1), stop);
            }
        }
        catch (OperationCanceledException)
        { }
    }
    /// <summary>
    /// Returns true only when it cleared a record. The record is kept only while its version parses
    /// and is newer than current.
    /// </summary>
    internal static bool ForgetInstalled(Preferences preferences, Version current)
    {
        var stored = preferences.AvailableUpdate;
        if (stored is null)
        {
            return false;
        }
        var version = UpdateManifest.ParseVersion(stored.Version);
        // A stored update without a readable version is dropped, which is the same view Available takes.
        if (version is not null && UpdateManifest.IsNewer(version, current))
        {
            return false;
        }
        preferences.AvailableUpdate = null;
        return true;
    }
    /// <summary>
    /// Checks for an update, stores the result, and installs or announces a found update.
    /// </summary>
    public async Task<UpdateCheck> CheckAsync(bool announce, CancellationToken stop = default)
    {
        var check = await _checker.CheckAsync(CurrentVersion, ThisPC.WindowsVersion, stop);
        // Failed and offline checks return early, leaving LastUpdateCheck, the launch flag and the
        // stored update untouched.
        if (check.Status is not (UpdateStatus.Available or UpdateStatus.UpToDate))
        {
            return check;
        }
        Preferences.Shared.LastUpdateCheck = DateTimeOffset.UtcNow;
        // Read before the flag is set, so only the first successful check of a launch counts as
        // first for ShouldAnnounce.
        var first = !_checkedSinceLaunch;
        _checkedSinceLaunch = true;
        if (check.Status is UpdateStatus.Available && check.Update is { } update)
        {
            var installer = update.Installer;
            // Stored as strings in the same shape Available parses back. The signature is kept as
            // Base64, and a missing installer is stored with length 0.
            Preferences.Shared.AvailableUpdate = new StoredUpdate(Format(update.Version), update.Download.AbsoluteUri, update.Notes.AbsoluteUri,
                installer?.File.AbsoluteUri, installer?.Length ?? 0, installer?.Sha256, installer is null ? null : Convert.ToBase64String(installer.Signature), update.Critical);
            if (InstallsAtOnce && installer is not null)
            {
                SelfUpdate.Shared.Install(update);
            }
            else if (announce && ShouldAnnounce(update, first))
            {
                await AnnounceAsync(update, stop);
            }
        }
        else
        {
            // A check that finds no update clears a record left by an earlier one, so a Settings window
            // opened a minute later does not put the Update button back up for a version already in place.
            Preferences.Shared.AvailableUpdate = null;
        }
        return check;
    }
    private static bool ShouldAnnounce(UpdateInfo update, bool firstCheckSinceLaunch)
    {
        var preferences = Preferences.Shared;
        var alert = preferences.CriticalUpdateAlert;
        return UpdateAnnouncement.ShouldAnnounce(Format(update.Version), update.Critical, preferences.AnnouncedUpdate,
            alert is null ? null : (alert.Version, alert.Date), firstCheckSinceLaunch, DateTimeOffset.UtcNow);
    }
    private async Task AnnounceAsync(UpdateInfo update, CancellationToken stop)
    {
        var decided = DateTimeOffset.UtcNow;
        // A person in the middle of something is not interrupted.
        while (_busy() || !UserAcceptsNotices())
        {
            await Task.Delay(TimeSpan.FromSeconds(30), stop);
        }
        var version = Format(update.Version);
        // The update may have been announced while this waited, and notices may have been switched off by now.
        bool shown;
        if (!update.Critical)
        {
            shown = Preferences.Shared.AnnouncedUpdate == version;
        }
        else
        {
            var alert = Preferences.Shared.CriticalUpdateAlert;
            // For a critical update, only an alert dated after the decision to announce counts as
            // already shown. An older alert for the same version does not stop the repeat.
            shown = alert is not null && alert.Version == version && alert.Date >= decided;
        }
        if (!shown && Preferences.Shared.CheckForUpdates
            && Available?.Version == update.Version)
        {
            Show();
        }
    }
    /// <summary>
    /// Shows a dialog for the available update and records it as announced.
    /// </summary>
    public async void Show()
    {
        if (Available is not { } update)
        {
            return;
        }
        var version = Format(update.Version);
        // Recorded before the dialog opens, so a second caller that reaches an open dialog does
        // not record again and only brings it forward.
        Preferences.Shared.AnnouncedUpdate = version;
        if (update.Critical)
        {
            Preferences.Shared.CriticalUpdateAlert = new UpdateAlert(version, DateTimeOffset.UtcNow);
        }
        if (_dialog is not null)
        {
            _dialog.BringToFront();
            return;
        }
        // Without an installer the dialog offers the download page instead.
        _dialog = update.Installer is null
            ? new(Strings.Update_Title, string.Format(Strings.Update_Text, version, AppInfo.Version), new string[] { Strings.Update_Download, Strings.Update_WhatsNew, Strings.Update_Later }, 2, 0)
            : new AlertDialog(
                update.Critical ? string.Format(Strings.Update_CriticalTitle, version) : string.Format(Strings.Update_InstallTitle, version),
                string.Format(update.Critical ? Strings.Update_CriticalText : Strings.Update_InstallText, AppInfo.Version),
                new string[] { Strings.Update_Install, Strings.Update_WhatsNew, Strings.Update_Later
        }, 2, 0);
        // Choice 0 is the first button, either install or download, and 1 is What's New. Later, or
        // closing, leaves nothing to do.
        var choice = await _dialog.Present(null);
        // Cleared once the dialog returns, so the next Show builds a fresh one.
        _dialog = null;
        if (choice == 0)
        {
            if (update.Installer is null)
            {
                ThisPC.Open(update.Download);
            }
            else
            {
                SelfUpdate.Shared.Install(update);
            }
        }
        else if (choice == 1)
        {
            ThisPC.Open(update.Notes);
        }
    }
    /// <summary>
    /// Checks now, from Settings or the tray. The answer is always shown, because somebody chose to check,
    /// and a found update gets its dialog even when automatic checking is switched off.
    /// </summary>
    public async void CheckFromMenu()
    {
        if (_menuCheck)
        {
            return;
        }
        _menuCheck = true;
        try
        {
            UpdateCheck check;
            try
            {
                // Passes false so CheckAsync does not announce. The dialog then comes from Show
                // below, even with automatic checks off.
                check = await CheckAsync(false);
            }
            catch (Exception)
            {
                // The answer is still owed when the check throws, because somebody chose to check.
                check = new UpdateCheck(UpdateStatus.Failed, null);
            }
            if (check.Status == UpdateStatus.Available)
            {
                Show();
            }
            else
            {
                var (title, text) = CheckResult(check.Status);
                await new AlertDialog(title, text, new string[] { Strings.Update_OK }, 0, 0).Present(null);
            }
        }
        finally
        {
            _menuCheck = false;
        }
    }
    internal static (string title, string text) CheckResult(UpdateStatus status) => status switch
    {
        UpdateStatus.UpToDate => (Strings.Update_UpToDateTitle, string.Format(Strings.Update_UpToDateText, AppInfo.Version)),
        UpdateStatus.Offline => (Strings.Update_CheckFailedTitle, Strings.Update_ErrorOffline),
        _ => (Strings.Update_CheckFailedTitle, Strings.Update_ErrorServer)
    };
    /// <summary>
    /// Whether Windows accepts notifications now, which it does not while a full screen game or a
    /// presentation runs. A failed query does not hold the notice back.
    /// </summary>
    private static bool UserAcceptsNotices()
    {
        try
        {
            var result = SHQueryUserNotificationState(out var state);
            return result != 0 || state == AcceptsNotifications;
        }
        catch (Exception)
        {
            return true;
        }
    }
    /// <summary>
    /// The three number form for the ordinary releases, with the fourth number kept on a rebuild so the
    /// announcement moves on when one ships.
    /// </summary>
    public static string Format(Version version) => version.Revision <= 0 ? version.ToString(3) : version.ToString(4);
    /// <summary>
    /// The update section of General settings. The check now path runs here rather than through the tray,
    /// so the result is shown where it was asked for.
    /// </summary>
    public UIElement[] SettingsSection()
    {
        var spinner = new Spinner(16) { VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        var checkNow = new Button { Content = Strings.Update_CheckNow, MinWidth = 80 };
        var updateNow = new Button { Content = Strings.Update_Now, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
        // The accent style, where the application provides it.
        if (Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
        {
            updateNow.Style = accent;
        }
        // The update button shows only while an update is known.
        void ShowUpdateButton()
        {
            updateNow.Visibility = Available is null ? Visibility.Collapsed : Visibility.Visible;
        }
        ShowUpdateButton();
        updateNow.Click += (_, _) =>
        {
            if (Available is not { } update)
            {
                return;
            }
            if (update.Installer is null)
            {
                ThisPC.Open(update.Download);
            }
            else
            {
                SelfUpdate.Shared.Install(update);
            }
        };
        var row = SettingsKit.Row(
            Available is { } found ? string.Format(Strings.Update_Available, Format(found.Version)) : "MilaVan " + AppInfo.Version,
            null, SettingsKit.Buttons(spinner, checkNow, updateNow), null);
        // Relies on the layout SettingsKit.Row builds, with the first child of the first stack
        // panel in the grid being the status text. A change there breaks this cast.
        var status = (TextBlock)((StackPanel)((Grid)row).Children[0]).Children[0];
        // Polite lets a screen reader announce the status text after a check without cutting in.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        checkNow.Click += async (_, _) =>
        {
            checkNow.IsEnabled = false;
            spinner.Visibility = Visibility.Visible;
            status.Text = Strings.Update_Checking;
            UpdateCheck check;
            try
            {
                check = await CheckAsync(false);
            }
            catch (Exception)
            {
                check = new UpdateCheck(UpdateStatus.Failed, null);
            }
            finally
            {
                spinner.Visibility = Visibility.Collapsed;
                checkNow.IsEnabled = true;
            }
            status.Text = check.Status switch
            {
                UpdateStatus.Available => string.Format(Strings.Update_Available, Format(check.Update!.Version)),
                UpdateStatus.UpToDate => string.Format(Strings.Update_UpToDate, AppInfo.Version),
                UpdateStatus.Offline => Strings.Update_ErrorOffline,
                _ => Strings.Update_ErrorServer
            };
            // Runs after CheckAsync has stored or cleared the update, so the button follows the
            // new result.
            ShowUpdateButton();
            if (check.Status == UpdateStatus.Available)
            {
                Show();
            }
        };
        return new UIElement[] { SettingsKit.Header(Strings.Update_Section), SettingsKit.Card(SettingsKit.SwitchRow(Strings.Update_CheckAutomatically, nameof(Preferences.CheckForUpdates), null), row), SettingsKit.Footer(Strings.Update_Note) };
    }
}
