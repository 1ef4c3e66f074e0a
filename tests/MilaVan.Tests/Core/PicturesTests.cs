/*
 * Builds picture files that hold little more than their headers and checks what Pictures reads
 * from them: the type from the first bytes, pixel and shown sizes, resolution, the byte caps, byte
 * totals and file names. The Images builders feed the theories, so each size case can be traced
 * from the header fields it writes.
 */
using System.Text;
using MilaVan.Core;

namespace MilaVan.Tests.Core;

/// <summary>Picture files as small as their headers: what the type and size rules read.</summary>
internal static class Images
{
    public static byte[] Png(int width, int height, int dotsPerMetre = 0)
    {
        var bytes = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        // Writes a chunk as a big-endian length, the type, the data, and four zero bytes in the
        // checksum slot.
        void Chunk(string type, byte[] data)
        {
            bytes.AddRange(Big(data.Length));
            bytes.AddRange(Encoding.ASCII.GetBytes(type));
            bytes.AddRange(data);
            bytes.AddRange(new byte[4]);
        }
        // Width and height go big-endian, followed by bit depth 8, colour type 6 and three zero
        // method bytes.
        Chunk("IHDR", [.. Big(width), .. Big(height), 8, 6, 0, 0, 0]);
        // The chunk is added only for a positive value, so the default of 0 gives a file with no
        // resolution. The unit byte 1 means dots per metre.
        if (dotsPerMetre > 0) Chunk("pHYs", [.. Big(dotsPerMetre), .. Big(dotsPerMetre), 1]);
        Chunk("IDAT", []);
        return [.. bytes];
    }

    /// <summary>JFIF APP0 with its density, a table segment that is not a frame, then the frame.</summary>
    public static byte[] Jpeg(int width, int height, byte units = 0, int density = 0) =>
    [
        0xFF, 0xD8, 0xFF, 0xE0, 0, 16, .. "JFIF\0"u8, 1, 1, units,
        (byte)(density >> 8), (byte)density, (byte)(density >> 8), (byte)density, 0, 0,
        0xFF, 0xC4, 0, 2,
        0xFF, 0xC0, 0, 17, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 3, 0, 0, 0,
    ];

    /// <summary>
    /// Unlike the PNG and JPEG sizes, the GIF width and height are written little-endian.
    /// </summary>
    public static byte[] Gif(int width, int height) =>
        [.. "GIF89a"u8, (byte)width, (byte)(width >> 8), (byte)height, (byte)(height >> 8), 0, 0];

    /// <summary>
    /// For int.MinValue this gives 80 00 00 00, the side with its top bit set that the shown-size
    /// theory expects to be refused.
    /// </summary>
    static byte[] Big(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}

public class PicturesTests
{
    [Theory]
    [InlineData("89504E470D0A1A0A", Pictures.Png)]
    [InlineData("89504E47", null)]          // a PNG needs its eight signature bytes
    [InlineData("FFD8FF", Pictures.Jpeg)]
    [InlineData("474946383961", Pictures.Gif)]
    [InlineData("474946", null)]            // a GIF needs six
    [InlineData("424D00000000000000", null)] // a bitmap is none of the three
    public void TypeIsReadFromTheFirstBytes(string hex, string? type) =>
        Assert.Equal(type, Pictures.TypeOf(Convert.FromHexString(hex)));

    /// <summary>
    /// Shown size counts 72 points per inch. For example, 5669 dots per metre is about 144 dpi, so
    /// 600 pixels become 300. For the JPEG case, 300 × 72 / 144.78 gives about 149.2, which is
    /// expected as 149.
    /// </summary>
    [Theory]
    [InlineData("png", 100, 50, 0, 0, 100, 50)]      // no pHYs: a pixel is a point
    [InlineData("png", 600, 300, 5669, 0, 300, 150)]   // 144 dpi halves it
    [InlineData("png", 2000, 1000, 0, 0, 600, 300)]   // wider than 600 keeps its shape
    [InlineData("png", 1, 1, 100000, 0, 1, 1)]        // never smaller than 1
    [InlineData("png", int.MinValue, 10, 0, 0, 0, 0)] // a side with its top bit set is refused
    [InlineData("jpeg", 300, 200, 0, 2, 149, 99)]     // dots per centimetre (57 = 144.78 dpi)
    [InlineData("jpeg", 300, 200, 0, 0, 300, 200)]    // density 0 is only an aspect ratio
    [InlineData("gif", 40, 30, 0, 0, 40, 30)]
    public void ShownSizeFollowsPixelsAndResolution(string kind, int width, int height, int dotsPerMetre, byte units,
        int shownWidth, int shownHeight)
    {
        var data = kind switch
        {
            "png" => Images.Png(width, height, dotsPerMetre),
            "jpeg" => Images.Jpeg(width, height, units, units == 0 ? 0 : 57),
            _ => Images.Gif(width, height),
        };
        // The int.MinValue case has no pixel size to compare, so only its shown size is checked.
        if (width > 0) Assert.Equal((width, height), Pictures.PixelSize(data));
        Assert.Equal((shownWidth, shownHeight), Pictures.ShownSize(data));
    }

    [Fact]
    public void JpegResolutionInDotsPerInch() =>
        Assert.Equal((96.0, 96.0), Pictures.Resolution(Images.Jpeg(10, 10, 1, 96)));

    /// <summary>
    /// The values are one picture at 5 MiB (5,242,880 bytes) and the others at 15 MiB. One byte
    /// more on either side crosses its cap.
    /// </summary>
    [Theory]
    [InlineData(5_242_881L, 0L, PictureProblem.TooLarge)]
    [InlineData(5_242_880L, 15_728_640L, PictureProblem.None)]
    [InlineData(5_242_880L, 15_728_641L, PictureProblem.SnippetFull)]
    public void CheckCapsOnePictureAndTheSnippet(long bytes, long others, PictureProblem problem) =>
        Assert.Equal(problem, Pictures.Check(bytes, others));

    [Fact]
    public void TotalBytesCountsDataThenTheSizeCallback()
    {
        // The held picture carries its bytes. The filed one names only a file, so it is counted
        // only through the callback.
        var held = RichPicture.Of(Images.Gif(1, 1), Pictures.Gif);
        var filed = new RichPicture(Pictures.Png, "f.png");
        var document = new RichDocument([], new Dictionary<string, RichPicture> { ["a"] = held, ["b"] = filed });
        Assert.Equal(held.Data!.Length + 7, Pictures.TotalBytes(document, _ => 7));
        Assert.Equal(held.Data!.Length, Pictures.TotalBytes(document));
    }

    [Fact]
    public void FileNamesAreALowerCaseHashAndAKnownExtension()
    {
        // The generated name is 64 hash characters and ".jpg". Either the other extension spelling
        // or an upper-case hash is refused.
        var file = RichPicture.Of(Images.Jpeg(1, 1), Pictures.Jpeg).File;
        Assert.True(Pictures.IsFileName(file));
        Assert.False(Pictures.IsFileName(file[..64] + ".jpeg"));
        Assert.False(Pictures.IsFileName(file[..64].ToUpperInvariant() + ".jpg"));
    }
}
