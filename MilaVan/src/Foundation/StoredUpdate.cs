using System;

namespace MilaVan.Foundation;

/// <summary>
/// Saved update info. Fields can be empty.
/// </summary>
public sealed record StoredUpdate(string Version, string Download, string Notes,
    string File = null, long Length = 0, string Sha256 = null, string Signature = null,
    bool Critical = false);

/// <summary>
/// The last shown update alert + when it was shown.
/// </summary>
public sealed record UpdateAlert(string Version, DateTimeOffset Date);
