using System.Numerics;
using System.Text.Json;

namespace MilaVan.Core;

/// <summary>
/// Edits to a library, as pure functions: each returns a new <see cref="SnippetLibrary"/> instead
/// of changing its argument. Editing state and writing a file are separate steps, so every edit is
/// testable without touching disk. Every edit that changes something stamps it as changed; the
/// caller passes the time, so tests can be exact.
/// </summary>
public static class LibraryEdits {

    /// <summary>
    /// Adds a snippet, or replaces the one with the same ID — added again means changed, so the
    /// newer copy wins wherever these libraries are merged. Adding brings an ID back if it had
    /// been deleted earlier.
    /// </summary>
    public static SnippetLibrary Add(SnippetLibrary library, Snippet snippet) =>
        library with {
            Snippets = library.Snippets.Where(s => !SnippetLibrary.Ids.Equals(s.Id, snippet.Id)).Concat([snippet]).ToArray(),
            Deleted = Without(library.Deleted, snippet.Id),
        };

    /// <summary>A snippet to start editing: created now, not yet in any library.</summary>
    public static Snippet NewSnippet(string name, string group, DateTimeOffset now) {
        // One stamp serves as both created and modified, so a new snippet starts out unchanged
        // since it was made.
        DateTimeOffset stamp = SnippetLibrary.Stamp(now);
        return new Snippet(SnippetLibrary.NewId(), name, "", "", group, stamp, stamp);
    }

    /// <summary>
    /// Replaces the snippet with this ID by the one given, stamped as changed — this is where a
    /// dialog's result comes back to the library. Unknown IDs change nothing.
    /// </summary>
    public static SnippetLibrary Update(SnippetLibrary library, Snippet snippet, DateTimeOffset now) {
        // Only the copy stored in the library carries the new stamp; the snippet passed in keeps
        // its old Modified.
        Snippet stamped = snippet with { Modified = SnippetLibrary.Stamp(now) };
        return library with {
            Snippets = library.Snippets.Select(s => SnippetLibrary.Ids.Equals(s.Id, snippet.Id) ? stamped : s).ToList(),
        };
    }

    /// <summary>
    /// Copies the given snippets, each under its own new ID and abbreviation, placed just after
    /// the snippet it was copied from, and returns the IDs of the new copies. copyName writes the
    /// name of a copy from the original's name; the caller knows the wording the user sees.
    /// </summary>
    public static (SnippetLibrary Library, IReadOnlyList<string> Copies) Duplicate(
        SnippetLibrary library, IEnumerable<string> ids, Func<string, string> copyName,
        DateTimeOffset now) {
        // IDs are matched under the library's ID comparer, so an ID spelled with different case
        // still picks its snippet.
        HashSet<string> chosen = ids.ToHashSet(SnippetLibrary.Ids);
        DateTimeOffset stamp = SnippetLibrary.Stamp(now);
        // Taken abbreviations are compared ordinally, and empty ones are left out, so any number
        // of snippets may have none.
        HashSet<string> used = library.Snippets.Select(s => s.Abbreviation).Where(a => a.Length > 0)
                                      .ToHashSet(StringComparer.Ordinal);

        List<Snippet> snippets = [];
        List<string> copies = [];
        // Originals keep their order, and each copy comes right after its original, so one pass
        // both copies and places them.
        foreach (Snippet original in library.Snippets) {
            snippets.Add(original);
            if (!chosen.Contains(original.Id)) { continue; }

            // An original without an abbreviation gives a copy without one, since there is nothing
            // to count up from.
            string abbreviation =
                original.Abbreviation.Length > 0 ? CopyAbbreviation(original.Abbreviation, used) : "";
            // Marking each new abbreviation as taken at once means two copies of one original get
            // d2 and then d3, never d2 twice.
            if (abbreviation.Length > 0) { used.Add(abbreviation); }
            Snippet copy = original with {
                Id = SnippetLibrary.NewId(),
                Name = original.Name.Length > 0 ? copyName(original.Name) : "",
                Abbreviation = abbreviation,
                Created = stamp, Modified = stamp,
            };
            // The copy gets a fresh ID, so it never touches the original's record in a merge or a
            // deletion.
            snippets.Add(copy);
            copies.Add(copy.Id);
        }
        return (library with { Snippets = snippets }, copies);
    }

