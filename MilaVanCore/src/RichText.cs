using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MilaVan.Core;

/// <summary>One run of a paragraph: stored emphasis over text, or a picture.</summary>
/// <remarks>A run of a shape this build does not know is dropped when read.</remarks>
public abstract record RichRun;

/// <summary>Text with its emphasis and an optional link.</summary>
public sealed record TextRun(string Text, bool Bold = false, bool Italic = false, bool Underline = false, string? Link = null) : RichRun
{
    /// <summary>Whether the other run has the same formatting, so the two can be joined.</summary>
    public bool LooksLike(TextRun other) =>
        Bold == other.Bold && Italic == other.Italic && Underline == other.Underline && Link == other.Link;

    /// <summary>Whether the run has no formatting at all.</summary>
    public bool IsPlain => !Bold && !Italic && !Underline && Link is null;
}

/// <summary>A picture, named the same in every place it is referenced so a change reaches all of them.</summary>
/// <remarks>A side of 0 is not set.</remarks>
public sealed record PictureRun(string Picture, int Width, int Height) : RichRun;

/// <summary>One paragraph, with its list kind and level.</summary>
public sealed record RichParagraph(
    IReadOnlyList<RichRun> Runs, RichList List = RichList.None, int Level = 0)
{
    /// <summary>
    /// Record equality would compare the Runs lists by reference; this compares the runs in order
    /// instead.
    /// </summary>
    public bool Equals(RichParagraph? other) =>
        other is not null && List == other.List && Level == other.Level && Runs.SequenceEqual(other.Runs);

    /// <summary>
    /// Only the run count is hashed, which keeps paragraphs that are equal by content hashing
    /// alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(List, Level, Runs.Count);

    /// <summary>The length of the paragraph, counting a picture as one character.</summary>
    public int Units => Runs.Sum(r => r is TextRun text ? text.Text.Length : 1);

    /// <summary>Whether the paragraph has no text and no picture.</summary>
    public bool IsEmpty => Runs.Count == 0 || Runs.All(r => r is TextRun text && text.Text?.Length == 0);
}

/// <summary>
/// A snippet body with formatting: paragraphs of runs, and the pictures those runs refer to
/// by id.
/// </summary>
public sealed class RichDocument : IEquatable<RichDocument>
{
    public RichDocument(IReadOnlyList<RichParagraph> paragraphs,
        IReadOnlyDictionary<string, RichPicture>? pictures = null)
    {
        // An empty list gets one empty non-list paragraph, so End, Clamp and Replace can always
        // index paragraph 0 and the last paragraph.
        Paragraphs = paragraphs.Count > 0 ? paragraphs : [new RichParagraph([], RichList.None, 0)];
        Pictures = pictures ?? new Dictionary<string, RichPicture>();
    }

    public IReadOnlyList<RichParagraph> Paragraphs { get; }
    public IReadOnlyDictionary<string, RichPicture> Pictures { get; }
    public RichPicture? Picture(string id) => Pictures.TryGetValue(id, out var picture) ? picture : null;

    public static RichDocument Empty { get; } = new([new RichParagraph([], RichList.None, 0)]);

