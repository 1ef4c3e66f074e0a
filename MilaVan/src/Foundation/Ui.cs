using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MilaVan.Foundation;

/// <summary>Small pieces many windows build with.</summary>
public static class Ui
{
    /// <summary>Text drawn as an icon glyph, from Windows' icon font.</summary>
    public static Style IconStyle { get; } = new(typeof(TextBlock))
    {
        Setters = { new Setter(TextBlock.FontFamilyProperty, new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")) },
    };

    /// <summary>The content, scrolling up and down when it is taller than its room.</summary>
    public static ScrollViewer Scrolling(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };
}
