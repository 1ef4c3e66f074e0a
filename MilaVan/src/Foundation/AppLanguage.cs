using System.Globalization;

namespace MilaVan.Foundation;

/// <summary>The language the app speaks: the one chosen in the settings, or Windows' own.</summary>
public static class AppLanguage
{
    /// <summary>The languages the web site and its idea and review pages serve, each named in
    /// itself.</summary>
    public static IReadOnlyList<(string Code, string Name)> Languages { get; } =
    [
        ("en", "English"), ("de", "Deutsch"), ("fr", "Français"), ("es", "Español"),
        ("it", "Italiano"), ("pt-BR", "Português (Brasil)"), ("ja", "日本語"), ("ko", "한국어"),
        ("zh-Hans", "简体中文"), ("zh-Hant", "繁體中文"),
    ];

    /// <summary>Sets the UI culture from <see cref="Preferences.Language"/>, before any window is
    /// built. No choice, or a code not among <see cref="Languages"/>, leaves Windows' language.</summary>
    public static void Apply()
    {
        var chosen = Preferences.Shared.Language;
        if (Languages.FirstOrDefault(l => string.Equals(l.Code, chosen, StringComparison.OrdinalIgnoreCase))
            .Code is not { } code)
            return;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture =
            CultureInfo.GetCultureInfo(code);
    }

    /// <summary>The code of the language showing now, found through the UI culture's parents
    /// (zh-TW is zh-Hant); English when none of <see cref="Languages"/> is.</summary>
    public static string Code
    {
        get
        {
            for (var culture = CultureInfo.CurrentUICulture; culture.Name.Length > 0; culture = culture.Parent)
                foreach (var (code, _) in Languages)
                    if (string.Equals(code, culture.Name, StringComparison.OrdinalIgnoreCase))
                        return code;
            return "en";
        }
    }
}
