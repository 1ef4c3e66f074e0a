/*
 * Tests how an abbreviation is checked before saving and how AbbreviationMatcher spots one as
 * characters arrive one at a time. The matcher keeps a buffer of recent characters, reported by
 * Held. SetAbbreviations, Erase and Reset each change what that buffer holds, so every test sets
 * the list before it types through TypeAll.
 */
using MilaVan.Core;

namespace MilaVan.Tests.Core;

public class AbbreviationTests
{
    /// <summary>
    /// One snippet owns "sig" under id "Own". A clash with it is Duplicate unless ownId names that
    /// snippet, and "own" passes, so ids are compared ignoring case while "SIG" shows abbreviations
    /// are not.
    /// </summary>
    static readonly Snippet[] Taken = [new("Own", "n", "sig", "t", null, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch)];

    static string? TypeAll(AbbreviationMatcher matcher, string typed)
    {
        string? last = null;
        // Only the last keystroke's result comes back, so a match earlier in the string is lost;
        // tests type the final character on its own when they need to see it.
        foreach (char c in typed) last = matcher.Type(c);
        return last;
    }

    /// <summary>
    /// Length counts text elements, not UTF-16 units. The skin-toned thumb is one element and is
    /// TooShort, two of them pass, and 33 letters are TooLong. An empty abbreviation raises no
    /// problem in Check yet is not usable.
    /// </summary>
    [Theory]
    [InlineData("", "X", AbbreviationProblem.None, false)]
    [InlineData("s g", "X", AbbreviationProblem.HasSpace, false)]
    [InlineData("s", "X", AbbreviationProblem.TooShort, false)]
    [InlineData("👍🏽", "X", AbbreviationProblem.TooShort, false)]
    [InlineData("👍🏽👍🏽", "X", AbbreviationProblem.None, true)]
    [InlineData("abcdefghijklmnopqrstuvwxyzabcdefg", "X", AbbreviationProblem.TooLong, false)]
    [InlineData("sig", "X", AbbreviationProblem.Duplicate, true)]
    [InlineData("sig", "own", AbbreviationProblem.None, true)]
    [InlineData("SIG", "X", AbbreviationProblem.None, true)]
    public void CheckFindsWhyAnAbbreviationCannotBeSaved(string abbreviation, string ownId, AbbreviationProblem expected, bool usable)
    {
        Assert.Equal(expected, Abbreviations.Check(abbreviation, Taken, ownId));
        Assert.Equal(usable, Abbreviations.IsUsable(abbreviation));
    }

    [Fact]
    public void MatcherFindsAnAbbreviationAtTheEndOfWhatIsTyped()
    {
        var matcher = new AbbreviationMatcher();
        matcher.SetAbbreviations(["sig", "date"]);

        // The abbreviation must end exactly at the latest character, so "si" gives nothing until
        // 'g' completes "sig".
        Assert.Null(TypeAll(matcher, "my si"));
        Assert.Equal("sig", matcher.Type('g'));
        // The buffer is cleared on a match, so the replaced text cannot start the next one.
        Assert.Equal(0, matcher.Held);
        Assert.Null(TypeAll(matcher, "ig"));
    }

    [Fact]
    public void LongerAbbreviationEndingHereWins()
    {
        var matcher = new AbbreviationMatcher();
        matcher.SetAbbreviations(["SHOT", "abSHOT", "x", "a b"]);

        // "abSHOT" ends both abbreviations and the longer one is returned; after "bSHOT" only
        // "SHOT" fits.
        Assert.Equal("abSHOT", TypeAll(matcher, "abSHOT"));
        Assert.Equal("SHOT", TypeAll(matcher, "bSHOT"));
        // "x" is too short and "a b" holds a space, so the matcher ignores them, just as IsUsable
        // rejects them.
        Assert.Null(TypeAll(matcher, " x"));
    }

    [Fact]
    public void EraseAndResetForgetTypedCharacters()
    {
        var matcher = new AbbreviationMatcher();
        matcher.SetAbbreviations(["sig"]);

        TypeAll(matcher, "sx");
        // Erase drops the held 'x', leaving "s" for "ig" to complete.
        matcher.Erase();
        Assert.Equal("sig", TypeAll(matcher, "ig"));
        TypeAll(matcher, "si");
        // Reset empties the buffer, so 'g' after "si" completes nothing.
        matcher.Reset();
        Assert.Null(matcher.Type('g'));
    }

    [Fact]
    public void FullBufferKeepsTheMostRecentCharacters()
    {
        var matcher = new AbbreviationMatcher();
        matcher.SetAbbreviations(["date"]);

        Assert.Equal("date", TypeAll(matcher, "xxxxxxxxxxdate"));
        TypeAll(matcher, "xxxxxxxxxx");
        // Held stops at 4, the length of the longest abbreviation "date", so older characters fall
        // out.
        Assert.Equal(4, matcher.Held);
        // Thirty-two family emoji count as 32 characters but take 352 UTF-16 units.
        var family = string.Concat(Enumerable.Repeat("👨‍👩‍👧‍👦", 32));
        matcher.SetAbbreviations(["date", family]);
        // With the 32-element family as the longest abbreviation, the buffer holds 32 elements,
        // and the family still matches after 400 x's.
        Assert.Equal(family, TypeAll(matcher, new string('x', 400) + family));
    }

    [Fact]
    public void NoSetMatchesNothingAndDropsWhatWasTyped()
    {
        var matcher = new AbbreviationMatcher();

        TypeAll(matcher, "si");
        matcher.SetAbbreviations(["sig"]);
        // The earlier "si" is not kept, so 'g' alone is held and matches nothing.
        Assert.Null(matcher.Type('g'));
        Assert.Equal(1, matcher.Held);
        matcher.SetAbbreviations([]);
        // With an empty set, nothing typed is held at all.
        matcher.Type('s');
        Assert.Equal(0, matcher.Held);
    }
}
