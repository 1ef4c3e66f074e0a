// SKELETON: replaced by issue 11
namespace MilaVan.Shell;

internal sealed class TrayIcon : IDisposable
{
    public TrayIcon() => throw new NotImplementedException();

    public void ShowBalloon(string title, string text) => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