    public bool Equals(RichDocument? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Pictures are matched by id rather than by order, so two tables built in a different
        // order still compare equal.
        if (!Paragraphs.SequenceEqual(other.Paragraphs) || Pictures.Count != other.Pictures.Count) return false;
        foreach (var (id, picture) in Pictures)
            if (!other.Pictures.TryGetValue(id, out var theirs) || !picture.Equals(theirs)) return false;
        return true;
    }
    public override bool Equals(object? obj) => obj is RichDocument document && Equals(document);
    /// <summary>
    /// Only the counts are hashed, because runs and pictures are compared by content in Equals;
    /// equal documents then always hash alike, though many unequal ones collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Paragraphs.Count, Pictures.Count);
    public static bool operator ==(RichDocument? a, RichDocument? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(RichDocument? a, RichDocument? b) => !(a == b);
}

/// <summary>A caret position: paragraph and character offset within it.</summary>
public readonly record struct RichPosition(int Paragraph, int Offset) : IComparable<RichPosition>
{
    public int CompareTo(RichPosition other) =>
        Paragraph != other.Paragraph ? Paragraph.CompareTo(other.Paragraph) : Offset.CompareTo(other.Offset);
    public static bool operator <(RichPosition a, RichPosition b) => a.CompareTo(b) < 0;
    public static bool operator >(RichPosition a, RichPosition b) => a.CompareTo(b) > 0;
    public static bool operator <=(RichPosition a, RichPosition b) => a.CompareTo(b) <= 0;
    public static bool operator >=(RichPosition a, RichPosition b) => a.CompareTo(b) >= 0;
}

public static class RichText
{
    public const int MaxLevel = 8;

    /// <summary>
    /// A lone "\r" is not treated as a line break. Text that ends in "\n" yields a trailing empty
    /// paragraph, so "a\n" gives two paragraphs.
    /// </summary>
    public static RichDocument FromPlain(string text) =>
        new(text.Replace("\r\n", "\n").Split('\n')
            .Select(line => new RichParagraph(
                line.Length == 0 ? [] : new List<RichRun> { new TextRun(line) }, RichList.None, 0))
            .ToList());

    /// <summary>
    /// The snippet body: the plain text of the normalized document, and the normalized document
    /// itself only when it carries some formatting.
    /// </summary>
    public static (string Plain, RichDocument? Formatted) Body(RichDocument document)
    {
        var normalized = Normalize(document);
        return (PlainText(normalized), HasFormatting(normalized) ? normalized : null);
    }

    /// <summary>The plain rendering; list items get one tab per level and their bullet or
    /// number, pictures add no text.</summary>
    public static string PlainText(RichDocument document) => PlainText(document, null, out _);

    /// <summary>The plain rendering, also giving the index in it that <paramref name="cursor"/>
    /// maps to (null when there is no cursor). Pictures count as one unit of offset but add no
    /// text.</summary>
    public static string PlainText(RichDocument document, RichPosition? cursor, out int? cursorIndex)
    {
        cursorIndex = null;
        var text = new StringBuilder();
        var numbers = Numbers(document);
        for (var p = 0; p < document.Paragraphs.Count; p++)
        {
            var paragraph = document.Paragraphs[p];
            if (p > 0) text.Append('\n');
            if (paragraph.List != RichList.None)
            {
                text.Append('\t', Math.Clamp(paragraph.Level, 0, MaxLevel));
                text.Append(paragraph.List == RichList.Bullet
                    ? "• "
                    : numbers[p].ToString(CultureInfo.InvariantCulture) + ". ");
            }
            // Offsets count a picture as one unit, but a picture adds no characters. For runs
            // "ab", picture, "cd" and offset 3, the index is 2 plus the prefix length, which falls
            // just before "cd".
            var atCursor = cursor is { } position && position.Paragraph == p;
            var target = cursor?.Offset ?? 0;
            var units = 0;
            foreach (var run in paragraph.Runs)
            {
                var length = run is TextRun measured ? measured.Text.Length : 0;
                // The test uses <=, so a caret on a run boundary maps to the end of the earlier
                // run. Only the first match is kept.
                if (atCursor && cursorIndex is null && target <= units + length)
                    cursorIndex = text.Length + (target - units);
                if (run is TextRun t) text.Append(t.Text);
                units += run is TextRun ? length : 1;
            }
            // An offset past every run, or a paragraph with no runs, puts the caret at the end of
            // that paragraph's text.
            if (atCursor && cursorIndex is null) cursorIndex = text.Length;
        }
        return text.ToString();
    }

