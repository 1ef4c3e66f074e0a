// SKELETON: replaced by issue 8
namespace MilaVan.Core;

public static class RichImport
{
    public static RichDocument? FromClipItem(ClipItem item) => throw new NotImplementedException();
}
