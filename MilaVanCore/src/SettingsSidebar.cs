namespace MilaVan.Core;

/// <summary>
/// The width of BelsaRel's settings list — one calculation for all three systems.
/// </summary>
public static class SettingsSidebar
{
    /// <summary>The width a list is never allowed to go below.</summary>
    public const double MinimumWidth = 180;

    /// <summary>
    /// The width that exactly fits the longest row, so the list is as wide as the icons with the
    /// titles under them and not a pixel more, for any language and any size of text.
    /// </summary>
    public static double Width(IEnumerable<double> titleWidths) =>
        Math.Max(MinimumWidth, Math.Ceiling(76 + titleWidths.DefaultIfEmpty().Max() + 8));
}
