// SKELETON: replaced by issue 10
namespace MilaVan.Direct;

internal sealed class SelfUpdate
{
    public static SelfUpdate Shared => throw new NotImplementedException();

    public void Install(UpdateInfo update) => throw new NotImplementedException();
}
