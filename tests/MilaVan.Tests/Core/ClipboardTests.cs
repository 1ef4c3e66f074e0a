/*
 * Tests clipboard capture and clip history through in-memory fakes: Contents plays the clipboard's
 * named formats and Converter plays picture conversion. ClipboardCapture.Read turns offered
 * formats into a ClipCapture or a ClipSkip under ClipLimits. PasteFormats turns a stored ClipItem
 * back into formats, and reading those again must give the same hash. ClipHistoryRules covers
 * trimming by count or age, word search, snippet making and previews.
 */
using System.Text;
using MilaVan.Core;

namespace MilaVan.Tests.Core;

public class ClipboardTests
{
    /// <summary>What the clipboard holds: each format's bytes, and the size it reports.</summary>
    sealed class Contents(params ClipFormat[] formats) : IClipboardContents
    {
        /// <summary>
        /// SizeOf is the byte length and Read takes the first format with exactly that name,
        /// throwing through First when none has it, so capture code must ask by the offered
        /// spelling.
        /// </summary>
        public IReadOnlyList<string> Formats => [.. formats.Select(f => f.Name)];
        public long SizeOf(string format) => Read(format).Length;
        public byte[] Read(string format) => formats.First(f => f.Name == format).Data;
    }

    sealed class Converter : IClipPictures
    {
        /// <summary>
        /// ToPng throws, so no path in these tests may convert a picture to PNG.
        /// </summary>
        public ClipPicture ToPng(byte[] data, string format) => throw new NotSupportedException();
        /// <summary>
        /// The DIB is the PNG bytes behind the ASCII prefix "DIB", which keeps a converted copy
        /// easy to tell apart.
        /// </summary>
        public byte[] ToDib(byte[] png) => [.. "DIB"u8, .. png];
    }

    static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Text is encoded as UTF-16 little-endian unless another encoding is given.
    /// </summary>
    static ClipFormat F(string name, string text, Encoding? encoding = null) =>
        new(name, (encoding ?? Encoding.Unicode).GetBytes(text));

    /// <summary>
    /// A stored item keeps the capture's own hash, which lets a pasted round trip be compared by
    /// hash.
    /// </summary>
    static ClipItem Item(ClipCapture capture, string? picture = null) =>
        new("1", capture.Kind, Now, false, capture.Hash(), capture.Text, capture.Rtf, capture.Html, capture.Files, picture);

    [Fact]
    public void CopiedRichTextPastesBackAsTheSameCopy()
    {
        byte[] png = [0x89, 0x50, 0x4E, 0x47];
        // Every text format carries a NUL and trailing junk that capture must cut off. The RTF
        // name is lower-case and is written back as "Rich Text Format", so names match ignoring
        // case.
        var copied = new Contents(F("CF_UNICODETEXT", "Hi\r\nthere\0junk"), F("rich text format", "{\\rtf1 Hi}\0x", Encoding.Latin1),
            F("HTML Format", "<b>Hi</b> é\0", Encoding.UTF8), new ClipFormat("PNG", png));

        var read = ClipboardCapture.Read(copied, ClipLimits.Default);
        var capture = read.Capture!;
        // The picture key "p" resolves to the captured PNG bytes, which PasteFormats needs for
        // both the PNG and the converted CF_DIB.
        var pasted = ClipboardCapture.PasteFormats(Item(capture, "p"), _ => capture.PictureData, new Converter())!;

        Assert.Equal(new ClipCapture(ClipKind.RichText, "Hi\r\nthere", "{\\rtf1 Hi}", "<b>Hi</b> é", null, png, "PNG"), capture);
        // Formats come back as text, RTF, HTML, the picture, then a CF_DIB made by the converter.
        Assert.Equal(["CF_UNICODETEXT", "Rich Text Format", "HTML Format", "PNG", "CF_DIB"], pasted.Select(f => f.Name));
        Assert.Equal(capture.Hash(), ClipboardCapture.Read(new Contents([.. pasted]), ClipLimits.Default).Capture!.Hash());
    }

