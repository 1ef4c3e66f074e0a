/*
 * Expands placeholders in a rich document while keeping each character's formatting, and reports
 * where the cursor lands. Expand joins each stretch of adjacent text runs into one string, so a
 * placeholder may cross run boundaries, and lets Placeholders.Find locate matches in it. Text
 * between matches is copied back through Emit, which splits it by source run, and replacements go
 * through Add, which merges runs that look alike. The result is normalized, then rendered to plain
 * text with a cursor index, and After counts the grapheme clusters that follow the cursor.
 */
using System.Text;

namespace MilaVan.Core;

public static class RichPlaceholders
{
    public static Expansion Expand(RichDocument document, DateTime now, System.Globalization.CultureInfo regional,
        System.Globalization.CultureInfo language, Func<string> clipboard)
    {
        Func<string> lazy = Placeholders.Lazy(clipboard);
        RichPosition? selection = null;
        List<RichParagraph> paragraphs = new();
        for (int p = 0; p < document.Paragraphs.Count; p++)
        {
            RichParagraph paragraph = document.Paragraphs[p];
            List<RichRun> runs = new();
            int start = 0;
            int index = 0;
            while (index < paragraph.Runs.Count)
            {
                // A picture or other non-text run passes through unchanged and counts as one unit
                // of offset, matching RichParagraph.Units.
                if (paragraph.Runs[index] is not TextRun)
                {
                    runs.Add(paragraph.Runs[index++]);
                    start++;
                    continue;
                }
                // Placeholders are expanded inside a maximal segment of text runs, so a placeholder can
                // straddle a run boundary. The join maps every character back to the run it came from.
                List<TextRun> segment = new();
                while (index < paragraph.Runs.Count && paragraph.Runs[index] is TextRun text)
                {
                    segment.Add(text);
                    index++;
                }
                string joined = string.Concat(segment.Select(r => r.Text));
                // For runs "ab" and "cd", owner becomes [0,0,1,1].
                int[] owner = new int[joined.Length];
                int at = 0;
                for (int s = 0; s < segment.Count; s++)
                {
                    Array.Fill(owner, s, at, segment[s].Text.Length);
                    at += segment[s].Text.Length;
                }
                int copied = 0;
                foreach ((int from, int to, string? replacement) in Placeholders.Find(joined, now, regional, language, lazy))
                {
                    // Copies the text between the previous match and this one; start advances by
                    // its length, so it stays an offset into the output paragraph.
                    start += Emit(runs, joined, owner, segment, copied, from);
                    if (replacement is null)
                    {
                        // A placeholder without a replacement marks where the cursor goes; the first one counts.
                        selection ??= new RichPosition(p, start);
                    }
                    else
                    {
                        // The replacement takes the formatting of the run where the placeholder starts.
                        Add(runs, segment[owner[from]] with { Text = replacement });
                        start += replacement.Length;
                    }
                    // Setting copied to the match end drops the placeholder's own text from the
                    // output.
                    copied = to;
                }
                start += Emit(runs, joined, owner, segment, copied, joined.Length);
            }
            paragraphs.Add(paragraph with { Runs = runs });
        }
        RichDocument normalized = RichText.Normalize(new RichDocument(paragraphs, document.Pictures));

        // The cursor offset was taken before normalizing and still holds, since Normalize only
        // drops empty runs and joins neighbours, which leaves Units unchanged; with no cursor, the
        // count is 0.
        int after = selection is { } position ? After(normalized, position) : 0;
        return new Expansion(RichText.PlainText(normalized, selection, out int? selectionStart), selectionStart)
        { Rich = normalized, RichCharactersAfterCursor = after };
    }

    /// <summary>The grapheme clusters after a position, with each paragraph break counted as one.</summary>
    public static int After(RichDocument document, RichPosition at)
    {
        int count = Clusters(document.Paragraphs[at.Paragraph], at.Offset);
        for (int p = at.Paragraph + 1; p < document.Paragraphs.Count; p++)
        {
            count += 1 + Clusters(document.Paragraphs[p], 0);
        }
        return count;
    }

    /// <summary>The grapheme clusters of a paragraph from an offset to its end.</summary>
    static int Clusters(RichParagraph paragraph, int from)
    {
        int count = 0, position = 0;
        // Text is gathered between pictures and counted one stretch at a time, so no cluster spans
        // a picture; the clamp drops the part of each run before the offset.
        StringBuilder run = new();
        foreach (RichRun content in paragraph.Runs)
        {
            if (content is TextRun text)
            {
                int start = Math.Clamp(from - position, 0, text.Text.Length);
                run.Append(text.Text, start, text.Text.Length - start);
                position += text.Text.Length;
            }
            else
            {
                count += Placeholders.GraphemeClusters(run.ToString());
                run.Clear();
                // A picture counts as one, unless it lies before the offset.
                if (position >= from) count++;
                position++;
            }
        }
        return count + Placeholders.GraphemeClusters(run.ToString());
    }

    /// <summary>
    /// With runs "ab" (bold) and "cd", owner [0,0,1,1], from 1 and to 3, this adds bold "b" and
    /// plain "c" and returns 2.
    /// </summary>
    static int Emit(List<RichRun> runs, string joined, int[] owner, List<TextRun> segment, int from, int to)
    {
        for (int position = from; position < to;)
        {
            int source = owner[position];
            int begin = position;
            while (position < to && owner[position] == source) position++;
            Add(runs, segment[source] with { Text = joined[begin..position] });
        }
        return to - from;
    }

    static void Add(List<RichRun> runs, TextRun run)
    {
        // Empty pieces are skipped, and a piece formatted like the last run is appended to it
        // rather than added as a new run.
        if (run.Text.Length == 0) return;
        if (runs.Count > 0 && runs[^1] is TextRun previous && previous.LooksLike(run))
        {
            runs[^1] = previous with { Text = previous.Text + run.Text };
        }
        else
        {
            runs.Add(run);
        }
    }
}
