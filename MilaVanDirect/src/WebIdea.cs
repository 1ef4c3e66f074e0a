using System;
using System.Linq;

namespace MilaVan.Direct;

/// <summary>
/// The address of the page where the user writes and sends an idea.
/// </summary>
public static class WebIdea
{
    public const string App = "snippets";

    static readonly string[] Languages = { "en", "de", "fr", "es", "it", "pt-BR", "ja", "ko", "zh-Hans", "zh-Hant" };

    /// <param name="install">The user's identifier, carried in the address as a fragment,
    /// which no request carries.</param>
    public static Uri Address(string app, string language, string install)
    {
        // Any language the site does not know is English.
        string? known = Languages.FirstOrDefault(l => string.Equals(l, language, StringComparison.OrdinalIgnoreCase));
        // Unknown or English languages get no folder; "zh-Hant" becomes "zh-hant/".
        string folder = known is null or "en" ? "" : known.ToLowerInvariant() + "/";
        // Only the app name is escaped; the install identifier after the hash is put in as it is.
        return new Uri($"https://belsarel.com/{folder}ideas/new?app={Uri.EscapeDataString(app)}#install={install}");
    }
}
