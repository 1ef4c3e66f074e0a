using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MilaVan.Direct;

/// <summary>
/// Counts the installations in use: at most once a day, while counting is on, it tells the site
/// this installation's identifier, version and Windows version.
/// </summary>
public sealed class InstallCounter
{
    static readonly Uri Address = new("https://belsarel.com/snippets/count");

    HttpClient _http;
    IInstallCountSettings _settings;

    public InstallCounter(HttpClient http, IInstallCountSettings settings)
    {
        _http = http;
        _settings = settings;
    }

    /// <summary>The machine's identifier, from which a first identifier is made.</summary>
    public string? MachineId { get; init; }

    /// <summary>Sends today's count unless counting is off or it already went out today. A
    /// count the site did not take throws and stays due.</summary>
    public async Task SendIfDueAsync(Version version, string windowsVersion, CancellationToken cancel)
    {
        if (!_settings.Enabled)
            return;
        string today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (_settings.LastSentDay == today)
            return;
        using HttpResponseMessage response = await _http.PostAsJsonAsync(Address,
            new { install = InstallFor(_settings, MachineId), version = version.ToString(), windows = windowsVersion }, cancel).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        _settings.LastSentDay = today;
    }

    /// <summary>
    /// The installation's identifier. One made before stays; a new one is made only while counting
    /// is on, from the machine's identifier where there is one, so a reinstall on the same PC keeps
    /// it, else at random. Null when counting is off and none was made.
    /// </summary>
    public static string? InstallFor(IInstallCountSettings settings, string? machineId)
    {
        if (!string.IsNullOrEmpty(settings.Install))
            return settings.Install;
        if (!settings.Enabled)
            return null;
        settings.Install = string.IsNullOrEmpty(machineId)
            ? Guid.NewGuid().ToString("N")
            : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(machineId)))[..32];
        return settings.Install;
    }
}
