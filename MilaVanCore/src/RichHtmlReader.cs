/*
 * Turns HTML text, such as the clipboard's HTML format, into a RichDocument of paragraphs, text
 * runs and picture runs. Read scans the string once, sending decoded text to State.Text and each
 * tag to State.Start or State.End, with Attributes consuming each tag up to its '>'. State keeps a
 * stack of open element frames whose bold, italic, underline, link, hidden and preformatted
 * settings decide each run's look, and turns block and list boundaries into paragraphs with a list
 * kind and level. Finish must come last: it closes the pending paragraph and reports how many
 * pictures were dropped for size.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace MilaVan.Core
{
    // Reads the HTML clipboard format into a rich document. A small
    // hand-written tokenizer: it keeps what paragraphs need (bold, italic,
    // underline, links, lists, pictures) and drops the rest, and never
    // throws on malformed input.
    public static class RichHtmlReader
    {
        /// <summary>
        /// Elements whose start and end each close the current paragraph, in Start and in Pop; a
        /// Break with no pending runs does nothing, so nested blocks add no empty paragraphs.
        /// </summary>
        static readonly HashSet<string> Blocks = new(StringComparer.Ordinal)
        {
            "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol", "li",
            "blockquote", "pre", "table", "tr", "section", "article", "header",
            "footer", "nav", "aside", "address", "dl", "dt", "dd", "figure",
            "figcaption", "hr", "form", "fieldset", "main", "center", "caption",
            "tbody", "thead", "tfoot"
        };
        /// <summary>
        /// Elements that never get a frame on the open stack, so they can neither style text nor be
        /// closed; "hr" is also a block, so it only ends a paragraph.
        /// </summary>
        static readonly HashSet<string> Void = new(StringComparer.Ordinal)
        {
            "br", "img", "hr", "meta", "link", "input", "wbr", "col", "area",
            "base", "embed", "param", "source", "track", "keygen"
        };
        /// <summary>
        /// Elements whose whole content, up to their matching close tag, is passed over by Read
        /// without reaching State.
        /// </summary>
        static readonly HashSet<string> Skipped = new(StringComparer.Ordinal)
        {
            "script", "style", "title", "head", "template", "noscript",
            "textarea", "select", "object", "svg", "math"
        };
        public static HtmlReading Read(string html)
        {
            // When the fragment marker appears anywhere, nothing is collected until a
            // StartFragment comment turns collecting on; without it, everything is collected from
            // the start.
            State s = new(html.Contains("<!--StartFragment", StringComparison.OrdinalIgnoreCase));
            int i = 0;
            int first = html.IndexOf('<');
            // CF_HTML's Version:/StartHTML: header runs to the first '<'.
            if (first > 0 && html.StartsWith("Version:", StringComparison.Ordinal)) i = first;
            // Each pass consumes one text stretch, comment, declaration or tag and moves i past
            // it, so the loop always advances.
            while (i < html.Length)
            {
                if (html[i] != '<')
                {
                    // Text runs up to the next '<' or the end of input and is entity-decoded
                    // before whitespace handling.
                    int next = html.IndexOf('<', i);
                    if (next < 0) next = html.Length;
                    s.Text(WebUtility.HtmlDecode(html[i..next]));
                    i = next;
                    continue;
                }
                // Comments are only checked for the fragment markers; an unterminated comment
                // swallows the rest of the input.
                if (string.CompareOrdinal(html, i, "<!--", 0, 4) == 0)
                {
                    int end = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
                    string c = end < 0 ? html[(i + 4)..] : html[(i + 4)..end];
                    if (c.StartsWith("StartFragment", StringComparison.OrdinalIgnoreCase)) s.Collecting = true;
                    else if (c.StartsWith("EndFragment", StringComparison.OrdinalIgnoreCase)) s.Collecting = false;
                    i = end < 0 ? html.Length : end + 3;
                    continue;
                }
                // Declarations and processing instructions are skipped through the next '>',
                // whatever they contain.
                if (i + 1 < html.Length && (html[i + 1] is '!' or '?'))
                {
                    int end = html.IndexOf('>', i); // <!DOCTYPE>, <?xml?>
                    i = end < 0 ? html.Length : end + 1;
                    continue;
                }
                // Tag opened.
                bool close = i + 1 < html.Length && html[i + 1] == '/';
                int p = i + (close ? 2 : 1);
                int q = p;
                while (q < html.Length && (char.IsAsciiLetterOrDigit(html[q]) || html[q] is '-' or ':')) q++;
                // A '<' not followed by a name character, as in "a < b", is kept as a literal
                // character and scanning moves on by one.
                if (q == p) { s.Text("<"); i++; continue; }
                string name = html[p..q].ToLowerInvariant();
                (var attributes, i, var selfClosing) = Attributes(html, q);
                if (close) { s.End(name); continue; }
                if (Skipped.Contains(name) && !selfClosing)
                {
                    // script and its like: nothing inside this belongs in a paragraph.
                    int e = html.IndexOf("</" + name, i, StringComparison.OrdinalIgnoreCase);
                    // With no matching close tag, the rest of the input is dropped; Finish still
                    // runs on what was read so far.
                    if (e < 0) break;
                    int gt = html.IndexOf('>', e);
                    i = gt < 0 ? html.Length : gt + 1;
                    continue;
                }
                s.Start(name, attributes, selfClosing || Void.Contains(name));
            }
            return s.Finish();
        }
        // Names lower cased and values decoded; stops at '>' and
        // reports whether the tag closed itself.
        static (Dictionary<string, string> Values, int Next, bool SelfClosing) Attributes(string html, int i)
        {
            Dictionary<string, string> values = new(StringComparer.Ordinal);
            bool selfClosing = false;
            while (i < html.Length)
            {
                char c = html[i];
                if (c == '>') return (values, i + 1, selfClosing);
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '/') { selfClosing = true; i++; continue; }
                selfClosing = false;
                int start = i;
                while (i < html.Length && !char.IsWhiteSpace(html[i]) && html[i] is not ('=' or '>' or '/')) i++;
                string attributeName = html[start..i].ToLowerInvariant();
                while (i < html.Length && char.IsWhiteSpace(html[i])) i++;
                string attributeValue = "";
                if (i < html.Length && html[i] == '=')
                {
                    i++;
                    while (i < html.Length && char.IsWhiteSpace(html[i])) i++;
                    // A quoted value may hold '>' and whitespace; an unclosed quote runs to the
                    // end of the input.
                    if (i < html.Length && html[i] is '"' or '\'')
                    {
                        char quote = html[i];
                        int end = html.IndexOf(quote, i + 1);
                        if (end < 0) end = html.Length;
                        attributeValue = html[(i + 1)..end];
                        i = Math.Min(end + 1, html.Length);
                    }
                    else
                    {
                        int end = i;
                        while (i < html.Length && !char.IsWhiteSpace(html[i]) && html[i] != '>') i++;
                        attributeValue = html[end..i];
                    }
                }
                if (attributeName.Length > 0) values.TryAdd(attributeName, WebUtility.HtmlDecode(attributeValue));
            }
            return (values, html.Length, selfClosing);
        }
        /// <summary>
        /// A null style flag means the element leaves that property to the frames outside it.
        /// </summary>
        sealed record Frame(string Name, bool? Bold, bool? Italic, bool? Underline, string? Link, bool Hidden, bool Pre);
        sealed class State(bool hasFragment)
        {
            /// <summary>
            /// With no fragment markers, text counts from the start; otherwise the marker comments
            /// switch this.
            /// </summary>
            public bool Collecting { get; set; } = !hasFragment;
            readonly List<Frame> _open = [];
            readonly List<RichParagraph> _paragraphs = [];
            readonly Dictionary<string, RichPicture> _pictures = new(StringComparer.Ordinal);
            /// <summary>
            /// Runs of the paragraph being built; Break moves them into _paragraphs and starts a
            /// new list.
            /// </summary>
            List<RichRun> _runs = [];
            RichList _list;
            int _level;
            /// <summary>
            /// Counts pictures rejected for size; Finish passes it out with the result.
            /// </summary>
            int _tooLarge;
            public void Text(string text)
            {
                // Preformatted text keeps every space and break, only unifying line endings to
                // "\n".
                if (!Collecting || Hidden) return;
                if (Pre) { Add(text.ReplaceLineEndings("\n")); return; }
                // HTML renders a run of whitespace, including the line breaks
                // of indented markup, as one space; removing those breaks here
                // is what joins a wrapped paragraph into one. Run boundaries
                // are the author's, though: <b>old</b> <b>text</b> keeps the
                // space between its two runs, so only one already placed is
                // dropped.
                var pending = new StringBuilder();
                foreach (char c in text)
                {
                    if (c is '\t' or '\n' or '\f' or '\r' or ' ')
                    {
                        // A last character of '\0' means the paragraph has no runs yet, so leading
                        // whitespace is dropped; after a "\n" from a list break, whitespace is
                        // dropped as well. Example: "  Hello\n  world" on an empty paragraph gives
                        // "Hello world".
                        char last = pending.Length > 0 ? pending[^1] : LastCharacter();
                        if (last is not (' ' or '\n' or '\0')) pending.Append(' ');
                    }
                    else pending.Append(c);
                }
                if (pending.Length > 0) Add(pending.ToString());
            }
            // The last character already written; a picture counts as a word.
            char LastCharacter()
            {
                if (_runs.Count == 0) return '\0';
                // An empty text run also counts as 'x', so a space after it is kept.
                return _runs[^1] is TextRun { Text: { Length: > 0 } text } ? text[^1] : 'x';
            }
            public void Start(string name, Dictionary<string, string> attributes, bool isVoid)
            {
                if (name == "br")
                {
                    if (!Collecting || Hidden) return;
                    // A break inside a list item is a new line of the same
                    // item, not a new item or a new paragraph.
                    if (_list != RichList.None) { TrimEnd(); Add("\n"); }
                    else Break(true);
                    return;
                }
                if (name == "img")
                {
                    if (Collecting && !Hidden) Picture(attributes);
                    return;
                }
                // HTML closes an open item when the next one starts, and a
                // paragraph left open closes the same way; neither has an end
                // tag of its own. A list or an item ends a paragraph too.
                if (name == "li")
                {
                    // Only an item that is the innermost of the open items and lists is closed, so
                    // a new item in a nested list leaves the outer item open.
                    int item = _open.FindLastIndex(f => f.Name is "li" or "ul" or "ol");
                    if (item >= 0 && _open[item].Name == "li") Pop(item);
                }
                if (name == "p")
                {
                    int paragraph = _open.FindLastIndex(f => f.Name == "p");
                    // A paragraph is closed only when no div, list item or table cell opened after
                    // it; Pop also closes any inline frames inside the paragraph.
                    if (paragraph >= 0 && !_open.Skip(paragraph).Any(f => f.Name is "div" or "li" or "td" or "th")) Pop(paragraph);
                }
                if (Blocks.Contains(name)) Break(false);
                // StartItem comes after the closing Pop above, which would otherwise reset the
                // list state through ListContext.
                if (name == "li") StartItem();
                // Table cells after the first in a paragraph are separated by a tab.
                if (name is "td" or "th" && _runs.Count > 0) Add("\t");
                if (isVoid) return;
                var style = Style(attributes.GetValueOrDefault("style"));
                // Inline styles below override these element defaults. Example: <b
                // style="font-weight:400"> leaves bold false, since 400 is under 600.
                bool? bold = name is "b" or "strong" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "th" ? true : null;
                bool? italic = name is "i" or "em" or "cite" or "dfn" or "var" ? true : null;
                bool? underline = name is "u" or "ins" ? true : null;
                if (style.TryGetValue("font-weight", out string? weight))
                {
                    if (weight is "bold" or "bolder") bold = true;
                    else if (weight is "normal" or "lighter") bold = false;
                    else if (int.TryParse(weight, NumberStyles.Integer, CultureInfo.InvariantCulture, out int w)) bold = w >= 600;
                }
                // Any font-style other than italic or oblique, such as normal, turns italic off.
                if (style.TryGetValue("font-style", out string? slant)) italic = slant is "italic" or "oblique";
                string? decoration = style.GetValueOrDefault("text-decoration-line") ?? style.GetValueOrDefault("text-decoration");
                if (decoration is not null)
                {
                    if (decoration.Contains("underline", StringComparison.Ordinal)) underline = true;
                    else if (decoration.Contains("none", StringComparison.Ordinal)) underline = false;
                }
                // A link is kept only for an anchor whose href RichText.IsLink accepts; otherwise
                // the frame passes on its parent's link.
                string? link = name == "a" && attributes.TryGetValue("href", out string? target) && RichText.IsLink(target) ? target.Trim() : null;
                bool hidden = attributes.ContainsKey("hidden") || style.GetValueOrDefault("display") == "none" || style.GetValueOrDefault("visibility") == "hidden";
                _open.Add(new Frame(name, bold, italic, underline, link, hidden, name == "pre"));
            }
            public void End(string name)
            {
                // A stray close tag for br acts as a line break, as in browsers.
                if (name == "br") { Start("br", [], true); return; }
                // The innermost open frame with that name is closed, and Pop closes every frame
                // opened after it, so unclosed inline tags inside it end too.
                int index = _open.FindLastIndex(f => f.Name == name);
                if (index < 0) return; // a close tag with no open one is ignored
                Pop(index);
            }
            // Closes the frames from index on, running break and list work
            // for each one closed.
            void Pop(int index)
            {
                // Frames close from innermost out, so each block's break and each list recount see
                // the stack as it is after that frame is gone.
                for (int j = _open.Count - 1; j >= index; j--)
                {
                    string name = _open[j].Name;
                    _open.RemoveAt(j);
                    if (Blocks.Contains(name)) Break(false);
                    if (name is "ul" or "ol" or "li") ListContext();
                }
            }
            // An item takes its kind from the innermost open list and its
            // level from the number of lists open around it.
            void StartItem()
            {
                Frame? container = _open.LastOrDefault(f => f.Name is "ul" or "ol");
                _list = container?.Name == "ol" ? RichList.Number : RichList.Bullet;
                // Example: ul > li > ol > li has two lists open, so the inner item is a numbered
                // item at level 1. With no list open at all, an item is a bullet at level 0.
                _level = Math.Clamp(_open.Count(f => f.Name is "ul" or "ol") - 1, 0, RichText.MaxLevel);
            }
            // Inside an item still open, that item's list applies again;
            // failing that we are back in ordinary text.
            void ListContext()
            {
                // StartItem recounts from the lists still open, so closing a nested list returns
                // the outer item to its own kind and level.
                if (_open.Any(f => f.Name == "li")) StartItem();
                else { _list = RichList.None; _level = 0; }
            }
            bool Hidden => _open.Any(f => f.Hidden);
            bool Pre => _open.Any(f => f.Pre);
            TextRun Look(string text)
            {
                // Frames run from outermost to innermost, so the innermost non-null setting wins.
                // Example: <b><span style="font-weight:normal"> gives bold false.
                bool bold = false, italic = false, underline = false;
                string? link = null;
                foreach (Frame frame in _open)
                {
                    bold = frame.Bold ?? bold;
                    italic = frame.Italic ?? italic;
                    underline = frame.Underline ?? underline;
                    link = frame.Link ?? link;
                }
                return new TextRun(text, bold, italic, underline, link);
            }
            void Add(string text)
            {
                TextRun run = Look(text);
                // Text whose look LooksLike reports as matching the previous run is appended to
                // it, so adjacent text with the same styling becomes one run.
                if (_runs.Count > 0 && _runs[^1] is TextRun previous && previous.LooksLike(run)) _runs[^1] = previous with { Text = previous.Text + text };
                else _runs.Add(run);
            }
            // An <img> with an embedded base64 data: src, whose media type
            // and bytes agree, becomes a PictureRun registered in the picture
            // map, no wider than 600.
            void Picture(Dictionary<string, string> attributes)
            {
                string src = attributes.GetValueOrDefault("src", "").Trim();
                if (!src.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return;
                int comma = src.IndexOf(',');
                if (comma < 0) return;
                string header = src[5..comma].ToLowerInvariant();
                if (!header.EndsWith(";base64", StringComparison.Ordinal)) return;
                // "image/jpg" is accepted as the JPEG type; the part after ";base64" is cut off
                // first.
                string type = header[..^7] == "image/jpg" ? Pictures.Jpeg : header[..^7];
                if (!Pictures.IsType(type)) return;
                byte[] bytes;
                // Base64 that fails to decode after removing line breaks and spaces drops the
                // picture silently.
                try { bytes = Convert.FromBase64String(src[(comma + 1)..].Replace("\n", "").Replace("\r", "").Replace(" ", "")); }
                catch (FormatException) { return; }
                // The stored type is the one the bytes' signature reports; the declared media type
                // only has to pass IsType.
                string? found = Pictures.TypeOf(bytes); // the signature test
                if (found is null) return;
                if (bytes.Length > Pictures.MaxBytes) { _tooLarge++; return; }
                RichPicture picture = RichPicture.Of(bytes, found);
                // A picture whose NewId is already in the map keeps the earlier entry, while a run
                // is still added for it.
                _pictures.TryAdd(picture.NewId, picture);
                var shown = Pictures.ShownSize(bytes);
                // Missing dimensions fall back to the picture's own shown size.
                double width = Dimension(attributes, "width") ?? shown.Width, height = Dimension(attributes, "height") ?? shown.Height;
                if (shown.Width > 0 && shown.Height > 0)
                {
                    // When only one dimension is given, the other follows the aspect ratio.
                    // Example: shown 800 by 400 with height=100 gives width 100 * 800 / 400 = 200.
                    if (Dimension(attributes, "width") is null && Dimension(attributes, "height") is { } specified) width = specified * (double)shown.Width / shown.Height;
                    if (Dimension(attributes, "height") is null && Dimension(attributes, "width") is { } across) height = across * (double)shown.Height / shown.Width;
                }
                // Too wide pictures are scaled down keeping the aspect ratio; at twice the allowed
                // width, the height is halved.
                if (width > Pictures.MaxShownWidth) { height = height * Pictures.MaxShownWidth / width; width = Pictures.MaxShownWidth; }
                _runs.Add(new PictureRun(picture.NewId, (int)Math.Round(width, MidpointRounding.AwayFromZero), (int)Math.Round(height, MidpointRounding.AwayFromZero)));
            }
            // A whole-pixel width or height, under the tag's style or as the
            // bare attribute; a percentage or a keyword is treated as absent.
            static int? Dimension(Dictionary<string, string> attributes, string name)
            {
                // The style attribute's value wins over the plain attribute of the same name.
                string? raw = Style(attributes.GetValueOrDefault("style")).GetValueOrDefault(name) ?? attributes.GetValueOrDefault(name);
                if (raw is null) return null;
                raw = raw.Trim();
                if (raw.EndsWith("px", StringComparison.Ordinal)) raw = raw[..^2];
                // "50%" or "auto" fail to parse and zero or negative sizes are rejected, all
                // giving null; fractional values round to the nearest whole, halves to even.
                return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0
                    ? (int)Math.Round(value)
                    : null;
            }
            void Break(bool force)
            {
                // Only a forced break, from a br, creates a paragraph with no runs.
                if (!force && _runs.Count == 0) return;
                TrimEnd(); // runs end in the space that wrapped their line
                // non-breaking spaces become ordinary ones.
                List<RichRun> runs = _runs.Select(r => r is TextRun run && run.Text.Contains('\u00A0') ? run with { Text = run.Text.Replace('\u00A0', ' ') } : r).ToList();
                // Paragraphs outside a list always get level 0, whatever _level holds.
                _paragraphs.Add(new RichParagraph(runs, _list, _list == RichList.None ? 0 : _level));
                _runs = [];
            }
            // Drops the space that ends the last text run.
            void TrimEnd()
            {
                if (_runs.Count > 0 && _runs[^1] is TextRun run && run.Text.EndsWith(' ')) _runs[^1] = run with { Text = run.Text[..^1] };
            }
            public HtmlReading Finish()
            {
                // Closes the last paragraph still pending, if it has runs.
                Break(false);
                var paragraphs = _paragraphs.ToList();
                // empty paragraphs outside a list are dropped at either end
                while (paragraphs.Count > 0 && paragraphs[0].IsEmpty && paragraphs[0].List == RichList.None) paragraphs.RemoveAt(0);
                while (paragraphs.Count > 0 && paragraphs[^1].IsEmpty && paragraphs[^1].List == RichList.None) paragraphs.RemoveAt(paragraphs.Count - 1);
                // Empty list items stay, keeping list structure; the document then goes through
                // RichText.Normalize.
                return new HtmlReading(RichText.Normalize(new RichDocument(paragraphs, _pictures)), _tooLarge);
            }
            // One inline style attribute's properties, lower cased.
            static Dictionary<string, string> Style(string? style)
            {
                Dictionary<string, string> map = new(StringComparer.Ordinal);
                if (style is null) return map;
                // Declarations with no colon or an empty name are skipped; a property given twice
                // keeps its last value. Example: "font-weight: Bold !important" maps font-weight
                // to "bold".
                foreach (string declaration in style.Split(';'))
                {
                    int colon = declaration.IndexOf(':');
                    if (colon <= 0) continue;
                    string value = declaration[(colon + 1)..].Trim().ToLowerInvariant();
                    if (value.EndsWith("!important", StringComparison.Ordinal)) value = value[..^10].Trim();
                    map[declaration[..colon].Trim().ToLowerInvariant()] = value;
                }
                return map;
            }
        }
    }
}
