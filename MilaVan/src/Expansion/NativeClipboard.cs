using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace MilaVan.Expansion;

/// <summary>The real clipboard.</summary>
internal sealed class NativeClipboard : IClipboardSurface, IDisposable
{
    /// <summary>
    /// A message-only window gives the clipboard an owner handle without ever appearing on screen.
    /// </summary>
    private readonly HwndSource _owner = new(new HwndSourceParameters("MilaVan clipboard")
    {
        // HWND_MESSAGE
        ParentWindow = new nint(-3),
        WindowStyle = 0,
    });

    public bool Open() => Foundation.Native.OpenClipboard(_owner.Handle);

    public void Close() => Foundation.Native.CloseClipboard();

    public void Empty() => Foundation.Native.EmptyClipboard();

    public uint Register(string name) => Foundation.Native.RegisterClipboardFormat(name);

    public uint Sequence() => Foundation.Native.GetClipboardSequenceNumber();

    public IEnumerable<uint> Formats()
    {
        var formats = new List<uint>();
        uint format = 0;
        while ((format = Foundation.Native.EnumClipboardFormats(format)) != 0)
            formats.Add(format);

        return formats;
    }

    public byte[]? Get(uint format)
    {
        var handle = Foundation.Native.GetClipboardData(format);
        if (handle == nint.Zero)
            return null;

        var size = Foundation.Native.GlobalSize(handle);
        // Blocks over 256 MiB or of zero size are skipped, capping what one format can cost to
        // copy.
        if (size > 256 << 20 || size == 0)
            return null;

        var ptr = Foundation.Native.GlobalLock(handle);
        if (ptr == nint.Zero)
            return null;

        try
        {
            var bytes = new byte[size];
            Marshal.Copy(ptr, bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            Foundation.Native.GlobalUnlock(handle);
        }
    }

    public bool Set(uint format, byte[] data)
    {
        var handle = Foundation.Native.GlobalAlloc(Foundation.Native.GmemMoveable, (uint)Math.Max(data.Length, 1));
        if (handle == nint.Zero)
            return false;

        var ptr = Foundation.Native.GlobalLock(handle);
        if (ptr == nint.Zero)
        {
            Foundation.Native.GlobalFree(handle);
            return false;
        }

        Marshal.Copy(data, 0, ptr, data.Length);
        Foundation.Native.GlobalUnlock(handle);

        // On success, the clipboard owns the handle.
        if (Foundation.Native.SetClipboardData(format, handle) != nint.Zero)
            return true;

        // On failure ownership stays here, so the block must be freed or it leaks.
        Foundation.Native.GlobalFree(handle);
        return false;
    }

    public void Dispose() => _owner.Dispose();
}