    [Fact]
    public void CopiedFilesComeBeforeTheirNamesAsText()
    {
        string[] paths = [@"C:\a.txt", @"D:\ü b.png"];
        var capture = ClipboardCapture.Read(new Contents(new ClipFormat("CF_HDROP", ClipboardCapture.FileDrop(paths)),
            F("CF_UNICODETEXT", "a.txt")), ClipLimits.Default).Capture!;

        Assert.Equal(ClipKind.Files, capture.Kind);
        Assert.Equal(paths, capture.Files);
        var pasted = ClipboardCapture.PasteFormats(Item(capture), _ => null, new Converter())!;
        // The first pasted format is the file drop, so files come ahead of the name offered as
        // text.
        Assert.Equal(paths, ClipboardCapture.ParseFiles(pasted[0].Data));
        // DropEffect is the four-byte little-endian value 1.
        Assert.Equal(new byte[] { 1, 0, 0, 0 }, pasted.Single(f => f.Name == "Preferred DropEffect").Data);

        // The header's first four bytes give offset 20 for the names. The zeroed rest leaves the
        // wide flag off, so names are single-byte, each NUL-ended, with an extra NUL closing the
        // list.
        byte[] narrow = [20, 0, 0, 0, .. new byte[16], .. "x.txt\0y\0\0"u8];
        Assert.Equal(["x.txt", "y"], ClipboardCapture.ParseFiles(narrow));
        // The offset 40 lies past the 24 bytes given, so the drop is rejected and the capture
        // falls back to text.
        byte[] outside = [.. BitConverter.GetBytes(40), .. new byte[20]];
        Assert.Equal(ClipKind.Text, ClipboardCapture.Read(new Contents(new ClipFormat("CF_HDROP", outside),
            F("CF_UNICODETEXT", "a.txt")), ClipLimits.Default).Capture!.Kind);
    }

    /// <summary>
    /// Either exclusion marker conceals whatever its data. CanIncludeInClipboardHistory admits the
    /// copy only as a four-byte 1; a zero or a value too short to read conceals it.
    /// </summary>
    [Theory]
    [InlineData("ExcludeClipboardContentFromMonitorProcessing", new byte[] { 1 }, true)]
    [InlineData("clipboard viewer ignore", new byte[0], true)]
    [InlineData("CanIncludeInClipboardHistory", new byte[] { 0, 0, 0, 0 }, true)]
    [InlineData("CanIncludeInClipboardHistory", new byte[] { 1, 0 }, true)]
    [InlineData("CanIncludeInClipboardHistory", new byte[] { 1, 0, 0, 0 }, false)]
    public void PrivacyMarkersKeepACopyOutOfHistory(string marker, byte[] data, bool concealed)
    {
        var read = ClipboardCapture.Read(new Contents(F("CF_UNICODETEXT", "secret"), new ClipFormat(marker, data)),
            ClipLimits.Default);

        Assert.Equal(concealed ? ClipSkip.Concealed : ClipSkip.None, read.Skip);
    }

    [Fact]
    public void OwnClipboardContentIsNotRecorded()
    {
        Assert.Equal(ClipSkip.Concealed,
            ClipboardCapture.Read(new Contents([F("CF_UNICODETEXT", "mine"), .. ClipFormats.OwnMarkers]), ClipLimits.Default).Skip);
        // IsMarker accepts every own marker in lower case, so marker names match ignoring case.
        Assert.All(ClipFormats.OwnMarkers, f => Assert.True(ClipFormats.IsMarker(f.Name.ToLowerInvariant())));
    }

