using System.Runtime.InteropServices;
using System.Text;

namespace MilaVan.ClipboardHistory;

/// <summary>The clipboard functions the watcher's window needs beyond the shared ones.</summary>
internal static class ClipboardNative
{
    /// <summary>
    /// The clipboard's content changed. Sent to the windows added with
    /// <see cref="AddClipboardFormatListener"/>.
    /// </summary>
    public const int WM_CLIPBOARDUPDATE = 0x031D;

    /// <summary>
    /// After this the window gets WM_CLIPBOARDUPDATE for every change until it is removed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AddClipboardFormatListener(nint hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RemoveClipboardFormatListener(nint hwnd);

    /// <summary>
    /// This returns the number of characters written, or zero when the format has no name.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClipboardFormatName(uint format, StringBuilder name, int max);
}
