/*
 * Tests LibraryFile, which writes a SnippetLibrary to JSON text and parses it back. Groups,
 * snippets and tombstones must survive a round trip, and fields it does not know stay in each
 * item's Extra. Hand-edited files with comments and trailing commas are accepted. A rich body
 * travels in a "rich" field only while it still matches the plain text.
 */
using System.Text.Json;
using MilaVan.Core;

namespace MilaVan.Tests.Core;

public class LibraryFileTests
{
    static readonly DateTimeOffset Noon = new(2024, 3, 5, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void WrittenLibraryReadsBackTheSame()
    {
        var group = new SnippetGroup("G1", "Work", Noon);
        var snippet = new Snippet("S1", "Thanks", "thx", "Many\nthanks", "G1", Noon.AddDays(-1), Noon);
        var library = new SnippetLibrary(1, [group], [snippet], [new Tombstone("S0", Noon)]);

        var read = LibraryFile.Parse(LibraryFile.Write(library));

        Assert.Equal(group, read.Groups.Single());
        Assert.Equal(snippet, read.Snippets.Single());
        Assert.Equal(new Tombstone("S0", Noon), read.Deleted.Single());
    }

    [Fact]
    public void UnknownFieldsSurviveATrip()
    {
        const string json = """
            { "version": 7, "owner": "x", "groups": [ { "id": "G", "name": "n", "modified": "2024-03-05T12:00:00Z", "color": "red" } ],
              "snippets": [ { "id": "S", "text": "t", "modified": "2024-03-05T12:00:00Z", "tags": ["a", 2] } ], "deleted": [] }
            """;

        // Version 7 and the unknown owner, color and tags fields survive a parse, write and parse
        // again.
        var again = LibraryFile.Parse(LibraryFile.Write(LibraryFile.Parse(json)));

        Assert.Equal(7, again.Version);
        Assert.Equal("x", again.Extra!["owner"].GetString());
        Assert.Equal("red", again.Groups.Single().Extra!["color"].GetString());
        // Whitespace is stripped because the writer may indent the kept JSON.
        Assert.Equal("[\"a\",2]", again.Snippets.Single().Extra!["tags"].GetRawText().Replace(" ", "").Replace("\n", ""));
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("[]")]
    [InlineData("{ \"groups\": [] }")]
    [InlineData("{ \"snippets\": {} }")]
    public void WhatIsNoSnippetsFileIsRejected(string json) =>
        Assert.Throws<FormatException>(() => LibraryFile.Parse(json));

    [Fact]
    public void ReadingSkipsItemsWithoutIdAndTakesDefaults()
    {
        const string json = """
            { // hand edited
              "version": "two",
              "snippets": [ { "name": "no id" }, { "id": "S", "text": "a\r\nb", "group": "", "modified": "2024-03-05T12:00:05.7" }, 3, ],
              "deleted": [ { "id": "D" }, { "id": "E", "modified": "2024-03-05T13:00:00+01:00" } ] }
            """;

        var library = LibraryFile.Parse(json);

        // A version that is not a number becomes CurrentVersion.
        Assert.Equal(SnippetLibrary.CurrentVersion, library.Version);
        // The item with no id and the bare 3 are skipped, leaving one snippet; CRLF becomes LF and
        // an empty group becomes null.
        var snippet = library.Snippets.Single();
        Assert.Equal("a\nb", snippet.Text);
        Assert.Null(snippet.Group);
        // Without an offset the moment is UTC, cut to the second; created falls back to it.
        Assert.Equal(Noon.AddSeconds(5), snippet.Modified);
        Assert.Equal(snippet.Modified, snippet.Created);
        // D has no modified time and is dropped; E at 13:00+01:00 is noon UTC.
        Assert.Equal(new Tombstone("E", Noon), library.Deleted.Single());
    }

    [Fact]
    public void WithoutDeletedLeavesTheArrayOut()
    {
        var library = SnippetLibrary.Empty with { Deleted = [new Tombstone("S", Noon)] };

        // Passing withDeleted false leaves the deleted array out altogether.
        using var written = JsonDocument.Parse(LibraryFile.Write(library, withDeleted: false));

        Assert.False(written.RootElement.TryGetProperty("deleted", out _));
    }

    [Fact]
    public void RichBodyTravelsInItsOwnField()
    {
        var rich = new RichDocument([new RichParagraph([new TextRun("Hi ", Bold: true), new TextRun("there")], RichList.Bullet, 1)]);
        var snippet = new Snippet("S", "n", "hi", "\t• Hi there", null, Noon, Noon, Rich: rich);

        string json = LibraryFile.Write(SnippetLibrary.Empty with { Snippets = [snippet] });
        var read = LibraryFile.Parse(json).Snippets.Single();

        // The rich body reads back equal, and Extra stays null, so "rich" is written only once and
        // not also kept as an unknown field.
        Assert.Equal(rich, read.Rich);
        Assert.Null(read.Extra);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(json, "\"rich\""));
    }

    [Fact]
    public void RichForTextEditedElsewhereIsDropped()
    {
        var rich = new RichDocument([new RichParagraph([new TextRun("old", Italic: true)])]);
        string json = LibraryFile.Write(SnippetLibrary.Empty with { Snippets = [new Snippet("S", "", "", "old", null, Noon, Noon, Rich: rich)] });

        // The replacement relies on the writer putting a space after the colon. Once the text no
        // longer matches the rich body, that body is dropped rather than restored.
        var read = LibraryFile.Parse(json.Replace("\"text\": \"old\"", "\"text\": \"new\"")).Snippets.Single();

        Assert.Null(read.Rich);
        Assert.Null(read.Extra);
    }

    [Fact]
    public void RichOfAnotherVersionIsKeptAsItWas()
    {
        const string json = """{ "snippets": [ { "id": "S", "text": "t", "rich": { "version": 2, "x": 1 } } ] }""";

        var snippet = LibraryFile.Parse(json).Snippets.Single();
        // A rich body of version 2 is not read as Rich but is kept raw in Extra, so writing puts
        // it back unchanged.
        var again = LibraryFile.Parse(LibraryFile.Write(SnippetLibrary.Empty with { Snippets = [snippet] })).Snippets.Single();

        Assert.Null(again.Rich);
        Assert.Equal(2, again.Extra!["rich"].GetProperty("version").GetInt32());
    }
}
