using System.Runtime.InteropServices;

namespace MilaVan.Expansion;

/// <summary>
/// The low-level keyboard and mouse hooks: every key pressed and every button pressed anywhere on
/// the desktop, on the thread that installed them, which must pump messages.
/// </summary>
internal sealed class InputHooks : IDisposable
{
    /// <summary>
    /// Carried in the extra information of the input this program sends, so its own keys are not
    /// taken for typing.
    /// </summary>
    internal const nint Own = 0x4D56;

    private const int KeyboardLowLevel = 13, MouseLowLevel = 14;
    private const int KeyDownMessage = 0x0100, SystemKeyDownMessage = 0x0104;
    private const int LeftDown = 0x0201, RightDown = 0x0204, MiddleDown = 0x0207, ExtraDown = 0x020B;

    private delegate nint HookProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyInfo
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hook, HookProc proc, nint module, uint thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    private readonly Action<KeyStroke> _keyDown;
    private readonly Action _pointerPressed;
    // The delegates are kept in fields so the collector cannot take them while Windows calls them.
    private readonly HookProc _keyboard, _mouse;
    private readonly nint _keyboardHook, _mouseHook;

    public InputHooks(Action<KeyStroke> keyDown, Action pointerPressed)
    {
        _keyDown = keyDown;
        _pointerPressed = pointerPressed;
        _keyboard = OnKey;
        _mouse = OnMouse;
        var module = GetModuleHandle(null);
        _keyboardHook = SetWindowsHookEx(KeyboardLowLevel, _keyboard, module, 0);
        _mouseHook = SetWindowsHookEx(MouseLowLevel, _mouse, module, 0);
    }

    private nint OnKey(int code, nint message, nint data)
    {
        if (code >= 0 && message is KeyDownMessage or SystemKeyDownMessage)
        {
            var key = Marshal.PtrToStructure<KeyInfo>(data);
            if (key.ExtraInfo != Own)
                _keyDown(new KeyStroke(key.VirtualKey, key.ScanCode));
        }

        return CallNextHookEx(_keyboardHook, code, message, data);
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0 && message is LeftDown or RightDown or MiddleDown or ExtraDown)
            _pointerPressed();

        return CallNextHookEx(_mouseHook, code, message, data);
    }

    public void Dispose()
    {
        UnhookWindowsHookEx(_keyboardHook);
        UnhookWindowsHookEx(_mouseHook);
    }
}
