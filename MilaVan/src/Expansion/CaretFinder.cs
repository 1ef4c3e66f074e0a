using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using MilaVan.Core;

using static MilaVan.Foundation.Native;

namespace MilaVan.Expansion;

/// <summary>
/// Where the caret is in another program, and what the program says about the text around it.
/// </summary>
/// <remarks>
/// The caret comes from the system; the font, the lines and the field from UI Automation, whose
/// calls block and can be slow. They go one at a time, in a queue, on pool threads (which automation
/// wants); a caller waits for its own at most the time it gives, counted from when it joined the
/// queue, and gets nothing when that runs out.
/// </remarks>
internal static class CaretFinder
{
    /// <summary>How long a caret waits for what automation adds to it.</summary>
    private static readonly TimeSpan AroundCaret = TimeSpan.FromMilliseconds(100);

    private static readonly object s_gate = new();
    private static Task s_queue = Task.CompletedTask;

    /// <summary>Connects to automation, once it is free, waiting at most <paramref name="timeout"/>.</summary>
    public static void Automation(TimeSpan timeout) => Ask(() => AutomationElement.FocusedElement, timeout);

    /// <summary>
    /// The caret of the window's thread, in screen pixels, with the font at it, the start of its
    /// line and the right edge of its field where automation tells them; null when there is no caret.
    /// </summary>
    public static CaretSpot? System(nint window)
    {
        var thread = GetWindowThreadProcessId(window, out var processId);
        GUITHREADINFO info = new() { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
        if (thread == 0 || !GetGUIThreadInfo(thread, ref info) || info.hwndCaret == 0)
            return null;

        POINT at = new() { X = info.rcCaret.Left, Y = info.rcCaret.Top };
        if (!ClientToScreen(info.hwndCaret, ref at))
            return null;

        CaretBox caret = new(at.X, at.Y, info.rcCaret.Bottom - info.rcCaret.Top);
        return Ask(() => Around(processId), AroundCaret) is { } around
            ? around with { Caret = caret }
            : new CaretSpot(caret, null, null, null);
    }

    /// <summary>
    /// The screen boxes of the lines of <paramref name="text"/>, just put in around the caret of the
    /// focused field, one a line; null until the field shows that text.
    /// </summary>
    public static IReadOnlyList<Rect>? InsertedLines(MilaVan.Core.Expansion text, TimeSpan timeout) => Ask(() =>
    {
        if (Selection(AutomationElement.FocusedElement) is not { } caret)
            return null;

        // The range reaches from the caret over as many characters as the text has on each side,
        // line breaks counted as two, which is the most a field can make of them.
        var split = Math.Clamp(text.Cursor ?? text.Text.Length, 0, text.Text.Length);
        var around = caret.Clone();
        around.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -text.Text[..split].ReplaceLineEndings("\r\n").Length);
        around.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, text.Text[split..].ReplaceLineEndings("\r\n").Length);
        // Fields break lines in one of three ways.
        foreach (var written in new[] { "\r\n", "\r", "\n" }.Select(text.Text.ReplaceLineEndings).Distinct())
        {
            if (around.FindText(written, false, false) is { } found)
                return found.GetBoundingRectangles();
        }

        return null;
    }, timeout);

    /// <summary>What automation says around the focused caret, if the focus is in that process; its caret is left empty.</summary>
    private static CaretSpot? Around(uint processId)
    {
        var focus = AutomationElement.FocusedElement;
        if (focus.Current.ProcessId != processId)
            return null;

        CaretFont? font = null;
        double? lineStart = null;
        if (Selection(focus) is { } at)
        {
            // A mixed or unsupported attribute comes back as a marker object, not as its type.
            if (at.GetAttributeValue(TextPattern.FontNameAttribute) is string name
                && at.GetAttributeValue(TextPattern.FontWeightAttribute) is int weight
                && at.GetAttributeValue(TextPattern.FontSizeAttribute) is double points)
                font = new CaretFont(name, weight, points);

            var line = at.Clone();
            line.ExpandToEnclosingUnit(TextUnit.Line);
            if (line.GetBoundingRectangles() is [var first, ..])
                lineStart = first.Left;
        }

        var field = focus.Current.BoundingRectangle;
        return new CaretSpot(default, font, lineStart, field.IsEmpty ? null : field.Right);
    }

    /// <summary>The element's first selected range, which is its caret when nothing is selected.</summary>
    private static TextPatternRange? Selection(AutomationElement element) =>
        element.TryGetCurrentPattern(TextPattern.Pattern, out var pattern) && ((TextPattern)pattern).GetSelection() is [var first, ..]
            ? first : null;

    /// <summary>Runs a lookup behind those before it and waits for it at most <paramref name="timeout"/>; a lookup that fails or is late gives null.</summary>
    private static T? Ask<T>(Func<T?> lookup, TimeSpan timeout) where T : class
    {
        Task<T?> asked;
        lock (s_gate)
        {
            asked = s_queue.ContinueWith(_ =>
            {
                try
                {
                    return lookup();
                }
                catch (Exception)
                {
                    // The element went away, or its program does not answer.
                    return null;
                }
            }, TaskScheduler.Default);
            s_queue = asked;
        }

        return asked.Wait(timeout) ? asked.Result : null;
    }
}
