using System.Windows;
using MilaVan.Core;

namespace MilaVan.Expansion;

/// <summary>
/// Everything the expansion touches that is not the keyboard hook, which is what a test can stand
/// in for: the window in front, the clipboard, typing and pasting the text, and the effects.
/// </summary>
internal interface IOutput
{
    /// <summary>
    /// The window in front at this moment, as a handle.
    /// </summary>
    nint Foreground();

    /// <summary>Describes what has the focus in the window.</summary>
    Target Describe(nint window);

    /// <summary>Whether Ctrl, Alt or Win is physically held right now.</summary>
    bool ModifiersDown();

    string ClipboardText();

    void Replace(int erase, MilaVan.Core.Expansion text, Action sent = null);

    /// <summary>Types the text, stopping early when <paramref name="interrupted"/> says so.</summary>
    void Type(int erase, MilaVan.Core.Expansion text, nint window, TypedLineBreak lineBreak, Func<bool> interrupted);

    CaretSpot? Caret(nint window);

    /// <summary>
    /// Prepare is called before Animate for the same request.
    /// </summary>
    bool Prepare(EffectRequest request);

    void Animate(EffectRequest request);

    void PlaySound();
}
