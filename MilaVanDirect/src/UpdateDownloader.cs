using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MilaVan.Direct;

/// <summary>
/// Takes the installer the update file names, checks the length the file promised before
/// writing a byte, and refuses any file whose signature is not BelsaRel's.</summary>
public sealed class UpdateDownloader
{
    /// <summary>How long the connection may stand while nothing arrives. Every read
    /// restarts it.</summary>
    public static readonly TimeSpan Stall = TimeSpan.FromSeconds(60);

    HttpClient _http;
    byte[]? _publicKey;

    public UpdateDownloader(HttpClient http, byte[]? publicKey = null)
    {
        _http = http;
        _publicKey = publicKey;
    }

    /// <summary>Downloads the installer, verifies it and puts it in the cache folder, by the
    /// file's own name. Reports the fraction it has.</summary>
    public async Task<string> DownloadAsync(UpdateInstaller installer, string folder,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        using CancellationTokenSource stalled = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The stall timer starts before the request, so a server that never sends headers also
        // ends after a minute.
        stalled.CancelAfter(Stall);
        using HttpResponseMessage response = await _http.GetAsync(installer.File,
            HttpCompletionOption.ResponseHeadersRead, stalled.Token).ConfigureAwait(false);

        if (response.StatusCode != System.Net.HttpStatusCode.OK)
            throw new HttpRequestException($"{installer.File} answered {(int)response.StatusCode}.");
        // A missing Content-Length is allowed here; only the byte count read below decides.
        if (response.Content.Headers.ContentLength is long sent && sent != installer.Length)
            throw new InvalidDataException("The installer on belsarel.com is not the one the update file describes.");

        // Length is checked, not trusted from the header: a stream that carries one more byte than
        // it promised is rejected as well.
        byte[] data = new byte[installer.Length];
        await using (Stream stream = await response.Content.ReadAsStreamAsync(stalled.Token).ConfigureAwait(false))
        {
            int received = 0;
            while (received < data.Length)
            {
                int got = await stream.ReadAsync(((Memory<byte>)data).Slice(received), stalled.Token)
                                      .ConfigureAwait(false);
                // A zero read means the stream ended early; the check below turns that into a
                // rejection.
                if (got == 0) break;
                received += got;
                // Each read that returns bytes pushes the stall deadline a full minute out again,
                // so only silence cancels, not a long download.
                stalled.CancelAfter(Stall);
                progress?.Report((double)received / data.Length);
            }
            // A short stream or one extra byte both fail; the one-byte probe read costs nothing
            // when the length matches.
            if (received != data.Length
                || await stream.ReadAsync(new byte[1], stalled.Token).ConfigureAwait(false) != 0)
                throw new InvalidDataException("The installer on belsarel.com is not the one the update file describes.");
        }
        // Verification runs on the full buffer before anything touches the disk.
        if (!UpdateSignature.Verify(data, installer, _publicKey))
            throw new InvalidDataException("The installer is not signed with BelsaRel's update key.");

        Directory.CreateDirectory(folder);
        string name = Path.GetFileName(installer.File.AbsolutePath);
        // A file name that is empty or not an .exe falls back to a fixed name, so the saved file
        // always ends in .exe.
        string path = Path.Combine(folder, name != null && name.Length > 0 && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                                ? name : "MilaVan-Setup.exe");
        // Writing uses the caller's token, not the stall one, so a slow disk is not cut off by the
        // timer.
        await File.WriteAllBytesAsync(path, data, cancel).ConfigureAwait(false);
        return path;
    }
}
