using System.Security.Cryptography;

namespace MilaVan.Core;

/// <summary>
/// What a picture is allowed to be — decided once, so all three systems and every importer
/// accept exactly the same ones.
/// </summary>
public static class Pictures
{
    public const string Png = "image/png";
    public const string Jpeg = "image/jpeg";
    public const string Gif = "image/gif";

    /// <summary>No single picture has to be printable beyond this.</summary>
    public const long MaxBytes = 5 * 1024 * 1024;

    /// <summary>The whole of one snippet's pictures, so a full one still fits a normal ticket.</summary>
    public const long MaxBytesPerSnippet = 20 * 1024 * 1024;

    public const string FolderName = "Snippet Pictures";

    /// <summary>The widest a picture may show on the paper, in points.</summary>
    public const int MaxShownWidth = 600;

    public static string Sha256(byte[] data) =>
        Convert.ToHexStringLower(SHA256.HashData(data));

    public static string Extension(string type) => type switch
    {
        Jpeg => ".jpg",
        Gif => ".gif",
        _ => ".png",
    };

    public static string FileName(string sha256, string type) => sha256 + Extension(type);

    public static bool IsFileName(string name)
    {
        // The name is exactly what FileName builds from Sha256: 64 lowercase hex digits plus a
        // four-character extension, 68 in all. Uppercase hex or any other extension is refused.
        return name is not null
            && name.Length == 68
            && name[0..64].All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')
            && name[64..] is ".png" or ".jpg" or ".gif";
    }

    public static bool IsType(string type) =>
        type == Png || type == Jpeg || type == Gif;

