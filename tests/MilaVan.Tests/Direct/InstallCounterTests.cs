/*
 * Tests the daily install count: whether it is sent, what it carries, and how the install
 * identifier is made and kept. Requests go to the Site test helper, whose client records each
 * address and body.
 */
using System.Net;
using MilaVan.Direct;

namespace MilaVan.Tests.Direct;

public class InstallCounterTests
{
    sealed class Settings : IInstallCountSettings
    {
        public bool Enabled { get; set; } = true;
        public string Install { get; set; } = "";
        public string LastSentDay { get; set; } = "";
    }

    /// <summary>
    /// Each call builds a fresh counter on the same settings, so only the stored settings carry
    /// over between sends.
    /// </summary>
    static Task Send(Site site, Settings settings) =>
        new InstallCounter(site.Client(), settings).SendIfDueAsync(new Version(1, 2, 0, 0), "10.0.26100", CancellationToken.None);

    [Fact]
    public async Task CountIsSentOnceADay()
    {
        Site site = new(_ => Site.Answer(""));
        Settings settings = new();
        // A fixed machine id makes the derived identifier predictable.
        InstallCounter counter = new(site.Client(), settings) { MachineId = "machine" };
        await counter.SendIfDueAsync(new Version(1, 2, 0, 0), "10.0.26100", CancellationToken.None);
        // The second send on the same day finds LastSentDay already set and sends nothing.
        await counter.SendIfDueAsync(new Version(1, 2, 0, 0), "10.0.26100", CancellationToken.None);

        (Uri address, string? body) = Assert.Single(site.Requests);
        Assert.Equal("belsarel.com", address.Host);
        // The first count makes the identifier from the machine's.
        Assert.Equal(InstallCounter.InstallFor(new Settings(), "machine"), settings.Install);
        Assert.Equal($$"""{"install":"{{settings.Install}}","version":"1.2.0.0","windows":"10.0.26100"}""", body);
        // The day is stored as the UTC date in year-month-day form.
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), settings.LastSentDay);
    }

    [Fact]
    public async Task NoCountWhileCountingIsOff()
    {
        Site site = new(_ => Site.Answer(""));
        Settings settings = new() { Enabled = false };
        await Send(site, settings);
        Assert.Empty(site.Requests);
        // With counting off, no identifier is made or stored.
        Assert.Null(InstallCounter.InstallFor(settings, "machine"));
        Assert.Equal("", settings.Install);
    }

    [Fact]
    public async Task RefusedCountStaysDue()
    {
        Site site = new(_ => Site.Answer("", HttpStatusCode.ServiceUnavailable));
        Settings settings = new();
        await Assert.ThrowsAsync<HttpRequestException>(() => Send(site, settings));
        // A refused send leaves the day unset, so the next call tries again.
        Assert.Equal("", settings.LastSentDay);
    }

    [Fact]
    public void InstallationKeepsItsIdentifier()
    {
        Settings first = new(), again = new(), other = new();
        string? id = InstallCounter.InstallFor(first, "machine");
        Assert.Equal(id, first.Install);
        // Once stored, the identifier ignores the machine id. The same machine id gives the same
        // identifier in fresh settings, and no machine id gives a different one.
        Assert.Equal(id, InstallCounter.InstallFor(first, "another machine"));
        Assert.Equal(id, InstallCounter.InstallFor(again, "machine"));
        Assert.NotEqual(id, InstallCounter.InstallFor(other, null));
    }
}
