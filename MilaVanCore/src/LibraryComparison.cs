namespace MilaVan.Core;

/// <summary>
/// Comparing a library with what would be saved instead of it: when both hold the same content,
/// writing it is pointless. Pure; the files are read by the store.
/// </summary>
public static class LibraryComparison {
    /// <summary>
    /// Whether two libraries would be written as the same content. Every snippet is written on its
    /// own into an empty library, with its IDs in upper case, and set against the other library's
    /// written the same way: the same ID in a different position is the same snippet. Groups are
    /// compared the same way, and deletions by their IDs and dates.
    /// </summary>
    public static bool SameContent(SnippetLibrary a, SnippetLibrary b) {
        // IDs are put in upper case before writing, so IDs that differ only in case count as the
        // same content.
        return Same(a.Snippets, b.Snippets, s => s.Id, s =>
                   LibraryFile.Write(SnippetLibrary.Empty with
                       { Snippets = [s with { Id = s.Id.ToUpperInvariant(), Group = s.Group?.ToUpperInvariant() }] },
                       true, PictureStorage.Files)) &&
               Same(a.Groups, b.Groups, g => g.Id, g =>
                   LibraryFile.Write(SnippetLibrary.Empty with
                       { Groups = [g with { Id = g.Id.ToUpperInvariant() }] }, true,
                       PictureStorage.Files)) &&
               Same(a.Deleted, b.Deleted, t => t.Id, t => LibraryFile.Date(t.Modified));
    }

    private static bool Same<T>(IReadOnlyList<T> a, IReadOnlyList<T> b, Func<T, string> id,
        Func<T, string> content) {
        // Equal counts plus each item of a being found in b means the two hold the same IDs, as
        // long as IDs are unique under the ID comparer.
        if (a.Count != b.Count) { return false; }

        Dictionary<string, string> other = new(SnippetLibrary.Ids);
        foreach (T item in b) { other[id(item)] = content(item); }
        return a.All(item => other.TryGetValue(id(item), out string? written) && written == content(item));
    }
}
