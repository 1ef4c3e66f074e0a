// SKELETON: replaced by issue 6
using System.Windows.Media;

namespace MilaVan.Expansion;

internal sealed class StageColors
{
    public static StageColors For(Color ink, Color background) => throw new NotImplementedException();

    public static double Luminance(Color color) => throw new NotImplementedException();
}
