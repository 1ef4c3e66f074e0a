using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;

namespace MilaVan.Foundation;

/// <summary>A window larger than the work area of its monitor is made to fit it when it opens,
/// so no part of it lies beneath the taskbar or off the screen.</summary>
public static class WindowFit
{
    private static readonly DependencyProperty SkippedProperty = DependencyProperty.RegisterAttached(
        "Skipped", typeof(bool), typeof(WindowFit));

    /// <summary>Leaves the window as large as it makes itself, for one that places itself.</summary>
    public static void Skip(Window window) => window.SetValue(SkippedProperty, true);

    [ModuleInitializer]
    internal static void Register() => EventManager.RegisterClassHandler(typeof(Window),
        FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is Window window && !(bool)window.GetValue(SkippedProperty)) Fit(window);
        }));

    private static void Fit(Window window)
    {
        var centre = window.PointToScreen(new(window.ActualWidth / 2, window.ActualHeight / 2));
        var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        var monitor = Native.MonitorFromPoint(new Native.POINT { X = (int)centre.X, Y = (int)centre.Y },
            Native.MONITOR_DEFAULTTONEAREST);
        if (!Native.GetMonitorInfo(monitor, ref info)) return;
        // The work area is in device pixels, the window in units.
        var scale = WindowHelpers.Scale(window);
        var left = info.rcWork.Left / scale;
        var top = info.rcWork.Top / scale;
        var width = (info.rcWork.Right - info.rcWork.Left) / scale;
        var height = (info.rcWork.Bottom - info.rcWork.Top) / scale;
        if (window.ActualWidth > width)
        {
            window.MinWidth = Math.Min(window.MinWidth, width);
            window.Width = width;
            window.Left = left;
        }
        if (window.ActualHeight > height)
        {
            window.MinHeight = Math.Min(window.MinHeight, height);
            window.Height = height;
            window.Top = top;
        }
    }
}
