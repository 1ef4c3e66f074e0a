namespace MilaVan.Core;

/// <summary>
/// Pure engine logic: accumulate typed text from the hook and decide when it may replace what was
/// typed. The buffer holds at most <c>Longest</c> characters.
/// </summary>
public sealed class AbbreviationMatcher
{
    /// <summary>
    /// Volatile so the hook thread reads the latest assigned set. Until the first SetAbbreviations
    /// the set is empty and Type matches nothing.
    /// </summary>
    private volatile Lookup _lookup = new([]);
    private char[] _typed = new char[128];
    private int _count;

    public AbbreviationMatcher() { }

    /// <summary>
    /// Replace the abbreviation set. Safe while <see cref="Type"/> and <see cref="Erase"/> run on another
    /// thread: the match is built whole and exchanged in one assignment, so a reply is the old
    /// set or the new one, never either half of it.
    /// </summary>
    public void SetAbbreviations(IEnumerable<string> abbreviations)
    {
        _lookup = new Lookup(abbreviations);
    }

    /// <summary>
    /// How many characters are buffered. The pool holds at most one delivered per one of these, so it is
    /// what the expansion is asked to settle first.
    /// </summary>
    public int Held => _count;

    /// <summary>
    /// Feed one typed character. Returns the abbreviation to replace when it is one. The buffer is
    /// cleared on a match.
    /// </summary>
    public string? Type(char character)
    {
        var lookup = _lookup; // Once, or a swap lands between getting a length and using it.
        // With nothing to match, clear the buffer rather than let stale characters match once a
        // set arrives.
        if (lookup.Longest == 0) { Reset(); return null; }
        // Longest counts UTF-16 units, so 32 emoji may need more room than the buffer has.
        if (_typed.Length < lookup.Longest) Array.Resize(ref _typed, lookup.Longest);

        // Full (a burst beyond the read batch) keeps the most recent characters: drop everything but
        // what a match could still turn out to be, rather than locking up.
        if (_count >= lookup.Longest)
        {
            // For example, with Longest 5 and five characters held, the last four move to the
            // front and the new character makes five again.
            var keep = lookup.Longest - 1;
            // Array.Copy handles source and destination overlapping in the same array.
            Array.Copy(_typed, _count - keep, _typed, 0, keep);
            Array.Clear(_typed, keep, _count - keep);
            _count = keep;
        }
        _typed[_count++] = character;

        // Longest first: among abbreviations that both end here, the fuller one wins (abSHOT
        // before SHOT).
        for (var length = Math.Min(lookup.Longest, _count); length >= lookup.Shortest; length--)
        {
            var tail = new string(_typed, _count - length, length);
            // Clearing on a match means the replaced text cannot begin the next match.
            if (lookup.Set.Contains(tail)) { Reset(); return tail; }
        }
        return null;
    }

    /// <summary>Backspace deletes the last typed character.</summary>
    public void Erase()
    {
        if (_count > 0) _count--;
    }

    /// <summary>Focus changed, Escape, a click, or an unbuildable snippet.</summary>
    public void Reset()
    {
        Array.Clear(_typed, 0, _count);
        _count = 0;
    }

    /// <summary>What <see cref="Type"/> consults, built whole so two threads never see it half done.</summary>
    private sealed class Lookup
    {
        public readonly HashSet<string> Set;
        public readonly int Shortest;
        public readonly int Longest;

        public Lookup(IEnumerable<string> abbreviations)
        {
            Set = abbreviations.Where(Abbreviations.IsUsable).ToHashSet(StringComparer.Ordinal);
            // These lengths are UTF-16 units, matching the char buffer, not the text elements
            // IsUsable counts.
            Shortest = Set.Count == 0 ? 0 : Set.Min(a => a.Length);
            Longest = Set.Count == 0 ? 0 : Set.Max(a => a.Length);
        }
    }
}