    /// <summary>
    /// An abbreviation for a copy, counted up from the original's: d1 → d2, mail09 → mail10. One
    /// that is not taken yet, so any number of copies gets its own — and where counting up would
    /// make it longer than an abbreviation may be, the copy is left without one, to be given one
    /// in the editor like any other empty field.
    /// </summary>
    public static string CopyAbbreviation(string abbreviation, IReadOnlySet<string> taken) {
        // This counts the trailing ASCII digits only, so "mail09" gives 2 and "d1x" gives 0.
        int digits = 0;
        while (digits < abbreviation.Length && char.IsAsciiDigit(abbreviation[^(digits + 1)])) { digits++; }

        // With no digits, ^0 is the end of the string, so the stem is the whole abbreviation.
        string stem = abbreviation[..^digits];
        // BigInteger keeps a long digit run from overflowing. A stem with no number starts at 2,
        // so "sig" becomes "sig2".
        BigInteger number = digits > 0
            ? BigInteger.Parse(abbreviation[^digits..], System.Globalization.CultureInfo.InvariantCulture) + 1
            : 2;
        while (true) {
            // Padding to the old digit count keeps leading zeros: "mail09" gives "mail10", and
            // "a007" gives "a008". A wider number is not cut short.
            string next = stem + number.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(digits, '0');
            // The length only grows as the number counts up, so once past 32 no later candidate
            // fits and the loop ends here.
            if (Abbreviations.Length(next) > Abbreviations.MaximumLength) { return ""; }
            if (!taken.Contains(next)) { return next; }
            number++;
        }
    }

    /// <summary>
    /// Deletes snippets — a group with everything in it — and records each as deleted, so merging
    /// with another copy does not bring it back. IDs that are not here change nothing.
    /// </summary>
    public static SnippetLibrary Delete(SnippetLibrary library, IEnumerable<string> ids, DateTimeOffset now) {
        // Each ID is taken under the spelling the library holds it by.
        HashSet<string> gone = ids.Select(id => library.Snippet(id)?.Id ?? library.Group(id)?.Id ?? id)
                                  .ToHashSet(SnippetLibrary.Ids);
        // All IDs from one call share one deletion time.
        DateTimeOffset stamp = SnippetLibrary.Stamp(now);
        // Every ID asked for is recorded, whatever it named. Deleting one that is already gone
        // records it again too, so a copy that arrives later still does not bring it back.
        SnippetLibrary without = library with {
            Snippets = library.Snippets.Where(s => !gone.Contains(s.Id)).ToList(),
            Deleted = [..library.Deleted.Where(t => !gone.Contains(t.Id)),
                       ..gone.Select(id => new Tombstone(id, stamp))],
        };
        // A snippet whose group is deleted here keeps its Group value; DeleteGroup is what removes
        // a group's snippets with it.
        return without;
    }

    /// <summary>
    /// Puts the given snippets in another group. Snippets already there, and IDs that are not
    /// snippets here, change nothing.
    /// </summary>
    public static SnippetLibrary Move(SnippetLibrary library, IEnumerable<string> ids, string group,
        DateTimeOffset now) {
        // An empty ID list leaves every snippet as it is, so nothing gets a new stamp.
        HashSet<string> moving = ids.ToHashSet(SnippetLibrary.Ids);
        DateTimeOffset stamp = SnippetLibrary.Stamp(now);
        // Only snippets that actually change group get a new stamp, so repeating a move does not
        // make them win a later merge.
        return library with {
            Snippets = library.Snippets.Select(s =>
                moving.Contains(s.Id) && !SnippetLibrary.Ids.Equals(s.Group, group)
                    ? s with { Group = group, Modified = stamp }
                    : s).ToList(),
        };
    }

    /// <summary>Adds a group; a group added again is no longer recorded as deleted.</summary>
    public static SnippetLibrary AddGroup(SnippetLibrary library, SnippetGroup group) => library with {
        Groups = library.Groups.Concat([group]).ToArray(),
        Deleted = Without(library.Deleted, group.Id),
    };

    /// <summary>Renames a group. Unknown IDs change nothing.</summary>
    public static SnippetLibrary RenameGroup(SnippetLibrary library, string id, string name,
        DateTimeOffset now) => library with {
            Groups = library.Groups.Select(g => SnippetLibrary.Ids.Equals(g.Id, id)
                ? g with { Name = name, Modified = SnippetLibrary.Stamp(now) }
                : g).ToList(),
        };

    /// <summary>
    /// Deletes a group together with everything in it — a group is never left without its
    /// snippets. Unknown IDs change nothing.
    /// </summary>
    public static SnippetLibrary DeleteGroup(SnippetLibrary library, string id, DateTimeOffset now) {
        // Group membership uses the ID comparer, so snippets whose group ID differs only in case
        // are deleted too.
        List<string> snippets = library.Snippets.Where(s => SnippetLibrary.Ids.Equals(s.Group, id)).Select(s => s.Id).ToList();
        // Going through Delete records both the group and its snippets as deleted, so a merge
        // cannot bring back either one.
        SnippetLibrary without = Delete(library, [..snippets, id], now);
        // Delete only filters snippets, so the group itself has to be removed from the groups
        // here.
        return without with { Groups = without.Groups.Where(g => !SnippetLibrary.Ids.Equals(g.Id, id)).ToList() };
    }

