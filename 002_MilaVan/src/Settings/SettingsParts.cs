// SKELETON: replaced by issue 9
using System.Windows;

namespace MilaVan.Settings;

internal static class SettingsParts
{
    public static FrameworkElement LinkLine(string text, Action open, string? note, bool external, string? glyph, bool wholeRow) => throw new NotImplementedException();
}
