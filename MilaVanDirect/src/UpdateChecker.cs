using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MilaVan.Direct;

/// <summary>
/// Asks the update file on belsarel.com for the newest version. The file is JSON with the fields
/// of a stored update: version, download, notes, file, length, sha256, signature (Base64) and
/// critical.
/// </summary>
public sealed class UpdateChecker
{
    static readonly Uri Address = new("https://belsarel.com/snippets/update.json");

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    sealed record Manifest(string? Version, string? Download, string? Notes, string? File,
        long Length, string? Sha256, string? Signature, bool Critical);

    HttpClient _http;

    public UpdateChecker(HttpClient http)
    {
        _http = http;
    }

    public async Task<UpdateCheck> CheckAsync(Version current, string windowsVersion, CancellationToken cancel)
    {
        // The running version and Windows go along, so the site can answer each with what suits it.
        Uri address = new(Address, $"?version={Uri.EscapeDataString(current.ToString())}&windows={Uri.EscapeDataString(windowsVersion)}");
        HttpResponseMessage response;
        try
        {
            response = await _http.GetAsync(address, cancel).ConfigureAwait(false);
        }
        // No answer at all, or none before the client's timeout: the network is not there.
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancel.IsCancellationRequested)
        {
            return new UpdateCheck(UpdateStatus.Offline, null);
        }
        using (response)
        {
            Manifest? manifest = null;
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    manifest = JsonSerializer.Deserialize<Manifest>(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false), Json);
                }
                catch (JsonException)
                { }
            }
            Version? version = UpdateManifest.ParseVersion(manifest?.Version);
            if (manifest is null || version is null)
                return new UpdateCheck(UpdateStatus.Failed, null);
            if (!UpdateManifest.IsNewer(version, current))
                return new UpdateCheck(UpdateStatus.UpToDate, null);
            return new UpdateCheck(UpdateStatus.Available, new UpdateInfo(version,
                UpdateManifest.Link(manifest.Download, UpdateManifest.DefaultDownload),
                UpdateManifest.Link(manifest.Notes, UpdateManifest.DefaultNotes), Installer(manifest), manifest.Critical));
        }
    }

    /// <summary>
    /// An installer only when every field is there and the file lies on the maker's site; else the
    /// update is offered through its download page.
    /// </summary>
    static UpdateInstaller? Installer(Manifest manifest)
    {
        if (manifest is not { File: { } file, Length: > 0, Sha256: { } hash, Signature: { } signature }
            || !Uri.TryCreate(file, UriKind.Absolute, out Uri? link) || UpdateManifest.Link(file, UpdateManifest.DefaultDownload) != link)
            return null;
        try
        {
            return new UpdateInstaller(link, manifest.Length, hash, Convert.FromBase64String(signature));
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
