using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Interop;
using MilaVan.Core;
using MilaVan.Foundation;
using Native = MilaVan.Foundation.Native;

namespace MilaVan.ClipboardHistory;

/// <summary>
/// The system's one clipboard, through the same window-based calls the rest of the application uses, and
/// the one window the clipboard is listened for on.
/// </summary>
internal sealed class Win32Clipboard : IClipboard, IDisposable
{
    /// <summary>A message-only window: everything lives and stays on one thread, and nothing appears on screen or in the clipboard viewer chain.</summary>
    private readonly HwndSource _owner = new(new HwndSourceParameters("MilaVan clipboard history")
    {
        ParentWindow = new IntPtr(-3),
        WindowStyle = 0
    });

    public IntPtr Handle => _owner.Handle;
    public HwndSource Source => _owner;

    /// <summary>
    /// Names for the standard formats, which the system does not name; it names the registered
    /// rest when asked.
    /// </summary>
    private static readonly Dictionary<uint, string> Standard = new()
    {
        [1] = "CF_TEXT", [2] = "CF_BITMAP", [3] = "CF_METAFILEPICT", [4] = "CF_SYLK", [5] = "CF_DIF", [6] = "CF_TIFF",
        [7] = "CF_OEMTEXT", [8] = "CF_DIB", [9] = "CF_PALETTE", [10] = "CF_PENDATA", [11] = "CF_RIFF", [12] = "CF_WAVE",
        [13] = "CF_UNICODETEXT", [14] = "CF_ENHMETAFILE", [15] = "CF_HDROP", [16] = "CF_LOCALE", [17] = "CF_DIBV5",
        [128] = "CF_OWNERDISPLAY", [129] = "CF_DSPTEXT", [130] = "CF_DSPBITMAP", [131] = "CF_DSPMETAFILEPICT",
        [142] = "CF_DSPENHMETAFILE"
    };

    /// <summary>Standard formats whose data is a handle rather than memory, and so cannot be copied as bytes.</summary>
    private static readonly HashSet<uint> Handles = [2, 3, 9, 14, 128, 130, 131, 142];

    /// <summary>The clipboard's current sequence number.</summary>
    public uint SequenceNumber => Native.GetClipboardSequenceNumber();

    /// <summary>
    /// The system's one clipboard while <paramref name="read"/> looks at it, which is open only for
    /// as long as that takes, since other programs need it too. False when some other program
    /// holds it across every attempt.
    /// </summary>
    public bool TryRead(Action<IClipboardContents> read)
    {
        if (!Open()) return false;
        // The clipboard is closed even when the reader throws; the contents can only be read while
        // it is open.
        try { read(new Contents()); } finally { Native.CloseClipboard(); }
        return true;
    }

    /// <summary>
    /// Every format there is but the markers, each with the bytes read, or nothing when the
    /// clipboard cannot be opened at all.
    /// </summary>
    public IReadOnlyList<ClipFormat> Save()
    {
        IReadOnlyList<ClipFormat> saved = null;
        // Saved is set only inside the callback, so it stays null when the clipboard could not be
        // opened.
        var opened = TryRead(contents =>
        {
            var formats = new List<ClipFormat>();
            foreach (var name in contents.Formats)
            {
                if (ClipFormats.IsMarker(name)) continue;
                // A format with no readable size, or one past 256 MB, is left out rather than read.
                if (contents.SizeOf(name) is var size && (size <= 0 || size > 268_435_456)) continue;
                // A format whose bytes still cannot be read is left out.
                if (contents.Read(name) is { } data) formats.Add(new ClipFormat(name, data));
            }
            saved = formats;
        });
        return opened ? saved : null;
    }

    /// <summary>
    /// The formats in one write: the clipboard emptied first, the formats set, markers among them
    /// left out, and then this program's own markers. Nothing when none of the formats could be
    /// set; otherwise the sequence number after the write.
    /// </summary>
    public uint? Put(IReadOnlyList<ClipFormat> formats)
    {
        if (!Open()) return null;
        try
        {
            // Emptying the clipboard makes this window its owner, which has to happen before any
            // data can be set.
            Native.EmptyClipboard();
            var any = false;
            foreach (var format in formats)
            {
                if (ClipFormats.IsMarker(format.Name)) continue;
                if (Id(format.Name) is not { } id) continue;
                if (SetData(id, format.Data)) any = true;
            }
            // Here the clipboard is left emptied, with nothing on it.
            if (!any) return null;
            // The markers go on only once something else has, so an empty clipboard is not marked.
            foreach (var marker in ClipFormats.OwnMarkers)
                if (Id(marker.Name) is { } id) SetData(id, marker.Data);
        }
        finally { Native.CloseClipboard(); }
        // Read after closing, so the number includes this write and Restore can compare against it
        // later.
        return Native.GetClipboardSequenceNumber();
    }

