namespace MilaVan.Core;

/// <summary>
/// Merging libraries: what this installation holds, and another copy of that library. ID-based
/// merge: per item the newer change wins, and whatever either has deleted stays deleted. Pure;
/// nothing here touches disk or settings.
/// </summary>
public static class LibraryMerge {
    /// <summary>
    /// How long a deletion is remembered. Once one is older than this, holding the record is only
    /// clutter.
    /// </summary>
    public static readonly TimeSpan KeepDeleted = TimeSpan.FromDays(90);

    /// <summary>Both libraries' items combined under their own IDs; the newer version wins.</summary>
    public static SnippetLibrary Merge(SnippetLibrary ours, SnippetLibrary theirs, DateTimeOffset now) {
        // Deletions from both sides are gathered first, so a deletion in either copy can hide the
        // other's version.
        Dictionary<string, Tombstone> tombstones = Tombstones(ours.Deleted, theirs.Deleted);
        List<SnippetGroup> groups = Pick(ours.Groups, theirs.Groups, g => g.Id,
            g => g.Modified, tombstones);
        List<Snippet> snippets = Pick(ours.Snippets, theirs.Snippets, s => s.Id, s => s.Modified,
            tombstones);

        HashSet<string> live = groups.Select(g => g.Id).Concat(snippets.Select(s => s.Id))
                                     .ToHashSet(SnippetLibrary.Ids);
        // A deletion is kept only while its item is gone and it is under 90 days old; an item that
        // came back has its record dropped.
        List<Tombstone> deleted = tombstones.Values
            .Where(t => !live.Contains(t.Id) && now - t.Modified < KeepDeleted).ToList();
        // The extra data comes from their copy where it has any, else from ours.
        IReadOnlyDictionary<string, System.Text.Json.JsonElement>? extra =
            theirs.Extra ?? ours.Extra;
        // The higher format version is kept, so the merge is never written in an older format than
        // either side.
        return new(Math.Max(ours.Version, theirs.Version), groups, snippets, deleted, extra);
    }

    /// <summary>
    /// Drops deletions older than <see cref="KeepDeleted"/>; a library that has none is returned
    /// as it is.
    /// </summary>
    public static SnippetLibrary Prune(SnippetLibrary library, DateTimeOffset now) =>
        library.Deleted.All(t => now - t.Modified < KeepDeleted) ? library : library with {
            Deleted = library.Deleted.Where(t => now - t.Modified < KeepDeleted).ToList(),
        };

    private static Dictionary<string, Tombstone> Tombstones(IEnumerable<Tombstone> ours,
        IEnumerable<Tombstone> theirs) {
        // Both lists are taken, and only the newest marker of each item survives the merge.
        Dictionary<string, Tombstone> result = new(SnippetLibrary.Ids);
        foreach (Tombstone tombstone in ours.Concat(theirs)) {
            // On equal times the first one seen stays, and ours come before theirs.
            if (!result.TryGetValue(tombstone.Id, out Tombstone? seen) || tombstone.Modified > seen.Modified) {
                result[tombstone.Id] = tombstone;
            }
        }
        return result;
    }

    private static List<T> Pick<T>(IReadOnlyList<T> ours, IReadOnlyList<T> theirs,
        Func<T, string> id, Func<T, DateTimeOffset> modified, Dictionary<string, Tombstone> deleted) {
        Dictionary<string, T> byId = new(SnippetLibrary.Ids);
        // TryAdd keeps the first of any repeated ID in theirs.
        foreach (T item in theirs) { byId.TryAdd(id(item), item); }

        List<T> result = [];
        HashSet<string> taken = new(SnippetLibrary.Ids);
        // Our order comes first, then items found only in theirs, and each ID shows up once.
        foreach (T item in ours.Concat(theirs)) {
            string key = id(item);
            if (!taken.Add(key)) { continue; }

            T chosen = item;
            // On equal times our version wins.
            if (byId.TryGetValue(key, out T? other) && modified(other) > modified(chosen)) { chosen = other; }

            // Deleted after this version was last saved: the copy that carries the deletion wins.
            if (deleted.TryGetValue(key, out Tombstone? tomb) && tomb.Modified >= modified(chosen)) {
                continue;
            }
            result.Add(chosen);
        }
        return result;
    }
}
