using System;

namespace MilaVan.Direct;

/// <summary>
/// The installer the update file names: where it lies, how long it is, its SHA-256 in hex and
/// the signature over its bytes.
/// </summary>
public sealed record UpdateInstaller(Uri File, long Length, string Sha256, byte[] Signature);

/// <summary>
/// The newest version on the site, with its download page, its notes page and, where the update
/// file names one, its installer.
/// </summary>
public sealed record UpdateInfo(Version Version, Uri Download, Uri Notes, UpdateInstaller? Installer, bool Critical);

/// <summary>What a check answered; Update is set only when one is available.</summary>
public sealed record UpdateCheck(UpdateStatus Status, UpdateInfo? Update);
