using System.Diagnostics;
using System.Globalization;
using MilaVan.Core;

namespace MilaVan.Foundation;

/// <summary>Opens addresses in the user's browser or mail program.</summary>
public static class Browser
{
    /// <summary>A page of the web site, in the language the app speaks.</summary>
    public static void Open(Website.Page page) => Open(Website.Url(page, CultureInfo.CurrentUICulture));

    public static void Open(string address) =>
        Process.Start(new ProcessStartInfo(address) { UseShellExecute = true })?.Dispose();
}
