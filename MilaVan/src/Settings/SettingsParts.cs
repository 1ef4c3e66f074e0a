using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using MilaVan.Foundation;

namespace MilaVan.Settings;

internal static class SettingsParts
{
    /// <summary>
    /// A row that opens something: a page on the web when <paramref name="external"/> (marked with
    /// the open-outside glyph), else a place in the app (marked with a chevron). Laid out as
    /// <see cref="LinkRowStyle.RowIsLink"/> when <paramref name="rowIsLink"/>, the whole row
    /// answering the click; otherwise as <see cref="LinkRowStyle.LabelAndLink"/>, the label beside a
    /// link that alone answers it.
    /// </summary>
    public static FrameworkElement LinkLine(string text, Action open, string? note, bool external, string? glyph, bool rowIsLink)
    {
        var mark = new TextBlock { Text = external ? "\uE8A7" : "\uE76C", Style = Ui.IconStyle, FontSize = 12 };
        var link = new Button();
        AutomationProperties.SetName(link, text);
        link.Click += (_, _) => open();
        if (!rowIsLink)
        {
            link.SetResourceReference(FrameworkElement.StyleProperty, "GlyphButton");
            link.Content = mark;
            link.ToolTip = text;
            link.Width = link.Height = 32;
            return SettingsKit.Row(text, note, link, glyph);
        }
        link.Content = SettingsKit.Row(text, note, mark, glyph);
        link.Background = Brushes.Transparent;
        link.BorderThickness = new Thickness(0);
        link.Padding = new Thickness(0);
        link.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        return link;
    }
}
