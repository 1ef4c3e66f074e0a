namespace MilaVan.Expansion;

/// <summary>One key pressed, as the low-level keyboard hook reports it.</summary>
internal readonly record struct KeyStroke(uint VirtualKey, uint ScanCode);
