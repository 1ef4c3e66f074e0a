using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using MilaVan.Foundation;

namespace MilaVan.Settings;

/// <summary>
/// The pieces every settings page is built from: a titled page, section headers, cards of rows,
/// footers, buttons, and switches and choices bound to Preferences by property name (the window's
/// DataContext is Preferences.Shared).
/// </summary>
internal static class SettingsKit
{
    /// <summary>The page's title above its content; the panel scrolls it.</summary>
    public static FrameworkElement Page(string title, params UIElement[] content)
    {
        var page = new StackPanel { MaxWidth = 900, Margin = new Thickness(32, 24, 32, 32) };
        page.Children.Add(new TextBlock { Text = title, FontSize = 28, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 16) });
        foreach (var element in content)
            page.Children.Add(element);
        return page;
    }

    public static TextBlock Header(string text) =>
        new() { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 24, 0, 8) };

    /// <summary>A note under a card.</summary>
    public static TextBlock Footer(string text) => Secondary(text, 6);

    /// <summary>Quieter text, <paramref name="top"/> and <paramref name="bottom"/> units from what is above and below it.</summary>
    public static TextBlock Secondary(string text, double top = 0, double bottom = 0)
    {
        var block = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, bottom) };
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return block;
    }

    /// <summary>Rows on one rounded card.</summary>
    public static Border Card(params UIElement[] rows)
    {
        var stack = new StackPanel();
        foreach (var row in rows)
            stack.Children.Add(row);
        var card = new Border { Child = stack, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(0, 4, 0, 4) };
        card.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return card;
    }

    /// <summary>
    /// A setting: its title with the note under it, the control on the right, the glyph on the left.
    /// Callers reach the texts as Children[0], a StackPanel whose Children[0] is the title.
    /// </summary>
    public static Grid Row(string title, string? note, UIElement? control, string? glyph = null)
    {
        var row = new Grid { MinHeight = 48, Margin = new Thickness(16, 6, 16, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
        if (note is not null)
            texts.Children.Add(Secondary(note, 2));
        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);
        if (control is not null)
        {
            if (control is FrameworkElement element)
            {
                element.VerticalAlignment = VerticalAlignment.Center;
                element.Margin = new Thickness(16, 0, 0, 0);
            }
            Grid.SetColumn(control, 2);
            row.Children.Add(control);
        }
        if (glyph is not null)
            row.Children.Add(new TextBlock { Text = glyph, Style = Ui.IconStyle, FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) });
        return row;
    }

    /// <summary>An on/off switch bound two-way to the Preferences property named <paramref name="property"/>.</summary>
    public static Grid SwitchRow(string title, string property, string? note = null)
    {
        var toggle = new CheckBox();
        toggle.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding(property) { Mode = BindingMode.TwoWay });
        AutomationProperties.SetName(toggle, title);
        return Row(title, note, toggle);
    }

    public static Button Button(string text, Action click)
    {
        var button = new Button { Content = text, MinWidth = 80 };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Side by side, a little apart.</summary>
    public static StackPanel Buttons(params UIElement[] items)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var item in items)
        {
            if (panel.Children.Count > 0 && item is FrameworkElement element)
                element.Margin = new Thickness(8, 0, 0, 0);
            panel.Children.Add(item);
        }
        return panel;
    }

    public static FrameworkElement Spacer() => new Border { Height = 16 };

    public static FrameworkElement RightAligned(UIElement element) =>
        new Border { Child = element, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };

    /// <summary>A drop-down of titled values, its selection bound two-way to the Preferences property named <paramref name="property"/>.</summary>
    public static ComboBox Choice<T>(string property, IEnumerable<(string Title, T Value)> choices, double width = 0)
    {
        var combo = new ComboBox { MinWidth = width, SelectedValuePath = "Tag" };
        foreach (var (title, value) in choices)
            combo.Items.Add(new ComboBoxItem { Content = title, Tag = value });
        // Bound after the items are added, so the stored value finds its item.
        combo.SetBinding(Selector.SelectedValueProperty, new Binding(property) { Mode = BindingMode.TwoWay });
        return combo;
    }
}
