// SKELETON: replaced by issue 10
namespace MilaVan.Direct;

internal static class InstallationId
{
    public static string? MachineId => throw new NotImplementedException();
}
