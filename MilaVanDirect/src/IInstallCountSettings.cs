namespace MilaVan.Direct;

/// <summary>
/// The settings the install count needs.
/// </summary>
public interface IInstallCountSettings
{
    bool Enabled { get; }
    string Install { get; set; }
    /// <summary>
    /// Holds the last day a count went out, so at most one is sent a day.
    /// </summary>
    string LastSentDay { get; set; }
}
