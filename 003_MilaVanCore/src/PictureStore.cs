// SKELETON: replaced by issue 5
namespace MilaVan.Core;

/// <summary>The pictures of one library folder, kept as files in its <see cref="Pictures.FolderName"/> folder.</summary>
public sealed class PictureStore
{
    public byte[]? Data(RichPicture picture) => throw new NotImplementedException();

    public SnippetLibrary WithData(SnippetLibrary library) => throw new NotImplementedException();
}
