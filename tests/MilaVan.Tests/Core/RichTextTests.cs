/*
 * Tests rich snippet bodies end to end. Documents are written to the clipboard as HTML and RTF and
 * read back from pasted HTML. They are stored in snippet JSON with pictures inline or as files.
 * The editor's document operations are covered too: plain-text projection, normalising, replacing,
 * links and filling picture data. Pictures are keyed by RichPicture.NewId from their bytes, so a
 * picture read back gets the same id it was written with.
 */
using System.Text;
using System.Text.Json;
using MilaVan.Core;

namespace MilaVan.Tests.Core;

public class RichTextTests
{
    /// <summary>
    /// A 40 by 20 PNG shared by the sample and several tests.
    /// </summary>
    static readonly RichPicture Photo = RichPicture.Of(Images.Png(40, 20), Pictures.Png);

    /// <summary>
    /// Paragraph with a list kind and nesting level.
    /// </summary>
    static RichParagraph P(RichList list, int level, params RichRun[] runs) => new(runs, list, level);
    static RichParagraph P(params RichRun[] runs) => new(runs);
    /// <summary>
    /// Every document from Doc registers Photo under its id, so picture runs can refer to it.
    /// </summary>
    static RichDocument Doc(params RichParagraph[] paragraphs) =>
        new(paragraphs, new Dictionary<string, RichPicture> { [Photo.NewId] = Photo });

    /// <summary>A snippet with bold text, nested lists, a link and a picture.</summary>
    static readonly RichDocument Sample = Doc(
        P(new TextRun("Hello "), new TextRun("wörld", Bold: true)),
        P(RichList.Bullet, 0, new TextRun("one")),
        P(RichList.Bullet, 1, new TextRun("two")),
        P(RichList.Number, 0, new TextRun("first")),
        P(new TextRun("see "), new TextRun("site", Link: "https://example.org/")),
        P(new PictureRun(Photo.NewId, 40, 20)));

    [Fact]
    public void CopiedSnippetPastesBackAsTheSameDocument()
    {
        // The payload's plain text comes from the expansion's own Text, not from the rich body.
        var payload = ClipboardPayload.For(new Expansion("plain", null) { Rich = Sample });

        var reading = RichHtmlReader.Read(payload.Html!);

        Assert.Equal("plain", payload.Text);
        // Reading the written HTML must give the normalised sample back.
        Assert.Equal(RichText.Normalize(Sample), reading.Document);
        Assert.Equal(0, reading.TooLarge);
        // The sample holds text besides its picture, so no standalone picture travels.
        Assert.Null(payload.Picture);
        Assert.Contains("{\\b w\\u246?rld}", payload.Rtf);
    }

    [Fact]
    public void HtmlFormatOffsetsAreUtf8Bytes()
    {
        const string fragment = "<b>Café €</b>";
        // "é" and "€" take several UTF-8 bytes, so offsets counted in characters would cut the
        // fragment short.
        var format = RichClipboard.HtmlFormat(fragment);
        var bytes = Encoding.UTF8.GetBytes(format);

        int Offset(string name) => RichClipboard.HtmlOffset(format, name);
        Assert.Equal(fragment, Encoding.UTF8.GetString(bytes[Offset("StartFragment")..Offset("EndFragment")]));
        Assert.StartsWith("<html>", Encoding.UTF8.GetString(bytes[Offset("StartHTML")..]));
        // EndHTML is the total byte length.
        Assert.Equal(bytes.Length, Offset("EndHTML"));
        // A header field that is absent reads as -1.
        Assert.Equal(-1, Offset("SourceURL"));
    }

    [Fact]
    public void HtmlKeepsSpacesTabsAndNestsListsAndLinks()
    {
        var document = new RichDocument([
            P(new TextRun(" a  b<\t"), new TextRun("c", true, true, Link: "https://x.org/?a=1&b=2"),
                new TextRun("d", Link: "https://x.org/?a=1&b=2")),
            P(RichList.Bullet, 0, new TextRun("a")),
            P(RichList.Bullet, 1, new TextRun("b")),
            P(RichList.Number, 0, new TextRun("c")),
            P(new TextRun("e"))]);

        // A leading space and the second of two spaces become &nbsp; so they survive HTML
        // whitespace collapsing. The tab is wrapped in a pre span. Adjacent runs with the same
        // link share one anchor, with emphasis nested inside. "&" is escaped in the href. A level
        // 1 bullet nests inside the previous item.
        Assert.Equal(
            "&nbsp;a &nbsp;b&lt;<span style=\"white-space:pre\">\t</span>" +
            "<a href=\"https://x.org/?a=1&amp;b=2\"><b><i>c</i></b>d</a>" +
            "<ul><li>a<ul><li>b</li></ul></li></ul><ol><li>c</li></ol>e",
            RichClipboard.Html(document));
    }

