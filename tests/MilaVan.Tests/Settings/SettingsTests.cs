/*
 * Tests small helpers of the settings page: the sidebar's width, website links in the reader's
 * language, and how the version number is shown.
 */
using System.Globalization;
using MilaVan.Core;

namespace MilaVan.Tests.Settings;

public sealed class SettingsTests
{
    [Fact]
    public void TheSettingsListFitsItsLongestTitleButNeverNarrowsBelowTheMinimum()
    {
        // No titles, or only short ones, give the minimum width; a long enough title widens the
        // list past it.
        Assert.Equal(SettingsSidebar.MinimumWidth, SettingsSidebar.Width([]));
        Assert.Equal(SettingsSidebar.MinimumWidth, SettingsSidebar.Width([90]));
        Assert.Equal(205, SettingsSidebar.Width([50, 120.2]));
    }

    /// <summary>
    /// A regional culture falls back to its language's page, Traditional Chinese keeps its script,
    /// and English gets no language segment.
    /// </summary>
    [Theory]
    [InlineData("de-CH", "https://product-site.example/de/#coffee")]
    [InlineData("zh-Hant-TW", "https://product-site.example/zh-hant/#coffee")]
    [InlineData("en-US", "https://product-site.example/#coffee")]
    public void TheCoffeeLinkOpensTheSiteInTheNearestLanguageItHas(string culture, string url) =>
        Assert.Equal(url, Website.CoffeeUrl(new CultureInfo(culture)));

    [Fact]
    public void TheHelpOpensInTheReadersLanguage() =>
        Assert.Equal("https://product-site.example/de/snippets/help", Website.Url(Website.Page.Help, new CultureInfo("de-AT")));

    /// <summary>
    /// Zero build and revision parts are dropped down to major.minor, a set build is shown, and a
    /// set revision appears in parentheses.
    /// </summary>
    [Theory]
    [InlineData("1.2.0.0", "1.2")]
    [InlineData("2.0.5", "2.0.5")]
    [InlineData("1.2.3.4", "1.2.3 (4)")]
    public void TheVersionShowsItsBuildAndRevisionOnlyWhenSet(string version, string shown) =>
        Assert.Equal(shown, VersionText.Format(Version.Parse(version)));
}
