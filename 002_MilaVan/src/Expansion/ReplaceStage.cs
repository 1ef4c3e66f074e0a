// SKELETON: replaced by issue 6
using System.Windows;
using System.Windows.Media;
using MilaVan.Core;

namespace MilaVan.Expansion;

internal sealed class ReplaceStage : FrameworkElement
{
    public ReplaceStage(ReplaceAnimation animation, ReplaceScene scene, StageColors colors) => throw new NotImplementedException();

    public static FontFamily TextFont => throw new NotImplementedException();

    public static double LineSpacing => throw new NotImplementedException();

    public static Func<string, double> Measurer(double size, double pixelsPerDip) => throw new NotImplementedException();

    public static Func<string, double> Measurer(Typeface typeface, double size, TextFormattingMode mode, double pixelsPerDip) => throw new NotImplementedException();

    public bool ShowCaret { get; set; }

    public bool SnapText { get; set; }

    public Typeface TextTypeface { get; set; }

    public Point Origin { get; set; }

    public double DipsPerUnit { get; set; }

    public double PixelsPerDip { get; set; }

    public ReplaceScene Scene { get; set; }

    public TextFormattingMode Mode { get; set; }

    public void Show(double t) => throw new NotImplementedException();

    public void Draw(ReplaceFrame frame) => throw new NotImplementedException();
}
