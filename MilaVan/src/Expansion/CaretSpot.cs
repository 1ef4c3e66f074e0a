using MilaVan.Core;

namespace MilaVan.Expansion;

/// <summary>
/// The caret in a window: its box on screen, the font at it when the app says, where the lines of
/// its field start, and the field's right edge, when known.
/// </summary>
internal sealed record CaretSpot(CaretBox Caret, CaretFont? Font, double? LineStart, double? FieldRight);

/// <summary>The font at the caret: its family name, OpenType weight, and size in points.</summary>
internal sealed record CaretFont(string Name, int Weight, double Points);
