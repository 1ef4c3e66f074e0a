namespace MilaVan.Direct;

/// <summary>What the update check said.</summary>
public enum UpdateStatus
{
    UpToDate,
    Available,
    /// <summary>
    /// Offline and Failed are kept apart: one had no network, the other got an answer it could not
    /// use.
    /// </summary>
    Offline,
    Failed,
}
