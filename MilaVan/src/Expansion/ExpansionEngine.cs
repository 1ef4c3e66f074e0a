using System.Collections.Concurrent;
using MilaVan.Core;

namespace MilaVan.Expansion;

/// <summary>The expander: watches the keyboard and puts the snippet text elsewhere.</summary>
internal sealed class ExpansionEngine : IDisposable
{
    private readonly TypingWatcher _watcher;
    private readonly AbbreviationMatcher _matcher = new();
    /// <summary>
    /// One queue drained by one worker thread keeps expansions and insertions strictly in arrival
    /// order.
    /// </summary>
    private readonly BlockingCollection<Func<Task>> _work = [];
    private readonly IOutput _output;
    private readonly Thread _worker;
    /// <summary>
    /// Replaced whole rather than edited, so the worker always reads a complete dictionary.
    /// </summary>
    private volatile IReadOnlyDictionary<string, Snippet> _byAbbreviation = new Dictionary<string, Snippet>();
    private InputHooks? _hooks;
    public Func<bool> AnimationEffects { get; set; } = static () => System.Windows.SystemParameters.ClientAreaAnimation;
    public System.Globalization.CultureInfo Language { get; set; } = System.Globalization.CultureInfo.CurrentUICulture;

    /// <summary>Whether a sound plays when a snippet goes in.</summary>
    public volatile bool PlaysSound;

    /// <summary>How a just-typed abbreviation gives way to its snippet.</summary>
    public volatile ReplaceAnimation Animation;

    /// <summary>What a line break in the text becomes when it is typed.</summary>
    public volatile TypedLineBreak LineBreak;

    /// <summary>The programs in which nothing expands.</summary>
    public volatile IReadOnlySet<string> Excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>How long an expansion waits at most for held modifier keys to be released.</summary>
    public TimeSpan ModifierWait { get; init; } = TimeSpan.FromSeconds(1);

    public ExpansionEngine(IOutput output, IKeyText? keyText = null, Func<(bool Control, bool Menu, bool Shift)>? modifiers = null)
    {
        _output = output;
        _watcher = new TypingWatcher(_matcher, keyText ?? new KeyboardLayoutText(), output.Foreground);
        if (modifiers is not null)
            _watcher.Modifiers = modifiers;

        _watcher.Matched += match => _work.Add(() => Expand(match));

        _worker = new Thread(Work) { IsBackground = true, Name = "MilaVan expansion" };
        _worker.SetApartmentState(ApartmentState.MTA);
        _worker.Start();
    }

    public void SetSnippets(IEnumerable<Snippet> snippets)
    {
        var byAbbreviation = new Dictionary<string, Snippet>(StringComparer.Ordinal);
        foreach (var snippet in snippets)
        {
            if (Abbreviations.IsUsable(snippet.Abbreviation))
                byAbbreviation.TryAdd(snippet.Abbreviation, snippet);
        }

        _byAbbreviation = byAbbreviation;
        _matcher.SetAbbreviations(byAbbreviation.Keys);
    }

    public bool Listening
    {
        get => _hooks is not null;
        set
        {
            if (value == Listening)
                return;

            if (value)
                _hooks = new InputHooks(_watcher.KeyDown, _watcher.PointerPressed);
            else
            {
                _hooks!.Dispose();
                _hooks = null;
                // Typing seen before stopping must not match once listening resumes.
                _watcher.Reset();
            }
        }
    }

    /// <summary>Drive the watcher directly, for hosts (and tests) that do not install the hooks.</summary>
    internal void Feed(KeyStroke key) => _watcher.KeyDown(key);

    /// <summary>Tell the watcher the mouse was used: the user may have moved elsewhere.</summary>
    internal void FeedClick() => _watcher.PointerPressed();

    public void Insert(Snippet snippet, nint window, Action<Snippet>? missed = null)
    {
        _work.Add(() =>
        {
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(1);
            // Waits up to a second for focus to return to the target window.
            while (_output.Foreground() != window && DateTime.UtcNow < deadline)
                Thread.Sleep(15);

            // Never inserts into this program's own windows; a missed insertion is handed back to
            // the caller.
            if (window == nint.Zero || _output.Foreground() != window || _output.Describe(window).ProcessId == Environment.ProcessId)
                missed?.Invoke(snippet);
            else
            {
                WaitForModifiers();
                Put(snippet, 0);
            }

            return Task.CompletedTask;
        });
    }