    [Fact]
    public void RtfWritesListsLinksEscapesAndPictures()
    {
        var rtf = RichClipboard.Rtf(Sample);

        Assert.StartsWith("{\\rtf1", rtf);
        Assert.EndsWith("}", rtf);
        Assert.Contains("{\\pntext\\f1\\'B7\\tab}", rtf);
        // Level 1 gets a larger left indent than level 0, with a negative first-line indent for
        // the marker.
        Assert.Contains("\\fi-360\\li1080 {two}", rtf);
        Assert.Contains("{\\pntext\\f0 1.\\tab}", rtf);
        Assert.Contains("{\\field{\\*\\fldinst{HYPERLINK \"https://example.org/\"}}{\\fldrslt{\\cf1\\ul {site}}}}", rtf);
        // The goal size is 15 twips per pixel: 40 × 15 = 600, 20 × 15 = 300.
        Assert.Contains("{\\pict\\pngblip\\picw40\\pich20\\picwgoal600\\pichgoal300\r\n89504e47", rtf);
        // Balanced braces mean every group opened is closed.
        Assert.Equal(rtf.Count(c => c == '{'), rtf.Count(c => c == '}'));
        // Backslash and braces are escaped, tab and newline become control words, and the control
        // character is dropped. Code points above 32767 are written as signed 16-bit numbers, so
        // U+FFFD becomes -3.
        Assert.Equal("\\\\\\{\\}\\tab \\line \\u233?\\u-3?", RichClipboard.Escape("\\{}\t\n\u0001é\uFFFD"));
    }

    [Fact]
    public void OnlyAPictureWithDataTravelsAsAPictureAndRtfTakesItsConversion()
    {
        var gif = RichPicture.Of(Images.Gif(8, 4), Pictures.Gif);
        var alone = new RichDocument([P(new PictureRun(gif.NewId, 0, 0))],
            new Dictionary<string, RichPicture> { [gif.NewId] = gif });
        var converted = RichPicture.Of(Images.Png(8, 4), Pictures.Png);

        // The converter passed here supplies the PNG that RTF embeds for the GIF.
        var payload = ClipboardPayload.For(new Expansion("", null) { Rich = alone }, _ => converted);

        // A document holding only a picture sends that picture itself, still a GIF.
        Assert.Equal(gif, payload.Picture);
        Assert.Contains("data:image/gif;base64,", payload.Html);
        // RTF uses the converted PNG: 8 × 15 = 120 and 4 × 15 = 60 twips.
        Assert.Contains("\\pngblip\\picw8\\pich4\\picwgoal120\\pichgoal60", payload.Rtf);
        // Without a converter the GIF is left out of the RTF.
        Assert.DoesNotContain("\\pict", RichClipboard.Rtf(alone));
        // Even an empty text run beside the picture means it is not alone.
        Assert.Null(ClipboardPayload.OnlyPicture(new RichDocument([P(new TextRun(""), new PictureRun(gif.NewId, 0, 0))],
            alone.Pictures)));
        // A picture known only by its file name has no data to send.
        Assert.Null(ClipboardPayload.OnlyPicture(new RichDocument([P(new PictureRun("x", 0, 0))],
            new Dictionary<string, RichPicture> { ["x"] = new(Pictures.Png, "f.png") })));
    }

    [Theory]
    [InlineData("<p>a\n   b </p>\n<p>c</p>", "a b\nc")]
    [InlineData("<b>old</b> <b>text</b>", "old text")]
    [InlineData("<p>one<p>two", "one\ntwo")]
    [InlineData("<ul><li>a<br>b<li>c</ul>", "• a\nb\n• c")]
    [InlineData("<ol><li>a<ol><li>b</ol><li>c</li></ol>x", "1. a\n\t1. b\n1. c\nx")]
    [InlineData("<table><tr><td>a</td><td>b</td></tr></table>", "a\tb")]
    [InlineData("x<script>y</script>z<style>w", "xz")]
    [InlineData("<span style='display:none'>x</span><i hidden>y</i>z", "z")]
    [InlineData("<pre>a\n  b</pre>", "a\n  b")]
    [InlineData("a &amp; b < c&nbsp;&nbsp;d", "a & b < c  d")]
    [InlineData("Version:0.9\r\nStartHTML:1\r\n<html><body>out<!--StartFragment-->in<!--EndFragment-->out</body></html>", "in")]
    [InlineData("<br><p></p>a<br><br>", "a")]
    public void HtmlReaderKeepsTheTextAsItRenders(string html, string plain) =>
        Assert.Equal(plain, RichText.PlainText(RichHtmlReader.Read(html).Document));

