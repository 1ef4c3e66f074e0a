// SKELETON: replaced by issue 8
namespace MilaVan.Core;

public sealed class ClipboardHistoryStore
{
    public ClipboardHistoryStore(string folder, ClipLimit limit, IHistoryProtection protection) => throw new NotImplementedException();

    public static string FolderIn(string folder) => throw new NotImplementedException();

    public event Action? Changed;

    public string Folder => throw new NotImplementedException();

    public ClipLimit Limit { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

    public IReadOnlyList<ClipItem> Items => throw new NotImplementedException();

    public bool HasItems => throw new NotImplementedException();

    public bool IsLoaded => throw new NotImplementedException();

    public void EnsureLoaded() => throw new NotImplementedException();

    public void Trim() => throw new NotImplementedException();

    public void Flush() => throw new NotImplementedException();

    public void Clear() => throw new NotImplementedException();

    public void Pin(string id, bool pinned) => throw new NotImplementedException();

    public void Delete(string id) => throw new NotImplementedException();

    public byte[]? Picture(ClipItem item) => throw new NotImplementedException();
}
