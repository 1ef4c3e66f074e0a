/*
 * Tests bringing snippets into an existing library, either from a file LibraryFile wrote or from
 * rows CsvImport parsed. Here holds group G named Work, snippets A, B and C, and tombstones D and
 * Z. Each test checks what LibraryEdits.Import or ImportCsv adds, skips, merges or brings back
 * from deletion against it.
 */
using MilaVan.Core;

namespace MilaVan.Tests.Core;

public class ImportTests
{
    static readonly DateTimeOffset Then = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
    static readonly DateTimeOffset Now = new(2024, 3, 5, 12, 0, 0, TimeSpan.Zero);

    static Snippet Make(string id, string abbreviation, string? group = null, DateTimeOffset? modified = null, string text = "t") =>
        new(id, "n", abbreviation, text, group, Then, modified ?? Then);

    static readonly SnippetLibrary Here = SnippetLibrary.Empty with
    {
        Groups = [new SnippetGroup("G", "Work", Then)],
        Snippets = [Make("A", "aa", "G"), Make("B", "bb"), Make("C", "cc")],
        Deleted = [new Tombstone("D", Then), new Tombstone("Z", Then)],
    };

    [Fact]
    public void LibraryFileImportsIntoTheLibrary()
    {
        string file = LibraryFile.Write(SnippetLibrary.Empty with
        {
            Groups = [new SnippetGroup("X", "work", Now)],
            Snippets = [Make("D", "dd", "X", Now, "new one")],
        });

        var result = LibraryEdits.Import(Here, LibraryFile.Parse(file), Now);

        // The group joins the one of that name; the snippet deleted here comes back.
        Assert.Equal((1, 0), (result.Added, result.Skipped));
        Assert.Equal(["G"], result.Library.Groups.Select(g => g.Id));
        // Group X is named "work" and folds into G because names match ignoring case; the snippet
        // keeps its own created and modified times.
        Assert.Equal(new Snippet("D", "n", "dd", "new one", "G", Then, Now), result.Library.Snippet("D"));
        Assert.Equal(["Z"], result.Library.Deleted.Select(t => t.Id));
    }

    [Fact]
    public void ImportReplacesOnlyNewerSnippetsWithFreeAbbreviations()
    {
        var imported = SnippetLibrary.Empty with
        {
            Groups = [new SnippetGroup("g", "Other", Now), new SnippetGroup("N", "New", Now)],
            Snippets = [
                Make("a", "aa", "g", Now, "newer"), Make("B", "bb", null, Then.AddDays(-1), "older"),
                Make("C", "aa", null, Now, "newer, abbreviation taken"), Make("E", "bb", "N"), Make("F", "ff", "Q"), Make("H", "", "N")],
        };

        var result = LibraryEdits.Import(Here, imported, Now);

        // "a" matches A ignoring case; it is newer, so it replaces A and keeps group "g", which
        // matches G. B is older, and C and E would take the abbreviations aa and bb, so those
        // three are skipped. F's unknown group Q leaves it ungrouped, and H with no abbreviation
        // brings group N along.
        Assert.Equal((3, 3), (result.Added, result.Skipped));
        Assert.Equal(["a:newer:g", "B:t:", "C:t:", "F:t:", "H:t:N"], result.Library.Snippets.Select(s => $"{s.Id}:{s.Text}:{s.Group}"));
        Assert.Equal(["G", "N"], result.Library.Groups.Select(g => g.Id));
    }

    [Fact]
    public void CsvRowsJoinTheGroupOfThatName()
    {
        // The header row is dropped. "aa" is taken, the second "hi" clashes with the first, and
        // "x" is too short, so those are skipped; the blank abbreviation trims to none and is
        // added.
        var rows = CsvImport.Parse("Abbreviation,Text,Name\r\nhi,Hello,Greeting\naa,taken\nhi,again\nx,too short\n ,no abbreviation\n");

        // "WORK" names the existing group Work, so no group is made.
        var result = LibraryEdits.ImportCsv(Here, rows, "WORK", Now);

        Assert.Equal((2, 3), (result.Added, result.Skipped));
        Assert.Single(result.Library.Groups);
        Assert.Equal(("", "no abbreviation"), (result.Library.Snippets[^1].Abbreviation, result.Library.Snippets[^1].Text));
        var added = result.Library.Snippets[^2];
        // The third column becomes the name, and the added snippet is stamped with Now.
        Assert.Equal(("Greeting", "hi", "Hello", "G", Now), (added.Name, added.Abbreviation, added.Text, added.Group, added.Modified));
    }

    [Fact]
    public void CsvMakesANewGroupOnlyWhenARowIsAdded()
    {
        // Mail is made only when a row gets in; when "aa" is skipped no empty group is left
        // behind.
        var added = LibraryEdits.ImportCsv(Here, [new CsvSnippet("", "hi", "Hello")], "Mail", Now).Library;
        var none = LibraryEdits.ImportCsv(Here, [new CsvSnippet("", "aa", "Hello")], "Mail", Now).Library;
        var existing = LibraryEdits.ImportCsv(Here, [new CsvSnippet("", "aa", "Hello")], "Work", Now).Library;

        Assert.Equal(added.Groups[^1].Id, added.Snippets[^1].Group);
        Assert.Equal(["Work", "Mail"], added.Groups.Select(g => g.Name));
        Assert.Equal(["Work"], none.Groups.Select(g => g.Name));
        Assert.Equal(["Work"], existing.Groups.Select(g => g.Name));
    }

    [Fact]
    public void CsvQuotingFollowsRfc4180()
    {
        // A quoted field may hold commas, doubled quotes and a CRLF that turns into LF, and the
        // blank line is skipped. In an unquoted field a quote stays literal. The name is trimmed
        // but the text keeps its trailing space, q's text joins the quoted x to y, and a lone
        // empty quoted field gives no row.
        const string csv = "\"a,b\",\"say \"\"hi\"\"\r\nnext\"\r\n\r\nplain,it\"s , name \nq,\"x\"y\n\"\"\n";

        var rows = CsvImport.Parse(csv);

        Assert.Equal([new CsvSnippet("", "a,b", "say \"hi\"\nnext"), new CsvSnippet("name", "plain", "it\"s "), new CsvSnippet("", "q", "xy")], rows);
    }

    /// <summary>
    /// Parse throws when no row has both an abbreviation or none and some text: empty input, only a
    /// header, or rows with no text.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("abbreviation,text\r\n")]
    [InlineData("hi,\n,  \nonly\n")]
    public void CsvWithoutUsableRowsIsRejected(string csv) =>
        Assert.Throws<FormatException>(() => CsvImport.Parse(csv));

    [Theory]
    [InlineData("  \r\n  Hello there \nWorld", "Hello there")]
    [InlineData(" \n\t", "")]
    public void FirstLineIsTheFirstNonBlankLineTrimmed(string text, string expected) =>
        Assert.Equal(expected, CsvImport.FirstLine(text));
}
