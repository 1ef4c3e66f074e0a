namespace MilaVan.Expansion;

/// <summary>
/// A typed abbreviation, the window it was typed in, and the keystroke count when it was matched,
/// so a later keystroke shows the user went on typing.
/// </summary>
internal sealed record Match(string Abbreviation, nint Window, long Keystrokes);
