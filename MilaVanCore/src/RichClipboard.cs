using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace MilaVan.Core;

/// <summary>The clipboard formats that carry rich text. HTML is what Word and the browsers
/// read; the RTF is for the apps that don't.</summary>
/// <remarks>Where a snippet is only a picture, the picture is carried as well as its HTML and
/// RTF.</remarks>
public sealed record ClipboardPayload(string Text, string? Html = null, string? Rtf = null)
{
    /// <summary>The picture a snippet is, or null - one picture and nothing else.</summary>
    public RichPicture? Picture { get; init; }

    /// <param name="forRtf">The image to place in the RTF, in place of the one as authored.
    /// HTML keeps the original.</param>
    public static ClipboardPayload For(Expansion expansion, Func<RichPicture, RichPicture>? forRtf = null) =>
        expansion.Rich is { } document
            ? new ClipboardPayload(
                expansion.Text,
                RichClipboard.HtmlFormat(RichClipboard.Html(document)),
                RichClipboard.Rtf(document, forRtf))
            { Picture = OnlyPicture(document) }
            : new ClipboardPayload(expansion.Text);

    /// <summary>The written image of a snippet that is nothing else - a single run, and that one
    /// a picture with data - or null.</summary>
    public static RichPicture? OnlyPicture(RichDocument document)
    {
        var runs = document.Paragraphs.SelectMany(p => p.Runs).ToList();
        // Only a document whose sole run is a picture with data qualifies; text, even empty text
        // runs, rules it out.
        return runs is [PictureRun { Picture: var id }] && document.Picture(id) is { Data: not null } picture
            ? picture : null;
    }
}

/// <summary>Renders a rich snippet's HTML and RTF in the formats the clipboard carries.</summary>
public static class RichClipboard
{
    /// <summary>
    /// Every offset is padded to ten digits, so the header has the same length whatever the numbers
    /// are, which HtmlFormat relies on.
    /// </summary>
    private const string HtmlHeader =
        "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
    private const string HtmlBefore =
        "<html>\r\n<head>\r\n<meta charset=\"utf-8\">\r\n</head>\r\n<body>\r\n<!--StartFragment-->";
    private const string HtmlAfter = "<!--EndFragment-->\r\n</body>\r\n</html>";
    /// <summary>
    /// Font 1 is Symbol for bullet glyphs, and colour 1 is the link colour that cf1 refers to.
    /// </summary>
    private const string RtfHead =
        "{\\rtf1\\ansi\\ansicpg1252\\deff0\\uc1" +
        "{\\fonttbl{\\f0\\fswiss\\fcharset0 Segoe UI;}{\\f1\\fnil\\fcharset2 Symbol;}}" +
        "{\\colortbl ;\\red5\\green99\\blue193;}\\viewkind4\\f0\\fs22 ";

    public static string Html(RichDocument document)
    {
        var html = new StringBuilder();
        var paragraphs = document.Paragraphs;
        var index = 0;
        var wrote = false;
        while (index < paragraphs.Count)
        {
            var paragraph = paragraphs[index];
            if (paragraph.List == RichList.None)
            {
                // Plain paragraphs are joined by breaks; after a list none is added, because the
                // list block already ends the line.
                if (wrote) html.Append("<br>");
                Inline(html, paragraph, document);
                wrote = true;
                index++;
            }
            else
            {
                // The list call moves index past every paragraph it renders, so the loop always
                // advances.
                List(html, document, ref index, Math.Clamp(paragraphs[index].Level, 0, RichText.MaxLevel));
                wrote = false;
            }
        }
        return html.ToString();
    }

