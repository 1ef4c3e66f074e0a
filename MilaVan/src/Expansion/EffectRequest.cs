using MilaVan.Core;

namespace MilaVan.Expansion;

/// <summary>
/// One replacement to animate: the effect, the window, the abbreviation typed, the text that
/// replaces it, the caret before, and whether the user has since interrupted.
/// </summary>
internal sealed record EffectRequest(
    ReplaceAnimation Animation,
    nint Window,
    string Abbreviation,
    MilaVan.Core.Expansion Text,
    CaretSpot? Before,
    Func<bool> Interrupted);
