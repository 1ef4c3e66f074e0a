using System.Text.Json;

namespace MilaVan.Core;

/// <summary>
/// The clipboard history on disk: the items in one file and each picture in a file of its own,
/// keyed by its item, all in one folder and all sealed through <see cref="IHistoryProtection"/>.
/// Nothing is read until the items are first needed. A change is written a moment after it is
/// made, or at once by <see cref="Flush"/>. Safe to use from several threads.
/// </summary>
public sealed class ClipboardHistoryStore
{
    private const string FileName = "history.dat";
    private const string PictureEnding = ".picture";

    /// <summary>How long a change waits before it is written, so a burst of changes is written once.</summary>
    private static readonly TimeSpan WriteDelay = TimeSpan.FromSeconds(1);

    private readonly IHistoryProtection _protection;
    private readonly object _gate = new();
    private readonly Timer _write;
    /// <summary>Null until loaded; kept in <see cref="ClipHistoryRules.Ordered"/> order.</summary>
    private List<ClipItem>? _items;
    private bool _dirty;

    public ClipboardHistoryStore(string folder, ClipLimit limit, IHistoryProtection protection)
    {
        Folder = folder;
        Limit = limit;
        _protection = protection;
        _write = new Timer(_ => Flush());
    }

    /// <summary>The history's own folder inside <paramref name="folder"/>.</summary>
    public static string FolderIn(string folder) => Path.Combine(folder, "Clipboard History");

    /// <summary>The items changed; raised on the thread that changed them.</summary>
    public event Action? Changed;

    public string Folder { get; }

    /// <summary>The limit the next trim keeps to.</summary>
    public ClipLimit Limit { get; set; }

    /// <summary>Pinned first, then newest first; reading this loads the history.</summary>
    public IReadOnlyList<ClipItem> Items
    {
        get { lock (_gate) return [.. Loaded()]; }
    }

    /// <summary>Whether there is anything to clear; before loading, whether a history file is there.</summary>
    public bool HasItems
    {
        get { lock (_gate) return _items is null ? File.Exists(HistoryPath) : _items.Count > 0; }
    }

    public bool IsLoaded
    {
        get { lock (_gate) return _items is not null; }
    }

    private string HistoryPath => Path.Combine(Folder, FileName);

    /// <summary>Reads the history, trimmed to <see cref="Limit"/>, unless it is already read.</summary>
    public void EnsureLoaded()
    {
        lock (_gate)
        {
            if (_items is not null) return;
            Loaded();
        }
        Changed?.Invoke();
    }

    /// <summary>Drops what is past <see cref="Limit"/>, with its pictures.</summary>
    public void Trim()
    {
        lock (_gate)
        {
            Loaded();
            if (!TrimLoaded()) return;
            Touched();
        }
        Changed?.Invoke();
    }

    /// <summary>Writes what changed since the last write. A write that fails is tried again by the next flush.</summary>
    public void Flush()
    {
        lock (_gate)
        {
            if (!_dirty || _items is null) return;
            try
            {
                Directory.CreateDirectory(Folder);
                var temp = HistoryPath + ".tmp";
                File.WriteAllBytes(temp, _protection.Protect(JsonSerializer.SerializeToUtf8Bytes(_items)));
                File.Move(temp, HistoryPath, overwrite: true);
                _dirty = false;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Removes every item that is not pinned.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            foreach (var item in Loaded().Where(i => !i.Pinned)) DeletePicture(item);
            _items!.RemoveAll(i => !i.Pinned);
            Touched();
        }
        Changed?.Invoke();
    }

    public void Pin(string id, bool pinned) => Change(id, item => item with { Pinned = pinned });

    public void Delete(string id) => Change(id, item =>
    {
        DeletePicture(item);
        return null;
    });

    /// <summary>The picture stored for the item, unsealed; null when it has none or it cannot be read.</summary>
    public byte[]? Picture(ClipItem item)
    {
        if (item.Picture is null) return null;
        try
        {
            return _protection.Unprotect(File.ReadAllBytes(Path.Combine(Folder, item.Picture)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The item with this hash, now copied again at <paramref name="now"/> and so moved to the top; null when there is none.</summary>
    internal ClipItem? Repeat(string hash, DateTimeOffset now)
    {
        ClipItem? repeated;
        lock (_gate)
        {
            var index = Loaded().FindIndex(i => i.Hash == hash);
            if (index < 0) return null;
            repeated = _items![index] with { Copied = now };
            _items[index] = repeated;
            _items = ClipHistoryRules.Ordered(_items);
            Touched();
        }
        Changed?.Invoke();
        return repeated;
    }

    /// <summary>Adds a new item, its picture written beside the history, and trims to the limit.</summary>
    internal ClipItem Add(ClipItem item, ClipPicture? picture)
    {
        lock (_gate)
        {
            Loaded();
            if (picture is not null)
            {
                item = item with { Picture = item.Id + PictureEnding, Width = picture.Width, Height = picture.Height };
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(Path.Combine(Folder, item.Picture), _protection.Protect(picture.Png));
            }
            _items!.Add(item);
            _items = ClipHistoryRules.Ordered(_items);
            TrimLoaded();
            Touched();
        }
        Changed?.Invoke();
        return item;
    }

    /// <summary>Replaces the item with what <paramref name="change"/> makes of it, or removes it for null.</summary>
    private void Change(string id, Func<ClipItem, ClipItem?> change)
    {
        lock (_gate)
        {
            var index = Loaded().FindIndex(i => i.Id == id);
            if (index < 0) return;
            if (change(_items![index]) is { } changed) _items[index] = changed;
            else _items.RemoveAt(index);
            _items = ClipHistoryRules.Ordered(_items);
            Touched();
        }
        Changed?.Invoke();
    }

    /// <summary>The items, read and trimmed the first time; called under the lock.</summary>
    private List<ClipItem> Loaded()
    {
        if (_items is not null) return _items;
        _items = ClipHistoryRules.Ordered(Read());
        // Whatever the limit no longer keeps is written away with the next change.
        if (TrimLoaded()) Touched();
        return _items;
    }

    /// <summary>The file's items; none when there is no file, or it cannot be unsealed or read.</summary>
    private List<ClipItem> Read()
    {
        try
        {
            if (_protection.Unprotect(File.ReadAllBytes(HistoryPath)) is { } plain
                && JsonSerializer.Deserialize<List<ClipItem>>(plain) is { } items)
                return items;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return [];
    }

    /// <summary>Trims the loaded items to the limit; true when any were dropped.</summary>
    private bool TrimLoaded()
    {
        var (kept, expired) = ClipHistoryRules.Trim(_items!, Limit, DateTimeOffset.UtcNow);
        _items = kept;
        foreach (var item in expired) DeletePicture(item);
        return expired.Count > 0;
    }

    private void DeletePicture(ClipItem item)
    {
        if (item.Picture is null) return;
        try { File.Delete(Path.Combine(Folder, item.Picture)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Marks the items changed and writes them a moment later.</summary>
    private void Touched()
    {
        _dirty = true;
        _write.Change(WriteDelay, Timeout.InfiniteTimeSpan);
    }
}