    /// <summary>Renders a run of the same list starting at <paramref name="level"/>, stopping
    /// where the levels stop nesting into it.</summary>
    private static void List(StringBuilder html, RichDocument document, ref int i, int level)
    {
        var paragraphs = document.Paragraphs;
        var list = RichList.None;
        var open = false;
        // Stops at a plain paragraph or at a shallower level, leaving it to the caller one level
        // up.
        while (i < paragraphs.Count && paragraphs[i].List != RichList.None && Level(paragraphs[i]) >= level)
        {
            var paragraph = paragraphs[i];
            if (Level(paragraph) > level)
            {
                // A sub-list nests inside the item it continues, so that item is left open
                // for it.
                if (list == RichList.None) Open(html, list = paragraph.List);
                if (!open) { html.Append("<li>"); open = true; }
                List(html, document, ref i, level + 1);
                continue;
            }
            // A change of kind at the same level closes the list and opens a new one in its place.
            if (paragraph.List != list)
            {
                if (open) { html.Append("</li>"); open = false; }
                if (list != RichList.None) Close(html, list);
                Open(html, list = paragraph.List);
            }
            // An item opened earlier, possibly holding a sub-list, is closed only when the next
            // sibling begins.
            if (open) html.Append("</li>");
            html.Append("<li>");
            Inline(html, paragraph, document);
            open = true;
            i++;
        }
        if (open) html.Append("</li>");
        if (list != RichList.None) Close(html, list);
        return;

        static void Open(StringBuilder html, RichList kind) =>
            html.Append(kind == RichList.Number ? "<ol>" : "<ul>");

        static void Close(StringBuilder html, RichList kind) =>
            html.Append(kind == RichList.Number ? "</ol>" : "</ul>");
    }

    private static int Level(RichParagraph paragraph) => Math.Clamp(paragraph.Level, 0, RichText.MaxLevel);

    private static void Inline(StringBuilder html, RichParagraph paragraph, RichDocument document)
    {
        string? link = null;
        var atStart = true;
        foreach (var run in paragraph.Runs)
        {
            var target = (run as TextRun)?.Link;
            // Pictures have no link, so a picture ends any open anchor; adjacent runs with the
            // same target share one anchor.
            if (target != link)
            {
                if (link != null) html.Append("</a>");
                if (target != null) html.Append("<a href=\"").Append(Attribute(target)).Append("\">");
                link = target;
            }
            switch (run)
            {
                case TextRun text:
                    // Tags close in the reverse order of opening so they nest correctly.
                    if (text.Bold) html.Append("<b>");
                    if (text.Italic) html.Append("<i>");
                    if (text.Underline) html.Append("<u>");
                    Text(html, text.Text, ref atStart);
                    if (text.Underline) html.Append("</u>");
                    if (text.Italic) html.Append("</i>");
                    if (text.Bold) html.Append("</b>");
                    break;
                case PictureRun picture when document.Picture(picture.Picture) is { Data: { } data } written:
                    html.Append("<img src=\"data:").Append(written.Type).Append(";base64,")
                        .Append(Convert.ToBase64String(data)).Append('"');
                    (var width, var height) = Size(picture, data);
                    // Size attributes are left out when neither the run nor the data gives a size.
                    if (width > 0 && height > 0)
                        html.Append(" width=\"").Append(width.ToString(CultureInfo.InvariantCulture))
                            .Append("\" height=\"").Append(height.ToString(CultureInfo.InvariantCulture)).Append('"');
                    html.Append(" alt=\"\">");
                    // A picture counts as content, so a space after it is no longer at the start
                    // of the line.
                    atStart = false;
                    break;
            }
        }
        if (link != null) html.Append("</a>");
    }

