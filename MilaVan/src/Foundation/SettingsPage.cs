namespace MilaVan.Foundation;

using System.Windows;
using System.Windows.Media;

/// <summary>One entry in the settings sidebar.</summary>
public sealed record SettingsPage(
    string Id,
    string Title,
    string Glyph,
    /// <summary>Builds the page's content.</summary>
    Func<FrameworkElement> Build,
    /// <summary>Whether the page fills the pane it is handed.</summary>
    bool FillsPage = false,
    /// <summary>Page-owned controls that belong in the global command strip.</summary>
    Func<FrameworkElement>? Tools = null,
    /// <summary>The font the glyph is drawn in, when not the default.</summary>
    FontFamily? GlyphFont = null,
    string? Attention = null);
