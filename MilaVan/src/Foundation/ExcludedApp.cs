namespace MilaVan.Foundation;

/// <summary>
/// An application excluded from capture: file name (without path) + display name.
/// </summary>
/// <param name="File">Exe file name, e.g. "msedge.exe".</param>
/// <param name="Name">Name in the list.</param>
public sealed record ExcludedApp(string File, string Name);
