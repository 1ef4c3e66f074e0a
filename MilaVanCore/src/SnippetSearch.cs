using System.Globalization;

namespace MilaVan.Core;

/**
 * Turns the little search box into the snippet list it shows. Pure logic, so it is testable without the app.
 *
 * Each word has to appear somewhere, in any order. The abbreviation as a whole wins, then a prefix of the name, a word
 * inside the abbreviation, a word inside the name, and last the text.
 */
public static class SnippetSearch
{
    /** Case, accents, kana type and width do not matter */
    private const CompareOptions Loose = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
    private static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;

    /** The snippets that match every word, best first - every snippet, in name order, when there is nothing to search for */
    public static IReadOnlyList<Snippet> Find(string query, IEnumerable<Snippet> snippets)
    {
        var words = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Example: "  " splits into no words, so the whole list comes back by name.
        if (words.Length == 0) return snippets.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        var whole = query.Trim();
        return snippets
            .Select(snippet => (Snippet: snippet, Score: Score(snippet, whole, words)))
            .Where(match => match.Score > 0)
            .OrderByDescending(match => match.Score)
            .ThenBy(match => match.Snippet.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(match => match.Snippet)
            .ToList();
    }

    private static int Score(Snippet snippet, string whole, string[] words)
    {
        var score = 0;

        /** The shortcut is what somebody types on purpose, so a snippet with a shortcut like the search wins */
        if (snippet.Abbreviation.Length > 0)
        {
            // Example: abbreviation "sig" and search "sig" scores 1000; "signature" with search
            // "sig" scores 500.
            if (Compare.Compare(snippet.Abbreviation, whole, Loose) == 0) score += 1000;
            else if (Compare.IsPrefix(snippet.Abbreviation, whole, Loose)) score += 500;
        }

        foreach (var word in words)
        {
            var best = 0;

            // Each word gets its best single place, not a sum: name prefix 60, abbreviation 50,
            // inside the name 40, text 10 only when nothing else matched.
            if (Compare.IsPrefix(snippet.Name, word, Loose)) best = 60;
            else if (Contains(snippet.Name, word)) best = 40;
            if (Contains(snippet.Abbreviation, word)) best = Math.Max(best, 50);
            if (best == 0 && Contains(snippet.Text, word)) best = 10;

            // One missing word scores zero, and Find drops zero scores, so every word has to
            // match.
            if (best == 0) return 0;                                // That word is nowhere - the snippet is out
            score += best;
        }
        return score;
    }

    private static bool Contains(string text, string word) => Compare.IndexOf(text, word, Loose) >= 0;
}
