namespace MilaVan.Core;

/// <summary>
/// Where a panel goes in a picking session: at the caret instead of the middle of the screen, kept
/// on a display's work area. Plain numbers so the math is testable apart from any display — the
/// caller measures the display and asks Windows where the caret is.
/// </summary>
public static class PanelPlacement {
    private const int Margin = 8;
    private const int GapAboveCaret = 32;

    /// <summary>
    /// Where to put a panel so it opens next to the caret:
    /// - horizontally at the caret, kept inside the work area;
    /// - vertically at the caret; where the panel would leave the bottom of the work area, it goes
    ///   above the caret instead, but never above the top of the work area.
    /// </summary>
    public static (int X, int Y) AtCaret(int x, int y, int workLeft, int workTop, int workRight,
        int workBottom, int width, int height) {
        // When the panel is wider than the work area, the Math.Max pins it to the left margin, so
        // Clamp never gets a max below its min.
        x = Math.Clamp(x, workLeft + Margin, Math.Max(workLeft + Margin, workRight - width - Margin));
        // Above the caret the panel leaves a gap for the caret's line. For example, caret y 900,
        // height 300, bottom 1000 gives y 568.
        if (y + height > workBottom) { y = Math.Max(workTop + Margin, y - height - GapAboveCaret); }
        return (x, y);
    }
}
