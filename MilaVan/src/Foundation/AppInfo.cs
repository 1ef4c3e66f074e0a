namespace MilaVan.Foundation;

/// <summary>Where the app keeps its files, and which version it is.</summary>
public static class AppInfo
{
    /// <summary>The settings, the log and, until another folder is chosen, the snippets;
    /// it roams with the user's profile.</summary>
    public static string SettingsFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilaVan");

    /// <summary>What stays on this computer, such as the clipboard history.</summary>
    public static string LocalDataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MilaVan");

    /// <summary>The version as it is shown, major.minor.build.</summary>
    public static string Version { get; } =
        (typeof(AppInfo).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);
}
