using System.Globalization;
using System.Text;

namespace MilaVan.Core;

/// <summary>
/// The placeholders a snippet's text may hold: <c>{date}</c> and <c>{time}</c> in the regional short
/// forms, <c>{date:FORMAT}</c> and <c>{time:FORMAT}</c> with a .NET custom format, <c>{clipboard}</c>
/// and <c>{cursor}</c>. Anything else in braces stays as typed.
/// </summary>
public static class Placeholders
{
    /// <summary>The placeholders the editor offers, in menu order: the date block, the time block, then the rest.</summary>
    public static IEnumerable<string> Offered { get; } =
        ["{date}", "{date:d MMMM yyyy}", "{time}", "{time:HH:mm}", "{clipboard}", "{cursor}"];

    /// <summary>The text with its placeholders resolved; the cursor goes where the first <c>{cursor}</c> stood.</summary>
    public static Expansion Expand(string text, DateTime now, CultureInfo regional, CultureInfo language, Func<string> clipboard)
    {
        StringBuilder expanded = new();
        int? cursor = null;
        int copied = 0;
        foreach ((int from, int to, string? replacement) in Find(text, now, regional, language, Lazy(clipboard)))
        {
            expanded.Append(text, copied, from - copied);
            if (replacement is null) cursor ??= expanded.Length;
            else expanded.Append(replacement);
            copied = to;
        }
        expanded.Append(text, copied, text.Length - copied);
        return new Expansion(expanded.ToString(), cursor);
    }

    /// <summary>
    /// The placeholders in the text as ascending, non-overlapping [From, To) ranges with what each
    /// stands for; a null replacement marks a cursor.
    /// </summary>
    public static IEnumerable<(int From, int To, string? Replacement)> Find(string text, DateTime now,
        CultureInfo regional, CultureInfo language, Func<string> clipboard)
    {
        CultureInfo? named = null;
        for (int from = text.IndexOf('{'); from >= 0; from = text.IndexOf('{', from + 1))
        {
            int end = text.IndexOf('}', from + 1);
            if (end < 0) yield break;
            string token = text[(from + 1)..end];
            string? replacement;
            switch (token)
            {
                case "date": replacement = now.ToString("d", regional); break;
                case "time": replacement = now.ToString("t", regional); break;
                case "clipboard": replacement = clipboard(); break;
                case "cursor": replacement = null; break;
                default:
                    if (!token.StartsWith("date:", StringComparison.Ordinal) && !token.StartsWith("time:", StringComparison.Ordinal))
                        continue;
                    try
                    {
                        replacement = now.ToString(token[5..], named ??= Named(regional, language));
                    }
                    catch (FormatException)
                    {
                        // A format .NET cannot read is no placeholder, so it stays as typed.
                        continue;
                    }
                    break;
            }
            yield return (from, end + 1, replacement);
            from = end;
        }
    }

    /// <summary>The clipboard read at most once, however often it is asked for.</summary>
    public static Func<string> Lazy(Func<string> clipboard)
    {
        string? text = null;
        return () => text ??= clipboard();
    }

    /// <summary>The text elements (user-perceived characters) of the text.</summary>
    public static int GraphemeClusters(string text) => new StringInfo(text).LengthInTextElements;

    /// <summary>
    /// The regional formats with the month and day names of the language, so a custom format such as
    /// <c>d MMMM yyyy</c> names the month in the language the snippets are written in.
    /// </summary>
    static CultureInfo Named(CultureInfo regional, CultureInfo language)
    {
        CultureInfo culture = (CultureInfo)regional.Clone();
        DateTimeFormatInfo names = language.DateTimeFormat, format = culture.DateTimeFormat;
        format.MonthNames = names.MonthNames;
        format.AbbreviatedMonthNames = names.AbbreviatedMonthNames;
        format.MonthGenitiveNames = names.MonthGenitiveNames;
        format.AbbreviatedMonthGenitiveNames = names.AbbreviatedMonthGenitiveNames;
        format.DayNames = names.DayNames;
        format.AbbreviatedDayNames = names.AbbreviatedDayNames;
        return culture;
    }
}
