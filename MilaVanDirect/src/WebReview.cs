using System;
using System.Linq;

namespace MilaVan.Direct;

/// <summary>
/// The address of the page where the user writes and submits a review.
/// </summary>
public static class WebReview
{
    public const string Page = "snippets";

    static readonly string[] Languages = { "en", "de", "fr", "es", "it", "pt-BR", "ja", "ko", "zh-Hans", "zh-Hant" };

    /// <param name="install">The user's identifier, carried in the address as a fragment,
    /// which no request carries.</param>
    public static Uri Address(string page, string language, string install)
    {
        // Any language the site does not know is English.
        string? known = Languages.FirstOrDefault(l => string.Equals(l, language, StringComparison.OrdinalIgnoreCase));
        // Unknown or English languages get no folder; "pt-BR" becomes "pt-br/".
        string folder = known is null or "en" ? "" : known.ToLowerInvariant() + "/";
        // The install identifier is put in unescaped.
        return new Uri($"https://belsarel.com/{folder}{page}/review#install={install}");
    }
}
