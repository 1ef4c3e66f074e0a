namespace MilaVan.Core;

/// <summary>
/// The pictures of one library folder, kept as files in its <see cref="Pictures.FolderName"/>
/// folder under the names their content hash gives them, so a picture used in many places is
/// kept once. Which of them no snippet uses any more, and since when, is noted in
/// <see cref="UnreferencedPictures"/>.
/// </summary>
public sealed class PictureStore
{
    private readonly string _folder;
    private readonly string _datesFile;
    private readonly UnreferencedPictures _unused;

    /// <param name="folder">The library folder; the pictures sit in a folder inside it.</param>
    /// <param name="datesFile">Where the dates of the unused pictures are kept.</param>
    public PictureStore(string folder, string datesFile)
    {
        _folder = folder;
        _datesFile = datesFile;
        _unused = UnreferencedPictures.Load(datesFile);
    }

    private string PictureFolder => Path.Combine(_folder, Pictures.FolderName);

    /// <summary>Where the picture's file is, or would be.</summary>
    public string PathOf(RichPicture picture) => Path.Combine(PictureFolder, picture.File);

    /// <summary>The picture's bytes: those it carries, else its file's; null when there are none to read.</summary>
    public byte[]? Data(RichPicture picture)
    {
        if (picture.Data is { } data) return data;
        // Only a name the store itself gives is read, so a hand-edited name cannot reach outside the folder.
        if (!Pictures.IsFileName(picture.File)) return null;
        try { return File.ReadAllBytes(PathOf(picture)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The library with every picture's bytes in it, so it stands on its own.</summary>
    public SnippetLibrary WithData(SnippetLibrary library) => library with
    {
        Snippets = library.Snippets.Select(s => s.Rich is { } rich ? s with { Rich = RichText.WithData(rich, Data) } : s).ToList(),
    };

    /// <summary>
    /// Writes the pictures the library brought in with their bytes, and notes which files in the
    /// folder no snippet uses now. A picture that cannot be written throws.
    /// </summary>
    public void Keep(SnippetLibrary library, DateTimeOffset now)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var picture in library.Snippets.SelectMany(s => s.Rich?.Pictures.Values ?? []))
        {
            if (!Pictures.IsFileName(picture.File)) continue;
            used.Add(picture.File);
            var file = PathOf(picture);
            // The name is the content's hash, so a file that is there already holds these bytes.
            if (picture.Data is not { } data || File.Exists(file)) continue;
            Directory.CreateDirectory(PictureFolder);
            // Through a temp file, so a half-written picture never stands under the real name.
            var temp = $"{file}.{Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)}.tmp";
            File.WriteAllBytes(temp, data);
            File.Move(temp, file, overwrite: true);
        }

        _unused.Use(_folder);
        var present = Files().Select(Path.GetFileName).OfType<string>().ToList();
        _unused.KeepOnly(present);
        foreach (var name in present)
        {
            if (used.Contains(name)) _unused.Forget(name);
            // The first time it is seen unused is the date kept.
            else if (_unused.Since(name) is null) _unused.Note(name, now);
        }
        _unused.Save(_datesFile);
    }

    /// <summary>
    /// Moves the pictures into another library folder, joining those already there, and returns
    /// the store of that folder.
    /// </summary>
    public PictureStore MoveTo(string folder)
    {
        var moved = new PictureStore(folder, _datesFile);
        var files = Files();
        if (files.Count > 0) Directory.CreateDirectory(moved.PictureFolder);
        // All are copied before any is deleted, so a failure leaves every picture where it was.
        foreach (var file in files)
        {
            var target = Path.Combine(moved.PictureFolder, Path.GetFileName(file));
            // The same name there is the same picture.
            if (!File.Exists(target)) File.Copy(file, target);
        }
        // Once all are copied, one that cannot be deleted here is only left behind.
        try
        {
            foreach (var file in files) File.Delete(file);
            // The folder goes too, unless something else was kept in it.
            if (files.Count > 0 && !Directory.EnumerateFileSystemEntries(PictureFolder).Any()) Directory.Delete(PictureFolder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return moved;
    }

    /// <summary>The picture files in the folder, by the names the store gives them.</summary>
    private List<string> Files() => Directory.Exists(PictureFolder)
        ? Directory.EnumerateFiles(PictureFolder).Where(f => Pictures.IsFileName(Path.GetFileName(f))).ToList()
        : [];
}
