using MilaVan.Foundation;

namespace MilaVan.Direct;

/// <summary>What the update check and the count tell the site about this computer, and the way out to
/// the browser.</summary>
internal static class ThisPC
{
    /// <summary>The version of Windows, such as 10.0.22631.0.</summary>
    public static string WindowsVersion => Environment.OSVersion.Version.ToString();

    /// <summary>Opens the page in the default browser; the escaped form keeps an install fragment intact.</summary>
    public static void Open(Uri page) => Browser.Open(page.AbsoluteUri);
}
