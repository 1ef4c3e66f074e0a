using System.Globalization;

namespace MilaVan.Core;

/// <summary>
/// How far back clipboard history goes: either a count of items or an
/// age in days. Exactly one side is the chosen value and the other is 0.
/// </summary>
/// <param name="Items">Item count; 0 when limited by age.</param>
/// <param name="Days">Age in days; 0 when limited by count.</param>
public readonly record struct ClipLimit(int Items, int Days)
{
    /// <summary>Count choices.</summary>
    public static IReadOnlyList<int> ItemChoices { get; } = [10, 25, DefaultItems, 100, 200];
    public static IReadOnlyList<int> DayChoices { get; } = [1, 7, 30];
    public static ClipLimit Default => new(DefaultItems, 0);

    /// <summary>Derived, never stored — Days&gt;0 says it.</summary>
    public bool ByDays => Days > 0;

    /// <summary>The mode's wire spelling.</summary>
    public string Mode => ByDays ? DaysMode : ItemsMode;

    public const int DefaultItems = 50;
    public const int DefaultDays = 7;

    public const string ItemsMode = "items";
    public const string DaysMode = "days";

    /// <summary>The item cap applied while limited by age.</summary>
    public const int MostByDays = 1000;

    /// <summary>Every count choice followed by every day choice.</summary>
    public static IReadOnlyList<ClipLimit> Choices { get; } =
    [
        .. ItemChoices.Select(items => new ClipLimit(items, 0)),
        .. DayChoices.Select(days => new ClipLimit(0, days)),
    ];

    /// <summary>Reads a limit from loose fields (mode + items + days). Any value
    /// that is not an exact <see cref="ItemChoices"/>/<see cref="DayChoices"/>
    /// entry becomes the mode's default.</summary>
    public static ClipLimit From(string? mode, int items, int days) =>
        mode == DaysMode
            ? new(0, DayChoices.Contains(days) ? days : DefaultDays)
            : new(ItemChoices.Contains(items) ? items : DefaultItems, 0);
}

/// <summary>
/// Pure history policy: ordering, trimming, search, promotion. Everything here is
/// a function of its inputs so behaviour is decidable without a store or a clock.
/// </summary>
/// <remarks>
/// Ids are compared ordinally on the tiebreak, and search uses the invariant
/// <see cref="CompareInfo"/> ignoring case, diacritics, kana type and width, so
/// behaviour does not change with the host's regional settings.
/// </remarks>
public static class ClipHistoryRules
{
    /// <summary>
    /// Search matching is fixed to the invariant culture, so results are the same on every host.
    /// </summary>
    private static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;
    private const CompareOptions Loose =
        CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;

    /// <summary>The deterministic ordering for a set of items. Pinned first; within a
    /// group, newest copy first; ties broken by id.</summary>
    public static List<ClipItem> Ordered(IEnumerable<ClipItem> items) => items
        .OrderByDescending(i => i.Pinned)
        .ThenByDescending(i => i.Copied)
        .ThenBy(i => i.Id, StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Split into (keep, expired). Walking newest first, an unpinned item is kept
    /// while fewer than the cap have been kept and it was copied at or after the
    /// cutoff. Count limits cap at <see cref="ClipLimit.Items"/> (at least 1) with no
    /// cutoff; day limits cap at <see cref="ClipLimit.MostByDays"/> with a cutoff of
    /// <c>now - Days</c>. Pinned items always survive.
    /// </summary>
    public static (List<ClipItem> Kept, List<ClipItem> Expired) Trim(
        IEnumerable<ClipItem> items, ClipLimit limit, DateTimeOffset now)
    {
        List<ClipItem> kept = [];
        List<ClipItem> expired = [];
        int unpinnedKept = 0;
        // A zero or negative item count still keeps one unpinned item; day limits ignore Items and
        // use the fixed cap instead.
        int cap = limit.ByDays ? ClipLimit.MostByDays : Math.Max(1, limit.Items);
        // No age cutoff unless limited by days.
        DateTimeOffset cutoff = limit.ByDays ? now - TimeSpan.FromDays(limit.Days) : DateTimeOffset.MinValue;
        // Newest first so the cap keeps the most recent copies; the ordinal id tiebreak makes
        // equal timestamps split the same way every run.
        foreach (ClipItem item in items.OrderByDescending(i => i.Copied)
                                       .ThenBy(i => i.Id, StringComparer.Ordinal))
        {
            if (item.Pinned)
            {
                kept.Add(item); // pinned ignores every limit
                continue;
            }
            // Pinned items never count toward the cap, so ten pinned plus a cap of 10 still keeps
            // ten unpinned items.
            if (unpinnedKept < cap && item.Copied >= cutoff)
            {
                kept.Add(item);
                unpinnedKept++;
            }
            else
            {
                expired.Add(item);
            }
        }
        // Expired keeps walk order, newest first, while kept is re-sorted with pinned items in
        // front.
        return (Ordered(kept), expired);
    }

    /// <summary>Case‑, diacritic‑, and kana/width‑insensitive substring matching for live popup/library filtering.
    /// Every whitespace-separated word must appear; an empty query
    /// keeps everything.</summary>
    public static List<ClipItem> Search(string query, IEnumerable<ClipItem> items)
    {
        // A null separator array splits on any whitespace; a query of only spaces gives no words
        // and returns every item.
        string[] words = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0
            ? [.. items]
            : [.. items.Where(item =>
            {
                foreach (string word in words)
                {
                    // Each word may match anywhere in the text and in any order, so "cafe bar"
                    // finds "Bar Café".
                    if (Compare.IndexOf(item.Text, word, Loose) < 0)
                    {
                        return false;
                    }
                }
                return true;
            })];
    }

    /// <summary>The text a clip would snippet as. Files give their paths, one per line;
    /// other kinds have no text form.</summary>
    public static string? SnippetText(ClipItem item) => item.Kind switch
    {
        ClipKind.Text or ClipKind.RichText => item.Text.ReplaceLineEndings("\n"),
        ClipKind.Files => string.Join("\n", item.Files ?? []),
        _ => null,
    };

    /// <summary>
    /// Promote a history item into a snippet. Null for kinds that have no text form.
    /// The popup supplies the name, group, and clock.
    /// </summary>
    public static Snippet? MakeSnippet(ClipItem item, string name, string group, DateTimeOffset now)
    {
        string? text = SnippetText(item);
        // The snippet's Text is overwritten after NewSnippet builds it, so whatever text
        // NewSnippet sets is replaced.
        return text is null ? null : LibraryEdits.NewSnippet(name, group, now) with { Text = text };
    }

    /// <summary>First lines of an item, for display in lists. Blank lines
    /// dropped, lines trimmed and joined by spaces into one row.
    /// Capped at 200 characters.</summary>
    public static string Preview(string text)
    {
        // Normalising line endings first means "\r\n" does not leave stray '\r' characters that
        // survive the split as separate lines.
        string joined = string.Join(" ",
            text.ReplaceLineEndings("\n").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0));
        // Over 200 characters keeps the first 200 and adds one ellipsis, so a preview is at most
        // 201 characters long.
        return joined.Length > 200 ? joined[..200] + "…" : joined;
    }
}
