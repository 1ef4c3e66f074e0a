using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace MilaVan.Core;

/// <summary>
/// One clipboard copy, read into memory.
/// </summary>
public sealed record ClipCapture(
    ClipKind Kind,
    string Text,
    string? Rtf = null,
    string? Html = null,
    IReadOnlyList<string>? Files = null,
    byte[]? PictureData = null,
    // "PNG" when the application put PNG on the clipboard, otherwise the name of the DIB format
    // that was read.
    string? PictureFormat = null)
{
    // Deterministic across processes: the same copy always yields the same key.
    public string Hash()
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        void Add(string? part)
        {
            sha.AppendData(Encoding.UTF8.GetBytes(part ?? "\u0001"));
            sha.AppendData([0]);
        }
        Add(Kind.ToString());
        Add(Text);
        Add(Rtf);
        Add(Html);
        Add(Files is null ? null : string.Join("\n", Files));
        if (PictureData is not null) sha.AppendData(PictureData);
        return Convert.ToHexString(sha.GetHashAndReset());
    }
}

/// <summary>The result of reading the clipboard: either a capture to store or a reason to skip.</summary>
public sealed record ClipRead(ClipCapture? Capture, ClipSkip Skip, string? Note = null);

/// <summary>
/// Reads the clipboard into memory and parses what is needed to restore it later: the file list out
/// of CF_HDROP, and the rich text and HTML variants of copied text.
/// </summary>
public static class ClipboardCapture
{
    public static ClipRead Read(IClipboardContents contents, ClipLimits limits)
    {
        var formats = contents.Formats;
        // Matching ignores case and returns the name as the clipboard lists it. That listed name
        // is the one passed to SizeOf and Read.
        string? Named(string name) => formats.FirstOrDefault(f => f.Equals(name, StringComparison.OrdinalIgnoreCase));

        // Password managers mark the copy as sensitive; storing it would put the secret on disk.
        if (IsConcealed(contents)) return new(null, ClipSkip.Concealed);

        // Files first: when a file is copied, its name may also be on the clipboard as text, but
        // the file list is what a paste needs.
        var drop = Named(ClipFormats.Files);
        if (drop is not null)
        {
            var size = contents.SizeOf(drop);
            if (size > limits.ItemBytes)
                return new(null, ClipSkip.TooLarge, $"a file list of {size} bytes, more than {limits.ItemBytes}");
            var bytes = contents.Read(drop);
            // An empty or unreadable file list does not end the read. It falls through to text and
            // pictures.
            var files = bytes is null ? [] : ParseFiles(bytes);
            if (files.Count > 0)
                return new(new ClipCapture(ClipKind.Files, string.Join("\n", files), Files: files), ClipSkip.None);
        }

        var utf16 = Named(ClipFormats.UnicodeText);
        if (utf16 is not null)
        {
            // The budget covers the text together with its formatting: a rich-text copy is its
            // own copy of the text, so counting only one of them would let the formatted variant
            // weigh more than the plain variant of the same limit.
            var rich = Named(ClipFormats.Rtf);
            var html = Named(ClipFormats.Html);
            // A negative size counts as zero, so it cannot lower the sum below the real size of
            // the other variants.
            var weighed = Math.Max(0, contents.SizeOf(utf16))
                + (rich is null ? 0 : Math.Max(0, contents.SizeOf(rich)))
                + (html is null ? 0 : Math.Max(0, contents.SizeOf(html)));
            if (weighed > limits.ItemBytes)
                return new(null, ClipSkip.TooLarge, $"text of {weighed} bytes with its formatting, more than {limits.ItemBytes}");

            var bytes = contents.Read(utf16);
            var text = bytes is null ? "" : Utf16(bytes);
            // Whitespace-only text is not kept as text, so a picture on the clipboard can still be
            // captured below.
            if (text.Trim().Length > 0)
            {
                // A picture copied together with the text is kept alongside it.
                var rtfText = Rich(contents, rich, Encoding.Latin1);
                var htmlText = Rich(contents, html, Encoding.UTF8);
                var withPicture = Picture(contents, Named, limits);
                return new(new ClipCapture(
                        rtfText is null && htmlText is null ? ClipKind.Text : ClipKind.RichText,
                        text, rtfText, htmlText, PictureData: withPicture.Data, PictureFormat: withPicture.Format),
                    ClipSkip.None);
            }
        }

        var picture = Picture(contents, Named, limits);
        // A picture that is too large skips the whole copy rather than storing nothing silently.
        if (picture.Reason is not null) return new(null, ClipSkip.TooLarge, picture.Reason);
        if (picture.Data is not null)
            return new(new ClipCapture(ClipKind.Picture, "",
                PictureData: picture.Data, PictureFormat: picture.Format), ClipSkip.None);

        return new(null, ClipSkip.Unsupported);
    }

