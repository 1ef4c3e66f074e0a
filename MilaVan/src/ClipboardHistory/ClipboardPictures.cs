using System.Buffers.Binary;
using System.IO;
using MilaVan.Core;

namespace MilaVan.ClipboardHistory;

/// <summary>
/// Works out what a Windows image clipboard format holds and converts it to PNG, that is the one
/// picture format the clipboard history keeps. A PNG format holds one already; CF_DIBV5 and
/// CF_DIB hold a block of device independent pixels, which is given a bitmap file header and
/// decoded. Anything it cannot read, or that would decode into too many pixels, comes back as
/// nothing.
/// </summary>
internal sealed class ClipboardPictures : IClipPictures
{
    /// <summary>
    /// The most pixels a decoded page may have. A picture from another program can claim any size
    /// it likes, and decoding one that size needs that many pixels of memory, so past this it is
    /// left out rather than decoded.
    /// </summary>
    public const long MostPixels = 100_000_000;

    /// <summary>
    /// The picture in a clipboard format, already as a PNG, and the pixel width and height of
    /// what it decodes to, without keeping it; a thumbnail of it can be taken back with
    /// <see cref="Thumbnail(byte[], int)"/>. Nothing when the format is not one this reads or it
    /// is too large to deal with.
    /// </summary>
    public ClipPicture ToPng(byte[] data, string format)
    {
        // Anything another program put on the clipboard may be malformed, so any failure to read
        // or decode it comes back as nothing rather than as an exception.
        try
        {
            return format == ClipFormats.Png ? Png(data) : FromDib(data);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A PNG is kept as it is. Its size is in the header, which is the first chunk and opens on
    /// a fixed position; the pixels are not decoded here.
    /// </summary>
    private static ClipPicture Png(byte[] data)
    {
        // A PNG starts with these eight bytes, and the first chunk must be the header.
        ReadOnlySpan<byte> pngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        // The width and height end at byte 24: eight bytes of signature, four of chunk length and
        // four of chunk type, then four each for width and height.
        if (data.Length < pngSignature.Length + 16
            || !data.AsSpan(0, pngSignature.Length).SequenceEqual(pngSignature)
            || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            return null;
        // PNG stores numbers big-endian.
        var width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
        var height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
        // Multiplied as a long, since 50_000 by 50_000 is 2_500_000_000, which overflows an int;
        // as a long it is simply past the limit.
        return width <= 0 || height <= 0 || (long)width * height > MostPixels ? null : new ClipPicture(data, width, height);
    }

    /// <summary>
    /// The fields are read at their fixed positions in the 40 byte header that every version of the
    /// DIB header begins with.
    /// </summary>
    private static ClipPicture FromDib(byte[] dib)
    {
        if (dib.Length < 40) return null;
        var size = BinaryPrimitives.ReadInt32LittleEndian(dib);
        var width = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(4));
        // A negative height means the rows run from the top down; only its size counts toward the
        // pixel limit.
        var height = Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(8)));
        var bits = BinaryPrimitives.ReadUInt16LittleEndian(dib.AsSpan(14));
        var compression = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(16));
        var colours = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(32));
        // The size field is the size of the header, which comes before the colour table.
        if (size < 40 || size > dib.Length || width <= 0 || height <= 0 || (long)width * height > MostPixels) return null;
        // A V4 or V5 header holds the channel masks inside itself; a plain 40 byte header with bit
        // fields is followed by three masks, or four when alpha has one too.
        var extraMasks = size == 40 && compression is 3 or 6 ? (compression == 6 ? 4 : 3) : 0;
        // A colour count of zero means a full table for eight bits or fewer, and none above that.
        var count = colours > 0 ? colours : bits <= 8 ? 1 << bits : 0;
        // Where the pixel bits start in the file. For a 40 byte header at 8 bits with no colour
        // count, this is 14 + 40 + 256 * 4 = 1078; for 32 bits with three masks, 14 + 40 + 12 =
        // 66.
        var offset = 14 + size + extraMasks * 4 + count * 4;
        // A bitmap file header is put in front of the same bits, which is what the decoder reads.
        var file = new byte[14 + dib.Length];
        file[0] = (byte)'B';
        file[1] = (byte)'M';
        // The file size goes at byte 2 and the offset to the bits at byte 10; the reserved bytes 6
        // to 9 stay zero.
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(2), file.Length);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(10), offset);
        dib.CopyTo(file, 14);
        using var stream = new MemoryStream(file);
        // OnLoad decodes everything before the stream is disposed at the end of the method.
        var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(frame));
        using var output = new MemoryStream();
        encoder.Save(output);
        // The size recorded is that of the decoded frame, not the one claimed in the header.
        return new ClipPicture(output.ToArray(), frame.PixelWidth, frame.PixelHeight);
    }

    /// <summary>
    /// The PNG as a CF_DIB block: a 40 byte header and 32 bit rows, the bottom row first.
    /// Nothing when it cannot be decoded.
    /// </summary>
    public byte[] ToDib(byte[] png)
    {
        try
        {
            using var stream = new MemoryStream(png);
            // Converted to Bgra32 so every row is four bytes a pixel, which matches the 32 bit
            // header written below and needs no row padding.
            var pixels = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
                    System.Windows.Media.Imaging.BitmapCreateOptions.None,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0],
                System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var width = pixels.PixelWidth;
            var height = pixels.PixelHeight;
            var stride = width * 4;
            var body = new byte[stride * height];
            pixels.CopyPixels(body, stride, 0);
            var dib = new byte[40 + body.Length];
            // Header size, width, and a positive height for bottom-up rows, then one plane and 32
            // bits. Compression stays zero for plain RGB, and then comes the size of the bits.
            BinaryPrimitives.WriteInt32LittleEndian(dib, 40);
            BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(4), width);
            BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(8), height);
            BinaryPrimitives.WriteUInt16LittleEndian(dib.AsSpan(12), 1);
            BinaryPrimitives.WriteUInt16LittleEndian(dib.AsSpan(14), 32);
            BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(20), body.Length);
            // WPF copies the top row first, but a positive height puts the bottom row first, so
            // the rows are laid down in reverse.
            for (var y = 0; y < height; y++)
                Buffer.BlockCopy(body, y * stride, dib, 40 + (height - 1 - y) * stride, stride);
            return dib;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The picture again, decoded at <paramref name="height"/> so the full size pixels are not
    /// kept, for a small square in a strip. Frozen, so it can be used from any thread. Nothing
    /// when it cannot be decoded.
    /// </summary>
    public static System.Windows.Media.ImageSource Thumbnail(byte[] png, int height)
    {
        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // With OnLoad the whole stream is read at EndInit, so nothing keeps the stream
            // afterwards.
            bitmap.StreamSource = new MemoryStream(png);
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Only the height is set, so the width follows from the picture's own proportions.
            bitmap.DecodePixelHeight = height;
            bitmap.EndInit();
            // Without Freeze the image could only be used on the thread that made it.
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }
}
