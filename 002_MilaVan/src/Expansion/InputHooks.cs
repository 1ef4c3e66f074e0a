// SKELETON: replaced by issue 6
namespace MilaVan.Expansion;

internal sealed class InputHooks : IDisposable
{
    public InputHooks(Action<KeyStroke> keyDown, Action pointerPressed) => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