    /// <summary>
    /// The saved formats back in place, unless something else has been copied since
    /// <paramref name="sequence"/>. An empty clipboard saved empty is left empty.
    /// </summary>
    public void Restore(IReadOnlyList<ClipFormat> saved, uint sequence)
    {
        // Something newer has been copied since the sequence was taken, so it is left alone.
        if (Native.GetClipboardSequenceNumber() != sequence) return;
        if (saved is { Count: > 0 }) Put(saved);
        else if (Open()) { try { Native.EmptyClipboard(); } finally { Native.CloseClipboard(); } }
    }

    /// <summary>The format's current number, registered now if nothing has asked for it before.</summary>
    private static uint? Id(string name)
    {
        // The standard names are looked up first; registering "CF_TEXT" would make a new format
        // rather than find 1.
        foreach (var (id, formatName) in Standard)
            if (formatName == name) return id;
        var registered = Native.RegisterClipboardFormat(name);
        // RegisterClipboardFormat gives zero when it fails.
        return registered != 0 ? registered : null;
    }

    /// <summary>Allocated, written and handed to the system, which then owns it; freed here if the hand-over fails.</summary>
    private static bool SetData(uint format, byte[] data)
    {
        // An empty format still gets a one byte block, so a zero size never reaches the
        // allocation.
        var memory = Native.GlobalAlloc(Native.GmemMoveable, (nuint)Math.Max(data.Length, 1));
        if (memory == IntPtr.Zero) return false;
        var pointer = Native.GlobalLock(memory);
        if (pointer == IntPtr.Zero)
        {
            Native.GlobalFree(memory);
            return false;
        }
        Marshal.Copy(data, 0, pointer, data.Length);
        // The block is unlocked before it is handed to the system.
        Native.GlobalUnlock(memory);
        // Once SetClipboardData succeeds the system owns the block, and it must not be freed here.
        if (Native.SetClipboardData(format, memory) != IntPtr.Zero) return true;
        Native.GlobalFree(memory);
        return false;
    }

    private bool Open()
    {
        // Another program may hold the clipboard for a moment, so a few tries are made.
        for (var tries = 0; tries < 8; tries++)
        {
            if (Native.OpenClipboard(_owner.Handle)) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    public void Dispose() => _owner.Dispose();

    /// <summary>
    /// What the clipboard holds while it is open: every format's number and name, and the bytes
    /// of any of them.
    /// </summary>
    private sealed class Contents : IClipboardContents
    {
        public Contents()
        {
            var id = 0u;
            var name = new StringBuilder(256);
            // Starting from zero gives the first format, and zero comes back at the end of the
            // list.
            while ((id = Native.EnumClipboardFormats(id)) != 0)
            {
                if (Standard.TryGetValue(id, out var standard)) _formats.Add((id, standard));
                else
                {
                    // A registered format is known by its name; one the system cannot name is kept by its number.
                    name.Clear();
                    var length = ClipboardNative.GetClipboardFormatName(id, name, name.Capacity);
                    // A format with no name is kept by its number, as "#" followed by the number.
                    _formats.Add((id, length > 0 ? name.ToString(0, length) : $"#{id}"));
                }
            }
        }

        private readonly List<(uint Id, string Name)> _formats = [];

        public IReadOnlyList<string> Formats => [.. _formats.Select(f => f.Name)];

        /// <summary>The format's number, where there are bytes to be had from it at all.</summary>
        private uint? Find(string name)
        {
            // Names are matched ignoring case. A handle format gives no number, so it is never
            // read as bytes.
            foreach (var (id, format) in _formats)
                if (string.Equals(format, name, StringComparison.OrdinalIgnoreCase))
                    return Handles.Contains(id) ? null : id;
            return null;
        }

        /// <summary>
        /// The block's size, or -1 when the format is not there, is a handle, or has no data.
        /// </summary>
        public long SizeOf(string format) => Find(format) is { } id && Native.GetClipboardData(id) is var memory && memory != IntPtr.Zero
            ? (long)Native.GlobalSize(memory)
            : -1;

        /// <summary>The bytes, copied out of the block.</summary>
        public byte[] Read(string format)
        {
            if (Find(format) is not { } id) return null;
            var memory = Native.GetClipboardData(id);
            if (memory == IntPtr.Zero) return null;
            var size = Native.GlobalSize(memory);
            // Above int.MaxValue the block cannot fit in one array.
            if (size == 0 || size > int.MaxValue) return null;
            var pointer = Native.GlobalLock(memory);
            if (pointer == IntPtr.Zero) return null;
            try
            {
                var data = new byte[size];
                Marshal.Copy(pointer, data, 0, data.Length);
                return data;
            }
            finally
            {
                // The clipboard still owns the block, so it is only unlocked, never freed.
                Native.GlobalUnlock(memory);
            }
        }
    }
}
