// SKELETON: replaced by issue 9
using System.Windows;

namespace MilaVan.Settings;

internal static class AboutSection
{
    public static FrameworkElement Page() => throw new NotImplementedException();
}
