using System.Globalization;

namespace MilaVan.Core;

/** The web pages the app sends the reader to - Help and the version history open in the browser */
public static class Website
{
    public const string Home = "https://product-site.example";

    /** The pages the app links to */
    public enum Page { Home, Help, WhatsNew, Privacy, Download, Support }
    public const string Product = "snippets";

    /** The site folder for a language, or null - English has no folder */
    public static string? Folder(string language)
    {
        // Example: "pt_BR" becomes "pt-br", which has a folder; a null language gives no folder.
        var key = (language ?? "").Replace('_', '-').ToLowerInvariant();
        return Folders.Contains(key) ? key : null;
    }

    /** Walks up the culture's parents until one has a folder */
    public static string? Folder(CultureInfo culture)
    {
        // Example: culture zh-Hant-TW has no folder, its parent zh-Hant has one; the invariant
        // culture, with an empty name, ends the walk.
        for (var current = culture; !string.IsNullOrEmpty(current.Name); current = current.Parent)
            if (Folder(current.Name) is { } folder) return folder;
        return null;
    }

    public static string Url(Page page, CultureInfo culture) => Url(page, Folder(culture));

    /** The coffee section of the home page, in the reader's language */
    public static string CoffeeUrl(CultureInfo culture) => Folder(culture) is { } folder ? $"{Home}/{folder}/#coffee" : $"{Home}/#coffee";

    public static string Url(Page page, string? folder)
    {
        var path = page switch
        {
            Page.Home => Product,
            Page.Help => $"{Product}/help",
            Page.WhatsNew => $"{Product}/whats-new",
            Page.Privacy => $"{Product}/privacy",
            Page.Download => $"{Product}/download",
            _ => "support"
        };
        return folder is null ? $"{Home}/{path}" : $"{Home}/{folder}/{path}";
    }

    /** The languages the site serves in a folder of their own */
    private static readonly HashSet<string> Folders = ["de", "fr", "es", "it", "ja", "ko", "pt-br", "zh-hans", "zh-hant"];
}