    private static void Text(StringBuilder html, string text, ref bool atStart)
    {
        var previous = atStart ? '\n' : 'x'; // A space begins a line, so it must be kept.
        foreach (var character in text)
        {
            switch (character)
            {
                case '&': html.Append("&amp;"); break;
                case '<': html.Append("&lt;"); break;
                case '>': html.Append("&gt;"); break;
                case '"': html.Append("&quot;"); break;
                case '\n': html.Append("<br>"); break;
                // A tab is kept as a tab rather than collapsed into white space.
                case '\t': html.Append("<span style=\"white-space:pre\">\t</span>"); break;
                // HTML collapses runs of white space, and the leading space of a paragraph
                // does not survive into Word. Keeping the paragraph's opening space as a
                // non-breaking one is what a paragraph that began with one means.
                case ' ' when previous is '\t' or '\n' or ' ': html.Append("&nbsp;"); break;
                default: html.Append(character); break;
            }
            previous = character;
        }
        // A run that is empty says nothing about whether the paragraph has begun.
        if (text.Length > 0) atStart = false;
    }

    private static string Attribute(string text) => WebUtility.HtmlEncode(text);

    /// <summary>Wraps a fragment in the HTML format's header, which carries byte offsets - so
    /// this is the one place the UTF-8 of the fragment is taken.</summary>
    public static string HtmlFormat(string fragment)
    {
        // Formatting with zeros gives the real header length, because the ten-digit padding keeps
        // the length fixed.
        var start = Encoding.UTF8.GetByteCount(string.Format(CultureInfo.InvariantCulture, HtmlHeader, 0, 0, 0, 0));
        // The offsets are UTF-8 byte counts, not character counts, so non-ASCII text still lines
        // up.
        var startFragment = start + Encoding.UTF8.GetByteCount(HtmlBefore);
        var endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
        var end = endFragment + Encoding.UTF8.GetByteCount(HtmlAfter);
        return string.Format(CultureInfo.InvariantCulture, HtmlHeader, start, end, startFragment, endFragment)
            + HtmlBefore + fragment + HtmlAfter;
    }

    /// <summary>The offset a field of the HTML clipboard format names, or -1 if it is absent.</summary>
    public static int HtmlOffset(string format, string name)
    {
        foreach (var line in format.Split('\n'))
        {
            // The header ends at the first markup, so fields named inside the HTML are never read.
            if (line.StartsWith('<')) break; // Past the header.
            var colon = line.IndexOf(':');
            if (colon > 0 && line[..colon] == name && int.TryParse(line[(colon + 1)..].Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset))
                return offset;
        }
        return -1;
    }

