using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace MilaVan.Foundation;

/// <summary>What the app does with its windows beyond WPF's own reach.</summary>
public static class WindowHelpers
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExLayered = 0x80000;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowLong(nint window, int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowLong(nint window, int index, int value);

    /// <summary>Shows the window, restores it when minimized, and brings it to the front.</summary>
    public static void Present(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>The native handle; zero before the window has one.</summary>
    public static nint Handle(Window window) => new WindowInteropHelper(window).Handle;

    /// <summary>Lets the pointer reach whatever lies beneath the window.</summary>
    public static void MakeClickThrough(Window window)
    {
        var handle = Handle(window);
        SetWindowLong(handle, GwlExStyle, GetWindowLong(handle, GwlExStyle) | WsExTransparent | WsExLayered);
    }

    /// <summary>Moves and sizes the window to <paramref name="bounds"/>, in device pixels,
    /// without activating it or changing its place in front of or behind others.</summary>
    public static void PlaceAt(Window window, Rectangle bounds) =>
        Native.SetWindowPos(Handle(window), nint.Zero, bounds.X, bounds.Y, bounds.Width, bounds.Height,
            Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);

    /// <summary>Device pixels per unit on the window's monitor.</summary>
    public static double Scale(Window window) => VisualTreeHelper.GetDpi(window).DpiScaleX;
}
