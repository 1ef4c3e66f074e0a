/*
 * Tests update checks, announcement timing and installer downloads. The checker reads a JSON
 * manifest from the Site helper and turns it into an UpdateCheck, whose status and UpdateInfo say
 * whether a newer version exists. Only HTTPS links on the maker's own site are kept from the
 * manifest. ShouldAnnounce decides from the last alert and the launch whether to show an update
 * now. The downloader saves an installer only when its length, SHA-256 hash and ECDSA signature
 * all match the manifest and a public key.
 */
using System.Net;
using System.Security.Cryptography;
using MilaVan.Direct;

namespace MilaVan.Tests.Direct;

public class UpdateTests
{
    /// <summary>
    /// The running version that every check compares against.
    /// </summary>
    static readonly Version Current = new(1, 2, 0, 0);

    static Task<UpdateCheck> Check(Site site) =>
        new UpdateChecker(site.Client()).CheckAsync(Current, "10.0.26100", CancellationToken.None);

    static Task<UpdateCheck> Check(Func<HttpRequestMessage, HttpResponseMessage> answer) => Check(new Site(answer));

    [Fact]
    public async Task CheckFindsANewerVersion()
    {
        Site site = new(_ => Site.Answer("""
            {"version":"1.3","download":"https://belsarel.com/snippets/download/1.3","notes":"https://belsarel.com/snippets/notes/1.3",
             "file":"https://belsarel.com/files/MilaVan-Setup-1.3.exe","length":5,"sha256":"ab12","signature":"AQID","critical":true}
            """));
        UpdateCheck check = await Check(site);

        Assert.Equal(UpdateStatus.Available, check.Status);
        UpdateInfo update = check.Update!;
        // The two-part version from the manifest is compared and stored as four parts.
        Assert.Equal(new Version(1, 3, 0, 0), update.Version);
        Assert.Equal("https://belsarel.com/snippets/download/1.3", update.Download.AbsoluteUri);
        Assert.Equal("https://belsarel.com/snippets/notes/1.3", update.Notes.AbsoluteUri);
        Assert.True(update.Critical);
        Assert.Equal(new Uri("https://belsarel.com/files/MilaVan-Setup-1.3.exe"), update.Installer!.File);
        Assert.Equal((5L, "ab12"), (update.Installer.Length, update.Installer.Sha256));
        Assert.Equal(new byte[] { 1, 2, 3 }, update.Installer.Signature);
        // Exactly one request is made, to the maker's host.
        Assert.Equal("belsarel.com", site.Requests.Single().Address.Host);
    }

    [Fact]
    public async Task CheckOfTheRunningVersionIsUpToDate()
    {
        UpdateCheck check = await Check(_ => Site.Answer("""{"version":"1.2.0"}"""));
        Assert.Equal(new UpdateCheck(UpdateStatus.UpToDate, null), check);
    }

    [Theory]
    [InlineData("no network", UpdateStatus.Offline)]
    [InlineData("server error", UpdateStatus.Failed)]
    [InlineData("not json", UpdateStatus.Failed)]
    [InlineData("no version", UpdateStatus.Failed)]
    public async Task AnswersItCannotUseAreOfflineOrFailed(string answer, UpdateStatus status)
    {
        // A network error means Offline. An error status, a non-JSON body or a manifest without a
        // version mean Failed. None of these yields an update.
        UpdateCheck check = await Check(_ => answer switch
        {
            "no network" => throw new HttpRequestException("No such host is known."),
            "server error" => Site.Answer("""{"version":"9.0"}""", HttpStatusCode.InternalServerError),
            "not json" => Site.Answer("<html>maintenance</html>"),
            _ => Site.Answer("""{"download":"https://belsarel.com/"}"""),
        });
        Assert.Equal(new UpdateCheck(status, null), check);
    }

    [Fact]
    public async Task LinksOffTheSiteFallBackAndDropTheInstaller()
    {
        UpdateCheck check = await Check(_ => Site.Answer("""
            {"version":"2.0","download":"https://example.com/get","notes":"http://belsarel.com/notes",
             "file":"https://belsarel.com.example.com/setup.exe","length":5,"sha256":"ab12","signature":"AQID"}
            """));
        // A download link on another host and a notes link over plain HTTP fall back to the
        // defaults. The installer is dropped because its file's host only begins with the site's
        // name.
        Assert.Equal(UpdateManifest.DefaultDownload, check.Update!.Download);
        Assert.Equal(UpdateManifest.DefaultNotes, check.Update.Notes);
        Assert.Null(check.Update.Installer);
    }