    public static string Rtf(RichDocument document, Func<RichPicture, RichPicture>? forRtf = null)
    {
        var rtf = new StringBuilder(RtfHead);
        var numbers = RichText.Numbers(document);
        for (var p = 0; p < document.Paragraphs.Count; p++)
        {
            var paragraph = document.Paragraphs[p];
            // Paragraphs are separated, not terminated, so no break follows the last one.
            if (p > 0) rtf.Append("\\par\r\n");
            rtf.Append("\\pard\\plain\\f0\\fs22 ");
            if (paragraph.List != RichList.None)
            {
                // Each level indents a further 360 twips, and the number hangs 360 twips
                // to the left of the text.
                var level = Level(paragraph);
                // Level 0 indents 360 and the left margin is 720 with the marker hanging 360 back;
                // each deeper level adds 360.
                var indent = 360 * (level + 1);
                if (paragraph.List == RichList.Bullet)
                    rtf.Append("{\\pntext\\f1\\'B7\\tab}{\\*\\pn\\pnlvlblt\\pnf1\\pnindent0{\\pntxtb\\'B7}}");
                else
                    rtf.Append("{\\pntext\\f0 ").Append(numbers[p].ToString(CultureInfo.InvariantCulture))
                        .Append(".\\tab}{\\*\\pn\\pnlvlbody\\pnf0\\pnindent0\\pnstart1\\pndec{\\pntxta.}}");
                rtf.Append("\\fi-360\\li").Append((indent + 360).ToString(CultureInfo.InvariantCulture)).Append(' ');
            }
            string? link = null;
            foreach (var run in paragraph.Runs)
            {
                var target = (run as TextRun)?.Link;
                if (target != link)
                {
                    // Closes fldrslt's inner group, fldrslt and field, which matches the three
                    // groups opened for a link.
                    if (link != null) rtf.Append("}}}");
                    if (target != null) rtf.Append("{\\field{\\*\\fldinst{HYPERLINK \"")
                        .Append(Escape(target.Replace("\"", "%22")))
                        .Append("\"}}{\\fldrslt{\\cf1\\ul ");
                    link = target;
                }
                switch (run)
                {
                    case TextRun text:
                        rtf.Append('{');
                        if (text.Bold) rtf.Append("\\b");
                        if (text.Italic) rtf.Append("\\i");
                        if (text.Underline) rtf.Append("\\ul");
                        if (text.Bold || text.Italic || text.Underline) rtf.Append(' ');
                        rtf.Append(Escape(text.Text));
                        rtf.Append('}');
                        break;
                    // A picture is skipped when it has no data or a type other than PNG or JPEG,
                    // since RTF gets only those blips.
                    case PictureRun picture when document.Picture(picture.Picture) is { } authored
                        && (forRtf == null ? authored : forRtf(authored)) is { Data: { } image } converted
                    && converted.Type switch
                    {
                        Pictures.Png => "\\pngblip",
                        Pictures.Jpeg => "\\jpegblip",
                        _ => null
                    } is { } blip:
                    {
                        // The size it is drawn at, in twips, and the size of what it holds,
                        // in pixels.
                        (int Width, int Height) pixels = Pictures.PixelSize(image) ?? (Math.Max(picture.Width, 1), Math.Max(picture.Height, 1));
                        (var width, var height) = Size(picture, image);
                        // Goal sizes are in twips at 15 per pixel, so 100 pixels becomes 1500.
                        rtf.Append("{\\pict").Append(blip)
                            .Append("\\picw").Append(pixels.Width.ToString(CultureInfo.InvariantCulture))
                            .Append("\\pich").Append(pixels.Height.ToString(CultureInfo.InvariantCulture))
                            .Append("\\picwgoal").Append((width * 15).ToString(CultureInfo.InvariantCulture))
                            .Append("\\pichgoal").Append((height * 15).ToString(CultureInfo.InvariantCulture))
                            .Append("\r\n");
                        Hex(rtf, image);
                        rtf.Append('}');
                        break;
                    }
                }
            }
            // A link still open at the end of the paragraph is closed so groups balance before the
            // next par.
            if (link != null) rtf.Append("}}}");
        }
        return rtf.Append('}').ToString();
    }

    public static string Escape(string text)
    {
        var rtf = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            switch (c)
            {
                case '\\': rtf.Append("\\\\"); break;
                case '{': rtf.Append("\\{"); break;
                case '}': rtf.Append("\\}"); break;
                case '\t': rtf.Append("\\tab "); break;
                case '\n': rtf.Append("\\line "); break;
                // Other control characters are dropped because RTF has no literal form for them.
                case < ' ': break;
                default:
                    if (c > 126)
                        rtf.Append("\\u").Append(((short)c).ToString(CultureInfo.InvariantCulture)).Append('?');
                    else
                        rtf.Append(c);
                    break;
            }
        }
        return rtf.ToString();
    }

    private static void Hex(StringBuilder rtf, byte[] data)
    {
        for (var i = 0; i <= data.Length - 1; i++)
        {
            rtf.Append("0123456789abcdef"[data[i] >> 4]).Append("0123456789abcdef"[data[i] & 15]);
            // Wraps the hex every 64 bytes (128 digits); readers ignore the line breaks inside
            // picture data.
            if (i % 64 == 63) rtf.Append("\r\n");
        }
    }

    /// <summary>
    /// The run's own size wins only when both sides are positive; otherwise the image's pixel size,
    /// or zero meaning unknown.
    /// </summary>
    private static (int Width, int Height) Size(PictureRun run, byte[] data) =>
        run.Width > 0 && run.Height > 0 ? (run.Width, run.Height)
            : Pictures.PixelSize(data) is { } size ? size : (0, 0);
}
