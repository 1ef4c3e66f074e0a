using System.Text;
using System.Windows.Threading;
using MilaVan.Core;
using MilaVan.Foundation;

namespace MilaVan.Library;

/// <summary>
/// The library as it stands in <c>snippets.json</c> in its folder, with its pictures beside it.
/// Every edit goes through <see cref="Change"/>, which saves it at once; what another copy writes
/// to the file is merged in. Built and used on the UI thread.
/// </summary>
public sealed class SnippetStore : IDisposable
{
    const string FileName = "snippets.json";

    string _folder;
    /// <summary>The file's text as this store last read or wrote it, and the library it holds;
    /// text that differs from it was written by someone else.</summary>
    string? _known;
    SnippetLibrary? _saved;
    FileSystemWatcher? _watcher;
    readonly DispatcherTimer _readSoon;

    public SnippetStore(string folder, Func<SnippetLibrary>? seed)
    {
        _folder = folder;
        Pictures = new PictureStore(folder, DatesFile);
        // A burst of events from one write gives one read, once the file has settled.
        _readSoon = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background,
            (_, _) => Reread(), Dispatcher.CurrentDispatcher);
        _readSoon.Stop();
        Library = SnippetLibrary.Empty;
        try
        {
            if (ReadText(FilePath) is { } text)
            {
                Library = _saved = LibraryFile.Parse(text);
                _known = text;
            }
            else if (seed is not null)
            {
                // A missing file takes the seed, written at once.
                Library = seed();
                Save();
            }
        }
        // An unreadable file opens as an empty library and is never written over: each save reads
        // it again and reports that it cannot.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException) { }
        Watch();
    }

    public SnippetLibrary Library { get; private set; }

    public PictureStore Pictures { get; private set; }

    /// <summary>A change could not be written; the text says why.</summary>
    public event Action<string>? SaveFailed;

    /// <summary>The library changed, by an edit here or one that came in from the file.</summary>
    public event Action? Changed;

    string FilePath => Path.Combine(_folder, FileName);

    /// <summary>The dates of unused pictures are this computer's own.</summary>
    static string DatesFile => Path.Combine(AppInfo.LocalDataFolder, "unreferenced-pictures.json");

    public void Change(Func<SnippetLibrary, SnippetLibrary> edit)
    {
        Library = edit(Library);
        Save();
        Changed?.Invoke();
    }

    /// <summary>
    /// Moves the library and its pictures to another folder, joining a library already there.
    /// Throws when this one or that one cannot be read or the library cannot be written there;
    /// nothing has moved then.
    /// </summary>
    public void MoveTo(string folder)
    {
        if (string.Equals(Path.GetFullPath(folder), Path.GetFullPath(_folder), StringComparison.OrdinalIgnoreCase)) return;
        var path = Path.Combine(folder, FileName);
        // What another copy wrote here since is taken along, as the file here is deleted after.
        var mine = ReadText(FilePath) is { } current && current != _known
            ? LibraryMerge.Merge(Library, LibraryFile.Parse(current), DateTimeOffset.UtcNow)
            : Library;
        var library = ReadText(path) is { } text
            ? LibraryMerge.Merge(mine, LibraryFile.Parse(text), DateTimeOffset.UtcNow)
            : mine;
        Directory.CreateDirectory(folder);
        Write(path, library);
        Pictures = Pictures.MoveTo(folder);
        try { File.Delete(FilePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        _folder = folder;
        Library = library;
        Watch();
        // Notes the pictures afresh in their new place; the file there is already this library.
        Save();
        Changed?.Invoke();
    }

    /// <summary>
    /// Writes the library, after merging in what another copy wrote to the file since; a file
    /// that holds the same already is left as it is.
    /// </summary>
    /// <returns>False when it could not be saved.</returns>
    bool Sync(Action<string>? failed)
    {
        try
        {
            Pictures.Keep(Library, DateTimeOffset.UtcNow);
            var text = ReadText(FilePath);
            if (text != _known)
            {
                // Parsed before anything is taken, so an unreadable file is left alone.
                _saved = text is null ? null : LibraryFile.Parse(text);
                _known = text;
                if (_saved is not null) Library = LibraryMerge.Merge(Library, _saved, DateTimeOffset.UtcNow);
            }
            if (_saved is null || !LibraryComparison.SameContent(Library, _saved)) Write(FilePath, Library);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
        {
            failed?.Invoke(e.Message);
            return false;
        }
    }

    void Save() => Sync(message => SaveFailed?.Invoke(message));

    /// <summary>What another copy wrote comes in here; a file that cannot be read now is waited out.</summary>
    void Reread()
    {
        _readSoon.Stop();
        var before = Library;
        if (Sync(failed: null) && !LibraryComparison.SameContent(before, Library)) Changed?.Invoke();
    }

    void Write(string path, SnippetLibrary library)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var text = LibraryFile.Write(library);
        // The process id keeps two copies from writing one temp file; the move replaces the file whole.
        var temp = $"{path}.{Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)}.tmp";
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
        _known = text;
        _saved = library;
    }

    /// <summary>The file's text, or null when there is none; a sync client holding it for a moment is waited for.</summary>
    static string? ReadText(string path)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (!File.Exists(path)) return null;
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                return reader.ReadToEnd();
            }
            catch (IOException) when (attempt < 2) { Thread.Sleep(100); }
        }
    }

    void Watch()
    {
        _watcher?.Dispose();
        _watcher = null;
        try
        {
            Directory.CreateDirectory(_folder);
            _watcher = new FileSystemWatcher(_folder, FileName)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };
            // The events come on a pool thread; the read is made on the UI thread.
            FileSystemEventHandler changed = (_, _) => _readSoon.Dispatcher.BeginInvoke(() => { _readSoon.Stop(); _readSoon.Start(); });
            _watcher.Changed += changed;
            _watcher.Created += changed;
            _watcher.Renamed += (_, e) => changed(this, e);
        }
        // Without a watcher, another copy's change still comes in with the next save.
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _readSoon.Stop();
    }
}
