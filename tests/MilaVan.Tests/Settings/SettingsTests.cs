using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using MilaVan.Core;

namespace MilaVan.Tests.Settings;

public sealed class SettingsTests : IDisposable
{
    const string App = "snippets";
    static readonly DateTimeOffset Noon = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    sealed class Synced : ISyncedSettings
    {
        public string Theme = "dark";
        public (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> Own) Export() =>
            (new Dictionary<string, JsonNode?> { ["theme"] = Theme }, new Dictionary<string, JsonNode?>());
        public void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system) =>
            Theme = shared["theme"].GetString()!;
    }

    sealed class State : ISettingsSyncState
    {
        public bool Enabled { get; set; }
        public string? Folder { get; set; }
        public string? SyncId { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public DateTimeOffset? LastSynced { get; set; }
    }

    readonly string _folder = Path.Combine(Path.GetTempPath(), "milavan-settings-" + Guid.NewGuid().ToString("N"));

    public SettingsTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    SettingsFile Saved() => SettingsFile.Parse(File.ReadAllText(SettingsFile.PathFor(_folder, App)), App)!;

    [Fact]
    public void SyncNowTakesANewerFileInElseWritesThisComputersSettings()
    {
        var settings = new Synced();
        var state = new State { Folder = _folder, LastModified = Noon };
        using var engine = new SettingsSyncEngine(App, "1.0.0", settings, state, new Clock(Noon));

        engine.SyncNow();
        Assert.False(File.Exists(SettingsFile.PathFor(_folder, App)));

        state.Enabled = true;
        var later = Noon.AddMinutes(1);
        Directory.CreateDirectory(Path.Combine(_folder, SettingsFile.Folder));
        File.WriteAllText(SettingsFile.PathFor(_folder, App), SettingsFile.Write(null, App, "1.0.0", "other", later,
            new Dictionary<string, JsonNode?> { ["theme"] = "light" }, new Dictionary<string, JsonNode?>()));
        engine.SyncNow();
        Assert.Equal("light", settings.Theme);
        Assert.Equal(later, Saved().Modified);

        settings.Theme = "blue";
        engine.SyncNow();
        Assert.Equal(later.AddSeconds(1), Saved().Modified);
        Assert.Equal("blue", Saved().Shared["theme"].GetString());
        Assert.Equal(SettingsSyncStatus.Synced, engine.Status);
    }

    [Fact]
    public void TheSettingsListFitsItsLongestTitleButNeverNarrowsBelowTheMinimum()
    {
        Assert.Equal(SettingsSidebar.MinimumWidth, SettingsSidebar.Width([]));
        Assert.Equal(SettingsSidebar.MinimumWidth, SettingsSidebar.Width([90]));
        Assert.Equal(205, SettingsSidebar.Width([50, 120.2]));
    }

    [Theory]
    [InlineData("de-CH", "https://product-site.example/de/#coffee")]
    [InlineData("zh-Hant-TW", "https://product-site.example/zh-hant/#coffee")]
    [InlineData("en-US", "https://product-site.example/#coffee")]
    public void TheCoffeeLinkOpensTheSiteInTheNearestLanguageItHas(string culture, string url) =>
        Assert.Equal(url, Website.CoffeeUrl(new CultureInfo(culture)));

    [Theory]
    [InlineData("1.2.0.0", "1.2")]
    [InlineData("2.0.5", "2.0.5")]
    [InlineData("1.2.3.4", "1.2.3 (4)")]
    public void TheVersionShowsItsBuildAndRevisionOnlyWhenSet(string version, string shown) =>
        Assert.Equal(shown, VersionText.Format(Version.Parse(version)));
}
