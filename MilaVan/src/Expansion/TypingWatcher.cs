using MilaVan.Core;
using MilaVan.Foundation;

namespace MilaVan.Expansion;

/// <summary>
/// Follows what is typed into the window in front and says when it ends in an abbreviation. Runs
/// on the hook's thread.
/// </summary>
internal sealed class TypingWatcher
{
    private const uint Backspace = 0x08, Escape = 0x1B;

    private readonly AbbreviationMatcher _matcher;
    private readonly IKeyText _keyText;
    private readonly Func<nint> _foreground;
    private nint _window;
    private long _keystrokes;

    public TypingWatcher(AbbreviationMatcher matcher, IKeyText keyText, Func<nint> foreground)
    {
        _matcher = matcher;
        _keyText = keyText;
        _foreground = foreground;
    }

    /// <summary>Which of Ctrl, Alt and Shift are held now.</summary>
    public Func<(bool Control, bool Menu, bool Shift)> Modifiers { get; set; } = static () =>
        (Held(0x11), Held(0x12), Held(0x10));

    public event Action<Match>? Matched;

    /// <summary>Keys pressed so far; read from the expansion's thread to tell whether the user went on typing.</summary>
    public long Keystrokes => Interlocked.Read(ref _keystrokes);

    public void KeyDown(KeyStroke key)
    {
        var keystrokes = Interlocked.Increment(ref _keystrokes);
        var window = _foreground();
        // Typing in another window starts afresh.
        if (window != _window)
        {
            _matcher.Reset();
            _window = window;
        }

        switch (key.VirtualKey)
        {
            case Backspace:
                _matcher.Erase();
                return;
            case Escape:
                _matcher.Reset();
                return;
        }

        // Ctrl or Alt alone make a shortcut, not text; both together are AltGr, which types.
        var (control, menu, _) = Modifiers();
        if (control != menu)
            return;

        foreach (var character in _keyText.Text(key, window))
        {
            if (_matcher.Type(character) is { } abbreviation)
                Matched?.Invoke(new Match(abbreviation, window, keystrokes));
        }
    }

    /// <summary>A click may move the caret, so what was typed before it no longer leads up to it.</summary>
    public void PointerPressed() => _matcher.Reset();

    public void Reset() => _matcher.Reset();

    private static bool Held(int key) => (Native.GetAsyncKeyState(key) & 0x8000) != 0;
}
