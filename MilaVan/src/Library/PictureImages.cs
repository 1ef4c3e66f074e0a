using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MilaVan.Core;

namespace MilaVan.Library;

/// <summary>A snippet's pictures as WPF draws them, and in the forms the clipboard takes.</summary>
internal static class PictureImages
{
    /// <summary>RTF holds only PNG and JPEG, so a GIF goes in as a PNG of it.</summary>
    public static RichPicture ForRtf(RichPicture picture) =>
        picture.Type is Pictures.Png or Pictures.Jpeg || Png(picture) is not { } png ? picture : RichPicture.Of(png, Pictures.Png);

    /// <summary>The picture as a PNG, or null when it has no bytes or they cannot be decoded.</summary>
    public static byte[]? Png(RichPicture picture) =>
        picture.Data is not { } data ? null
        : picture.Type == Pictures.Png ? data
        : Decode(new MemoryStream(data)) is { } frame ? Encode(frame) : null;

    /// <summary>The picture as a CF_DIB block, or null.</summary>
    public static byte[]? Dib(RichPicture picture) =>
        Png(picture) is { } png ? new ClipboardHistory.ClipboardPictures().ToDib(png) : null;

    /// <summary>
    /// The picture as the editor shows it, carrying its tag so it reads back as the same picture.
    /// Its bytes come from the picture where it holds them, else from its file; one that cannot be
    /// read shows as an empty space of its size.
    /// </summary>
    public static Image Image(PictureTag tag, Func<RichPicture, string> file)
    {
        var image = new Image { Tag = tag.Text, Stretch = Stretch.Uniform };
        if (tag.Width > 0) image.Width = tag.Width;
        if (tag.Height > 0) image.Height = tag.Height;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads it all at once, so the file is not held open.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            if (tag.Picture.Data is { } data) bitmap.StreamSource = new MemoryStream(data);
            else bitmap.UriSource = new Uri(file(tag.Picture), UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            image.Source = bitmap;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or ArgumentException or UriFormatException
            or InvalidOperationException or UnauthorizedAccessException) { }
        return image;
    }

    /// <summary>A picture pasted into the editor from elsewhere, as a PNG named by its content.</summary>
    public static RichPicture? FromBitmap(BitmapSource bitmap)
    {
        try { return RichPicture.Of(Encode(BitmapFrame.Create(bitmap)), Pictures.Png); }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException or ArgumentException) { return null; }
    }

    static BitmapFrame? Decode(Stream stream)
    {
        try { return BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0]; }
        catch (Exception e) when (e is NotSupportedException or IOException or ArgumentException or FormatException) { return null; }
    }

    static byte[] Encode(BitmapFrame frame)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(frame);
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
}
