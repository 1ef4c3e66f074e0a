/*
 * Tests that merging two snippet libraries keeps the newer edit of each snippet, matching ids
 * without regard to case. A deletion record beats only older edits, and records older than ninety
 * days are pruned. The merge takes the higher version and their extra data. Every timestamp is an
 * offset in days from one fixed Now, so each expected result can be worked out by comparing day
 * counts.
 */
using System.Text.Json;
using MilaVan.Core;

namespace MilaVan.Tests.Core;

public class LibraryMergeTests
{
    /// <summary>
    /// Fixed clock passed to every merge, so pruning and edit comparisons give the same result on
    /// every run.
    /// </summary>
    static readonly DateTimeOffset Now = new(2024, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Every snippet shares a creation time 100 days back, so only daysAgo separates two versions;
    /// a smaller daysAgo means a newer edit.
    /// </summary>
    static Snippet At(string id, string text, int daysAgo) =>
        new(id, "n", "", text, null, Now.AddDays(-100), Now.AddDays(-daysAgo));

    /// <summary>
    /// Snippets and optional tombstones placed in an otherwise empty library.
    /// </summary>
    static SnippetLibrary Of(Snippet[] snippets, params Tombstone[] deleted) =>
        SnippetLibrary.Empty with { Snippets = snippets, Deleted = deleted };

    [Fact]
    public void NewerVersionWinsAndBothSidesItemsArrive()
    {
        var ours = Of([At("A", "ours", 1), At("B", "ours", 5), At("C", "ours", 3)]);
        // Ids differ in case across sides. "b" edited 2 days ago beats our "B" at 5 and keeps
        // their spelling. Our "A" at 1 beats "a" at 4. "C" ties at 3 and ours stays. "D" exists
        // only on their side, so it is appended.
        var theirs = Of([At("D", "theirs", 1), At("b", "theirs", 2), At("a", "theirs", 4), At("C", "theirs", 3)]);

        var merged = LibraryMerge.Merge(ours, theirs, Now);

        // Our order first, then what only they hold; on equal times ours stays.
        Assert.Equal(["A:ours", "b:theirs", "C:ours", "D:theirs"], merged.Snippets.Select(s => s.Id + ":" + s.Text));
    }

    /// <summary>
    /// Rows: deleted 2 days ago and edited 1 day ago keeps the snippet; equal times let the
    /// deletion win; deleted 1 day ago and edited 2 drops it.
    /// </summary>
    [Theory]
    [InlineData(2, 1, true)]
    [InlineData(2, 2, false)]
    [InlineData(1, 2, false)]
    public void DeletionWinsOverOlderVersionsOnly(int deletedDaysAgo, int editedDaysAgo, bool kept)
    {
        // Lower-case tombstone id against an upper-case snippet id shows deletion matches ignore
        // case.
        var ours = Of([], new Tombstone("a", Now.AddDays(-deletedDaysAgo)));
        var theirs = Of([At("A", "t", editedDaysAgo)]);

        var merged = LibraryMerge.Merge(ours, theirs, Now);

        Assert.Equal(kept, merged.Snippets.Count == 1);
        // A record stays only while its item is gone.
        Assert.Equal(!kept, merged.Deleted.Count == 1);
    }

    [Fact]
    public void MergeKeepsNewestRecordAndDropsOldOnes()
    {
        // "Old" at 91 days is past ninety days and vanishes in the merge. For "A" and "a", the
        // record from 5 days ago is newer than the one from 10 and survives with its own spelling.
        var ours = Of([], new Tombstone("A", Now.AddDays(-10)), new Tombstone("Old", Now.AddDays(-91)));
        var theirs = Of([], new Tombstone("a", Now.AddDays(-5)));

        var merged = LibraryMerge.Merge(ours, theirs, Now);

        Assert.Equal([new Tombstone("a", Now.AddDays(-5))], merged.Deleted);
    }

    [Fact]
    public void MergeTakesHigherVersionAndTheirExtraFirst()
    {
        var extra = new Dictionary<string, JsonElement> { ["k"] = JsonDocument.Parse("1").RootElement };
        var ours = SnippetLibrary.Empty with { Version = 3, Extra = new Dictionary<string, JsonElement>() };

        var merged = LibraryMerge.Merge(ours, SnippetLibrary.Empty with { Extra = extra }, Now);

        Assert.Equal(3, merged.Version);
        // Their non-empty extra data is taken by reference, not copied.
        Assert.Same(extra, merged.Extra);
        // When their side brings no extra data, our dictionary instance is returned as is.
        Assert.Same(ours.Extra, LibraryMerge.Merge(ours, SnippetLibrary.Empty, Now).Extra);
    }

    [Fact]
    public void PruneDropsOnlyRecordsPastNinetyDays()
    {
        var fresh = Of([], new Tombstone("A", Now.AddDays(-89)));
        var stale = fresh with { Deleted = [.. fresh.Deleted, new Tombstone("B", Now.AddDays(-90))] };

        // At 89 days nothing is dropped and Prune hands back the very same library.
        Assert.Same(fresh, LibraryMerge.Prune(fresh, Now));
        // A record exactly 90 days old is already dropped, so the cut is inclusive.
        Assert.Equal(fresh.Deleted, LibraryMerge.Prune(stale, Now).Deleted);
    }

    [Fact]
    public void SameContentIgnoresOrderAndIdCase()
    {
        var a = Of([At("A", "x", 1) with { Group = "g" }, At("B", "y", 1)], new Tombstone("D", Now)) with { Groups = [new SnippetGroup("g", "G", Now)] };
        var b = Of([At("b", "y", 1), At("a", "x", 1) with { Group = "G" }], new Tombstone("d", Now)) with { Groups = [new SnippetGroup("G", "G", Now)] };

        // Group ids are also compared ignoring case, since "g" and "G" match.
        Assert.True(LibraryComparison.SameContent(a, b));
        // A changed text, a tombstone one second later or missing groups each make the contents
        // differ.
        Assert.False(LibraryComparison.SameContent(a, b with { Snippets = [At("b", "y", 1), At("a", "z", 1) with { Group = "G" }] }));
        Assert.False(LibraryComparison.SameContent(a, b with { Deleted = [new Tombstone("d", Now.AddSeconds(1))] }));
        Assert.False(LibraryComparison.SameContent(a, b with { Groups = [] }));
    }
}
