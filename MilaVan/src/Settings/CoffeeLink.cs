using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using MilaVan.Core;
using MilaVan.Foundation;
using MilaVan.Resources;

namespace MilaVan.Settings;

/// <summary>The way to buy the maker a coffee, at the foot of the settings list: the coffee
/// section of the web site, in the language the app speaks.</summary>
internal sealed class CoffeeLink : Button
{
    public CoffeeLink()
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = "\uEC32", Style = Ui.IconStyle, FontSize = 14, Margin = new Thickness(0, 1, 8, 0) });
        content.Children.Add(new TextBlock { Text = Strings.Settings_BuyCoffee });
        Content = content;
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetName(this, Strings.Settings_BuyCoffee);
        Click += (_, _) => Browser.Open(Website.CoffeeUrl(CultureInfo.CurrentUICulture));
    }
}
