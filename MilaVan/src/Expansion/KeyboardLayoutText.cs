using System.Runtime.InteropServices;
using MilaVan.Foundation;

namespace MilaVan.Expansion;

/// <summary>The characters a key gives on the keyboard layout of the window's thread.</summary>
internal sealed class KeyboardLayoutText : IKeyText
{
    private const int Shift = 0x10, Control = 0x11, Menu = 0x12, CapsLock = 0x14;
    /// <summary>Leaves the keyboard state alone, so a dead key still combines in the target.</summary>
    private const uint KeepState = 0x4;

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint thread);

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int key);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint key, uint scanCode, byte[] state, [Out] char[] text, int size, uint flags, nint layout);

    public string Text(KeyStroke key, nint window)
    {
        var layout = GetKeyboardLayout(Native.GetWindowThreadProcessId(window, out _));
        // The hook runs outside the target's input queue, so the state of the keys that shape
        // the character is read from the keyboard itself.
        var state = new byte[256];
        foreach (var modifier in new[] { Shift, Control, Menu })
        {
            if ((Native.GetAsyncKeyState(modifier) & 0x8000) != 0)
                state[modifier] = 0x80;
        }

        state[CapsLock] = (byte)(GetKeyState(CapsLock) & 1);
        var text = new char[8];
        var length = ToUnicodeEx(key.VirtualKey, key.ScanCode, state, text, text.Length, KeepState, layout);
        // A dead key (negative) or a key without a character (zero) types nothing yet.
        return length > 0 ? new string(text, 0, length) : "";
    }
}
