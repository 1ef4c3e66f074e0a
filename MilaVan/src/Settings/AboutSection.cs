using System.Windows;
using System.Windows.Controls;
using MilaVan.Core;
using MilaVan.Foundation;
using MilaVan.Resources;

namespace MilaVan.Settings;

/// <summary>The About page: the app and its version, what it does, and where to read more.</summary>
internal static class AboutSection
{
    public static FrameworkElement Page()
    {
        var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(new TextBlock { Text = "MilaVan", FontSize = 20, FontWeight = FontWeights.SemiBold });
        name.Children.Add(new TextBlock { Text = Strings.About_Tagline });
        name.Children.Add(SettingsKit.Secondary(string.Format(Strings.About_Version,
            VersionText.Format(typeof(AboutSection).Assembly.GetName().Version ?? new Version(1, 0)))
            + " · " + Strings.About_MadeInSwitzerland, 4));
        var app = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16) };
        app.Children.Add(AppIcons.LogoImage(64));
        app.Children.Add(new Border { Width = 16 });
        app.Children.Add(name);

        return SettingsKit.Page(SettingsWindow.SectionTitle(SettingsSection.About),
            SettingsKit.Card(app),
            SettingsKit.Spacer(),
            SettingsKit.Card(
                SettingsKit.Row(Strings.About_FeatureExpand, null, null, "\uE765"),
                SettingsKit.Row(Strings.About_FeatureSearch, null, null, "\uE721"),
                SettingsKit.Row(Strings.About_FeaturePlaceholders, null, null, "\uE787"),
                SettingsKit.Row(Strings.About_FeatureSync, null, null, "\uE895"),
                SettingsKit.Row(Strings.About_FeaturePrivacy, null, null, "\uE72E")),
            SettingsKit.Header(Strings.Settings_Links),
            SettingsKit.Card(
                SettingsParts.LinkLine(Strings.About_Help, () => Browser.Open(Website.Page.Help), null, true, "\uE897", true),
                SettingsParts.LinkLine(Strings.About_WhatsNew, () => Browser.Open(Website.Page.WhatsNew), null, true, "\uE789", true),
                SettingsParts.LinkLine(Strings.About_WelcomeGuide, WelcomeWindow.ShowSingle, null, false, "\uE8BC", true),
                SettingsParts.LinkLine(Strings.Help_Website, () => Browser.Open(Website.Page.Home), null, true, "\uE774", true),
                SettingsParts.LinkLine(Strings.Settings_Support, () => Browser.Open(Website.Page.Support), null, true, "\uE8F2", true)),
            SettingsKit.Header(Strings.About_Privacy),
            SettingsKit.Card(SettingsParts.LinkLine(Strings.Settings_PrivacyPolicy, () => Browser.Open(Website.Page.Privacy),
                Strings.Settings_PrivacyHeadline, true, "\uE8D7", false)));
    }
}