    [Fact]
    public void PicturesTakePngFirstAndWeighDibsAgainstTheSourceBudget()
    {
        // ItemBytes 10 caps what is stored, and SourceBytes 100 caps a DIB that is read.
        var limits = new ClipLimits(ItemBytes: 10, SourceBytes: 100);
        var dib = new ClipFormat("CF_DIB", new byte[50]);
        ClipRead Read(params ClipFormat[] formats) => ClipboardCapture.Read(new Contents(formats), limits);

        // Whitespace-only text does not make the copy text, and "image/png" counts as PNG and is
        // recorded under that name.
        Assert.Equal((ClipKind.Picture, "PNG"), (Read(F("CF_UNICODETEXT", " \r\n"), new ClipFormat("image/png", [1]), dib).Capture!.Kind,
            Read(new ClipFormat("image/png", [1]), dib).Capture!.PictureFormat));
        // An empty PNG is passed over and the 50-byte DIB is taken.
        Assert.Equal("CF_DIB", Read(new ClipFormat("PNG", []), dib).Capture!.PictureFormat);
        // An 11-byte PNG is over ItemBytes and gives TooLarge without falling back to the DIB.
        Assert.Equal(ClipSkip.TooLarge, Read(new ClipFormat("PNG", new byte[11]), dib).Skip);
        Assert.Equal(ClipSkip.TooLarge, Read(new ClipFormat("CF_DIBV5", new byte[101])).Skip);
        // Text and RTF take 6 bytes each; together they pass ItemBytes 10, so the copy is
        // TooLarge.
        Assert.Equal(ClipSkip.TooLarge, Read(F("CF_UNICODETEXT", "abc"), F("Rich Text Format", "{\\rtf}", Encoding.Latin1)).Skip);
        // A copy with no text, files or picture format is Unsupported.
        Assert.Equal(ClipSkip.Unsupported, Read(new ClipFormat("Preferred DropEffect", [1, 0, 0, 0])).Skip);
    }

    [Fact]
    public void NothingToPasteForAnEmptyPictureOrFileList()
    {
        var converter = new Converter();
        var picture = new ClipItem("1", ClipKind.Picture, Now, false, "h", "", Picture: "p");

        // An empty picture gives nothing to paste; one byte gives PNG plus a converted CF_DIB.
        Assert.Null(ClipboardCapture.PasteFormats(picture, _ => [], converter));
        Assert.Equal(["PNG", "CF_DIB"], ClipboardCapture.PasteFormats(picture, _ => [1], converter)!.Select(f => f.Name));
        Assert.Null(ClipboardCapture.PasteFormats(picture with { Kind = ClipKind.Files, Files = [] }, _ => null, converter));
        // The bytes are a,0,b,0 and a lone 0; the odd trailing byte and the NUL end are dropped.
        Assert.Equal("ab", ClipboardCapture.Utf16([.. "ab"u8.ToArray().SelectMany(b => new[] { b, (byte)0 }), 0]));
    }

    /// <summary>
    /// The id doubles as the hash, and minutesAgo sets the time back from Now.
    /// </summary>
    static ClipItem Clip(string id, int minutesAgo, bool pinned = false, string text = "") =>
        new(id, ClipKind.Text, Now.AddMinutes(-minutesAgo), pinned, id, text);

    [Fact]
    public void TrimKeepsTheNewestUpToTheCountAndEveryPin()
    {
        // With room for two items, every pin is kept outside the count, newest first. "new" and
        // one ten-minute item fill the two places, and "a" is the one kept. Expired items are also
        // listed newest first.
        var (kept, expired) = ClipHistoryRules.Trim(
            [Clip("old", 50), Clip("pin", 90, true), Clip("new", 1), Clip("b", 10), Clip("a", 10), Clip("pin2", 5, true)],
            new ClipLimit(2, 0), Now);

        Assert.Equal(["pin2", "pin", "new", "a"], kept.Select(i => i.Id));
        Assert.Equal(["b", "old"], expired.Select(i => i.Id));
        // A limit of no items and no days still keeps the newest item.
        Assert.Equal(["new"], ClipHistoryRules.Trim([Clip("old", 5), Clip("new", 1)], new ClipLimit(0, 0), Now).Kept.Select(i => i.Id));
    }

