namespace MilaVan.Core;

/** Turns a clipboard picture into a PNG, and a PNG back into a Windows bitmap */
public interface IClipPictures
{
    ClipPicture ToPng(byte[] data, string format);
    /// <summary>
    /// Builds a Windows device-independent bitmap from PNG bytes.
    /// </summary>
    byte[] ToDib(byte[] png);
}
