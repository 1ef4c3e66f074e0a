/*
 * Tests the edits LibraryEdits makes to a SnippetLibrary. Each returns a new library, finds
 * snippets and groups by id ignoring case, and stamps what it changes with
 * SnippetLibrary.Stamp(Now). Now carries milliseconds, so the tests compare against Stamp instead
 * of Now.
 */
using MilaVan.Core;

namespace MilaVan.Tests.Core;

public class LibraryEditsTests
{
    static readonly DateTimeOffset Then = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
    static readonly DateTimeOffset Now = new(2024, 3, 5, 12, 0, 0, 400, TimeSpan.Zero);
    static readonly DateTimeOffset Stamp = SnippetLibrary.Stamp(Now);

    static Snippet Make(string id, string abbreviation, string? group = null, string name = "n") =>
        new(id, name, abbreviation, "text", group, Then, Then);

    static SnippetLibrary Of(params Snippet[] snippets) =>
        SnippetLibrary.Empty with { Groups = [new SnippetGroup("G", "Work", Then), new SnippetGroup("H", "Home", Then)], Snippets = snippets };

    [Fact]
    public void DuplicatePlacesCountedCopiesAfterTheirOriginals()
    {
        var library = Of(Make("A", "d1", "G", "Date"), Make("B", "d2"), Make("C", "", name: ""));

        // "a" and "A" name one snippet, so three copies are made, each placed straight after its
        // original in library order, whatever the request order. Copies keep their group and take
        // Stamp as both times.
        var (result, copies) = LibraryEdits.Duplicate(library, ["a", "A", "c", "B"], name => name + " copy", Now);

        Assert.Equal(["A", copies[0], "B", copies[1], "C", copies[2]], result.Snippets.Select(s => s.Id));
        var copy = result.Snippet(copies[0])!;
        Assert.Equal(("Date copy", "G", Stamp, Stamp), (copy.Name, copy.Group, copy.Created, copy.Modified));
        // The first copy takes d3, so the copy of d2 counts on to d4; no abbreviation gives none.
        Assert.Equal(["d1", "d3", "d2", "d4", "", ""], result.Snippets.Select(s => s.Abbreviation));
        // An empty name stays empty instead of going through the naming function.
        Assert.Equal("", result.Snippet(copies[2])!.Name);
    }

    /// <summary>
    /// Trailing digits count up keeping their width, mail09 to mail10 and a99 to a100. sig gets a
    /// 2, or 3 when sig2 is taken. A result past 32 characters gives no abbreviation.
    /// </summary>
    [Theory]
    [InlineData("mail09", "", "mail10")]
    [InlineData("a99", "", "a100")]
    [InlineData("sig", "sig2", "sig3")]
    [InlineData("abcdefghijklmnopqrstuvwxyzabcde9", "", "")]
    public void CopyAbbreviationCountsUpPastTakenOnes(string abbreviation, string taken, string expected) =>
        Assert.Equal(expected, LibraryEdits.CopyAbbreviation(abbreviation, new HashSet<string> { abbreviation, taken }));

    [Fact]
    public void DeleteRecordsEveryIdUnderTheLibrarysSpelling()
    {
        var library = Of(Make("Abc", "ab"), Make("B", "bb")) with { Deleted = [new Tombstone("ABC", Then), new Tombstone("Z", Then)] };

        // "aBC" removes Abc; its tombstone takes the library's spelling and replaces the old ABC
        // one. "gone" matches nothing yet is still recorded; new tombstones follow the kept ones.
        var result = LibraryEdits.Delete(library, ["aBC", "gone"], Now);

        Assert.Equal(["B"], result.Snippets.Select(s => s.Id));
        Assert.Equal([new Tombstone("Z", Then), new Tombstone("Abc", Stamp), new Tombstone("gone", Stamp)], result.Deleted);
        // Added again, it is no longer recorded as deleted.
        Assert.DoesNotContain(LibraryEdits.Add(result, Make("ABC", "ab")).Deleted, t => t.Id == "Abc");
    }

    [Fact]
    public void DeleteGroupTakesItsSnippetsAlong()
    {
        // A's group "g" matches G, so deleting the group takes A too and tombstones both.
        var result = LibraryEdits.DeleteGroup(Of(Make("A", "aa", "g"), Make("B", "bb", "H")), "G", Now);

        Assert.Equal(["H"], result.Groups.Select(g => g.Id));
        Assert.Equal(["B"], result.Snippets.Select(s => s.Id));
        Assert.Equal(["A", "G"], result.Deleted.Select(t => t.Id).Order());
        // Adding group "g" removes the G tombstone, again ignoring case.
        Assert.DoesNotContain(LibraryEdits.AddGroup(result, new SnippetGroup("g", "Work", Now)).Deleted, t => t.Id == "G");
    }

