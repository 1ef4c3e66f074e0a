// SKELETON: replaced by issue 5
using MilaVan.Core;

namespace MilaVan.Library;

public sealed class SnippetStore : IDisposable
{
    public SnippetStore(string folder, Func<SnippetLibrary>? seed) => throw new NotImplementedException();

    public SnippetLibrary Library => throw new NotImplementedException();

    public PictureStore Pictures => throw new NotImplementedException();

    public event Action<string>? SaveFailed;

    public event Action? Changed;

    public void Change(Func<SnippetLibrary, SnippetLibrary> edit) => throw new NotImplementedException();

    public void MoveTo(string folder) => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
