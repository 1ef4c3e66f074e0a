using MilaVan.Foundation;
using MilaVan.Resources;
using Forms = System.Windows.Forms;

namespace MilaVan.Shell;

/// <summary>
/// The icon in the notification area. Its menu reaches each job of the program, and it shows the
/// balloons the program raises.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    readonly Forms.NotifyIcon _icon;

    public TrayIcon()
    {
        using var art = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/src/Resources/MilaVan.ico")).Stream;
        var menu = new Forms.ContextMenuStrip();
        // Built anew at each opening, so pause, resume and the update item show the state of now.
        menu.Opening += (_, _) => Fill(menu.Items);
        Fill(menu.Items);
        _icon = new Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(art), Text = "MilaVan", ContextMenuStrip = menu, Visible = true
        };
        _icon.DoubleClick += (_, _) => Library.LibraryView.ShowSingle();
    }

    static void Fill(Forms.ToolStripItemCollection items)
    {
        var preferences = Preferences.Shared;
        foreach (var old in items.OfType<Forms.ToolStripItem>().ToArray()) old.Dispose();
        items.Clear();
        items.Add(Item(Strings.Tray_Search, () => App.ShowSearch(true)));
        if (preferences.ClipboardHistoryEnabled)
        {
            items.Add(Item(Strings.Clipboard_MenuItem, () => App.ShowClipboardHistory(true)));
            items.Add(preferences.ClipboardHistoryPaused
                ? Item(Strings.Clipboard_Resume, () => preferences.ClipboardHistoryPaused = false)
                : Item(Strings.Clipboard_Pause, () => preferences.ClipboardHistoryPaused = true));
        }
        items.Add(Item(Strings.Tray_OpenLibrary, () => Library.LibraryView.ShowSingle()));
        items.Add(Item(Strings.Tray_Settings, () => Settings.SettingsWindow.ShowSingle()));
        items.Add(new Forms.ToolStripSeparator());
        if (preferences.IsPaused)
        {
            items.Add(new Forms.ToolStripMenuItem(Strings.Tray_Paused) { Enabled = false });
            items.Add(Item(Strings.Tray_ResumeExpansion, () => preferences.PausedUntil = null));
        }
        else
        {
            var pause = new Forms.ToolStripMenuItem(Strings.Tray_PauseExpansion);
            pause.DropDownItems.Add(Item(Strings.Tray_PauseHour,
                () => preferences.PausedUntil = DateTimeOffset.UtcNow.AddHours(1)));
            // MaxValue is the open-ended pause, which no timer ends.
            pause.DropDownItems.Add(Item(Strings.Tray_PauseUntilResumed,
                () => preferences.PausedUntil = DateTimeOffset.MaxValue));
            items.Add(pause);
        }
        items.Add(new Forms.ToolStripSeparator());
        var updates = Direct.DirectApp.Updates;
        items.Add(updates?.Available is not null
            ? Item(Strings.Tray_UpdateAvailable, updates.Show)
            : Item(Strings.Tray_CheckForUpdates, () => updates?.CheckFromMenu()));
        items.Add(Item(Strings.Tray_About, () => Settings.SettingsWindow.ShowSingle(Settings.SettingsSection.About)));
        items.Add(Item(Strings.Tray_Quit, App.Quit));
    }

    static Forms.ToolStripMenuItem Item(string title, Action action) => new(title, null, (_, _) => action());

    public void ShowBalloon(string title, string text) =>
        _icon.ShowBalloonTip(5000, title, text, Forms.ToolTipIcon.None);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