    [Fact]
    public void MoveStampsOnlySnippetsThatChangeGroup()
    {
        // A is already in G under "g" and keeps its spelling and time, B moves and is stamped, C
        // is not listed, and the unknown X is ignored.
        var result = LibraryEdits.Move(Of(Make("A", "aa", "g"), Make("B", "bb", "H"), Make("C", "cc")), ["a", "B", "X"], "G", Now);

        Assert.Equal<(string?, DateTimeOffset)>([("g", Then), ("G", Stamp), (null, Then)], result.Snippets.Select(s => (s.Group, s.Modified)));
    }

    [Fact]
    public void UpdateAndRenameStampOnlyTheMatchingItem()
    {
        var library = Of(Make("A", "aa"), Make("B", "bb"));

        // "a" finds A, and "h" finds group H.
        var updated = LibraryEdits.Update(library, Make("a", "zz"), Now);
        var renamed = LibraryEdits.RenameGroup(library, "h", "House", Now);

        Assert.Equal([("zz", Stamp), ("bb", Then)], updated.Snippets.Select(s => (s.Abbreviation, s.Modified)));
        Assert.Equal([("Work", Then), ("House", Stamp)], renamed.Groups.Select(g => (g.Name, g.Modified)));
    }

    [Fact]
    public void ChangePrefixSkipsClashesAndUnusableResults()
    {
        var library = Of(Make("A", ";date"), Make("B", ",sig"), Make("C", ";sig"), Make("D", ";a b"), Make("E", ";"), Make("F", ";x"), Make("G", "plain"));

        // ;date and ;x move to the new prefix. ;sig would clash with ,sig, and ;a b and ; would
        // give unusable abbreviations, so those keep their text and time, as does plain, which
        // lacks the prefix.
        var (result, changed, skipped) = LibraryEdits.ChangePrefix(library, ";", ",", Now);

        Assert.Equal([",date", ",sig", ";sig", ";a b", ";", ",x", "plain"], result.Snippets.Select(s => s.Abbreviation));
        Assert.Equal((2, 2), (changed, skipped));
        Assert.Equal([Stamp, Then, Then, Then, Then, Stamp, Then], result.Snippets.Select(s => s.Modified));
    }

    [Fact]
    public void ChangePrefixFreesTheOldAbbreviationForLaterOnes()
    {
        // Snippets are handled in order, so xxa becomes xa first and frees xxa for xxxa, leaving
        // nothing skipped.
        var (result, changed, skipped) = LibraryEdits.ChangePrefix(Of(Make("A", "xxa"), Make("B", "xxxa")), "xx", "x", Now);

        Assert.Equal(["xa", "xxa"], result.Snippets.Select(s => s.Abbreviation));
        Assert.Equal((2, 0), (changed, skipped));
        // With an empty old prefix, the new one is added only where it is not there already.
        var (fromNone, _, _) = LibraryEdits.ChangePrefix(Of(Make("A", ";ab"), Make("B", "cd")), "", ";", Now);
        Assert.Equal([";ab", ";cd"], fromNone.Snippets.Select(s => s.Abbreviation));
    }

    [Fact]
    public void StarterHoldsFourSnippetsUnderThePrefix()
    {
        var texts = new StarterTexts("Start", "Date", "Mail", "me@x", "Signature", "Best\r\nMe", "Thanks", "Thank you");

        // The group name and the texts come from StarterTexts, and abbreviations are the prefix
        // plus date, email, sig and thx. The date snippet holds {date}, and CRLF in the signature
        // becomes LF.
        var starter = LibraryEdits.Starter(texts, ";", Now);

        var group = starter.Groups.Single();
        Assert.Equal("Start", group.Name);
        Assert.Equal([";date", ";email", ";sig", ";thx"], starter.Snippets.Select(s => s.Abbreviation));
        Assert.Equal(["{date}", "me@x", "Best\nMe", "Thank you"], starter.Snippets.Select(s => s.Text));
        Assert.All(starter.Snippets, s => Assert.Equal((group.Id, Stamp), (s.Group, s.Modified)));
    }

    [Fact]
    public void ExportOfSomeSnippetsKeepsOnlyTheirGroups()
    {
        var library = Of(Make("A", "aa", "g"), Make("B", "bb", "H"), Make("C", "cc")) with { Deleted = [new Tombstone("Z", Then)] };

        // "a" finds A, and only group G, which A uses, goes along.
        var some = LibraryEdits.Export(library, ["a", "C"]);

        Assert.Equal(["A", "C"], some.Snippets.Select(s => s.Id));
        Assert.Equal(["G"], some.Groups.Select(g => g.Id));
        Assert.Empty(some.Deleted);
        // Tombstones are left out of an export even when the whole library is exported.
        Assert.Empty(LibraryEdits.Export(library).Deleted);
    }
}