    /// <summary>Ordinal for each list paragraph: 1-based, counting on from the previous paragraph
    /// when it has the same list kind and level; 0 for paragraphs outside lists.</summary>
    public static int[] Numbers(RichDocument document)
    {
        static int Level(RichParagraph paragraph) => Math.Clamp(paragraph.Level, 0, MaxLevel);

        var numbers = new int[document.Paragraphs.Count];
        for (var p = 0; p < document.Paragraphs.Count; p++)
        {
            var paragraph = document.Paragraphs[p];
            if (paragraph.List == RichList.None) continue;
            var previous = p > 0 ? document.Paragraphs[p - 1] : null;
            // Numbering restarts whenever the kind or the clamped level differs from the paragraph
            // just before. A deeper item therefore breaks the count: bullet levels 0, 1, 0 number
            // as 1, 1, 1.
            numbers[p] = previous is not null && previous.List == paragraph.List && Level(previous) == Level(paragraph)
                ? numbers[p - 1] + 1
                : 1;
        }
        return numbers;
    }

    /// <summary>True when the document has lists, pictures or styled text.</summary>
    public static bool HasFormatting(RichDocument document) => document.Paragraphs.Any(paragraph =>
        paragraph.List != RichList.None ||
        paragraph.Runs.Any(run => run is PictureRun || (run is TextRun t && !t.IsPlain)));

    /// <summary>Drops empty runs and merges adjacent text runs with the same look, clamps list
    /// levels (non-list paragraphs get level 0), and keeps only the pictures some run refers
    /// to, ordered by id.</summary>
    public static RichDocument Normalize(RichDocument document)
    {
        var paragraphs = document.Paragraphs.Select(paragraph =>
        {
            var runs = new List<RichRun>();
            foreach (var run in paragraph.Runs)
            {
                if (run is TextRun { Text.Length: 0 }) continue;
                // Only neighbouring text runs with the same look are merged. A picture between two
                // text runs keeps them apart.
                if (run is TextRun next && runs.Count > 0 && runs[^1] is TextRun last && last.LooksLike(next))
                    runs[^1] = last with { Text = last.Text + next.Text };
                else runs.Add(run);
            }
            var list = paragraph.List;
            return new RichParagraph(runs, list,
                list == RichList.None ? 0 : Math.Clamp(paragraph.Level, 0, MaxLevel));
        }).ToList();
        // Ids are compared ordinally in both the set and the sort, so the table order does not
        // depend on culture.
        var used = paragraphs.SelectMany(p => p.Runs).OfType<PictureRun>()
            .Select(r => r.Picture).ToHashSet(StringComparer.Ordinal);
        var pictures = document.Pictures
            .Where(p => used.Contains(p.Key))
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .ToDictionary(p => p.Key, p => p.Value);
        return new RichDocument(paragraphs, pictures);
    }

    public static RichPosition End(RichDocument document)
    {
        var last = document.Paragraphs.Count - 1;
        return new RichPosition(last, document.Paragraphs[last].Units);
    }

    /// <summary>Everything between two positions, order-normalized; the picture table comes
    /// along whole.</summary>
    public static RichDocument Slice(RichDocument document, RichPosition from, RichPosition to)
    {
        from = Clamp(document, from);
        to = Clamp(document, to);
        // Swapping the bounds lets callers pass the selection ends in either order.
        if (to < from) (from, to) = (to, from);
        var paragraphs = new List<RichParagraph>();
        for (var p = from.Paragraph; p <= to.Paragraph; p++)
        {
            var source = document.Paragraphs[p];
            var start = p == from.Paragraph ? from.Offset : 0;
            var end = p == to.Paragraph ? to.Offset : source.Units;
            // The paragraph's list kind and level are kept, so a slice out of a list item is still
            // a list item.
            paragraphs.Add(source with { Runs = Cut(source.Runs, start, end) });
        }
        // The whole picture table is kept, including pictures no cut run uses. Replace relies on
        // Normalize later to drop the unused ones.
        return new RichDocument(paragraphs, document.Pictures);
    }

