// SKELETON: replaced by issue 6
namespace MilaVan.Expansion;

internal static class Integrity
{
    public static bool Reachable(uint processId) => throw new NotImplementedException();
}