    // Preferred first: PNG keeps the alpha channel a DIB drops.
    private static (byte[]? Data, string? Format, string? Reason) Picture(IClipboardContents contents, Func<string, string?> name, ClipLimits limits)
    {
        foreach (var candidate in new[] { ClipFormats.Png, ClipFormats.MimePng, ClipFormats.DibV5, ClipFormats.Dib })
        {
            var actual = name(candidate);
            if (actual is null) continue;
            var size = contents.SizeOf(actual);
            // A copied PNG is already compressed and gets the item budget; a DIB is an
            // uncompressed bitmap and is weighed against the source budget.
            var isPng = candidate is ClipFormats.Png or ClipFormats.MimePng;
            var itemBytes = isPng ? limits.ItemBytes : limits.SourceBytes;
            // The size is checked before reading, so an oversized picture is never loaded into
            // memory.
            if (size > itemBytes)
                return (null, null, $"a picture of {size} bytes on the clipboard, more than {itemBytes}");
            var bytes = contents.Read(actual);
            // An empty read moves on to the next candidate format.
            if (bytes is { Length: > 0 }) return (bytes, isPng ? ClipFormats.Png : candidate, null);
        }
        return (null, null, null);
    }

    // The formats password managers set: the presence of the first two means "do not monitor";
    // CanIncludeInClipboardHistory carries a DWORD, where zero also means "excluded".
    public static bool IsConcealed(IClipboardContents contents)
    {
        foreach (var format in contents.Formats)
        {
            if (format.Equals(ClipFormats.ExcludeFromMonitoring, StringComparison.OrdinalIgnoreCase)
                || format.Equals(ClipFormats.ViewerIgnore, StringComparison.OrdinalIgnoreCase)) return true;
            if (!format.Equals(ClipFormats.CanIncludeInHistory, StringComparison.OrdinalIgnoreCase)) continue;
            var bytes = contents.Read(format);
            // Data that is missing or shorter than a DWORD counts as excluded, the same as zero.
            if (bytes is null || bytes.Length < 4 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) == 0) return true;
        }
        return false;
    }

    private static string? Rich(IClipboardContents contents, string? format, Encoding encoding)
    {
        if (format is null) return null;
        var bytes = contents.Read(format);
        if (bytes is null) return null;
        // NUL-terminated; reading would append whatever followed the terminator.
        var end = Array.IndexOf(bytes, (byte)0);
        var stored = encoding.GetString(bytes, 0, end < 0 ? bytes.Length : end);
        return stored.Length > 0 ? stored : null;
    }

    // The clipboard hands UTF-16 with a terminating NUL; the string must not keep it.
    public static string Utf16(byte[] bytes)
    {
        // Masking with ~1 drops a trailing odd byte that cannot form a UTF-16 unit. For example, 7
        // bytes decode as 6.
        var text = Encoding.Unicode.GetString(bytes, 0, bytes.Length & ~1);
        var nul = text.IndexOf('\0');
        return nul < 0 ? text : text[..nul];
    }

    // DROPFILES is a DWORD offset to the string area, a POINT (two DWORDs), and two BOOLs, the
    // second of which flags UTF-16. The strings are NUL-terminated, and a doubled NUL ends the list.
    public static List<string> ParseFiles(byte[] data)
    {
        var files = new List<string>();
        // The 20 bytes are the header: offset (4), POINT (8), then two 4-byte BOOLs.
        if (data.Length < 20) return files;
        var offset = (int)BinaryPrimitives.ReadUInt32LittleEndian(data);
        // The second BOOL, at byte 16, is the UTF-16 flag.
        var wide = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(16)) != 0;
        // The string area has to start past the header and inside the data. Otherwise the list is
        // treated as empty.
        if (offset < 20 || offset >= data.Length) return files;
        var area = wide ? Encoding.Unicode.GetString(data, offset, (data.Length - offset) & ~1)
                        : Encoding.Latin1.GetString(data, offset, data.Length - offset);
        foreach (var part in area.Split('\0'))
        {
            // An empty part is the doubled NUL, so anything after it is ignored.
            if (part.Length == 0) break;
            files.Add(part);
        }
        return files;
    }

    public static byte[] FileDrop(IReadOnlyList<string> paths)
    {
        // The extra "\0" after the last path's own terminator forms the doubled NUL that ends the
        // list. For example, ["a"] gives "a\0\0", which is 6 bytes, so the total is 26.
        var strings = Encoding.Unicode.GetBytes(string.Concat(paths.Select(p => p + "\0")) + "\0");
        var data = new byte[20 + strings.Length];
        // The strings begin right after the 20-byte header.
        BinaryPrimitives.WriteUInt32LittleEndian(data, 20);
        // The strings are always written as UTF-16, so the wide flag is always set.
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(16), 1);
        strings.CopyTo(data, 20);
        return data;
    }

    /// <summary>
    /// The clipboard formats to write for an item: plain text first, then its formatted
    /// variants and picture; null when there is nothing to paste.
    /// </summary>
    public static IReadOnlyList<ClipFormat>? PasteFormats(ClipItem item, Func<ClipItem, byte[]?> picture, IClipPictures pictures)
    {
        var formats = new List<ClipFormat>();
        switch (item.Kind)
        {
            case ClipKind.Text or ClipKind.RichText:
                // The terminating NUL is what the clipboard expects, and Utf16 strips it again on
                // capture.
                formats.Add(new(ClipFormats.UnicodeText, Encoding.Unicode.GetBytes(item.Text + "\0")));
                // The RTF is written with the same encoding it was read with, so the bytes come
                // back as they were.
                if (item.Rtf is not null) formats.Add(new(ClipFormats.Rtf, Encoding.Latin1.GetBytes(item.Rtf + "\0")));
                if (item.Html is not null) formats.Add(new(ClipFormats.Html, Encoding.UTF8.GetBytes(item.Html + "\0")));
                if (item.Picture is not null)
                {
                    var png = picture(item);
                    if (png is { Length: > 0 })
                    {
                        formats.Add(new(ClipFormats.Png, png));
                        // PNG first for targets that keep the alpha channel; CF_DIB for the older ones.
                        var dib = pictures.ToDib(png);
                        if (dib is not null) formats.Add(new(ClipFormats.Dib, dib));
                    }
                }
                break;
            case ClipKind.Picture:
                var picturePng = picture(item);
                // A picture item without bytes leaves nothing to paste.
                if (picturePng is not { Length: > 0 }) return null;
                formats.Add(new(ClipFormats.Png, picturePng));
                var pictureDib = pictures.ToDib(picturePng);
                if (pictureDib is not null) formats.Add(new(ClipFormats.Dib, pictureDib));
                break;
            case ClipKind.Files:
                // A file item without paths leaves nothing to paste.
                if (item.Files is not { Count: > 0 }) return null;
                formats.Add(new(ClipFormats.Files, FileDrop(item.Files)));
                // The effect a file manager reads next to the list: 1 is copy, 2 would also move
                // the source away.
                formats.Add(new(ClipFormats.PreferredDropEffect, [1, 0, 0, 0]));
                break;
        }
        return formats;
    }
}
