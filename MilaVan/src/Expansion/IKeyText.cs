using MilaVan.Core;

namespace MilaVan.Expansion;

/// <summary>
/// The closest printable spelling of a key, taken on the layout of the given window.
/// </summary>
internal interface IKeyText
{
    /// <summary>
    /// The same key gives different characters on different layouts, so the window decides which
    /// layout is used.
    /// </summary>
    string Text(KeyStroke key, nint window);
}
