using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using MediaColor = System.Windows.Media.Color;

namespace MilaVan.Expansion;

/// <summary>The colours of the text on an area of the screen.</summary>
internal static class ScreenColors
{
    /// <summary>
    /// The area's most common colour is the background; the ink is the colour that differs most
    /// from it in lightness, the core of the letters.
    /// </summary>
    public static StageColors Sample(Rectangle area)
    {
        var pixels = new int[area.Width * area.Height];
        using (Bitmap shot = new(area.Width, area.Height, PixelFormat.Format32bppRgb))
        {
            using (var graphics = Graphics.FromImage(shot))
                graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);

            // Four bytes a pixel, so the rows follow each other with no gap.
            var bits = shot.LockBits(new Rectangle(Point.Empty, area.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            Marshal.Copy(bits.Scan0, pixels, 0, pixels.Length);
            shot.UnlockBits(bits);
        }

        var colors = pixels
            .GroupBy(pixel => MediaColor.FromRgb((byte)(pixel >> 16), (byte)(pixel >> 8), (byte)pixel))
            .ToDictionary(same => same.Key, same => same.Count());
        var background = colors.MaxBy(color => color.Value).Key;
        var lightness = StageColors.Luminance(background);
        var ink = colors.Keys.MaxBy(color => Math.Abs(StageColors.Luminance(color) - lightness));
        return StageColors.For(ink, background);
    }
}
