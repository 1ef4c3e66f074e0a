using System.Runtime.InteropServices;
using System.Text;
using MilaVan.Foundation;

namespace MilaVan.Search;

/// <summary>
/// Remembers the last window outside this program that had the focus, so a panel opened from the
/// tray, which takes the foreground itself, still knows where the text cursor was.
/// </summary>
internal sealed class ForegroundTracker : IDisposable
{
    const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    const uint WINEVENT_OUTOFCONTEXT = 0x0000;

    delegate void WinEventProc(nint hook, uint eventType, nint window, int objectId, int childId, uint thread, uint time);

    [DllImport("user32.dll")]
    static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc callback, uint process, uint thread, uint flags);

    [DllImport("user32.dll")]
    static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint window, StringBuilder name, int size);

    // Clicking the tray icon brings the taskbar or its overflow flyout to the front first; they never
    // hold the text cursor, so they are not remembered.
    static readonly string[] s_taskbar = ["Shell_TrayWnd", "Shell_SecondaryTrayWnd", "NotifyIconOverflowWindow", "TopLevelWindowForOverflowXamlIsland"];

    static readonly uint s_ownProcess = (uint)Environment.ProcessId;
    // The delegate is kept in a field so the collector cannot free it while Windows still calls it.
    readonly WinEventProc _callback;
    readonly nint _hook;

    public ForegroundTracker()
    {
        _callback = (_, _, window, _, _, _, _) => Note(window);
        // Out of context, the callback runs on this (the UI) thread's message loop.
        _hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, nint.Zero, _callback, 0, 0, WINEVENT_OUTOFCONTEXT);
        Note(Native.GetForegroundWindow());
    }

    /// <summary>The last window of another program that was in front; zero when none was seen.</summary>
    public nint Last { get; private set; }

    /// <summary>The window in front now when it belongs to another program, else the last one that did.</summary>
    public nint Target()
    {
        var window = Native.GetForegroundWindow();
        return IsOther(window) ? window : Last;
    }

    void Note(nint window)
    {
        if (IsOther(window)) Last = window;
    }

    static bool IsOther(nint window) =>
        window != nint.Zero && Native.GetWindowThreadProcessId(window, out var process) != 0 && process != s_ownProcess
        && !s_taskbar.Contains(ClassName(window));

    static string ClassName(nint window)
    {
        var name = new StringBuilder(64);
        GetClassName(window, name, name.Capacity);
        return name.ToString();
    }

    public void Dispose()
    {
        if (_hook != nint.Zero) UnhookWinEvent(_hook);
    }
}