    /// <summary>
    /// A link is kept only over HTTPS on the site or its www host. Plain HTTP, a host that merely
    /// starts with the site's name, a link where the site's name is only the user part before @,
    /// and a relative link all fall back.
    /// </summary>
    [Theory]
    [InlineData("https://belsarel.com/snippets/notes", true)]
    [InlineData("https://www.belsarel.com/snippets/notes", true)]
    [InlineData("http://belsarel.com/snippets/notes", false)]
    [InlineData("https://belsarel.com.example.com/notes", false)]
    [InlineData("https://belsarel.com@example.com/notes", false)]
    [InlineData("notes", false)]
    public void LinkKeepsToTheMakersSite(string address, bool kept)
    {
        Uri fallback = new("https://belsarel.com/fallback");
        Assert.Equal(kept ? new Uri(address) : fallback, UpdateManifest.Link(address, fallback));
    }

    [Theory]
    [InlineData(false, null, 0, false, true)]      // a normal update not yet announced
    [InlineData(false, "1.3.0", 0, true, false)]   // a normal update is announced once
    [InlineData(true, "1.3.0", 2, false, false)]   // a critical one rests for a day
    [InlineData(true, "1.3.0", 25, false, true)]   // and comes back after it
    [InlineData(true, "1.3.0", 2, true, true)]     // and at a launch's first check
    [InlineData(true, "1.2.9", 2, false, true)]    // an alert for another version does not count
    public void AnnouncementRules(bool critical, string? alerted, int hoursAgo, bool first, bool announce)
    {
        DateTimeOffset now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
        (string, DateTimeOffset)? alert = alerted is null ? null : (alerted, now.AddHours(-hoursAgo));
        Assert.Equal(announce, UpdateAnnouncement.ShouldAnnounce("1.3.0", critical, alerted, alert, first, now));
    }

    static readonly byte[] Setup = "MZ a signed installer"u8.ToArray();

    /// <summary>
    /// Signs the installer bytes with a fresh P-256 key. Returns the manifest entry with their
    /// length, upper-case hex SHA-256 and signature, plus the exported public key. The private key
    /// is disposed when the method returns.
    /// </summary>
    static (UpdateInstaller Installer, byte[] Key) Signed()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (new UpdateInstaller(new Uri("https://belsarel.com/files/MilaVan-Setup-1.3.exe"), Setup.Length,
            Convert.ToHexString(SHA256.HashData(Setup)), key.SignData(Setup, HashAlgorithmName.SHA256)),
            key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// The site answers every request with the installer bytes, whatever the manifest says.
    /// </summary>
    static Task<string> Download(UpdateInstaller installer, byte[]? key, string folder) =>
        new UpdateDownloader(new Site(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Setup) }).Client(), key)
            .DownloadAsync(installer, folder);

    [Fact]
    public async Task SignedDownloadIsSaved()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        (UpdateInstaller installer, byte[] key) = Signed();
        string path = await Download(installer, key, folder);
        // The saved file takes its name from the last segment of the installer link.
        Assert.Equal(Path.Combine(folder, "MilaVan-Setup-1.3.exe"), path);
        Assert.Equal(Setup, File.ReadAllBytes(path));
    }

    [Theory]
    [InlineData("wrong length")]
    [InlineData("bad signature")]
    [InlineData("wrong hash")]
    [InlineData("no key")]
    public async Task DownloadIsRefused(string fault)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        (UpdateInstaller installer, byte[]? key) = Signed();
        // Each case spoils one check: a length one byte off, the signature's last bit flipped, the
        // hash of other bytes, or no public key. Signed makes new arrays on each call, so flipping
        // a bit in place affects only this case.
        switch (fault)
        {
            case "wrong length": installer = installer with { Length = Setup.Length + 1 }; break;
            case "bad signature": installer.Signature[^1] ^= 1; break;
            case "wrong hash": installer = installer with { Sha256 = Convert.ToHexString(SHA256.HashData("other"u8)) }; break;
            default: key = null; break;
        }
        await Assert.ThrowsAsync<InvalidDataException>(() => Download(installer, key, folder));
        // A refused download leaves no file in the folder.
        Assert.Empty(Directory.GetFiles(folder));
    }
}