    /// <summary>
    /// Exchanges one abbreviation prefix for another across the whole library. Returns how many
    /// abbreviations changed and how many were left alone because the new ones were taken or not
    /// usable: a change has to be safe to do on a whole library at once, where one clash would
    /// otherwise mean either dropping it silently or refusing everything.
    /// </summary>
    public static (SnippetLibrary Library, int Changed, int Skipped) ChangePrefix(SnippetLibrary library,
        string from, string to, DateTimeOffset now) {
        // Equal prefixes would change nothing, so this returns early and no stamp is touched.
        if (from == to) { return (library, 0, 0); }

        DateTimeOffset stamp = SnippetLibrary.Stamp(now);
        // The taken set is updated as each abbreviation changes, so clashes among the renamed ones
        // are caught too.
        HashSet<string> used = library.Snippets.Select(s => s.Abbreviation).Where(a => a.Length > 0)
                                      .ToHashSet(StringComparer.Ordinal);
        int changed = 0, skipped = 0;
        List<Snippet> snippets = [];
        foreach (Snippet snippet in library.Snippets) {
            string abbreviation = snippet.Abbreviation;
            // One that is only the old prefix, or does not start with it, stays as it is; with no
            // old prefix, one that already starts with the new prefix stays too.
            if (abbreviation.Length <= from.Length || !abbreviation.StartsWith(from, StringComparison.Ordinal)
                || (from.Length == 0 && abbreviation.StartsWith(to, StringComparison.Ordinal))) {
                snippets.Add(snippet);
                continue;
            }
            string next = to + abbreviation[from.Length..];
            // A skipped snippet keeps its old abbreviation and stamp, so it still holds its place
            // in the used set.
            if (used.Contains(next) || !Abbreviations.IsUsable(next)) { skipped++; snippets.Add(snippet); continue; }

            // Freeing the old abbreviation lets a later snippet in the same pass move onto it.
            used.Remove(abbreviation);
            used.Add(next);
            changed++;
            snippets.Add(snippet with { Abbreviation = next, Modified = stamp });
        }
        return (library with { Snippets = snippets }, changed, skipped);
    }

    /// <summary>
    /// The starter library from the current settings: one group and the four example snippets in
    /// it, under the prefix that is in use — made when a library is opened for the first time, so
    /// snippets are available right away without a library of one's own.
    /// </summary>
    public static SnippetLibrary Starter(StarterTexts texts, string prefix, DateTimeOffset now) {
        DateTimeOffset stamp = SnippetLibrary.Stamp(now);
        // Every starter item gets a fresh ID, so two installations' starters never merge into one.
        SnippetGroup group = new(SnippetLibrary.NewId(), texts.Group, stamp);
        Snippet Make(string abbreviation, string name, string text) =>
            new(SnippetLibrary.NewId(), name, prefix + abbreviation, text, group.Id, stamp, stamp);

        return SnippetLibrary.Empty with {
            Groups = [group],
            Snippets = [
                Make("date", texts.DateName, "{date}"),
                Make("email", texts.EmailName, texts.EmailText),
                Make("sig", texts.SignatureName, texts.SignatureText.ReplaceLineEndings("\n")),
                Make("thx", texts.ThanksName, texts.ThanksText),
            ],
        };
    }

