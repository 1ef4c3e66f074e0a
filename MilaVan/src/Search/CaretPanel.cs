using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using MilaVan.Core;
using MilaVan.Foundation;
using static MilaVan.Foundation.Native;

namespace MilaVan.Search;

/// <summary>Placing and rounding a palette at the text caret (ClipboardPanel, SearchPanel).</summary>
internal static class CaretPanel
{
    /// <summary>Room needed below the caret before the panel flips above it.</summary>
    public const double RoomBelow = 420;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>Places the panel near a screen point (caret position), on the work area of the
    /// monitor it is on; flips above when there is no room below.</summary>
    public static void Place(Window panel, System.Drawing.Point at)
    {
        var source = new WindowInteropHelper(panel);
        // SetWindowPos below needs the native handle; EnsureHandle returns the existing one if it
        // was already created.
        source.EnsureHandle();
        var monitor = MonitorFromPoint(new POINT { X = at.X, Y = at.Y }, MONITOR_DEFAULTTONEAREST);
        // WPF 96-units → device px, per monitor
        double scale;
        if (GetDpiForMonitor(monitor, 0 /*MDT_EFFECTIVE_DPI*/, out uint dpiX, out _) == 0 && dpiX > 0)
            scale = dpiX / 96.0;
        else
            scale = VisualTreeHelper.GetDpi(panel).DpiScaleX;
        var info = new MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFO>() };
        var x = at.X;
        var y = at.Y;
        // Points far off the left edge come from the offscreen mode (-30000). They are used as-is,
        // so the panel stays out of view.
        if (at.X > -20000 && GetMonitorInfo(monitor, ref info))
        {
            // Work-area bounds are in device pixels, so the 96-unit sizes are scaled first. For
            // example, a width of 460 at 150% becomes 690 px.
            var place = PanelPlacement.AtCaret(x, y, info.rcWork.Left, info.rcWork.Top,
                                               info.rcWork.Right, info.rcWork.Bottom,
                                               (int)(panel.Width * scale), (int)(RoomBelow * scale));
            x = place.X;
            y = place.Y;
        }
        // WPF sets the size, so only the position changes here, without activating the window.
        SetWindowPos(source.Handle, nint.Zero, x, y, 0, 0,
            SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    /// <summary>Rounded corners (Windows 11); elsewhere the style's corners hold.</summary>
    public static void Round(Window panel)
    {
        var preference = 2; // DWMWCP_ROUND
        DwmSetWindowAttribute(WindowHelpers.Handle(panel), 33 /*DWMWA_WINDOW_CORNER_PREFERENCE*/, ref preference, sizeof(int));
    }
}