    [Fact]
    public void HtmlReaderTakesEmphasisFromTagsAndStyles()
    {
        // Inline styles override the enclosing tag in either direction. A javascript link keeps
        // its text but loses the link, and the surrounding spaces of an href are trimmed.
        var document = RichHtmlReader.Read(
            "<b>a<span style='font-weight:normal'>b</span></b><span style='font-weight: 700 !important'>c</span>" +
            "<i style='font-style:normal'>d</i><span style='text-decoration:underline'>e</span>" +
            "<a href='javascript:alert(1)'>f</a><a href=' https://x.org '>g</a>").Document;

        Assert.Equal([
            new TextRun("a", Bold: true), new TextRun("b"), new TextRun("c", Bold: true), new TextRun("d"),
            new TextRun("e", Underline: true), new TextRun("f"), new TextRun("g", Link: "https://x.org"),
        ], document.Paragraphs.Single().Runs);
    }

    [Fact]
    public void HtmlReaderTakesPicturesByTheirBytes()
    {
        string Img(byte[] data, string type, string size = "") =>
            $"<img src=\"data:{type};base64,{Convert.ToBase64String(data)}\"{size}>";
        var wide = Images.Png(400, 200);
        // Inputs: a PNG labelled jpg with only a height, a styled width, a GIF labelled png, nine
        // zero bytes, a relative source, bad base64, and the wide PNG padded past 5 MB.
        var html = Img(wide, "image/jpg", " height=100") + Img(wide, "image/png", " style='width:1200px'") +
            Img(Images.Gif(3, 3), "image/png") + Img(new byte[9], "image/png") + "<img src='a.png'>" +
            "<img src='data:image/png;base64,!!'>" + Img([.. wide, .. new byte[5 * 1024 * 1024]], "image/png");

        var reading = RichHtmlReader.Read(html);

        var id = RichPicture.Of(wide, Pictures.Png).NewId;
        var gif = RichPicture.Of(Images.Gif(3, 3), Pictures.Gif);
        // Height 100 on a 400 by 200 image gives width 200 by aspect. The styled 1200 comes out as
        // 600 by 300. The same bytes twice share one id.
        Assert.Equal([new PictureRun(id, 200, 100), new PictureRun(id, 600, 300), new PictureRun(gif.NewId, 3, 3)],
            reading.Document.Paragraphs.Single().Runs);
        // The type comes from the bytes, not the label.
        Assert.Equal(Pictures.Gif, reading.Document.Picture(gif.NewId)!.Type);
        Assert.Equal(2, reading.Document.Pictures.Count);
        // The padded image is not kept and is counted as too large; the unreadable sources are
        // dropped without being counted.
        Assert.Equal(1, reading.TooLarge);
    }

    [Theory]
    [InlineData(PictureStorage.Inline)]
    [InlineData(PictureStorage.Files)]
    public void StoredRichBodyReadsBackTheSame(PictureStorage storage)
    {
        var stored = Write(Sample, "plain", storage);

        var (rich, dirty) = RichSnippetStorage.Current.Read(stored, "plain");

        Assert.False(dirty);
        Assert.Equal(Sample, rich);
        // Inline storage keeps picture bytes in the body; file storage reads back without them.
        Assert.Equal(storage == PictureStorage.Inline, rich!.Picture(Photo.NewId)!.Data is not null);
    }

