namespace MilaVan.Core;

/// <summary>One frame of a replace animation: its sprites in drawing order, and the blur of the blurred ones.</summary>
public sealed record ReplaceFrame(IReadOnlyList<ReplaceSprite> Sprites, double Blur = 0)
{
    public static ReplaceFrame Empty { get; } = new([]);
}

/// <summary>
/// One shape of a frame in scene coordinates. Text sits at (X, Y) scaled by Size and squashed by
/// SquashY; an ellipse is centred on (X, Y) with radii Width and Height; a line runs to (X2, Y2);
/// a box, cover or caret spans Width by Height from (X, Y).
/// </summary>
public sealed record ReplaceSprite(ReplacePart Part, ReplacePaint Paint, double Opacity)
{
    public string Text { get; init; } = "";
    public double X { get; init; }
    public double Y { get; init; }
    public double X2 { get; init; }
    public double Y2 { get; init; }
    public double Width { get; init; }
    public double Height { get; init; }
    public double Corner { get; init; }
    public double Stroke { get; init; }
    public double StrokeOpacity { get; init; }

    /// <summary>How far the text's paint is mixed toward violet, 0 to 1.</summary>
    public double Mix { get; init; }
    public double Size { get; init; } = 1;
    public double SquashY { get; init; } = 1;
    public double? ClipLeft { get; init; }
    public double? ClipRight { get; init; }
    public double? ClipBottom { get; init; }
    public bool Blurred { get; init; }

    /// <summary>Drawn in a monospaced face, as the decode's scrambled glyphs are.</summary>
    public bool Mono { get; init; }
}