    [Fact]
    public void TrimByDaysDropsWhatIsOlderThanTheCutoff()
    {
        var week = (int)TimeSpan.FromDays(7).TotalMinutes;
        var (kept, expired) = ClipHistoryRules.Trim(
            [Clip("edge", week), Clip("older", week + 1), Clip("pinned", 10 * week, true)], new ClipLimit(0, 7), Now);

        // An item exactly seven days old stays, one minute older expires, and a pin stays at any
        // age.
        Assert.Equal(["pinned", "edge"], kept.Select(i => i.Id));
        Assert.Equal(["older"], expired.Select(i => i.Id));
        var many = Enumerable.Range(0, ClipLimit.MostByDays + 1).Select(i => Clip($"{i:D4}", i)).ToList();
        // All 1001 items fall inside 30 days, yet the oldest, 1000 minutes old, expires, so day
        // mode also keeps at most MostByDays.
        Assert.Equal("1000", ClipHistoryRules.Trim(many, new ClipLimit(0, 30), Now).Expired.Single().Id);
    }

    /// <summary>
    /// Unoffered values fall back, 5 days to 7 and 33 items to 50. "DAYS" is read as item mode, so
    /// the mode is compared case-sensitively.
    /// </summary>
    [Theory]
    [InlineData("days", 0, 30, 0, 30)]
    [InlineData("days", 0, 5, 0, 7)]
    [InlineData("items", 25, 0, 25, 0)]
    [InlineData("DAYS", 33, 1, 50, 0)]
    public void LimitTakesOnlyOfferedChoices(string mode, int items, int days, int keptItems, int keptDays) =>
        Assert.Equal(new ClipLimit(keptItems, keptDays), ClipLimit.From(mode, items, days));

    [Fact]
    public void SearchNeedsEveryWordIgnoringCaseAccentsAndWidth()
    {
        ClipItem[] items = [Clip("1", 1, text: "Bar Café"), Clip("2", 2, text: "ＣＡＦＥ"), Clip("3", 3, text: "bar")];

        // Each word must match, so only item 1 holds both. Full-width letters and accents are
        // folded, so "CAFÉ" also finds "ＣＡＦＥ".
        Assert.Equal(["1"], ClipHistoryRules.Search("cafe bar", items).Select(i => i.Id));
        Assert.Equal(["1", "2"], ClipHistoryRules.Search("CAFÉ", items).Select(i => i.Id));
        // A query of only whitespace matches everything.
        Assert.Equal(3, ClipHistoryRules.Search(" \t", items).Count);
    }

    [Fact]
    public void OnlyTextAndFilesBecomeSnippets()
    {
        var rich = new ClipItem("1", ClipKind.RichText, Now, false, "h", "a\r\nb", Rtf: "{}");

        // Snippet text takes LF line ends, files become one path per line, and a picture gives no
        // snippet.
        Assert.Equal("a\nb", ClipHistoryRules.MakeSnippet(rich, "name", "group", Now)!.Text);
        Assert.Equal("C:\\a\nC:\\b", ClipHistoryRules.SnippetText(rich with { Kind = ClipKind.Files, Files = ["C:\\a", "C:\\b"] }));
        Assert.Null(ClipHistoryRules.MakeSnippet(rich with { Kind = ClipKind.Picture }, "name", "group", Now));
    }

    [Fact]
    public void PreviewJoinsTheLinesAndCutsAt200()
    {
        // Each line is trimmed, blank lines dropped and the rest joined by one space.
        Assert.Equal("a b", ClipHistoryRules.Preview("\r\n  a  \r\n\r\n\t\n b "));
        // Past 200 characters the preview keeps 200 and adds an ellipsis.
        Assert.Equal(new string('x', 200) + "…", ClipHistoryRules.Preview(new string('x', 201)));
    }
}
