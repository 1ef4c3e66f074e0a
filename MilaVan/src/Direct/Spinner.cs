using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MilaVan.Direct;

/// <summary>
/// A small turning ring for work of unknown length. It turns only while it is visible.
/// </summary>
internal sealed class Spinner : FrameworkElement
{
    private readonly RotateTransform _turn = new();
    private readonly DoubleAnimation _spin = new(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever };

    public Spinner(double size)
    {
        Width = size;
        Height = size;
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = _turn;
        // A null animation stops the turn, so a collapsed spinner costs nothing.
        IsVisibleChanged += (_, _) => _turn.BeginAnimation(RotateTransform.AngleProperty, IsVisible ? _spin : null);
    }

    /// <summary>Three quarters of a ring, from the top round to the left, in the accent colour.</summary>
    protected override void OnRender(DrawingContext drawing)
    {
        var brush = TryFindResource("AccentTextFillColorPrimaryBrush") as Brush ?? SystemColors.HighlightBrush;
        var thickness = Math.Max(1.5, Width / 8);
        var radius = (Width - thickness) / 2;
        var centre = new Point(Width / 2, Height / 2);
        var arc = new StreamGeometry();
        using (var figure = arc.Open())
        {
            figure.BeginFigure(new Point(centre.X, centre.Y - radius), false, false);
            figure.ArcTo(new Point(centre.X - radius, centre.Y), new Size(radius, radius), 0, true, SweepDirection.Clockwise, true, false);
        }
        drawing.DrawGeometry(null, new Pen(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, arc);
    }
}
