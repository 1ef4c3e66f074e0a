// SKELETON: replaced by issue 7
namespace MilaVan.Search;

internal sealed class ForegroundTracker : IDisposable
{
    public ForegroundTracker() => throw new NotImplementedException();

    public nint Last => throw new NotImplementedException();

    public nint Target() => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
