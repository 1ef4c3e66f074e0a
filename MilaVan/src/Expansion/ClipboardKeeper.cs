using System.Runtime.Versioning;
using System.Text;
using System.Windows.Interop;
using MilaVan.Core;

namespace MilaVan.Expansion;

/// <summary>
/// Uses the clipboard without leaving a trace of it: expansions are kept out of the clipboard
/// history and out of cloud synchronisation, and whatever was there before is written back.
/// </summary>
internal sealed class ClipboardKeeper : IDisposable
{
    private readonly IClipboardSurface _surface;
    private readonly uint _excludeFromMonitoring;
    private readonly uint _canIncludeInHistory;
    private readonly uint _canUploadToCloud;
    private readonly uint _html;
    private readonly uint _rtf;
    private readonly uint _png;

    internal const uint Dib = 8;

    public ClipboardKeeper() : this(new NativeClipboard()) { }

    internal ClipboardKeeper(IClipboardSurface surface)
    {
        _surface = surface;
        _excludeFromMonitoring = surface.Register("ExcludeClipboardContentFromMonitorProcessing");
        _canIncludeInHistory = surface.Register("CanIncludeInClipboardHistory");
        _canUploadToCloud = surface.Register("CanUploadToCloudClipboard");
        _html = surface.Register("HTML Format");
        _rtf = surface.Register("Rich Text Format");
        _png = surface.Register("PNG");
    }

    public string? Text()
    {
        // Retries for about 150 ms, since another program may be holding the clipboard open; null
        // means it stayed busy.
        if (!Open())
            return null;

        try
        {
            // CF_UNICODETEXT
            var bytes = _surface.Get(13);
            return bytes is null ? null
                : Encoding.Unicode.GetString(bytes).Split('\0')[0];
        }
        finally
        {
            _surface.Close();
        }
    }

    public Contents? Save()
    {
        if (!Open())
            return null;

        try
        {
            // Formats keep the clipboard's enumeration order, and empty or unreadable ones are
            // dropped, so a restore puts back only what could be copied.
            var formats = new List<(uint Format, byte[] Data)>();
            foreach (var format in _surface.Formats())
            {
                // Formats backed by handles or by their owner rather than by memory cannot be copied byte for byte.
                if (format is 2 or 3 or 9 or 14 or 128 or 130 or 131 or 142)
                {
                    continue;
                }

                var data = _surface.Get(format);
                if (data is { Length: > 0 })
                    formats.Add((format, data));
            }

            return new Contents(formats);
        }
        finally
        {
            _surface.Close();
        }
    }

    /// <summary>Put the text there, keeping it out of history, and report the resulting sequence.</summary>
    public uint? Put(string text) => Put(new ClipboardPayload(text, null, null));

    /// <summary>Put a rich payload there, keeping it out of history.</summary>
    public uint? Put(ClipboardPayload payload)
    {
        if (!Open())
            return null;

        try
        {
            // Emptying first makes this window the owner and clears the previous formats, so
            // nothing stale mixes with the payload.
            _surface.Empty();
            // CF_UNICODETEXT
            if (!_surface.Set(13, Unicode(payload.Text)))
                return null;

            if (payload.Html is { } html)
                _surface.Set(_html, NullTerminated(Encoding.UTF8.GetBytes(html)));

            if (payload.Rtf is { } rtf)
                _surface.Set(_rtf, NullTerminated(Encoding.ASCII.GetBytes(rtf)));

            if (payload.Picture is { } picture)
            {
                var png = Library.PictureImages.Png(picture);
                if (png is not null)
                    _surface.Set(_png, png);

                var dib = Library.PictureImages.Dib(picture);
                if (dib is not null)
                    _surface.Set(Dib, dib);
            }

            // The markers go last, alongside the content, so every format set in this session is
            // covered by them.
            KeepOutOfHistory();
        }
        finally
        {
            _surface.Close();
        }

        // Read after closing, so the number reflects this write and Restore can tell whether
        // anyone copied since.
        return _surface.Sequence();
    }

    /// <summary>
    /// Line endings become CRLF and a terminating null is appended: "a\nb" becomes 8 bytes, two per
    /// character for a, CR, LF, b plus 2 for the null.
    /// </summary>
    internal static byte[] Unicode(string text) => Encoding.Unicode.GetBytes(text.ReplaceLineEndings("\r\n") + "\0");

    /// <summary>
    /// Appends one zero byte, because HTML and RTF formats are read as null-terminated strings.
    /// </summary>
    private static byte[] NullTerminated(byte[] bytes)
    {
        var value = new byte[bytes.Length + 1];
        bytes.CopyTo(value, 0);
        return value;
    }

    public void Restore(Contents? contents, uint sequence)
    {
        // Someone copied in the meantime: their content is not ours to overwrite.
        if (_surface.Sequence() != sequence || !Open())
            return;

        try
        {
            _surface.Empty();
            // An empty or missing save still leaves the clipboard emptied rather than holding the
            // expansion.
            if (contents is not { Formats.Count: > 0 })
                return;

            foreach (var (format, data) in contents.Formats)
            {
                // Writing our own "keep out" markers back would make that state a permanency.
                if (format == _excludeFromMonitoring || format == _canIncludeInHistory || format == _canUploadToCloud)
                    continue;

                _surface.Set(format, data);
            }

            KeepOutOfHistory();
        }
        finally
        {
            _surface.Close();
        }
    }

    private void KeepOutOfHistory()
    {
        // Each marker is a four-byte zero value, telling history and cloud sync to skip this
        // content.
        _surface.Set(_excludeFromMonitoring, new byte[4]);
        _surface.Set(_canIncludeInHistory, new byte[4]);
        _surface.Set(_canUploadToCloud, new byte[4]);
    }

    private bool Open()
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            if (_surface.Open())
                return true;

            Thread.Sleep(15);
        }

        return false;
    }

    public void Dispose() => (_surface as IDisposable)?.Dispose();

    public sealed record Contents(IReadOnlyList<(uint Format, byte[] Data)> Formats);
}
