using MilaVan.Core;

namespace MilaVan.Tests.Core;

public class SnippetSearchTests
{
    static Snippet Make(string name, string abbreviation, string text = "") =>
        new(name, name, abbreviation, text, null, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);

    static IEnumerable<string> Find(string query, params Snippet[] snippets) =>
        SnippetSearch.Find(query, snippets).Select(s => s.Name);

    [Fact]
    public void RanksAbbreviationThenNamePrefixThenInsideThenText()
    {
        Snippet[] snippets = [
            Make("Body", "x1", "the sig is here"), Make("My sig", "x2", "sig"), Make("Signature", "x3"),
            Make("Other", "mysig"), Make("Closing", "sig"), Make("Extra", "signoff"), Make("Sigother", "osig"), Make("None", "x4", "nothing")];

        // Whole abbreviation 1000+50, abbreviation prefix 500+50, name prefix 60, inside the
        // abbreviation 50, inside the name 40, text 10 only where nothing else matched; a word
        // counts at its best place only, and equal scores go by name.
        Assert.Equal(["Closing", "Extra", "Signature", "Sigother", "Other", "My sig", "Body"], Find(" sig ", snippets));
    }

    [Fact]
    public void EveryWordHasToMatchSomewhere()
    {
        Snippet[] snippets = [Make("Mail home", "mh"), Make("Mail", "mw", "work address"), Make("Work", "wk")];

        Assert.Equal(["Mail"], Find("work mail", snippets));
    }

    [Fact]
    public void CaseAccentsAndWidthDoNotMatter()
    {
        Assert.Equal(["Café Adresse"], Find("CAFE ａｄｒ", Make("Café Adresse", "ca")));
    }

    [Fact]
    public void EmptySearchListsEverythingByName()
    {
        Assert.Equal(["alpha", "Beta", "gamma"], Find("  ", Make("gamma", "g1"), Make("Beta", "b1"), Make("alpha", "a1")));
    }
}