    /// <summary>
    /// Brings in what another library holds: groups come in under their own name where one of that
    /// name exists already, so a library taken from another installation joins the groups it
    /// belongs with instead of opening more of them; snippets that are already there are replaced
    /// where the other's are newer, and added where they are not. Neither library changes.
    /// </summary>
    public static ImportResult Import(SnippetLibrary library, SnippetLibrary imported, DateTimeOffset now) {
        // Where each incoming group will be: the group here with its ID, else the one with its
        // name — else itself, under the ID it has.
        Dictionary<string, string> groupIds = new(SnippetLibrary.Ids);
        List<SnippetGroup> groups = library.Groups.ToList();
        foreach (SnippetGroup group in imported.Groups) {
            // A match by ID comes before a match by name, and the name match follows the current
            // culture and ignores case.
            SnippetGroup? same = groups.FirstOrDefault(g => SnippetLibrary.Ids.Equals(g.Id, group.Id))
                              ?? groups.FirstOrDefault(g => string.Equals(g.Name, group.Name,
                                     StringComparison.CurrentCultureIgnoreCase));
            if (same is not null) { groupIds[group.Id] = same.Id; continue; }

            groups.Add(group);
            groupIds[group.Id] = group.Id;
        }

        List<Snippet> snippets = library.Snippets.ToList();
        int added = 0, kept = 0;
        foreach (Snippet snippet in imported.Snippets) {
            // A snippet with no group, or a group that is not in the import, arrives with no
            // group.
            string? group = snippet.Group is not null && groupIds.TryGetValue(snippet.Group, out string? to)
                ? to : null;
            // When the mapped ID equals the original under the ID comparer, the snippet's own
            // spelling is kept.
            if (SnippetLibrary.Ids.Equals(group, snippet.Group)) { group = snippet.Group; }
            Snippet incoming = snippet with { Group = group };

            int existing = snippets.FindIndex(s => SnippetLibrary.Ids.Equals(s.Id, snippet.Id));
            if (existing >= 0) {
                // The newer one wins, and only one whose abbreviation is free takes its place.
                if (incoming.Modified > snippets[existing].Modified
                    && Abbreviations.Check(incoming.Abbreviation, snippets, incoming.Id) == AbbreviationProblem.None) {
                    snippets[existing] = incoming; added++;
                } else { kept++; }
                continue;
            }
            // An abbreviation that is already there means the two snippets are the same one,
            // written down in two places — keep the one that is there.
            if (incoming.Abbreviation.Length > 0 && snippets.Any(s => s.Abbreviation == incoming.Abbreviation)) {
                kept++; continue;
            }
            snippets.Add(incoming); added++;
        }

        // A snippet or group that is here again is no longer recorded as deleted.
        HashSet<string> ids = snippets.Select(s => s.Id).Concat(groups.Select(g => g.Id)).ToHashSet(SnippetLibrary.Ids);
        return new(library with {
            Groups = groups, Snippets = snippets,
            Deleted = library.Deleted.Where(t => !ids.Contains(t.Id)).ToList(),
        }, added, kept);
    }

    /// <summary>
    /// Brings rows read from a CSV file in as snippets, added to the group of that name, or to a
    /// new one when there is none by it. A row whose abbreviation cannot be used here is skipped,
    /// so this library never has two alike; a new group that gets no snippet is not added.
    /// </summary>
    public static ImportResult ImportCsv(SnippetLibrary library, IEnumerable<CsvSnippet> rows,
        string groupName, DateTimeOffset now) {
        DateTimeOffset stamp = SnippetLibrary.Stamp(now);
        SnippetGroup? group = library.Groups.FirstOrDefault(g => string.Equals(g.Name, groupName,
            StringComparison.CurrentCultureIgnoreCase));
        List<SnippetGroup> groups = library.Groups.ToList();
        if (group is null) {
            group = new(SnippetLibrary.NewId(), groupName, stamp);
            groups.Add(group);
        }

        List<Snippet> snippets = library.Snippets.ToList();
        int imported = 0, skipped = 0;
        foreach (CsvSnippet row in rows) {
            // Rows are checked against the snippets added so far as well, so two rows with the
            // same abbreviation add only the first.
            if (Abbreviations.Check(row.Abbreviation, snippets, "") != AbbreviationProblem.None) { skipped++; continue; }

            snippets.Add(new(SnippetLibrary.NewId(), row.Name, row.Abbreviation, row.Text, group.Id,
                stamp, stamp));
            imported++;
        }
        // Only a group made in this call can be removed; an existing group stays even when no row
        // was added.
        if (imported == 0 && !library.Groups.Contains(group)) { groups.Remove(group); }
        return new(library with { Groups = groups, Snippets = snippets }, imported, skipped);
    }

    /// <summary>
    /// Exports a library: the same snippets and groups, without what was deleted here — and, when
    /// only some snippets are named, only those and the groups they are in. The snippets keep
    /// their IDs, so the export can be written back as-is, or imported.
    /// </summary>
    public static SnippetLibrary Export(SnippetLibrary library, IEnumerable<string>? onlySnippets = null) {
        // Deletions are dropped, so importing the export never deletes anything in the receiving
        // library.
        if (onlySnippets is null) { return library with { Deleted = [] }; }

        HashSet<string> ids = onlySnippets.ToHashSet(SnippetLibrary.Ids);
        List<Snippet> snippets = library.Snippets.Where(s => ids.Contains(s.Id)).ToList();
        // Snippets without a group, or in an unknown group, are exported with no group added for
        // them.
        List<SnippetGroup> groups = library.Groups
            .Where(g => snippets.Any(s => SnippetLibrary.Ids.Equals(s.Group, g.Id))).ToList();
        return library with { Groups = groups, Snippets = snippets, Deleted = [] };
    }

    private static List<Tombstone> Without(IEnumerable<Tombstone> deleted, string id) =>
        deleted.Where(t => !SnippetLibrary.Ids.Equals(t.Id, id)).ToList();
}
