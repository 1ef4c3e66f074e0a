/*
 * Tests placeholder expansion in plain and rich snippet bodies. {date}, {time}, {clipboard} and
 * {cursor} are resolved against a fixed moment. Default formats follow a regional culture, while
 * names in custom formats follow a separate language culture. The clipboard is a callback, so
 * reads can be counted. Placeholders.Expand and RichPlaceholders.Expand must agree on text and
 * cursor.
 */
using System.Globalization;
using MilaVan.Core;

namespace MilaVan.Tests.Core;

public class PlaceholderTests
{
    /// <summary>
    /// Fixed moment so date and time output never depends on the clock.
    /// </summary>
    static readonly DateTime Now = new(2024, 3, 5, 14, 7, 9);
    /// <summary>
    /// Two different cultures reveal which part follows which: default {date} and {time} use the
    /// regional numeric form, while month and day names in custom formats come from the language
    /// culture.
    /// </summary>
    static readonly CultureInfo Regional = new("de-DE"), Language = new("fr-FR");

    static Expansion Expand(string text, Func<string>? clipboard = null) =>
        Placeholders.Expand(text, Now, Regional, Language, clipboard ?? (() => "clip"));

    static Expansion ExpandRich(RichDocument document, Func<string>? clipboard = null) =>
        RichPlaceholders.Expand(document, Now, Regional, Language, clipboard ?? (() => "clip"));

    [Fact]
    public void SnippetTextGetsItsPlaceholdersResolved()
    {
        var expansion = Expand("Am {date} um {time}: {clipboard}{cursor}!");

        // {cursor} adds no text. It lands at 28: 3 for "Am ", 10 for the date, 4 for " um ", 5 for
        // the time, 2 for ": " and 4 for "clip", just before "!".
        Assert.Equal(new Expansion("Am 05.03.2024 um 14:07: clip!", 28), expansion);
    }

    [Fact]
    public void CustomFormatsUseTheLanguagesNames()
    {
        Assert.Equal("5 mars 2024, mardi 14:07:09", Expand("{date:d MMMM yyyy}, {date:dddd} {time:HH:mm:ss}").Text);
    }

    [Fact]
    public void UnknownOrUnreadableBracesStayAsTyped()
    {
        // Unknown names, an unusable format, the wrong case and an unclosed brace all stay
        // literal. A valid placeholder nested inside other braces is still replaced.
        Assert.Equal("{name} {a05.03.2024} {date:%} {Date} {date", Expand("{name} {a{date}} {date:%} {Date} {date").Text);
    }

    [Fact]
    public void FirstCursorPlacesTheCursorAndOthersVanish()
    {
        // Only the first {cursor} sets the position (1); later ones are removed.
        Assert.Equal(new Expansion("ab", 1), Expand("a{cursor}b{cursor}"));
        Assert.Null(Expand("ab").Cursor);
    }

    [Theory]
    [InlineData("{clipboard}-{clipboard}", "x-x", 1)]
    [InlineData("no clipboard", "no clipboard", 0)]
    public void ClipboardIsReadAtMostOnce(string text, string expected, int reads)
    {
        int read = 0;
        string Clipboard() { read++; return "x"; }

        Assert.Equal(expected, Expand(text, Clipboard).Text);
        Assert.Equal(expected, ExpandRich(RichText.FromPlain(text), Clipboard).Text);
        // Each text is expanded twice, plain and rich, hence reads * 2: two {clipboard}
        // placeholders share one read, and none means no read.
        Assert.Equal(reads * 2, read);
    }

    [Theory]
    [InlineData("Hi {cursor}there {date}\nab{cursor}", 19)]
    [InlineData("{clipboard} {time}\n{cursor}👍🏽", 1)]
    [InlineData("plain {x}\nsecond", 0)]
    public void RichTextAgreesWithPlain(string text, int afterCursor)
    {
        // The clipboard value holds a newline, so the rich side must split paragraphs the same way
        // the plain side breaks lines.
        var plain = Expand(text, () => "a\nb");

        var rich = ExpandRich(RichText.FromPlain(text), () => "a\nb");

        // RichCharactersAfterCursor in the first row: "there " 6, the date 10, the break 1 and
        // "ab" 2 give 19. The second row shows the skin-toned emoji counting as one character.
        Assert.Equal((plain.Text, plain.Cursor, afterCursor), (rich.Text, rich.Cursor, rich.RichCharactersAfterCursor));
    }

    [Fact]
    public void RichReplacementTakesTheFormattingWherePlaceholderStarts()
    {
        // "{date}" is split across a bold and an italic run. The replacement takes bold, where the
        // placeholder starts. The leftover space keeps italic, and the {cursor} run disappears.
        var document = new RichDocument([new RichParagraph([
            new TextRun("Dear {da", Bold: true), new TextRun("te} ", Italic: true), new TextRun("{cursor}"),
            new PictureRun("p", 0, 0), new TextRun("x")])]);

        var expansion = ExpandRich(document);

        Assert.Equal([new TextRun("Dear 05.03.2024", Bold: true), new TextRun(" ", Italic: true), new PictureRun("p", 0, 0), new TextRun("x")],
            expansion.Rich!.Paragraphs.Single().Runs);
        // The picture is absent from the plain text, so the cursor is 16 ("Dear " 5, date 10,
        // space 1). In the rich body the picture and "x" count 2 after it.
        Assert.Equal(("Dear 05.03.2024 x", 16, 2), (expansion.Text, expansion.Cursor, expansion.RichCharactersAfterCursor));
    }
}
