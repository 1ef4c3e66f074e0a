// SKELETON: replaced by issue 9
using System.Windows;

namespace MilaVan.Settings;

internal static class ExcludedAppPicker
{
    public static void Pick(Window owner) => throw new NotImplementedException();
}
