// SKELETON: replaced by issue 6
namespace MilaVan.Expansion;

internal sealed class KeyboardLayoutText : IKeyText
{
    public string Text(KeyStroke key, nint window) => throw new NotImplementedException();
}
