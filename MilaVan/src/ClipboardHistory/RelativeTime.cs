using System.Globalization;
using System.Runtime.InteropServices;

namespace MilaVan.ClipboardHistory;

/// <summary>
/// The age of an entry in words, "3 hours ago", in the language asked for, through the relative
/// date formatter of the icu.dll that current Windows carries. A formatter is made once per
/// language and kept per thread; without the library this gives nothing at all.
/// </summary>
internal static class RelativeTime
{
    /// <summary>The units a difference is counted in, as the formatter numbers them.</summary>
    internal const int Year = 0;
    /// <summary>
    /// These match ICU's numbering of relative units; 1 is never picked here.
    /// </summary>
    internal const int Month = 2, Week = 3, Day = 4, Hour = 5, Minute = 6, Second = 7;

    /// <summary>The long width, and the capitalisation used in the middle of a sentence.</summary>
    private const int LongStyle = 0, MiddleOfSentence = 257;

    /// <summary>
    /// The formatters made so far on this thread, keyed by the language's name; one that could not
    /// be made is kept as zero so it is not tried again.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<string, nint> s_formatters;

    /// <summary>
    /// Set when icu.dll or its functions were not found, so the library is not asked again.
    /// </summary>
    private static bool s_unavailable;

    /// <summary>
    /// ICU takes the locale name as a narrow string.
    /// </summary>
    [DllImport("icu.dll", CharSet = CharSet.Ansi, BestFitMapping = false)]
    private static extern nint ureldatefmt_open(string locale, nint numberFormat, int width, int capitalization, ref int status);

    /// <summary>
    /// The result is written as UTF-16 characters.
    /// </summary>
    [DllImport("icu.dll", CharSet = CharSet.Unicode)]
    private static extern int ureldatefmt_format(nint formatter, double offset, int unit, [Out] char[] result, int capacity, ref int status);

    /// <summary>
    /// The age in the <paramref name="language"/> it was asked in, with the number and the unit, or
    /// nothing when no formatter can be made for that language or there is no library to do it in.
    /// </summary>
    public static string Ago(DateTimeOffset then, DateTimeOffset now, CultureInfo language)
    {
        // Once the library is known to be missing, every later call gives nothing without trying
        // again.
        if (s_unavailable) return null;
        var (count, unit) = Pick(now - then);
        try
        {
            // A zero handle is a cached failure for this language.
            if (Formatter(language) is not { } formatter || formatter == IntPtr.Zero) return null;
            var text = new char[128];
            var status = 0;
            var length = ureldatefmt_format(formatter, count, unit, text, text.Length, ref status);
            // In ICU a status above zero is an error and one below is only a warning. The length
            // is capped so the string never reads past the buffer.
            return status > 0 || length <= 0 ? null : new string(text, 0, Math.Min(length, text.Length));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            s_unavailable = true;
            return null;
        }
    }

    /// <summary>
    /// The count and unit for a difference: the whole number of the largest unit it reaches,
    /// negative for the past, a month being 30 days and a year 365. Under a second is zero seconds.
    /// </summary>
    internal static (double count, int unit) Pick(TimeSpan elapsed)
    {
        // A time in the future is clamped to zero, so it reads as now rather than as "in 5
        // minutes".
        var seconds = Math.Max(0, elapsed.TotalSeconds);
        if (seconds < 1) return (0, Second);
        if (seconds < 60) return (-Math.Floor(seconds), Second);
        if (seconds < 3600) return (-Math.Floor(seconds / 60), Minute);
        // For example, 5000 seconds gives (-1, Hour).
        if (seconds < 86400) return (-Math.Floor(seconds / 3600), Hour);
        var days = Math.Floor(seconds / 86400);
        if (days < 7) return (-days, Day);
        // For example, 29 days gives (-4, Week), 45 days gives (-1, Month) and 400 days gives (-1,
        // Year).
        if (days < 30) return (-Math.Floor(days / 7), Week);
        if (days < 365) return (-Math.Floor(days / 30), Month);
        return (-Math.Floor(days / 365), Year);
    }

    /// <summary>
    /// The formatter for a language, made once and then handed the same one; zero when none
    /// could be made for it.
    /// </summary>
    private static nint? Formatter(CultureInfo language)
    {
        s_formatters ??= [];
        // The invariant culture has an empty name, so "en" is used for it. ICU writes names with
        // underscores, so "pt-BR" becomes "pt_BR".
        var name = language.Name.Length == 0 ? "en" : language.Name.Replace('-', '_');
        if (s_formatters.TryGetValue(name, out var made)) return made;
        var status = 0;
        // Each thread makes its own formatter, because the cache is per thread.
        var handle = ureldatefmt_open(name, IntPtr.Zero, LongStyle, MiddleOfSentence, ref status);
        if (status > 0) handle = IntPtr.Zero;
        // A failure is stored as well, so a language that cannot be formatted is asked for only
        // once per thread.
        s_formatters[name] = handle;
        return handle;
    }
}
