using System.Windows.Media;
using MilaVan.Core;

namespace MilaVan.Expansion;

/// <summary>
/// The colours a replacement is drawn in: the ink and background of the text it stands over, and
/// the accents that suit them.
/// </summary>
internal sealed record StageColors(Color Ink, Color Background, Color Violet)
{
    /// <summary>Text in <paramref name="ink"/> on <paramref name="background"/>; a background darker than its ink takes the dark theme's violet.</summary>
    public static StageColors For(Color ink, Color background)
    {
        var (red, green, blue) = ReplaceMotion.Violet(Luminance(background) < Luminance(ink));
        return new StageColors(ink, background, Color.FromRgb(red, green, blue));
    }

    /// <summary>Relative luminance, from 0 for black to 1 for white, of sRGB as WCAG defines it.</summary>
    public static double Luminance(Color color)
    {
        static double Linear(byte channel)
        {
            var value = channel / 255.0;
            return value <= 0.03928 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);
    }

    /// <summary>The colour of a paint, mixed toward violet by <paramref name="mix"/> (0 to 1).</summary>
    public Color Of(ReplacePaint paint, double mix = 0)
    {
        var (red, green, blue) = ReplaceMotion.CaretBlue;
        var color = paint switch
        {
            ReplacePaint.Ink => Ink,
            ReplacePaint.Violet => Violet,
            ReplacePaint.Background => Background,
            ReplacePaint.Caret => Color.FromRgb(red, green, blue),
            // White, and the text that stands on violet.
            _ => Colors.White,
        };
        byte Toward(byte from, byte to) => (byte)Math.Round(from + (to - from) * Math.Clamp(mix, 0, 1));
        return Color.FromRgb(Toward(color.R, Violet.R), Toward(color.G, Violet.G), Toward(color.B, Violet.B));
    }
}