    [Theory]
    [InlineData("{}", false)]
    [InlineData("{'rich':[]}", true)]
    [InlineData("{'rich':{'version':2,'text_sha256':'#','paragraphs':[{}]}}", true)]
    [InlineData("{'rich':{'version':1,'text_sha256':'00','paragraphs':[{}]}}", false)]
    [InlineData("{'rich':{'version':1,'text_sha256':'#','paragraphs':{}}}", true)]
    [InlineData("{'rich':{'version':1,'text_sha256':'#','paragraphs':[]}}", false)]
    public void StoredRichBodyThatCannotBeUsedIsNone(string json, bool malformed)
    {
        // Single quotes become double quotes, and "#" becomes the upper-case hash of "t", so the
        // hash compares without regard to case.
        var snippet = Json(json.Replace('\'', '"').Replace("#", RichFormatV1.TextHash("t").ToUpperInvariant()));

        // Rows: no rich key is simply absent. A non-object body, an unknown version and non-array
        // paragraphs count as malformed. A hash of other text, or an empty paragraph list, yields
        // nothing without being flagged.
        Assert.Equal(((RichDocument?)null, malformed), RichSnippetStorage.Current.Read(snippet, "t"));
    }

    [Fact]
    public void StoredRichBodyIsReadLeniently()
    {
        var gif = Convert.ToBase64String(Images.Gif(2, 2));
        var snippet = Json($$"""
            {"rich":{"version":1,"text_sha256":"{{RichFormatV1.TextHash("t")}}","paragraphs":[
              {"list":"bullet","level":12,"runs":[{"text":"a\r\nb","link":"javascript:x","bold":1,"italic":true},
                {"picture":"p","width":12.6},{"picture":""},{"other":1}]},
              {"list":"star","level":3,"runs":[]}],
             "pictures":{"p":{"type":"image/png","data":"{{gif}}"},"q":{"type":"image/bmp","file":"q.bmp"} } } }
            """);

        // Read leniently: level 12 is clamped to 8, CRLF becomes LF and the javascript link is
        // dropped. Bold 1 is not true, so it is ignored. Width 12.6 rounds to 13. The empty
        // picture id and the unknown run are skipped. The unknown list kind "star" leaves a plain,
        // empty paragraph.
        var rich = RichSnippetStorage.Current.Read(snippet, "t").Rich!;

        Assert.Equal([P(RichList.Bullet, 8, new TextRun("a\nb", Italic: true), new PictureRun("p", 13, 0)), P()],
            rich.Paragraphs);
        // The bytes are a GIF, which overrides the declared type.
        Assert.Equal(Pictures.Gif, rich.Picture("p")!.Type);
        Assert.Null(rich.Picture("q"));
    }

    [Fact]
    public void PlainTextNumbersListsAndMapsTheCaretPastPictures()
    {
        var document = Doc(
            P(RichList.Number, 0, new TextRun("a")),
            P(RichList.Number, 0, new TextRun("ab"), new PictureRun(Photo.NewId, 0, 0), new TextRun("cd")),
            P(RichList.Bullet, 1, new TextRun("x")),
            P(RichList.Bullet, 0, new TextRun("y")),
            P());

        // The caret at paragraph 1, offset 3 sits after "ab" and the picture. The picture counts
        // one in rich positions but nothing in plain text: "1. a\n" 5, "2. " 3, "ab" 2.
        Assert.Equal("1. a\n2. abcd\n\t• x\n• y\n", RichText.PlainText(document, new RichPosition(1, 3), out var caret));
        Assert.Equal(5 + 3 + 2, caret);
        // Numbered items count 1 and 2. Bullets show 1, and the plain paragraph 0.
        Assert.Equal([1, 2, 1, 1, 0], RichText.Numbers(document));
        RichText.PlainText(document, new RichPosition(4, 9), out caret);
        // A position past the end clamps to the plain length, 5 + 8 + 5 + 4 = 22.
        Assert.Equal(22, caret);
    }

    [Fact]
    public void BodyIsPlainUnlessFormattedAndNormalizeTidiesIt()
    {
        // Unformatted text comes back as plain only, with CRLF turned into LF.
        Assert.Equal(("a\nb\n", (RichDocument?)null), RichText.Body(RichText.FromPlain("a\r\nb\n")));

        var (plain, formatted) = RichText.Body(new RichDocument(
            [P(new TextRun("a", Bold: true), new TextRun(""), new TextRun("b", Bold: true)), new RichParagraph([], RichList.None, 3),
             P(RichList.Bullet, 20, new TextRun("c"))],
            new Dictionary<string, RichPicture> { ["unused"] = Photo }));

        // Adjacent bold runs merge and the empty run goes. A level on a non-list paragraph is
        // dropped, level 20 clamps to 8 (eight tabs), and the unused picture is removed.
        Assert.Equal("ab\n\n\t\t\t\t\t\t\t\t• c", plain);
        Assert.Equal(new RichDocument([P(new TextRun("ab", Bold: true)), P(), P(RichList.Bullet, 8, new TextRun("c"))]),
            formatted);
    }

