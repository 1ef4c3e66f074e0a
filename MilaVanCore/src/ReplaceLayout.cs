namespace MilaVan.Core;

/// <summary>Layout transforms shared by the ways a replacement is placed on screen.</summary>
public static class ReplaceLayout
{
    /// <summary>
    /// Baseline presentation: place every approximated line on the real app's baseline band.
    /// </summary>
    public static ReplaceScene OnBaseline(ReplaceScene scene, double textHeight)
    {
        SceneLine[] lines = scene.Lines.Select(l =>
        {
            double top = l.BoxTop ?? l.Y;
            double height = l.BoxHeight ?? scene.LineHeight;
            // Bottom-aligns the text: a 20-high box at top 100 with text height 14 gives baseline
            // top 106.
            return new SceneLine(l.Text, l.X, top + height - textHeight, l.Width)
            {
                BoxTop = top, BoxHeight = height,
            };
        }).ToArray();
        return new ReplaceScene(scene.Abbreviation, scene.AbbreviationX, lines,
            scene.LineHeight, scene.FontSize, scene.Measure, scene.CursorLine, scene.CursorColumn)
        { LineBreak = scene.LineBreak };
    }

    /// <summary>
    /// Render a replacement straight from the real app's OWN geometry: one approximation
    /// line per real wrap line, each placed within the exact rect the app occupied for it.
    /// Returns null on a line-count mismatch (caller falls back).
    /// </summary>
    public static ReplaceScene? Boxed(string abbreviation, double abbreviationX, Expansion text,
        Func<string, double> measure, double fontSize,
        IReadOnlyList<(double X, double Top, double Height)> boxes, double textHeight)
    {
        (string[] lines, int cursorLine, int cursorColumn) = Split(text);
        if (boxes.Count != lines.Length)
            return null; // line-count mismatch: the caller falls back
        var sceneLines = new SceneLine[lines.Length];
        for (int i = 0; i < lines.Length; i++)
        {
            var (x, top, height) = boxes[i];
            // Empty lines are given zero width without calling measure.
            sceneLines[i] = new SceneLine(lines[i], x, top + height - textHeight,
                lines[i].Length == 0 ? 0 : measure(lines[i]))
            { BoxTop = top, BoxHeight = height };
        }
        // Line pitch = spacing between the rows' tops, else the height of the single row.
        double pitch = boxes.Count > 1
            ? (boxes[^1].Top - boxes[0].Top) / (boxes.Count - 1)
            : boxes[0].Height;
        return new ReplaceScene(abbreviation, abbreviationX, sceneLines,
            pitch > 1 ? pitch : boxes[0].Height, fontSize, measure, cursorLine, cursorColumn);
    }

    /// <summary>Split the expansion's text into lines and its cursor offset into cursor line + column.</summary>
    public static (string[] Lines, int CursorLine, int CursorColumn) Split(Expansion text)
    {
        string[] lines = text.Text.ReplaceLineEndings("\n").Split('\n');
        if (text.Cursor is not { } cursorOffset)
            return (lines, -1, 0);
        // The offset is clamped so an out-of-range cursor still slices within the text.
        string beforeCursor = text.Text[..Math.Clamp(cursorOffset, 0, text.Text.Length)].ReplaceLineEndings("\n");
        int line = beforeCursor.Count(c => c == '\n');
        int column = beforeCursor.Length - (beforeCursor.LastIndexOf('\n') + 1);
        return (lines, line, column);
    }

    /// <summary>Geometric placement: build the scene from the caret box seen before
    /// and/or after the expansion. Returns null if neither caret box is known.</summary>
    public static ReplaceScene? Place(string abbreviation, Expansion text,
        Func<string, double> measure, double fontSize,
        CaretBox? before, CaretBox? after, double? lineStart = null)
    {
        if (before is null && after is null)
            return null;
        (string[] lines, int sceneCursorLine, int sceneCursorColumn) = Split(text);
        // With no cursor offset the caret is taken to rest after the last character of the last
        // line.
        int cursorLine = sceneCursorLine < 0 ? lines.Length - 1 : sceneCursorLine;
        int cursorColumn = sceneCursorLine < 0 ? lines[^1].Length : sceneCursorColumn;
        double pad = abbreviation.Length == 0 ? 0 : measure(abbreviation);
        var sceneLines = new SceneLine[lines.Length];
        double lineHeight, origin, firstX, restX;
        if (after is { } caret)
        {
            lineHeight = caret.Height;
            // Line 0 of the text sits cursorLine rows above the caret, so the origin is the
            // caret's Y minus that many line heights.
            origin = caret.Y - cursorLine * lineHeight;
            // Backs off the width of the text before the cursor on its line, giving where that
            // line begins; e.g. caret X 300 with "ab" measuring 20 gives 280.
            double start = caret.X - measure(lines[cursorLine][..cursorColumn]);
            if (cursorLine == 0)
            {
                firstX = start;
                restX = lineStart ?? firstX;
            }
            else
            {
                restX = lineStart ?? start;
                // The pre-expansion caret only moves the first line when it lies within half a
                // line of the computed origin, i.e. on the same row as the abbreviation.
                firstX = before is { } prior && Math.Abs(prior.Y - origin) < lineHeight / 2
                    ? prior.X - pad
                    : restX;
            }
        }
        else
        {
            CaretBox only = before!.Value;
            lineHeight = only.Height;
            origin = only.Y;
            firstX = only.X - pad;
            restX = lineStart ?? firstX;
        }
        for (int i = 0; i < lines.Length; i++)
            sceneLines[i] = new SceneLine(lines[i], i == 0 ? firstX : restX,
                origin + i * lineHeight, lines[i].Length == 0 ? 0 : measure(lines[i]));
        // Same half-line test: the abbreviation is drawn at the earlier caret minus its own width
        // only when that caret shares the first row.
        double sceneCaretX = before is { } anchor && Math.Abs(anchor.Y - origin) < lineHeight / 2
            ? anchor.X - pad
            : firstX;
        return new ReplaceScene(abbreviation, sceneCaretX, sceneLines, lineHeight, fontSize,
            measure, sceneCursorLine, sceneCursorColumn);
    }
}