    /// <summary>Which of the three this really is, from its first bytes.</summary>
    public static string? TypeOf(ReadOnlySpan<byte> data)
    {
        // Only the first four signature bytes are compared, but eight are required before a PNG is
        // accepted.
        if (data.Length >= 8
            && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
        {
            return Png;
        }

        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
        {
            return Jpeg;
        }

        if (data.Length >= 6 && data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46)
        {
            return Gif;
        }

        return null;
    }

    /// <summary>The picture's width and height in pixels, read out of the file itself.</summary>
    public static (int Width, int Height)? PixelSize(ReadOnlySpan<byte> data)
    {
        switch (TypeOf(data))
        {
            case Png when data.Length >= 24:
                // Width and height sit big-endian at bytes 16 to 23. A value with its top bit set
                // comes out negative, which ShownSize then refuses through its "> 0" test.
                return ((data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19],
                        (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23]);
            case Gif when data.Length >= 10:
                // GIF stores width and height little-endian at bytes 6 to 9.
                return (data[6] | (data[7] << 8), data[8] | (data[9] << 8));
            case Jpeg:
                // The test "at + 9 < data.Length" keeps every read up to at + 8 inside the data.
                for (var at = 2; at + 9 < data.Length; )
                {
                    if (data[at] != 0xFF)
                    {
                        return null;
                    }

                    var marker = data[at + 1];
                    var length = (data[at + 2] << 8) | data[at + 3];
                    // Start-of-frame markers run from C0 to CF, except C4, C8 and CC, which are
                    // not frames. The frame stores height before width, so the two are swapped
                    // here.
                    if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                    {
                        return ((data[at + 7] << 8) | data[at + 8], (data[at + 5] << 8) | data[at + 6]);
                    }

                    // A segment's length counts its own two length bytes but not the two marker
                    // bytes.
                    at += 2 + length;
                }

                return null;
            default:
                return null;
        }
    }

    /// <summary>The size a recorded picture is shown at on the paper — 72 points to the inch — up to 600.</summary>
    public static (int Width, int Height) ShownSize(ReadOnlySpan<byte> data)
    {
        if (PixelSize(data) is not { Width: > 0, Height: > 0 } pixels)
        {
            return (0, 0);
        }

        // With no resolution stored, 72 dpi is used, which makes one pixel one point.
        var (dpiX, dpiY) = Resolution(data) ?? (72, 72);
        // For example, 1200 pixels at 144 dpi gives 600 points. At 72 dpi, 2000 by 1000 pixels
        // gives 2000 by 1000 points.
        double width = pixels.Width * 72 / dpiX;
        double height = pixels.Height * 72 / dpiY;
        if (width > MaxShownWidth)
        {
            // Height is scaled by the same factor to keep the shape, so 2000 by 1000 becomes 600
            // by 300.
            height = Math.Round(height * MaxShownWidth / width, MidpointRounding.AwayFromZero);
            width = MaxShownWidth;
        }

        // The floor of 1 keeps a very small picture from vanishing at 0 points.
        return (Math.Max(1, (int)Math.Round(width, MidpointRounding.AwayFromZero)),
                Math.Max(1, (int)Math.Round(height, MidpointRounding.AwayFromZero)));
    }

    /// <summary>The dots per inch saved in the file itself, where it carries one.</summary>
    public static (double X, double Y)? Resolution(ReadOnlySpan<byte> data)
    {
        switch (TypeOf(data))
        {
            case Png:
                for (var at = 8; at + 12 <= data.Length; )
                {
                    var length = (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
                    // A length of 2^31 or more reads as negative, and the walk stops there.
                    if (length < 0)
                    {
                        return null;
                    }

                    var type = data.Slice(at + 4, 4);
                    // pHYs is required to come before the image data, so reaching IDAT means none
                    // was stored.
                    if (type.SequenceEqual("IDAT"u8))
                    {
                        return null;
                    }

                    if (type.SequenceEqual("pHYs"u8) && length >= 9 && at + 17 <= data.Length)
                    {
                        var x = ((long)data[at + 8] << 24) | ((long)data[at + 9] << 16) | ((long)data[at + 10] << 8) | data[at + 11];
                        var y = ((long)data[at + 12] << 24) | ((long)data[at + 13] << 16) | ((long)data[at + 14] << 8) | data[at + 15];
                        // Unit 1 means dots per metre, and multiplying by 0.0254 gives dots per
                        // inch, so 2835 becomes about 72. Any other unit is only an aspect ratio
                        // and gives null.
                        return data[at + 16] == 1 && x > 0 && y > 0 ? (x * 0.0254, y * 0.0254) : null;
                    }

                    // Each chunk adds 12 bytes beyond its data: 4 for the length, 4 for the type
                    // and 4 for the CRC.
                    // Counted in long, so a length near 2^31 ends the walk instead of wrapping.
                    at = (int)Math.Min(data.Length, at + 12L + length);
                }

                return null;
            case Jpeg:
                for (var at = 2; at + 4 <= data.Length; )
                {
                    if (data[at] != 0xFF)
                    {
                        return null;
                    }

                    var marker = data[at + 1];
                    var length = (data[at + 2] << 8) | data[at + 3];
                    // Only a JFIF APP0 segment carries a density. Unit 1 is dots per inch, 2 is
                    // dots per centimetre, and 0 is only an aspect ratio.
                    if (marker == 0xE0 && at + 18 <= data.Length && data.Slice(at + 4, 5).SequenceEqual("JFIF\0"u8))
                    {
                        var density = data[at + 11];
                        var x = (data[at + 12] << 8) | data[at + 13];
                        var y = (data[at + 14] << 8) | data[at + 15];
                        return x > 0 && y > 0 ? density switch
                        {
                            1 => (x, y),
                            2 => (x * 2.54, y * 2.54),
                            _ => null,
                        } : null;
                    }

                    // Start and end of image have no length field, so the walk stops instead of
                    // misreading one.
                    if (marker is 0xD8 or 0xD9)
                    {
                        return null;
                    }

                    at += 2 + length;
                }

                return null;
            default:
                return null;
        }
    }

    /// <summary>Whether a picture may be added when <paramref name="others"/> bytes are already on the snippet.</summary>
    public static PictureProblem Check(long bytes, long others) =>
        bytes > MaxBytes ? PictureProblem.TooLarge
        : others + bytes > MaxBytesPerSnippet ? PictureProblem.SnippetFull
        : PictureProblem.None;

    /// <summary>
    /// Pictures held in memory count their data length, others use the size callback, and anything
    /// left counts as 0.
    /// </summary>
    public static long TotalBytes(
        RichDocument document,
        Func<RichPicture, long>? size = null) =>
        document.Pictures.Values.Sum(p => p.Data?.Length ?? size?.Invoke(p) ?? 0);
}
