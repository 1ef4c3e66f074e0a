// SKELETON: replaced by issue 9
using System.Windows;
using System.Windows.Controls;

namespace MilaVan.Settings;

internal static class SettingsKit
{
    public static FrameworkElement Page(string title, params UIElement[] content) => throw new NotImplementedException();

    public static TextBlock Header(string text) => throw new NotImplementedException();

    public static TextBlock Footer(string text) => throw new NotImplementedException();

    public static TextBlock Secondary(string text, double top = 0, double bottom = 0) => throw new NotImplementedException();

    public static Border Card(params UIElement[] rows) => throw new NotImplementedException();

    public static Grid Row(string title, string? note, UIElement control, string? glyph = null) => throw new NotImplementedException();

    public static Grid SwitchRow(string title, string property, string? note = null) => throw new NotImplementedException();

    public static Button Button(string text, Action click) => throw new NotImplementedException();

    public static StackPanel Buttons(params UIElement[] items) => throw new NotImplementedException();

    public static FrameworkElement Spacer() => throw new NotImplementedException();

    public static FrameworkElement RightAligned(UIElement element) => throw new NotImplementedException();

    public static ComboBox Choice<T>(string property, IEnumerable<(string Title, T Value)> choices, double width = 0) => throw new NotImplementedException();
}
