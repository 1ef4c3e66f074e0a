using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using MilaVan.Foundation;
using MilaVan.Resources;

namespace MilaVan.Settings;

/// <summary>Chooses a program in which abbreviations are not expanded, and adds it to the
/// excluded ones; the engine then matches the foreground window's program by its file name.</summary>
internal static class ExcludedAppPicker
{
    public static void Pick(Window owner)
    {
        var dialog = new OpenFileDialog
        {
            Title = Strings.Settings_AddAppTitle,
            Filter = $"{Strings.Settings_Programs}|*.exe",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        };
        // Cancel adds nothing.
        if (dialog.ShowDialog(owner) is not true) return;
        var file = Path.GetFileName(dialog.FileName);
        var preferences = Preferences.Shared;
        // A program already excluded is not added twice; file names compare as Windows does.
        if (preferences.ExcludedApps.Any(a => a.File.Equals(file, StringComparison.OrdinalIgnoreCase))) return;
        // The name in the list is the program's own description, or else its file name.
        var description = FileVersionInfo.GetVersionInfo(dialog.FileName).FileDescription;
        var name = string.IsNullOrWhiteSpace(description) ? Path.GetFileNameWithoutExtension(file) : description.Trim();
        preferences.ExcludedApps = [.. preferences.ExcludedApps, new ExcludedApp(file, name)];
    }
}
