using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using MilaVan.Core;
using MilaVan.Foundation;

namespace MilaVan.Settings;

/// <summary>
/// The settings window's body: the list of pages on the left, under the app's name and above the
/// coffee link and Close, and the chosen page on the right. A page is built the first time it is
/// chosen and kept; one with tools gets a strip above it holding its title and those tools.
/// </summary>
internal sealed class SettingsPanel : Grid
{
    private readonly ListBox _list = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    private readonly ColumnDefinition _side = new() { Width = new GridLength(SettingsSidebar.MinimumWidth) };
    private readonly List<TextBlock> _titles = [];
    private readonly Dictionary<string, FrameworkElement> _built = [];
    private readonly DockPanel _strip = new() { Margin = new Thickness(24, 16, 24, 12) };
    private readonly TextBlock _title = new() { FontSize = 20, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl _tools = new();
    private readonly Border _page = new();

    public SettingsPanel(IReadOnlyList<SettingsPage> pages, string closeText, CoffeeLink coffee, ImageSource logo, string appName, string version)
    {
        ColumnDefinitions.Add(_side);
        ColumnDefinitions.Add(new ColumnDefinition());

        var side = new DockPanel { Margin = new Thickness(8, 16, 8, 12) };
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 16) };
        brand.Children.Add(new Image { Source = logo, Width = 32, Height = 32, Margin = new Thickness(0, 0, 10, 0) });
        var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(new TextBlock { Text = appName, FontWeight = FontWeights.SemiBold });
        name.Children.Add(SettingsKit.Secondary(version));
        brand.Children.Add(name);
        DockPanel.SetDock(brand, Dock.Top);
        side.Children.Add(brand);
        var foot = new StackPanel { Margin = new Thickness(4, 12, 4, 0) };
        foot.Children.Add(coffee);
        var close = SettingsKit.Button(closeText, () => CloseRequested?.Invoke());
        close.HorizontalAlignment = HorizontalAlignment.Left;
        close.Margin = new Thickness(0, 8, 0, 0);
        foot.Children.Add(close);
        DockPanel.SetDock(foot, Dock.Bottom);
        side.Children.Add(foot);
        foreach (var page in pages)
            _list.Items.Add(Item(page));
        side.Children.Add(_list);
        Children.Add(side);

        var area = new DockPanel();
        DockPanel.SetDock(_tools, Dock.Right);
        _strip.Children.Add(_tools);
        _strip.Children.Add(_title);
        DockPanel.SetDock(_strip, Dock.Top);
        area.Children.Add(_strip);
        area.Children.Add(_page);
        SetColumn(area, 1);
        Children.Add(area);

        _list.SelectionChanged += (_, _) => { if (_list.SelectedItem is ListBoxItem { Tag: SettingsPage page }) Show(page); };
        // The titles are measured once they are laid out in the list's own font and size.
        Loaded += (_, _) => _side.Width = new GridLength(SettingsSidebar.Width(_titles.Select(title =>
        {
            title.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return title.DesiredSize.Width;
        })));
    }

    public event Action? CloseRequested;

    /// <summary>Raised with the id of the page just shown.</summary>
    public event Action<string>? SectionChanged;

    /// <summary>The page showing, or null before one is chosen.</summary>
    public string? SelectedId => (_list.SelectedItem as ListBoxItem)?.Tag is SettingsPage page ? page.Id : null;

    /// <summary>Shows the page of that id; an unknown id keeps the page that is showing.</summary>
    public void Select(string id)
    {
        if (_list.Items.Cast<ListBoxItem>().FirstOrDefault(item => ((SettingsPage)item.Tag).Id == id) is { } found)
            _list.SelectedItem = found;
    }

    private ListBoxItem Item(SettingsPage page)
    {
        var glyph = new TextBlock { Text = page.Glyph, Style = Ui.IconStyle, FontSize = 16, MinWidth = 20, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        if (page.GlyphFont is { } font)
            glyph.FontFamily = font;
        var title = new TextBlock { Text = page.Title, VerticalAlignment = VerticalAlignment.Center };
        _titles.Add(title);
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(glyph);
        content.Children.Add(title);
        // A page that wants attention shows a dot, its reason in the tip.
        if (page.Attention is { } attention)
        {
            var dot = new TextBlock { Text = "\u25CF", FontSize = 8, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = attention };
            dot.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCautionBrush");
            content.Children.Add(dot);
        }
        var item = new ListBoxItem { Content = content, Tag = page };
        item.SetResourceReference(StyleProperty, "NavItem");
        AutomationProperties.SetName(item, page.Title);
        return item;
    }

    private void Show(SettingsPage page)
    {
        if (!_built.TryGetValue(page.Id, out var content))
            _built[page.Id] = content = page.FillsPage
                ? new Border { Child = page.Build(), Margin = new Thickness(24, 0, 24, 24) }
                : Ui.Scrolling(page.Build());
        _page.Child = content;
        // Asked after the build, since a page's tools are made with it.
        var tools = page.Tools?.Invoke();
        _tools.Content = tools;
        _title.Text = page.Title;
        _strip.Visibility = tools is null ? Visibility.Collapsed : Visibility.Visible;
        SectionChanged?.Invoke(page.Id);
    }
}
