/*
 * Builds the Sync section of settings as a header, a card of three rows and a footer, wiring a
 * toggle, a folder chooser and a Sync now button to a SettingsSyncEngine, with Preferences.Shared
 * holding the toggle and folder. A local Show function redraws every control from preferences and
 * engine status. Each handler changes state first and then calls Show. Engine StatusChanged events
 * queue Show on the window's dispatcher until the window closes. Start asks which side to keep
 * when the chosen folder already holds settings, and Follow forwards changes of synced preference
 * properties to the engine.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MilaVan.Core;
using MilaVan.Foundation;
using AppStrings = MilaVan.Resources.Strings;

namespace MilaVan.Settings;

/// <summary>
/// The Sync section of settings: the toggle, which folder the settings live
/// in, and a status line. The engine does the work; this draws its state and
/// asks it to act.
/// </summary>
internal static class SettingsSyncSection
{
    /// <summary>Replaces the folder dialog in tests, which cannot drive a
    /// common dialog. Returns the chosen folder, or null for "cancelled".</summary>
    [ThreadStatic] internal static Func<string?>? PickFolder;

    /// <summary>
    /// Returns the elements in display order. The StatusChanged handler added here is removed only
    /// when owner closes, so each call adds one handler that lives as long as that window.
    /// </summary>
    public static UIElement[] Build(Window owner, SettingsSyncEngine engine)
    {
        var preferences = Preferences.Shared;
        var toggle = new CheckBox { IsChecked = preferences.SettingsSyncEnabled };
        toggle.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        // The folder text starts empty and is filled by Show; ellipsis trimming with no wrap keeps
        // a long path on one line, and the tooltip carries the full path.
        var folder = SettingsKit.Secondary("", 0, 2);
        folder.TextTrimming = TextTrimming.CharacterEllipsis;
        folder.TextWrapping = TextWrapping.NoWrap;
        var syncNow = SettingsKit.Button(AppStrings.SettingsSync_SyncNow, engine.SyncNow);
        var status = SettingsKit.Secondary("", 0, 2);

        // Show reads everything from preferences and the engine, so any handler can call it
        // without saying what changed; Sync now is enabled only while syncing is on, and a
        // CannotRead status switches the status line to the critical brush.
        void Show()
        {
            toggle.IsChecked = preferences.SettingsSyncEnabled;
            // With no folder stored, the text falls back to the NoFolder string and the tooltip is
            // set to null.
            folder.Text = preferences.SettingsSyncFolder ?? AppStrings.SettingsSync_NoFolder;
            folder.ToolTip = preferences.SettingsSyncFolder;
            syncNow.IsEnabled = preferences.SettingsSyncEnabled;
            status.Text = StatusText(engine.Status, preferences.SettingsSyncLastSynced);
            if (engine.Status == SettingsSyncStatus.CannotRead)
                status.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
            else
                status.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        }

        toggle.Click += (_, _) =>
        {
            if (toggle.IsChecked == true)
            {
                // The stored folder is reused only if it still exists on disk; otherwise the user
                // is asked, and cancelling the picker or declining in Start unchecks the toggle
                // again.
                var folderIfKnown = preferences.SettingsSyncFolder is { } f && Directory.Exists(f) ? f : Pick(owner);
                if (folderIfKnown is null || !Start(owner, engine, folderIfKnown))
                    toggle.IsChecked = false;
            }
            else
                engine.Disable(); // keeping what is in the folder is decided at enable time
            // Show runs on both branches, so the toggle ends up matching
            // preferences.SettingsSyncEnabled whatever the handlers above did.
            Show();
        };

        var changeFolder = SettingsKit.Button(AppStrings.SettingsSync_Choose, () =>
        {
            if (Pick(owner) is { } chosen)
            {
                // While syncing is on, a new folder goes through Start, which may ask which side
                // to keep; while off, the folder is only recorded and gets used when the toggle is
                // next turned on. A cancelled picker changes nothing and skips Show.
                if (preferences.SettingsSyncEnabled)
                    Start(owner, engine, chosen);
                else
                    preferences.SettingsSyncFolder = chosen;
                Show();
            }
        });

        // The first child of a SettingsKit.Row is cast to a StackPanel of text; the folder path is
        // appended under its label, while the status row's panel is cleared so only the status
        // line shows beside Sync now.
        var folderRow = SettingsKit.Row(AppStrings.SettingsSync_Folder, null, changeFolder);
        ((StackPanel)folderRow.Children[0]).Children.Add(folder);
        var statusRow = SettingsKit.Row("", null, syncNow);
        ((StackPanel)statusRow.Children[0]).Children.Clear();
        ((StackPanel)statusRow.Children[0]).Children.Add(status);

        // BeginInvoke queues Show on the window's dispatcher, so the handler works whichever
        // thread raises StatusChanged and never redraws in the middle of another dispatcher
        // operation.
        var changed = new Action(() => owner.Dispatcher.BeginInvoke(Show));
        engine.StatusChanged += changed;
        owner.Closed += (_, _) => engine.StatusChanged -= changed;
        Show();

        return
        [
            SettingsKit.Header(AppStrings.SettingsSync_Section),
            SettingsKit.Card(
                SettingsKit.Row(AppStrings.SettingsSync_Keep, null, toggle),
                folderRow,
                statusRow),
            SettingsKit.Footer(AppStrings.SettingsSync_Note),
        ];
    }

    /// <summary>
    /// Only WaitingForFolder, CannotRead and Synced with a timestamp produce text; any other
    /// status, or Synced with null lastSynced, gives an empty line. The time is converted to local
    /// before comparing with DateTime.Today: a sync at 09:30 local today shows only the time, while
    /// one yesterday shows date and time.
    /// </summary>
    internal static string StatusText(SettingsSyncStatus status, DateTimeOffset? lastSynced) => status switch
    {
        SettingsSyncStatus.WaitingForFolder => AppStrings.SettingsSync_Waiting,
        SettingsSyncStatus.CannotRead => AppStrings.SettingsSync_CannotRead,
        SettingsSyncStatus.Synced when lastSynced is { } at =>
            at.ToLocalTime().Date == DateTime.Today
                ? string.Format(AppStrings.SettingsSync_LastSyncedToday,
                    at.ToLocalTime().ToString("t", CultureInfo.CurrentCulture))
                : string.Format(AppStrings.SettingsSync_LastSyncedOn,
                    at.ToLocalTime().ToString("d", CultureInfo.CurrentCulture),
                    at.ToLocalTime().ToString("t", CultureInfo.CurrentCulture)),
        _ => "",
    };

    /// <summary>
    /// The PickFolder hook takes precedence and is per thread because it is ThreadStatic; otherwise
    /// the dialog opens at the current folder when it still exists, and a cancel returns null.
    /// </summary>
    private static string? Pick(Window owner)
    {
        if (PickFolder is not null)
            return PickFolder();
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = AppStrings.SettingsSync_ChooseFolderTitle };
        if (Preferences.Shared.SettingsSyncFolder is { } current && Directory.Exists(current))
            dialog.InitialDirectory = current;
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }

    /// <summary>Starts syncing with <paramref name="folder"/>: when it already
    /// holds settings the user chooses which side is kept. False when they
    /// decline to enable at all.</summary>
    internal static bool Start(Window owner, SettingsSyncEngine engine, string folder)
    {
        // When the folder holds no settings there is nothing to choose between, and Enable is
        // called with true.
        var useFolder = true;
        if (engine.FolderHasSettings(folder))
        {
            var choice = MessageDialog.Ask(owner,
                string.Format(AppStrings.SettingsSync_AskTitle, "MilaVan"),
                AppStrings.SettingsSync_Note,
                MessageBoxImage.Question,
                MessageBoxResult.Yes,
                [
                    (AppStrings.SettingsSync_UseFolder, MessageBoxResult.Yes),
                    (AppStrings.SettingsSync_UseThis, MessageBoxResult.OK),
                ]);
            // Yes keeps the folder's settings and OK keeps this computer's; any other result, such
            // as closing the dialog, returns false before Enable, so nothing changes.
            if (choice is not (MessageBoxResult.OK or MessageBoxResult.Yes))
                return false;
            useFolder = choice == MessageBoxResult.Yes;
        }

        engine.Enable(folder, useFolder);
        return true;
    }

    /// <summary>Hand a settings change to sync when it happens, from wherever
    /// it happened. The engine ignores the ones it writes itself.</summary>
    public static void Follow(Preferences preferences, SettingsSyncEngine engine)
    {
        // The handler is never removed, so calling Follow twice on the same pair sends
        // LocalChanged twice per change. Only names in SyncedPreferences.Properties count, so
        // writes to the sync connection settings themselves do not publish.
        preferences.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is { } name && SyncedPreferences.Properties.Contains(name))
                engine.LocalChanged();
        };
    }
}