    [Fact]
    public void ReplaceJoinsTheInsertToTheTextAroundIt()
    {
        var document = Doc(P(new TextRun("hello "), new PictureRun(Photo.NewId, 0, 0), new TextRun(" world")));

        // The range is given end first and covers only the picture (offsets 6 to 7). The two
        // inserted paragraphs join the text on either side, and the caret lands after "new".
        var (replaced, caret) = RichText.Replace(document, new RichPosition(0, 7), new RichPosition(0, 6),
            RichText.FromPlain("big\nnew"));

        Assert.Equal(new RichDocument([P(new TextRun("hello big")), P(new TextRun("new world"))]), replaced);
        Assert.Equal(new RichPosition(1, 3), caret);

        var item = new RichDocument([P(RichList.Number, 2, new TextRun("item"))]);
        // Into an empty document an inserted list paragraph keeps its list and level.
        Assert.Equal(item, RichText.Replace(RichDocument.Empty, default, default, item).Document);
        // Into existing text it merges with the host paragraph and takes the host's plain form.
        Assert.Equal(RichText.FromPlain("xitem"),
            RichText.Replace(RichText.FromPlain("x"), new RichPosition(0, 1), new RichPosition(0, 1), item).Document);
    }

    [Fact]
    public void LinkIsSetOnTextAndFoundAroundTheCaret()
    {
        // Offsets 1 to 5 cut runs at both ends; the bold run keeps its bold on both halves.
        var document = RichText.SetLink(Doc(P(new TextRun("go "), new TextRun("there", Bold: true), new TextRun(" now"))),
            new RichPosition(0, 1), new RichPosition(0, 5), "https://x.org");

        Assert.Equal([new TextRun("g"), new TextRun("o ", Link: "https://x.org"),
            new TextRun("th", true, Link: "https://x.org"), new TextRun("ere", true), new TextRun(" now")],
            document.Paragraphs[0].Runs);
        // At offset 5, the link's end, the caret still finds the whole link range.
        Assert.Equal((new RichPosition(0, 1), new RichPosition(0, 5), "https://x.org"),
            RichText.LinkAt(document, new RichPosition(0, 5))!.Value);
        Assert.Null(RichText.LinkAt(document, new RichPosition(0, 7)));
    }

    [Theory]
    [InlineData("  https://x.org/a ", "https://x.org/a")]
    [InlineData("example.com", "https://example.com")]
    [InlineData("me@example.com", "mailto:me@example.com")]
    [InlineData("javascript:alert(1)", null)]
    [InlineData("two words.com", null)]
    [InlineData("readme", null)]
    public void TypedAddressBecomesASafeLink(string typed, string? link) =>
        Assert.Equal(link, RichText.MakeLink(typed));

    [Fact]
    public void WithDataFillsOnlyPicturesThatLackIt()
    {
        var filed = new RichPicture(Pictures.Png, "f.png");
        var missing = new RichPicture(Pictures.Png, "m.png");
        var document = new RichDocument([P()],
            new Dictionary<string, RichPicture> { ["held"] = Photo, ["filed"] = filed, ["missing"] = missing });

        // The loader is asked only for pictures without bytes. Those already holding bytes keep
        // the same array, and a null answer leaves the data null.
        var shown = RichText.WithData(document, p => p == filed ? [7] : p == missing ? null : [9]);

        Assert.Equal([7], shown.Picture("filed")!.Data);
        Assert.Same(Photo.Data, shown.Picture("held")!.Data);
        Assert.Null(shown.Picture("missing")!.Data);
    }

    /// <summary>
    /// RichSnippetStorage writes its properties into an object that is already open, so this helper
    /// opens and closes one around it.
    /// </summary>
    static JsonElement Write(RichDocument document, string text, PictureStorage storage)
    {
        using var stream = new MemoryStream();
        // The writer's scope ends before ToArray, so everything written is flushed into the stream
        // first.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            RichSnippetStorage.Current.Write(writer, document, text, storage);
            writer.WriteEndObject();
        }
        return Json(Encoding.UTF8.GetString(stream.ToArray()));
    }

    /// <summary>
    /// Clone gives an element that no longer depends on the parsed document.
    /// </summary>
    static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();
}
