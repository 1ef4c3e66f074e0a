using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;
using System.Windows.Threading;
using MilaVan.Core;
using MilaVan.Foundation;

namespace MilaVan.Expansion;

/// <summary>
/// The desktop as the expansion sees it: the window in front, the keyboard, the clipboard, and the
/// overlay that animates a replacement.
/// </summary>
internal sealed class DesktopOutput : IOutput
{
    private const ushort BackKey = 0x08, EnterKey = 0x0D, ShiftKey = 0x10, ControlKey = 0x11, LeftKey = 0x25, VKey = 0x56;
    private const uint KeyUp = 0x2, Unicode = 0x4;
    private const uint ProcessQueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    private readonly ClipboardKeeper _clipboard;
    private readonly Dispatcher _ui;

    public DesktopOutput(ClipboardKeeper clipboard, Dispatcher ui)
    {
        _clipboard = clipboard;
        _ui = ui;
    }

    /// <summary>How long the pasted text stays on the clipboard, so the target has read it before the previous contents go back.</summary>
    public static TimeSpan PasteTime => TimeSpan.FromMilliseconds(300);

    /// <summary>Backspace <paramref name="erase"/> times, then Ctrl+V.</summary>
    public static IReadOnlyList<Native.INPUT> PasteKeys(int erase)
    {
        var keys = new List<Native.INPUT>();
        for (int i = 0; i < erase; i++)
            Press(keys, BackKey);

        keys.Add(Key(ControlKey, 0, 0));
        Press(keys, VKey);
        keys.Add(Key(ControlKey, 0, KeyUp));
        return keys;
    }

    public nint Foreground() => Native.GetForegroundWindow();

    public Target Describe(nint window)
    {
        Native.GetWindowThreadProcessId(window, out var processId);
        return new Target(processId, ProgramFile(processId), Password(processId));
    }

    /// <summary>Ctrl, Alt and both Windows keys.</summary>
    public bool ModifiersDown() => new[] { 0x11, 0x12, 0x5B, 0x5C }.Any(key => (Native.GetAsyncKeyState(key) & 0x8000) != 0);

    /// <summary>Empty while another program holds the clipboard.</summary>
    public string ClipboardText() => _clipboard.Text() ?? "";

    public void Replace(int erase, MilaVan.Core.Expansion text, Action? sent = null)
    {
        // Saved before the expansion goes on it, and put back once the target has pasted.
        var saved = _clipboard.Save();
        if (_clipboard.Put(ClipboardPayload.For(text, Library.PictureImages.ForRtf)) is not { } sequence)
            return;

        Send(PasteKeys(erase));
        sent?.Invoke();
        Thread.Sleep(PasteTime);
        _clipboard.Restore(saved, sequence);
        Send(Left(AfterCursor(text)));
    }

    public void Type(int erase, MilaVan.Core.Expansion text, nint window, TypedLineBreak lineBreak, Func<bool> interrupted)
    {
        var (typed, held) = ReplaceMotion.TypewriterSplit(text.Text, lineBreak);
        var keys = new List<Native.INPUT>();
        for (int i = 0; i < erase; i++)
            Press(keys, BackKey);

        Send(keys);
        // At the pace the typewriter animation shows: each element goes in when it is due.
        var clock = Stopwatch.StartNew();
        var done = 0;
        while (done < typed.Length)
        {
            Thread.Sleep(10);
            if (interrupted() || Foreground() != window)
                return;

            keys.Clear();
            for (var due = ReplaceMotion.TypewriterTyped(typed.Length, clock.Elapsed.TotalSeconds); done < due; done++)
                TypeElement(keys, typed[done], lineBreak);

            Send(keys);
        }

        // What the typewriter does not type is pasted after it.
        if (held.Length > 0)
            Replace(0, new MilaVan.Core.Expansion(held, null));

        Send(Left(AfterCursor(text)));
    }

    public CaretSpot? Caret(nint window) => CaretFinder.System(window);

    public bool Prepare(EffectRequest request) => ReplaceOverlay.Prepare(request, _ui);

    public void Animate(EffectRequest request) => ReplaceOverlay.Start(request, _ui);

    public void PlaySound() => ExpandSound.Play();

    /// <summary>How many characters follow the cursor placeholder, each one press of the Left key.</summary>
    private static int AfterCursor(MilaVan.Core.Expansion text) =>
        text.Rich is not null ? text.RichCharactersAfterCursor
        : text.Cursor is { } cursor ? Placeholders.GraphemeClusters(text.Text[Math.Clamp(cursor, 0, text.Text.Length)..]) : 0;

    private static List<Native.INPUT> Left(int count)
    {
        var keys = new List<Native.INPUT>();
        for (int i = 0; i < count; i++)
            Press(keys, LeftKey);

        return keys;
    }

    /// <summary>A line break as the setting says, anything else as its characters.</summary>
    private static void TypeElement(List<Native.INPUT> keys, string element, TypedLineBreak lineBreak)
    {
        if (ReplaceMotion.IsLineBreak(element))
        {
            if (lineBreak == TypedLineBreak.ShiftEnter)
                keys.Add(Key(ShiftKey, 0, 0));
            Press(keys, EnterKey);
            if (lineBreak == TypedLineBreak.ShiftEnter)
                keys.Add(Key(ShiftKey, 0, KeyUp));
            return;
        }

        foreach (var character in element)
        {
            keys.Add(Key(0, character, Unicode));
            keys.Add(Key(0, character, Unicode | KeyUp));
        }
    }

    private static void Press(List<Native.INPUT> keys, ushort key)
    {
        keys.Add(Key(key, 0, 0));
        keys.Add(Key(key, 0, KeyUp));
    }

    /// <summary>One key event, marked as this program's own so the hook passes it by.</summary>
    private static Native.INPUT Key(ushort key, ushort scan, uint flags) => new()
    {
        type = 1,
        u = new Native.INPUTUNION { ki = new Native.KEYBDINPUT { wVk = key, wScan = scan, dwFlags = flags, dwExtraInfo = InputHooks.Own } },
    };

    private static void Send(IReadOnlyList<Native.INPUT> keys)
    {
        if (keys.Count > 0)
            Native.SendInput((uint)keys.Count, keys.ToArray(), Marshal.SizeOf<Native.INPUT>());
    }

    /// <summary>The program's file name, such as "msedge.exe", or null when it cannot be read.</summary>
    private static string? ProgramFile(uint processId)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == 0)
            return null;

        try
        {
            var name = new StringBuilder(1024);
            var size = name.Capacity;
            return QueryFullProcessImageName(process, 0, name, ref size) ? Path.GetFileName(name.ToString()) : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// <summary>Whether the focus, in that process, is a password field.</summary>
    private static bool Password(uint processId)
    {
        try
        {
            return AutomationElement.FocusedElement is { } focus
                && focus.Current.ProcessId == processId && focus.Current.IsPassword;
        }
        catch (Exception)
        {
            // The focus moved or its program went away while it was read.
            return false;
        }
    }
}
