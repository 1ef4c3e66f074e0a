/*
 * Converts between the editor's FlowDocument and the RichDocument model in both directions, and
 * maps caret positions between the two. Fill rebuilds the flow's blocks from rich paragraphs,
 * nesting WPF lists by level and grouping linked text under hyperlinks. Read walks the flow back
 * into paragraphs of styled text and picture runs, optionally clipped to a range. Blocks is the
 * shared flattening walk: Read, Images, PositionOf and PointerAt all see the same ordered leaf
 * blocks, so a paragraph index names the same block in each. PositionOf and PointerAt count one
 * unit per text character, line break or image, matching the text, line-break and picture runs
 * Read produces.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using MilaVan.Core;
using WpfList = System.Windows.Documents.List;

namespace MilaVan.Library;

internal static class RichFlow
{
    /// <summary>
    /// Replaces every block in the flow with the rich document's paragraphs; file is only handed on
    /// to PictureImages.Image when a picture is built. lists[k] holds the list currently open at
    /// nesting level k, so consecutive items of the same kind and level join one list.
    /// </summary>
    public static void Fill(FlowDocument flow, RichDocument rich, Func<RichPicture, string> file)
    {
        flow.Blocks.Clear();
        var lists = new List?[RichText.MaxLevel + 1];
        foreach (var richParagraph in rich.Paragraphs)
        {
            var paragraph = new Paragraph();
            AddInlines(paragraph.Inlines, richParagraph, rich, file);
            if (richParagraph.List == RichList.None)
            {
                // A plain paragraph ends every open list, so a list item after it starts a fresh
                // top-level list rather than continuing the earlier one.
                Array.Clear(lists);
                flow.Blocks.Add(paragraph);
                continue;
            }
            // A level deeper than any open parent is pulled up until its parent exists: after a
            // level-0 item, an item at level 2 finds lists[1] empty and drops to level 1, nesting
            // inside the level-0 list.
            var level = Math.Clamp(richParagraph.Level, 0, RichText.MaxLevel);
            while (level > 0 && lists[level - 1] is null)
            {
                level--;
            }
            // Closing the deeper levels means a later item at those levels starts a new list
            // instead of reattaching to one under an earlier item.
            for (var i = level + 1; i <= RichText.MaxLevel; i++)
            {
                lists[i] = null;
            }
            // At the same level but with a different kind, such as a bullet after a numbered item,
            // this falls through and a new list replaces the open one at this level.
            if (lists[level] is { } last && Kind(last) == richParagraph.List)
            {
                last.ListItems.Add(new ListItem(paragraph));
                continue;
            }
            // Margin is zeroed and the 24-unit left padding is the indent each nesting step adds.
            var list = new WpfList { MarkerStyle = Marker(richParagraph.List, level), Margin = new Thickness(), Padding = new Thickness(24, 0, 0, 0) };
            list.ListItems.Add(new ListItem(paragraph));
            if (level == 0)
            {
                flow.Blocks.Add(list);
            }
            else
            {
                // lists[level - 1] is non-null here because the loop above stops only at level 0
                // or at an open parent; the new list goes into that parent's most recent item.
                lists[level - 1]!.ListItems.LastListItem.Blocks.Add(list);
            }
            lists[level] = list;
        }
        // An empty rich document leaves the flow with one empty paragraph rather than no blocks.
        if (flow.Blocks.Count is 0)
        {
            flow.Blocks.Add(new Paragraph());
        }
    }

    /// <summary>
    /// Numbered lists always use decimal markers; bullets cycle disc, circle, square by depth, so
    /// level 4 gives 4 % 3 = 1, a circle.
    /// </summary>
    private static TextMarkerStyle Marker(RichList kind, int level) => kind is RichList.Number
        ? TextMarkerStyle.Decimal
        : (level % 3) switch
        {
            0 => TextMarkerStyle.Disc,
            1 => TextMarkerStyle.Circle,
            _ => TextMarkerStyle.Square,
        };

    /// <summary>
    /// Recovers the list kind from the marker: roman, latin and decimal styles read as numbered,
    /// and any other style reads as a bullet. Because Marker only sets decimal for numbered lists,
    /// a list's kind survives Fill followed by Read.
    /// </summary>
    private static RichList Kind(WpfList list) => list.MarkerStyle is TextMarkerStyle.LowerRoman
        or TextMarkerStyle.UpperRoman or TextMarkerStyle.LowerLatin or TextMarkerStyle.UpperLatin or TextMarkerStyle.Decimal
        ? RichList.Number
        : RichList.Bullet;

    private static void AddInlines(InlineCollection inlines, RichParagraph paragraph, RichDocument rich, Func<RichPicture, string> file)
    {
        // link is the hyperlink currently collecting runs. A run whose Link equals its string
        // continues it, a different link opens a new one, and a run without a link, any picture
        // run included, closes it.
        Hyperlink ?link = null;
        foreach (var richRun in paragraph.Runs)
        {
            var uri = (richRun as TextRun)?.Link;
            if (uri is null)
            {
                link = null;
            }
            else if (link?.NavigateUri.OriginalString != uri)
            {
                // The Uri constructor with UriKind.Absolute throws on a string that is not an
                // absolute URI.
                link = new Hyperlink { NavigateUri = new Uri(uri, UriKind.Absolute) };
                inlines.Add(link);
            }
            var target = link?.Inlines ?? inlines;
            switch (richRun)
            {
                case TextRun look:
                {
                    // Each '\n' becomes a LineBreak carrying the run's style, and empty pieces add
                    // no Run: "a\n\nb" gives Run a, LineBreak, LineBreak, Run b.
                    var lines = look.Text.Split('\n');
                    for (var i = 0; i < lines.Length; i++)
                    {
                        if (i > 0)
                        {
                            target.Add(Styled(new LineBreak(), look));
                        }
                        if (lines[i].Length > 0)
                        {
                            target.Add(Styled(new Run(lines[i]), look));
                        }
                    }
                    break;
                }
                case PictureRun run:
                    // A picture run whose id the document does not hold is dropped without any
                    // placeholder.
                    if (rich.Picture(run.Picture) is { } picture)
                    {
                        target.Add(new InlineUIContainer(PictureImages.Image(new PictureTag(run.Picture, picture, run.Width, run.Height), file)));
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Only true flags are written; a false flag leaves the property unset, so the inline takes its
    /// parent's value.
    /// </summary>
    private static Inline Styled(Inline inline, TextRun look)
    {
        if (look.Bold)
        {
            inline.FontWeight = FontWeights.Bold;
        }
        if (look.Italic)
        {
            inline.FontStyle = FontStyles.Italic;
        }
        if (look.Underline)
        {
            inline.TextDecorations = TextDecorations.Underline;
        }
        return inline;
    }

    /// <summary>The formatted slice between two editor positions — one whole document when
    /// the bounds are omitted.</summary>
    public static RichDocument Read(FlowDocument flow, TextPointer? from = null, TextPointer? to = null)
    {
        // pictures gathers each picture referenced by the kept runs, keyed by id with ordinal
        // comparison, so a picture used twice is stored once.
        var paragraphs = new List<RichParagraph>();
        var pictures = new Dictionary<string, RichPicture>(StringComparer.Ordinal);
        foreach (var (block, list, level) in Blocks(flow.Blocks, RichList.None, -1))
        {
            // A block is kept when it overlaps the range at all. It is skipped only when it ends
            // before from or starts after to, and ReadInlines then clips a partly covered
            // paragraph.
            var beforeEnd = to is null || block.ContentStart.CompareTo(to) <= 0;
            if ((from is not null && block.ContentEnd.CompareTo(from) < 0) || !beforeEnd)
            {
                continue;
            }
            var runs = new List<RichRun>();
            if (block is Paragraph paragraph)
            {
                ReadInlines(paragraph.Inlines, false, null, runs, pictures, from, to);
            }
            else if (block is BlockUIContainer { Child: Image image } && Within(block.ContentStart, block.ContentEnd, from, to))
            {
                // A block-level image is taken only when the whole block lies inside the range.
                ReadPicture(image, runs, pictures);
            }
            // Every kept block becomes one paragraph, even with no runs. A non-list block gets
            // level 0, and a top-level list item also gets 0 because the walk starts at -1.
            paragraphs.Add(new RichParagraph(runs, list, list is RichList.None ? 0 : Math.Clamp(level, 0, RichText.MaxLevel)));
        }
        return RichText.Normalize(new RichDocument(paragraphs, pictures));
    }

    /// <summary>Every list item as its own block, with the nesting level — the path from
    /// the flow document down through the lists.</summary>
    internal static IEnumerable<(Block Block, RichList List, int Level)> Blocks(BlockCollection blocks, RichList list, int level)
    {
        // The walk is depth-first and lazy. A list adds one level and passes its kind to its
        // items' blocks, while sections and table cells pass the current list and level through
        // unchanged. Block types not matched here are skipped entirely.
        foreach (var block in blocks)
        {
            switch (block)
            {
                case Paragraph or BlockUIContainer:
                    yield return (block, list, level);
                    break;
                case WpfList inner:
                    foreach (var item in inner.ListItems)
                    {
                        foreach (var deeper in Blocks(item.Blocks, Kind(inner), level + 1))
                        {
                            yield return deeper;
                        }
                    }
                    break;
                case Section section:
                    foreach (var deeper in Blocks(section.Blocks, list, level))
                    {
                        yield return deeper;
                    }
                    break;
                case Table table:
                    foreach (var group in table.RowGroups)
                    {
                        foreach (var row in group.Rows)
                        {
                            foreach (var cell in row.Cells)
                            {
                                foreach (var deeper in Blocks(cell.Blocks, list, level))
                                {
                                    yield return deeper;
                                }
                            }
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// underline and link are carried down from enclosing spans and hyperlinks. Bold and italic are
    /// not passed down, because Look reads them from each inline's effective FontWeight and
    /// FontStyle.
    /// </summary>
    private static void ReadInlines(InlineCollection inlines, bool underline, string? link, List<RichRun> runs, Dictionary<string, RichPicture> pictures, TextPointer? from, TextPointer? to)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case Run run:
                {
                    var text = run.Text;
                    // Offsets are counted from the run's start and clamped into its text. A run
                    // "hello" with from two positions in and to past its end yields "llo"; a run
                    // wholly outside the range ends with end <= start and adds nothing.
                    var start = from is null || from.CompareTo(run.ContentStart) <= 0 ? 0 : Math.Clamp(run.ContentStart.GetOffsetToPosition(from), 0, text.Length);
                    var end = to is null || to.CompareTo(run.ContentEnd) >= 0 ? text.Length : Math.Clamp(run.ContentStart.GetOffsetToPosition(to), 0, text.Length);
                    if (end > start)
                    {
                        // Carriage returns become '\n', so a line break inside run text reads the
                        // same as a LineBreak element.
                        runs.Add(Look(run, text[start..end].Replace("\r\n", "\n").Replace('\r', '\n'), underline, link));
                    }
                    break;
                }
                // Line breaks and inline images are indivisible, so they count only when the range
                // covers them entirely.
                case LineBreak when Within(inline.ElementStart, inline.ElementEnd, from, to):
                    runs.Add(Look(inline, "\n", underline, link));
                    break;
                case InlineUIContainer { Child: Image image } when Within(inline.ElementStart, inline.ElementEnd, from, to):
                    ReadPicture(image, runs, pictures);
                    break;
                // Hyperlink is matched before Span, so its own text decorations are not folded
                // into underline. Its URI replaces the outer link only when absolute and accepted
                // by RichText.IsLink; otherwise the outer link carries on.
                case Hyperlink hyperlink:
                {
                    var uri = hyperlink.NavigateUri;
                    var innerLink = uri is { IsAbsoluteUri: true } && RichText.IsLink(uri.OriginalString) ? uri.OriginalString : link;
                    ReadInlines(hyperlink.Inlines, underline, innerLink, runs, pictures, from, to);
                    break;
                }
                case Span span:
                    // Once a span underlines, everything beneath it stays underlined.
                    ReadInlines(span.Inlines, underline || Underlined(span.TextDecorations), link, runs, pictures, from, to);
                    break;
            }
        }
    }

    /// <summary>
    /// Both bounds are inclusive, and a null bound leaves that side open.
    /// </summary>
    private static bool Within(TextPointer start, TextPointer end, TextPointer? from, TextPointer? to) =>
        (from is null || from.CompareTo(start) <= 0) && (to is null || to.CompareTo(end) >= 0);

    /// <summary>
    /// Weight 600 and above counts as bold, so SemiBold does too; any non-normal style, Oblique
    /// included, counts as italic.
    /// </summary>
    private static TextRun Look(Inline inline, string text, bool underline, string? link) => new(
        text,
        Bold: inline.FontWeight.ToOpenTypeWeight() >= 600,
        Italic: inline.FontStyle != FontStyles.Normal,
        Underline: underline || Underlined(inline.TextDecorations),
        Link: link);

    private static bool Underlined(TextDecorationCollection? decorations) =>
        decorations is not null && decorations.Any(d => d.Location == TextDecorationLocation.Underline);

    /// <summary>
    /// An image whose Tag parses as a PictureTag keeps that tag's id and size. Any other image is
    /// converted with PictureImages.FromBitmap under picture.NewId. One whose source is not a
    /// BitmapSource, or whose conversion returns null, adds nothing.
    /// </summary>
    private static void ReadPicture(Image image, List<RichRun> runs, Dictionary<string, RichPicture> pictures)
    {
        if (PictureTag.Parse(image.Tag) is { } tag)
        {
            pictures[tag.Id] = tag.Picture;
            runs.Add(new PictureRun(tag.Id, tag.Width, tag.Height));
            return;
        }
        if (image.Source is not BitmapSource bitmap || PictureImages.FromBitmap(bitmap) is not { } picture)
        {
            return;
        }
        pictures[picture.NewId] = picture;
        // A NaN size means none was set on the Image, so the bitmap's own width and height are
        // used instead, rounded to whole units.
        var width = (int)Math.Round(double.IsNaN(image.Width) ? bitmap.Width : image.Width);
        var height = (int)Math.Round(double.IsNaN(image.Height) ? bitmap.Height : image.Height);
        runs.Add(new PictureRun(picture.NewId, width, height));
    }

    /// <summary>
    /// Yields every image in document order: block-level ones and inline ones nested at any depth
    /// of spans, hyperlinks included.
    /// </summary>
    public static IEnumerable<Image> Images(FlowDocument flow)
    {
        foreach (var (block, _, _) in Blocks(flow.Blocks, RichList.None, -1))
        {
            if (block is BlockUIContainer { Child: Image image })
            {
                yield return image;
            }
            if (block is Paragraph paragraph)
            {
                // The stack is seeded and refilled in reverse so pops come out in reading order:
                // [A, Span[B, C], D] pops A, then B and C, then D.
                var pending = new Stack<Inline>(paragraph.Inlines.Reverse());
                while (pending.Count > 0)
                {
                    switch (pending.Pop())
                    {
                        case InlineUIContainer { Child: Image found }:
                            yield return found;
                            break;
                        case Span span:
                            foreach (var inline in span.Inlines.Reverse())
                            {
                                pending.Push(inline);
                            }
                            break;
                    }
                }
            }
        }
    }

    /// <summary>The editor offset mapped onto formatted paragraphs as an index and a UTF-16
    /// offset.</summary>
    public static RichPosition PositionOf(FlowDocument flow, TextPointer pointer)
    {
        // The pointer lands on the first block whose end is at or after it, so a pointer in the
        // gap between two blocks maps to offset 0 of the next one. Past every block it clamps to
        // the last block's end, and a flow with no blocks gives (0, 0).
        var blocks = Blocks(flow.Blocks, RichList.None, -1).Select(b => b.Block).ToList();
        if (blocks.Count == 0)
        {
            return new RichPosition(0, 0);
        }
        for (var i = 0; i < blocks.Count; i++)
        {
            if (pointer.CompareTo(blocks[i].ContentEnd) <= 0)
            {
                return new RichPosition(i, pointer.CompareTo(blocks[i].ContentStart) <= 0 ? 0 : Units(blocks[i], pointer));
            }
        }
        return new RichPosition(blocks.Count - 1, Units(blocks[^1], blocks[^1].ContentEnd));
    }

    /// <summary>The editor position a formatted paragraph offset lands on — the reverse of
    /// <see cref="PositionOf"/>.</summary>
    public static TextPointer PointerAt(FlowDocument flow, RichPosition at)
    {
        // The index is clamped to the existing blocks, and a non-paragraph block offers only its
        // start or end. An offset beyond the paragraph's units returns ContentEnd.
        var blocks = Blocks(flow.Blocks, RichList.None, -1).Select(b => b.Block).ToList();
        if (blocks.Count == 0)
        {
            return flow.ContentEnd;
        }
        var block = blocks[Math.Clamp(at.Paragraph, 0, blocks.Count - 1)];
        if (block is not Paragraph paragraph)
        {
            return at.Offset > 0 ? block.ContentEnd : block.ContentStart;
        }
        var remaining = Math.Max(at.Offset, 0);
        // The walk counts units exactly as Units does. Each character, LineBreak and image
        // container is one unit; other element edges, and containers holding anything but an
        // image, count nothing.
        for (var pointer = paragraph.ContentStart; pointer is not null && pointer.CompareTo(paragraph.ContentEnd) < 0;)
        {
            // Checking for zero before reading the next symbol returns the first position reached,
            // so offset 0 gives ContentStart even when a span opens there.
            if (remaining is 0)
            {
                return pointer;
            }
            switch (pointer.GetPointerContext(LogicalDirection.Forward))
            {
                case TextPointerContext.Text:
                {
                    var length = pointer.GetTextRunLength(LogicalDirection.Forward);
                    if (remaining <= length)
                    {
                        // remaining <= length stops inside or at the end of this text: with
                        // remaining 3 and a run of 5 it returns the position after the third
                        // character.
                        return pointer.GetPositionAtOffset(remaining);
                    }
                    remaining -= length;
                    pointer = pointer.GetPositionAtOffset(length);
                    break;
                }
                case TextPointerContext.ElementStart:
                    if (pointer.GetAdjacentElement(LogicalDirection.Forward) is LineBreak or InlineUIContainer { Child: Image })
                    {
                        remaining--;
                        pointer = ((TextElement)pointer.GetAdjacentElement(LogicalDirection.Forward)!).ElementEnd;
                    }
                    else if (pointer.GetAdjacentElement(LogicalDirection.Forward) is InlineUIContainer container)
                    {
                        pointer = container.ElementEnd;
                    }
                    else
                    {
                        pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                    }
                    break;
                default:
                    pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                    break;
            }
        }
        return paragraph.ContentEnd;
    }

    /// <summary>
    /// Counts units from the paragraph start up to upTo: "ab", a LineBreak, then "cd" with upTo
    /// after c gives 2 + 1 + 1 = 4. A non-paragraph block counts as one unit, reached only when
    /// upTo is at or past its end.
    /// </summary>
    private static int Units(Block block, TextPointer upTo)
    {
        if (block is not Paragraph paragraph)
        {
            return upTo.CompareTo(block.ContentEnd) >= 0 ? 1 : 0;
        }
        var units = 0;
        for (var pointer = paragraph.ContentStart; pointer is not null && pointer.CompareTo(upTo) < 0 && pointer.CompareTo(paragraph.ContentEnd) < 0;)
        {
            switch (pointer.GetPointerContext(LogicalDirection.Forward))
            {
                case TextPointerContext.Text:
                {
                    var length = pointer.GetTextRunLength(LogicalDirection.Forward);
                    var end = pointer.GetPositionAtOffset(length)!;
                    if (end.CompareTo(upTo) >= 0)
                    {
                        // upTo falls inside or at the end of this text, so only the characters
                        // before it are added.
                        return units + pointer.GetOffsetToPosition(upTo);
                    }
                    units += length;
                    pointer = end;
                    break;
                }
                case TextPointerContext.ElementStart:
                    if (pointer.GetAdjacentElement(LogicalDirection.Forward) is LineBreak or InlineUIContainer { Child: Image })
                    {
                        units++;
                        pointer = ((TextElement)pointer.GetAdjacentElement(LogicalDirection.Forward)!).ElementEnd;
                    }
                    else if (pointer.GetAdjacentElement(LogicalDirection.Forward) is InlineUIContainer container)
                    {
                        pointer = container.ElementEnd;
                    }
                    else
                    {
                        pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                    }
                    break;
                default:
                    pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                    break;
            }
        }
        return units;
    }
}
