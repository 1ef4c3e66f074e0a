using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace MilaVan.Foundation;

/// <summary>Gives a control that has no accessible name the one its tool tip shows, so a
/// screen reader can say what a glyph-only button does.</summary>
public static class AccessibleNames
{
    public static void Start() => EventManager.RegisterClassHandler(typeof(Control),
        FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is Control { ToolTip: string tip } control
                && string.IsNullOrEmpty(AutomationProperties.GetName(control)))
                AutomationProperties.SetName(control, tip);
        }));
}