    /// <summary>Replaces [from, to) with <paramref name="insert"/>'s formatted content; the
    /// insert's first paragraph joins the text before the range and its last one the text after
    /// it, and pictures no longer used are dropped.
    /// Returns the caret just after the inserted content.</summary>
    public static (RichDocument Document, RichPosition Caret) Replace(
        RichDocument document, RichPosition from, RichPosition to, RichDocument insert)
    {
        from = Clamp(document, from);
        to = Clamp(document, to);
        if (to < from) (from, to) = (to, from);
        // The head always has at least one paragraph, possibly with no runs, because a slice
        // always has one or more. The same holds for the tail, so head[^1] and tail[0] are valid.
        var head = Slice(document, new RichPosition(0, 0), from).Paragraphs.ToList();
        var tail = Slice(document, to, End(document)).Paragraphs.ToList();
        var paragraphs = insert.Paragraphs.ToList();
        var before = head.Take(head.Count - 1).ToList();
        var lead = head[^1];
        var tip = paragraphs[0];
        // Pasting a list item into an empty plain paragraph takes on the insert's list formatting.
        // Otherwise the paragraph before the range keeps its own.
        var merged = lead.List == RichList.None && lead.IsEmpty && tip.List != RichList.None
            ? tip with { Runs = [.. lead.Runs, .. tip.Runs] }
            : lead with { Runs = [.. lead.Runs, .. tip.Runs] };
        var middle = new List<RichParagraph> { merged };
        middle.AddRange(paragraphs.Skip(1));
        var last = middle[^1];
        // The caret is taken before the tail is joined, so it sits after the inserted runs. Its
        // offset counts units before Normalize runs; merging runs there does not change the unit
        // count.
        var caret = new RichPosition(before.Count + middle.Count - 1, last.Units);
        middle[^1] = last with { Runs = [.. last.Runs, ..tail[0].Runs] };
        before.AddRange(middle);
        before.AddRange(tail.Skip(1));
        var pictures = new Dictionary<string, RichPicture>(StringComparer.Ordinal);
        foreach (var (id, picture) in document.Pictures) pictures[id] = picture;
        // The insert's pictures overwrite same-id entries from the document.
        foreach (var (id, picture) in insert.Pictures) pictures[id] = picture;
        return (Normalize(new RichDocument(before, pictures)), caret);
    }

    /// <summary>Sets <paramref name="link"/> on the text in [from, to); pictures in the range
    /// stay as they are.</summary>
    public static RichDocument SetLink(RichDocument document, RichPosition from, RichPosition to, string link)
    {
        from = Clamp(document, from);
        to = Clamp(document, to);
        if (to < from) (from, to) = (to, from);
        var paragraphs = document.Paragraphs.Select((paragraph, i) =>
        {
            if (i < from.Paragraph || i > to.Paragraph) return paragraph;
            var start = i == from.Paragraph ? from.Offset : 0;
            var end = i == to.Paragraph ? to.Offset : paragraph.Units;
            var runs = new List<RichRun>();
            runs.AddRange(Cut(paragraph.Runs, 0, start));
            // Only text runs gain the link. Cutting at start and end splits runs that straddle the
            // range, and Normalize merges the pieces again afterwards.
            runs.AddRange(Cut(paragraph.Runs, start, end).Select(r => r is TextRun txt ? txt with { Link = link } : r));
            runs.AddRange(Cut(paragraph.Runs, end, paragraph.Units));
            return paragraph with { Runs = runs };
        }).ToList();
        return Normalize(new RichDocument(paragraphs, document.Pictures));
    }