    /// <summary>Run on the worker, because typed text must go in order.</summary>
    private Task Expand(Match match)
    {
        if (!_byAbbreviation.TryGetValue(match.Abbreviation, out var snippet) || !Allowed(match.Window))
            return Task.CompletedTask;

        // Held modifiers would combine with the replacement keystrokes and turn them into
        // shortcuts.
        WaitForModifiers();

        // The user may have gone on typing, or moved away, while this was queued.
        if (_watcher.Keystrokes != match.Keystrokes || _output.Foreground() != match.Window)
            return Task.CompletedTask;

        Put(snippet, Abbreviations.Length(match.Abbreviation), match);
        return Task.CompletedTask;
    }

    /// <summary>The effect for this replacement: none for an insertion, else the setting as the system's animation preference allows.</summary>
    private ReplaceAnimation EffectFor(Match? match)
    {
        if (match is null || Animation == ReplaceAnimation.Off)
            return ReplaceAnimation.Off;

        return ReplaceMotion.Effective(Animation, AnimationEffects());
    }

    private bool Allowed(nint window)
    {
        if (window == nint.Zero)
            return false;

        var target = _output.Describe(window);
        if (target.ProcessId == Environment.ProcessId || target.IsPassword)
            return false;

        return target.ProgramFile is null || !Excluded.Contains(target.ProgramFile);
    }

    private void WaitForModifiers()
    {
        var deadline = DateTime.UtcNow + ModifierWait;
        while (_output.ModifiersDown() && DateTime.UtcNow < deadline)
            Thread.Sleep(10);
    }

    /// <summary>Supplies the bytes for any picture a snippet's rich text carries.</summary>
    public Func<RichPicture, byte[]?>? PictureData { get; set; }

    /// <summary>The text that goes in, with its placeholders resolved now.</summary>
    internal MilaVan.Core.Expansion Expand(Snippet snippet)
    {
        if (snippet.Rich is not { } rich)
        {
            return Placeholders.Expand(snippet.Text, DateTime.Now, System.Globalization.CultureInfo.CurrentCulture, Language, _output.ClipboardText);
        }

        var expansion = RichPlaceholders.Expand(rich, DateTime.Now, System.Globalization.CultureInfo.CurrentCulture, Language, _output.ClipboardText);
        if (PictureData is not { } pictureData)
            return expansion;

        return expansion with { Rich = RichText.WithData(expansion.Rich, pictureData) };
    }

    private void Put(Snippet snippet, int erase, Match? match = null)
    {
        var expansion = Expand(snippet);
        // Rich snippets are never animated; only plain text gets an effect.
        var effect = snippet.Rich is null ? EffectFor(match) : ReplaceAnimation.Off;
        if (effect == ReplaceAnimation.Typewriter)
        {
            var keystrokes = match!.Keystrokes;
            // Typing stops if the user presses a key meanwhile.
            _output.Type(erase, expansion, match.Window, LineBreak, () => _watcher.Keystrokes != keystrokes);
        }
        else if (ReplaceMotion.UsesOverlay(effect))
        {
            var request = new EffectRequest(
                effect,
                match!.Window,
                match.Abbreviation,
                expansion,
                _output.Caret(match.Window),
                () => _watcher.Keystrokes != match.Keystrokes);

            // If the overlay cannot be prepared, the replacement still happens without animation.
            if (_output.Prepare(request))
            {
                _output.Replace(erase, expansion, () => _output.Animate(request));
            }
            else
            {
                _output.Replace(erase, expansion, null);
            }
        }
        else
        {
            _output.Replace(erase, expansion, null);
        }

        if (PlaysSound)
            _output.PlaySound();

        Inserted?.Invoke(snippet);
        Effected?.Invoke(snippet, effect);
    }

    /// <summary>A snippet went in, and with this effect.</summary>
    public event Action<Snippet, ReplaceAnimation>? Effected;

    /// <summary>A snippet went in - by expansion or by insertion.</summary>
    public event Action<Snippet>? Inserted;

    private void Work()
    {
        foreach (var work in _work.GetConsumingEnumerable())
        {
            try
            {
                // Tasks are waited on here so the next item starts only after this one finishes.
                work().GetAwaiter().GetResult();
            }
            catch
            {
                // A target that vanished mid-expansion must not take the worker down.
            }
        }
    }

    public void Dispose()
    {
        Listening = false;
        _work.CompleteAdding();
        // Waits at most two seconds, so a stuck target cannot hang shutdown.
        _worker.Join(TimeSpan.FromSeconds(2));
    }
}
