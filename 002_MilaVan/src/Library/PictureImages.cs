// SKELETON: replaced by issue 5
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MilaVan.Core;

namespace MilaVan.Library;

internal static class PictureImages
{
    public static RichPicture ForRtf(RichPicture picture) => throw new NotImplementedException();

    public static byte[]? Png(RichPicture picture) => throw new NotImplementedException();

    public static byte[]? Dib(RichPicture picture) => throw new NotImplementedException();

    public static Image Image(PictureTag tag, Func<RichPicture, string> file) => throw new NotImplementedException();

    public static RichPicture? FromBitmap(BitmapSource bitmap) => throw new NotImplementedException();
}
