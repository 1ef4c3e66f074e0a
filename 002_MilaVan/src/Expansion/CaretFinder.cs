// SKELETON: replaced by issue 6
namespace MilaVan.Expansion;

internal static class CaretFinder
{
    public static void Automation(TimeSpan timeout) => throw new NotImplementedException();

    public static CaretSpot? System(nint window) => throw new NotImplementedException();

    public static IReadOnlyList<System.Windows.Rect>? InsertedLines(MilaVan.Core.Expansion text, TimeSpan timeout) => throw new NotImplementedException();
}
