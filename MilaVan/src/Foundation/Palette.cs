using Microsoft.Win32;

namespace MilaVan.Foundation;

/// <summary>The colours Windows shows apps in.</summary>
public static class Palette
{
    /// <summary>Whether apps are set to the dark mode.</summary>
    public static bool Dark => Registry.GetValue(
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
        "AppsUseLightTheme", 1) is 0;
}
