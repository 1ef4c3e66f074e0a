using System.IO;
using System.Text;
using System.Text.Json;

namespace MilaVan.Core;

/**
 * Pictures that stopped being used, and since when. The file is kept, and the date is remembered so an unused picture
 * can be offered for the trash once it has sat unused for a while.
 *
 * This is app state, written to its own small file beside the library rather than into the library's JSON.
 */
public sealed class UnreferencedPictures
{
    /** The library folder the dates below belong to - they are dropped when another folder turns up, since a file name can mean a different picture there */
    public string? Folder { get; private set; }

    /** When the picture stopped being used, or null if it is not on the list */
    public DateTimeOffset? Since(string file) => _since.TryGetValue(file, out var at) ? at : null;

    private readonly Dictionary<string, DateTimeOffset> _since = new(StringComparer.Ordinal);

    /** True when something changed since the last save */
    public bool Changed { get; private set; }
    public int Count => _since.Count;

    internal void Note(string file, DateTimeOffset now) { _since[file] = SnippetLibrary.Stamp(now); Changed = true; }
    /// <summary>
    /// Changed only turns true when something was really removed, so forgetting an unknown file
    /// does not force a save.
    /// </summary>
    internal void Forget(string file) => Changed |= _since.Remove(file);
    internal void KeepOnly(IEnumerable<string> files)
    {
        var keep = files.ToHashSet(StringComparer.Ordinal);
        foreach (var file in _since.Keys.Where(f => !keep.Contains(f)).ToList()) Forget(file);
    }

    /** Switching to another library folder - its picture files are only the same ones by coincidence */
    internal void Use(string folder)
    {
        var full = Path.GetFullPath(folder);
        // The same folder with a different case or form keeps its dates.
        if (Folder is not null && string.Equals(Folder, full, StringComparison.OrdinalIgnoreCase)) return;
        // A first use of an empty list is not a change, so a fresh state does not write a file.
        if (Folder is not null || _since.Count > 0) Changed = true;
        _since.Clear();
        Folder = full;
    }

    /** The file next to the library - a file that cannot be read is just started afresh, a lost date only makes an offer appear a little early */
    public static UnreferencedPictures Load(string path)
    {
        var data = new UnreferencedPictures();
        try
        {
            if (!File.Exists(path)) return data;
            using var json = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
            var root = json.RootElement;
            if (root.TryGetProperty("folder", out var folder) && folder.ValueKind == JsonValueKind.String) data.Folder = folder.GetString();
            if (root.TryGetProperty("unreferenced", out var unreferenced) && unreferenced.ValueKind == JsonValueKind.Object)
                foreach (var entry in unreferenced.EnumerateObject())
                    if (Pictures.IsFileName(entry.Name) && LibraryFile.ParseDate(entry.Value.ValueKind is JsonValueKind.String ? entry.Value.GetString() : null) is { } at)
                        data._since[entry.Name] = at;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return data;
    }

    /** Writes the file if something changed - through a temp file that replaces it */
    public void Save(string path)
    {
        if (!Changed) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var memory = new MemoryStream();
            using (var json = new Utf8JsonWriter(memory, new JsonWriterOptions { Indented = true }))
            {
                json.WriteStartObject();
                json.WriteString("folder", Folder);
                json.WriteStartObject("unreferenced");
                // Sorted by name, so the same list always gives the same file.
                foreach (var (file, at) in _since.OrderBy(p => p.Key, StringComparer.Ordinal)) json.WriteString(file, LibraryFile.Date(at));
                json.WriteEndObject();
                json.WriteEndObject();
            }
            // The process id keeps two running copies from writing one temp file.
            var temp = $"{path}.{Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)}.tmp";
            File.WriteAllBytes(temp, memory.ToArray());
            File.Move(temp, path, overwrite: true);
            // A failed write leaves Changed set, so the next Save tries again.
            Changed = false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