    /// <summary>The contiguous run of same-link runs containing <paramref name="at"/> (needs to
    /// actually be a link) — how the editor finds what to rewrite when the link is edited.</summary>
    public static (RichPosition From, RichPosition To, string Link)? LinkAt(RichDocument document, RichPosition at)
    {
        at = Clamp(document, at);
        var paragraph = document.Paragraphs[at.Paragraph];
        var offsets = 0;
        var spans = new List<(int Start, int End, string? Link)>();
        foreach (var run in paragraph.Runs)
        {
            // A picture counts as one unit here, the same as in Cut and Units, so span offsets
            // line up with caret offsets.
            var length = run is TextRun t ? t.Text.Length : 1;
            spans.Add((offsets, offsets + length, (run as TextRun)?.Link));
            offsets += length;
        }
        for (var i = 0; i < spans.Count; i++)
        {
            var (start, end, link) = spans[i];
            // Both span ends are inclusive, so a caret just after a link still finds it. When two
            // runs touch at one offset, the earlier run wins.
            if (link is null || at.Offset < start || at.Offset > end) continue;
            var first = i;
            while (first > 0 && spans[first - 1].Link == link) first--;
            var last = i;
            while (last < spans.Count - 1 && spans[last + 1].Link == link) last++;
            return (new RichPosition(at.Paragraph, spans[first].Start),
                new RichPosition(at.Paragraph, spans[last].End), link);
        }
        return null;
    }

    /// <summary>A safe link: an absolute http, https or mailto address (no javascript or other
    /// URL schemes).</summary>
    public static bool IsLink(string? address) => address is { Length: > 0 } &&
        Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto);

    /// <summary>Turns a typed address into a link value; a bare domain gets https:// and a bare
    /// address gets mailto: rather than a rejection for lacking the scheme. Null when it does
    /// not read as an address at all.</summary>
    public static string? MakeLink(string typed)
    {
        var address = typed.Trim();
        // Rejecting inner whitespace stops a phrase typed by mistake from becoming a link after a
        // scheme is prepended.
        if (address.Length == 0 || address.Any(char.IsWhiteSpace)) return null;
        if (IsLink(address)) return address;
        // A slash rules out mailto, so "a@b/c" is not treated as a mail address.
        if (address.Contains('@') && !address.Contains('/') && IsLink("mailto:" + address))
            return "mailto:" + address;
        if (!address.Contains(':') && address.Contains('.') && IsLink("https://" + address))
            return "https://" + address;
        return null;
    }

    /// <summary>Copies with pictures' <see cref="RichPicture.Data"/> supplied by
    /// <paramref name="data"/> — how a document becomes displayable/exportable. Pictures that
    /// already carry data keep it.</summary>
    public static RichDocument WithData(RichDocument document, Func<RichPicture, byte[]?> data)
    {
        if (document.Pictures.Count == 0) return document;
        // The callback is only called for pictures that have no data, and a null result leaves the
        // picture unchanged.
        var pictures = document.Pictures.ToDictionary(p => p.Key, p => p.Value.Data is null
            ? data(p.Value) is { } bytes ? p.Value with { Data = bytes } : p.Value
            : p.Value);
        return new RichDocument(document.Paragraphs, pictures);
    }

    static RichPosition Clamp(RichDocument document, RichPosition at)
    {
        // Clamping assumes at least one paragraph, which the constructor guarantees.
        var paragraph = Math.Clamp(at.Paragraph, 0, document.Paragraphs.Count - 1);
        return new RichPosition(paragraph, Math.Clamp(at.Offset, 0, document.Paragraphs[paragraph].Units));
    }

    /// <summary>Overlap of each run with [start, end), pictures kept whole at their slot.</summary>
    static List<RichRun> Cut(IReadOnlyList<RichRun> runs, int start, int end)
    {
        var cut = new List<RichRun>();
        var offset = 0;
        foreach (var run in runs)
        {
            var length = run is TextRun t ? t.Text.Length : 1;
            var overlapStart = Math.Max(start, offset);
            var overlapEnd = Math.Min(end, offset + length);
            // A strict overlap keeps an empty range from adding anything. A picture is included
            // only when the range covers its whole single unit.
            if (overlapStart < overlapEnd)
                cut.Add(run is TextRun text
                    ? text with { Text = text.Text.Substring(overlapStart - offset, overlapEnd - overlapStart) }
                    : run);
            offset += length;
        }
        return cut;
    }
}
