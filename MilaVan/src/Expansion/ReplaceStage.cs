using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MilaVan.Core;

namespace MilaVan.Expansion;

/// <summary>
/// Draws the frames of a replace animation: <see cref="ReplaceMotion"/> says what is where, in the
/// scene's units, and this puts it on screen from <see cref="Origin"/> on.
/// </summary>
/// <remarks>
/// Blurred sprites are drawn on a layer of their own above the others, which is the only way WPF
/// blurs; the motion lays them over its covers anyway.
/// </remarks>
internal sealed class ReplaceStage : FrameworkElement
{
    private static readonly Typeface Mono = new("Consolas");

    private readonly ReplaceAnimation _animation;
    private readonly StageColors _colors;
    private readonly DrawingVisual _blurred = new() { Effect = new BlurEffect { KernelType = KernelType.Gaussian } };
    private ReplaceFrame _frame = ReplaceFrame.Empty;

    public ReplaceStage(ReplaceAnimation animation, ReplaceScene scene, StageColors colors)
    {
        _animation = animation;
        _colors = colors;
        Scene = scene;
        IsHitTestVisible = false;
        AddVisualChild(_blurred);
    }

    /// <summary>The face the animations are drawn in when the app does not name its own.</summary>
    public static FontFamily TextFont { get; } = new("Segoe UI");

    /// <summary>A line's height for each unit of font size, in <see cref="TextFont"/>.</summary>
    public static double LineSpacing => TextFont.LineSpacing;

    /// <summary>The width of a text in <see cref="TextFont"/> at <paramref name="size"/>.</summary>
    public static Func<string, double> Measurer(double size, double pixelsPerDip) =>
        Measurer(new Typeface(TextFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), size, TextFormattingMode.Ideal, pixelsPerDip);

    /// <summary>The width of a text as the stage lays it out, trailing spaces included.</summary>
    public static Func<string, double> Measurer(Typeface typeface, double size, TextFormattingMode mode, double pixelsPerDip) =>
        text => Format(text, typeface, size, Brushes.Black, mode, pixelsPerDip).WidthIncludingTrailingWhitespace;

    /// <summary>Whether the caret is drawn; over an app, its own caret is there.</summary>
    public bool ShowCaret { get; set; }

    /// <summary>Whether text starts on whole units, which are pixels over an app.</summary>
    public bool SnapText { get; set; }

    public Typeface TextTypeface { get; set; } = new(TextFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>The scene point drawn at the stage's top left.</summary>
    public Point Origin { get; set; }

    /// <summary>The stage's units to one unit of the scene.</summary>
    public double DipsPerUnit { get; set; } = 1;

    public double PixelsPerDip { get; set; } = 1;

    public ReplaceScene Scene { get; set; }

    public TextFormattingMode Mode { get; set; } = TextFormattingMode.Ideal;

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _blurred;

    /// <summary>Draws the animation at <paramref name="t"/>, from 0 to 1.</summary>
    public void Show(double t) => Draw(ReplaceMotion.Frame(_animation, Scene, t));

    public void Draw(ReplaceFrame frame)
    {
        _frame = frame;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext sharp)
    {
        ((BlurEffect)_blurred.Effect).Radius = 3 * _frame.Blur * DipsPerUnit;
        using var blurred = _blurred.RenderOpen();
        foreach (var dc in new[] { sharp, blurred })
        {
            dc.PushTransform(new ScaleTransform(DipsPerUnit, DipsPerUnit));
            dc.PushTransform(new TranslateTransform(-Origin.X, -Origin.Y));
        }

        foreach (var sprite in _frame.Sprites)
        {
            if (sprite.Part != ReplacePart.Caret || ShowCaret)
                Sprite(sprite.Blurred ? blurred : sharp, sprite);
        }

        sharp.Pop();
        sharp.Pop();
    }

    private void Sprite(DrawingContext dc, ReplaceSprite sprite)
    {
        var fill = Paint(sprite.Paint, sprite.Opacity, sprite.Mix);
        var pen = sprite.Stroke > 0 ? new Pen(Paint(sprite.Paint, sprite.StrokeOpacity, sprite.Mix), sprite.Stroke) : null;
        var box = new Rect(sprite.X, sprite.Y, Math.Max(0, sprite.Width), Math.Max(0, sprite.Height));
        switch (sprite.Part)
        {
            case ReplacePart.Cover:
            case ReplacePart.Caret:
                dc.DrawRectangle(fill, null, box);
                break;
            case ReplacePart.Box:
                dc.DrawRoundedRectangle(fill, pen, box, sprite.Corner, sprite.Corner);
                break;
            case ReplacePart.Ellipse:
                dc.DrawEllipse(fill, pen, new Point(sprite.X, sprite.Y), sprite.Width, sprite.Height);
                break;
            case ReplacePart.Line:
                dc.DrawLine(new Pen(fill, sprite.Stroke) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, new Point(sprite.X, sprite.Y), new Point(sprite.X2, sprite.Y2));
                break;
            case ReplacePart.Text:
                Text(dc, sprite, fill);
                break;
        }
    }

    /// <summary>Text at its top left, scaled by its size and squashed, cut at its clips.</summary>
    private void Text(DrawingContext dc, ReplaceSprite sprite, Brush brush)
    {
        var at = SnapText ? new Point(Math.Round(sprite.X), Math.Round(sprite.Y)) : new Point(sprite.X, sprite.Y);
        var clipped = sprite.ClipLeft is not null || sprite.ClipRight is not null || sprite.ClipBottom is not null;
        if (clipped)
        {
            // Far enough out to stand for no edge on the sides not clipped.
            const double far = 1e6;
            var left = sprite.ClipLeft ?? -far;
            dc.PushClip(new RectangleGeometry(new Rect(new Point(left, -far), new Point(Math.Max(left, sprite.ClipRight ?? far), sprite.ClipBottom ?? far))));
        }

        dc.PushTransform(new ScaleTransform(sprite.Size, sprite.Size * sprite.SquashY, at.X, at.Y));
        dc.DrawText(Format(sprite.Text, sprite.Mono ? Mono : TextTypeface, Scene.FontSize, brush, Mode, PixelsPerDip), at);
        dc.Pop();
        if (clipped)
            dc.Pop();
    }

    private Brush Paint(ReplacePaint paint, double opacity, double mix)
    {
        var brush = new SolidColorBrush(_colors.Of(paint, mix)) { Opacity = Math.Clamp(opacity, 0, 1) };
        brush.Freeze();
        return brush;
    }

    private static FormattedText Format(string text, Typeface typeface, double size, Brush brush, TextFormattingMode mode, double pixelsPerDip) =>
        new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, brush, null, mode, pixelsPerDip);
}
