// SKELETON: replaced by issue 6
using System.Drawing;

namespace MilaVan.Expansion;

internal static class ScreenColors
{
    public static StageColors Sample(Rectangle area) => throw new NotImplementedException();
}
