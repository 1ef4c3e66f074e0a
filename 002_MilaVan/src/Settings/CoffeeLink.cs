// SKELETON: replaced by issue 9
namespace MilaVan.Settings;

internal sealed class CoffeeLink
{
    public CoffeeLink() => throw new NotImplementedException();
}
