// SKELETON: replaced by issue 9
namespace MilaVan.Settings;

internal static class Startup
{
    public static bool IsEnabled => throw new NotImplementedException();

    public static void Set(bool enabled) => throw new NotImplementedException();
}
