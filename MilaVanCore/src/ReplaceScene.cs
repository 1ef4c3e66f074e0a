namespace MilaVan.Core;

/// <summary>A caret as seen on screen: its left edge, top and height.</summary>
public readonly record struct CaretBox(double X, double Y, double Height);

/// <summary>
/// One line of the replacement, its text top at (X, Y). A line placed in the app's own row also
/// keeps that row's top and height.
/// </summary>
public sealed record SceneLine(string Text, double X, double Y, double Width)
{
    public double? BoxTop { get; init; }

    public double? BoxHeight { get; init; }
}

/// <summary>
/// What a replace animation shows: the abbreviation as typed at <see cref="AbbreviationX"/> on the
/// first line's row, the lines it becomes, and the cursor's line and column (-1 and 0: after the
/// last character).
/// </summary>
public sealed record ReplaceScene(
    string Abbreviation,
    double AbbreviationX,
    IReadOnlyList<SceneLine> Lines,
    double LineHeight,
    double FontSize,
    Func<string, double> Measure,
    int CursorLine = -1,
    int CursorColumn = 0)
{
    /// <summary>How line breaks are typed, which bounds what the typewriter types.</summary>
    public TypedLineBreak LineBreak { get; init; }

    /// <summary>The animations are drawn for 19-unit text; a scene scales them by its font size.</summary>
    public double Scale => FontSize / 19;

    /// <summary>The lines' box: from the leftmost line start to the farthest line end.</summary>
    public double Left => Lines.Min(l => l.X);

    public double Right => Lines.Max(l => l.X + l.Width);

    public double Width => Right - Left;

    /// <summary>The first line's top, where the abbreviation is drawn.</summary>
    public double Top => Lines.Min(l => l.Y);

    public double Bottom => Lines.Max(l => l.Y) + LineHeight;

    public double AbbreviationWidth => Abbreviation.Length == 0 ? 0 : Measure(Abbreviation);
}
