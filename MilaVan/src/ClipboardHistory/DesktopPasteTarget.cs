using MilaVan.Expansion;
using MilaVan.Foundation;
using System;
using System.Runtime.InteropServices;

namespace MilaVan.ClipboardHistory;

/// <summary>
/// Pastes into another application on the interactive desktop: it checks the target window and its
/// integrity level, watches the modifier keys, and sends the paste keys the expansion output uses.
/// </summary>
internal sealed class DesktopPasteTarget : IPasteTarget
{
    public bool Reachable(nint window)
    {
        // Rejects this process's own windows and any process that Integrity.Reachable refuses.
        return window != IntPtr.Zero && Native.IsWindow(window) && Native.GetWindowThreadProcessId(window, out var process) != 0
            && process != Environment.ProcessId && Integrity.Reachable(process);
    }

    public void Activate(nint window) => Native.SetForegroundWindow(window);

    public nint Foreground() => Native.GetForegroundWindow();

    // Shift, Ctrl, Alt and the left and right Windows keys.
    private static readonly int[] ModifierKeyCodes = { 0x10, 0x11, 0x12, 0x5B, 0x5C };

    public bool ModifiersDown()
    {
        foreach (var key in ModifierKeyCodes)
        {
            // The high bit of GetAsyncKeyState means the key is held now. A held modifier would
            // turn the paste keys into some other shortcut.
            if ((Native.GetAsyncKeyState(key) & 0x8000) != 0)
            {
                return true;
            }
        }
        return false;
    }

    public void SendPaste()
    {
        var keys = DesktopOutput.PasteKeys(0);
        // The structure size is passed as SendInput requires, and it must match the marshalled
        // INPUT layout.
        Native.SendInput((uint)keys.Count, keys.ToArray(), Marshal.SizeOf<Native.INPUT>());
    }
}
