// SKELETON: replaced by issue 6
using MilaVan.Core;

namespace MilaVan.Expansion;

internal sealed class TypingWatcher
{
    public TypingWatcher(AbbreviationMatcher matcher, IKeyText keyText, Func<nint> foreground) => throw new NotImplementedException();

    public Func<(bool Control, bool Menu, bool Shift)> Modifiers { get; set; }

    public event Action<Match>? Matched;

    public long Keystrokes => throw new NotImplementedException();

    public void KeyDown(KeyStroke key) => throw new NotImplementedException();

    public void PointerPressed() => throw new NotImplementedException();

    public void Reset() => throw new NotImplementedException();
}
