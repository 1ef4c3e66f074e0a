using System.Security;
using Microsoft.Win32;

namespace MilaVan.Settings;

/// <summary>
/// Starting with Windows, for this user: the app's entry under the current user's Run key. It
/// starts with --background, so signing in does not put the welcome window on screen.
/// </summary>
internal static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "MilaVan";

    public static bool IsEnabled
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(Name) is string;
        }
    }

    /// <summary>A refusal leaves the entry as it was; callers read <see cref="IsEnabled"/> back.</summary>
    public static void Set(bool enabled)
    {
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            if (!enabled)
                run.DeleteValue(Name, false);
            else if (Environment.ProcessPath is { } path)
                run.SetValue(Name, $"\"{path}\" --background");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException) { }
    }
}
