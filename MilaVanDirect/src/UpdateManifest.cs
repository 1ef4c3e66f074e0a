using System;

namespace MilaVan.Direct;

/// <summary>
/// How the update file's versions and links are read.
/// </summary>
public static class UpdateManifest
{
    /// <summary>The maker's site; a link anywhere else is not followed.</summary>
    const string Site = "belsarel.com";

    public static Uri DefaultDownload { get; } = new("https://belsarel.com/snippets/download");

    public static Uri DefaultNotes { get; } = new("https://belsarel.com/snippets/notes");

    /// <summary>Fills the missing build and revision with zero, so "1.2" and "1.2.0.0" are
    /// the same version.</summary>
    public static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    /// <summary>Null for anything that is not a version.</summary>
    public static Version? ParseVersion(string? text) =>
        Version.TryParse(text, out Version? version) ? Normalize(version) : null;

    public static bool IsNewer(Version candidate, Version current) => Normalize(candidate) > Normalize(current);

    /// <summary>The address when it is an https link on the maker's site, else the fallback.</summary>
    public static Uri Link(string? address, Uri fallback) =>
        Uri.TryCreate(address, UriKind.Absolute, out Uri? link) && link.Scheme == Uri.UriSchemeHttps
        && (string.Equals(link.Host, Site, StringComparison.OrdinalIgnoreCase)
            || link.Host.EndsWith("." + Site, StringComparison.OrdinalIgnoreCase))
            ? link : fallback;
}
