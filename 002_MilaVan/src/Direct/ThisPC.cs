// SKELETON: replaced by issue 10
namespace MilaVan.Direct;

internal static class ThisPC
{
    public static string WindowsVersion => throw new NotImplementedException();

    public static void Open(Uri page) => throw new NotImplementedException();
}
