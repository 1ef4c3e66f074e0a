using System.Globalization;

namespace MilaVan.Core;

/// <summary>
/// The rules of the text engine: what may stand in front of a snippet.
/// </summary>
public static class Abbreviations
{
    /// <summary>A single letter collides with ordinary words far too often to be a trigger.</summary>
    public const int MinimumLength = 2;

    /// <summary>The configured upper bound.</summary>
    public const int MaximumLength = 32;

    /// <summary>
    /// Its length as a person would count it. Emoji above all count as one character but may be eight
    /// UTF-16 units.
    /// </summary>
    public static int Length(string text) => new StringInfo(text).LengthInTextElements;

    /// <summary>
    /// Why an abbreviation may not be saved, if there is a reason other than the length. <paramref name="ownId"/>
    /// is the snippet being changed; its own abbreviation does not count as a duplicate.
    /// </summary>
    public static AbbreviationProblem Check(string abbreviation, IEnumerable<Snippet> snippets, string ownId)
    {
        // An empty abbreviation is no problem to save, yet IsUsable rejects it, so such a snippet
        // is never triggered.
        if (abbreviation.Length == 0) return AbbreviationProblem.None;
        if (abbreviation.Any(char.IsWhiteSpace)) return AbbreviationProblem.HasSpace;

        // This counts text elements, so an emoji of several UTF-16 units counts as one toward the
        // 2 to 32 range.
        var length = Length(abbreviation);
        if (length < MinimumLength) return AbbreviationProblem.TooShort;
        if (length > MaximumLength) return AbbreviationProblem.TooLong;

        // The comparison is ordinal, so "ab" and "AB" do not clash. The snippet's own entry is
        // skipped by id, so saving it again unchanged passes.
        return snippets.Any(s => s.Abbreviation == abbreviation && !SnippetLibrary.Ids.Equals(s.Id, ownId))
            ? AbbreviationProblem.Duplicate
            : AbbreviationProblem.None;
    }

    /// <summary>
    /// May a snippet in the engine carry this one? It must still qualify as what the settings
    /// dialog expects; a snippet that does not is disabled until the abbreviation is changed.
    /// </summary>
    public static bool IsUsable(string abbreviation) =>
        abbreviation.Length > 0 && !abbreviation.Any(char.IsWhiteSpace)
        && Length(abbreviation) is >= MinimumLength and <= MaximumLength;
}
