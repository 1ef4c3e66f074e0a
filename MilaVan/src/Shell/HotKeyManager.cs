using System.Windows.Input;
using System.Windows.Interop;
using MilaVan.Foundation;

namespace MilaVan.Shell;

/// <summary>
/// Registers the global shortcuts that open the snippet search and the clipboard
/// history. Registration can fail when another application holds the same shortcut,
/// in which case <see cref="HasConflict"/> is true and <see cref="Pressed"/> never fires;
/// the tray menu still opens the search, so nothing is lost.
/// </summary>
public sealed class HotKeyManager : IDisposable
{
    /// <summary>Opens the snippet search.</summary>
    private const int SearchId = 1;
    /// <summary>Opens the clipboard history, when the user has turned it on.</summary>
    private const int ClipboardHistoryId = 2;

    /// <summary>
    /// WM_HOTKEY; wParam carries the id given to RegisterHotKey.
    /// </summary>
    private const int WmHotKey = 0x0312;

    private static HotKeyManager? s_shared;
    /// <summary>Shared, because the shortcut is one resource no matter how many places ask.</summary>
    public static HotKeyManager Shared => s_shared ??= new HotKeyManager();

    private readonly HwndSource _window;
    private HotKey? _shortcut;
    private HotKey? _clipboardHistoryShortcut;
    private bool _registered;
    private bool _clipboardHistoryRegistered;

    /// <summary>True when a shortcut is set but could not be taken by its chord.</summary>
    public bool HasConflict { get; private set; }

    public event Action? Pressed;
    public event Action? ClipboardHistoryPressed;

    /// <summary>True when a clipboard-history shortcut is set but could not be taken.</summary>
    public bool ClipboardHistoryHasConflict { get; private set; }

    /// <summary>Fires when <see cref="HasConflict"/> or <see cref="ClipboardHistoryHasConflict"/> changes.</summary>
    public event Action? ConflictChanged;

    private HotKeyManager()
    {
        var parameters = new HwndSourceParameters("MilaVan hot keys")
        {
            // HWND_MESSAGE: a message-only window.
            ParentWindow = new IntPtr(-3),
            WindowStyle = 0
        };
        _window = new HwndSource(parameters);
        _window.AddHook(WndProc);
    }

    public void Register(HotKey? shortcut)
    {
        // The request is stored even while suspended, so Resume re-registers the latest choice.
        _shortcut = shortcut;
        // Suspended: hold the request until the last resumption.
        if (_suspendCount > 0) return;
        // The old chord is released before the new one is taken, so changing shortcuts never holds
        // two.
        if (_registered)
            Native.UnregisterHotKey(_window.Handle, SearchId);
        _registered = false;

        var conflict = false;
        if (shortcut is { } key)
        {
            _registered = Take(SearchId, key);
            conflict = !_registered;
        }

        // ConflictChanged fires only on a real change, not on every registration.
        if (conflict != HasConflict)
        {
            HasConflict = conflict;
            ConflictChanged?.Invoke();
        }
    }

    /// <summary>Registers the chosen clipboard-history chord, or releases it when <paramref
    /// name="shortcut"/> is null, as after the user turns the feature off. A null request is
    /// not a conflict, so switching the feature off never leaves a warning behind.</summary>
    public void RegisterClipboardHistory(HotKey? shortcut)
    {
        _clipboardHistoryShortcut = shortcut;
        if (_suspendCount > 0) return;
        if (_clipboardHistoryRegistered)
            Native.UnregisterHotKey(_window.Handle, ClipboardHistoryId);
        // A null shortcut registers nothing and, below, is not counted as a conflict.
        _clipboardHistoryRegistered = shortcut is { } key && Take(ClipboardHistoryId, key);
        bool conflict = shortcut is not null && !_clipboardHistoryRegistered;
        if (conflict != ClipboardHistoryHasConflict)
        {
            ClipboardHistoryHasConflict = conflict;
            ConflictChanged?.Invoke();
        }
    }

    private bool Take(int id, HotKey key)
    {
        // MOD_NOREPEAT keeps a held key from flooding the message queue.
        uint modifiers = 0x4000;
        if (key.Modifiers.HasFlag(ModifierKeys.Alt)) modifiers |= 0x0001;
        if (key.Modifiers.HasFlag(ModifierKeys.Control)) modifiers |= 0x0002;
        if (key.Modifiers.HasFlag(ModifierKeys.Shift)) modifiers |= 0x0004;
        if (key.Modifiers.HasFlag(ModifierKeys.Windows)) modifiers |= 0x0008;

        return Native.RegisterHotKey(_window.Handle, id, modifiers,
            (uint)KeyInterop.VirtualKeyFromKey(key.Key));
    }

    /// <summary>Releases both chords until <see cref="Resume"/>, so a recorder that wants
    /// one of them - this application's or another's - is not starved by itself. Depth
    /// counted, so separate users of the seam compose.</summary>
    public void Suspend()
    {
        // Only the first of nested suspensions releases the chords.
        if (++_suspendCount == 1) Unregister();
    }

    /// <summary>Takes the held requests back up again; the last resumption registers.</summary>
    public void Resume()
    {
        // An unmatched Resume is ignored, so the count never drops below zero.
        if (_suspendCount == 0) return;
        if (--_suspendCount > 0) return;
        Register(_shortcut);
        RegisterClipboardHistory(_clipboardHistoryShortcut);
    }

    private int _suspendCount;

    private void Unregister()
    {
        if (_registered) Native.UnregisterHotKey(_window.Handle, SearchId);
        _registered = false;
        if (_clipboardHistoryRegistered) Native.UnregisterHotKey(_window.Handle, ClipboardHistoryId);
        _clipboardHistoryRegistered = false;
    }

    private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == WmHotKey && wParam.ToInt32() == SearchId)
        {
            Pressed?.Invoke();
            handled = true;
        }
        else if (message == WmHotKey && wParam.ToInt32() == ClipboardHistoryId)
        {
            ClipboardHistoryPressed?.Invoke();
            handled = true;
        }
        // Zero is returned either way; handled tells HwndSource whether the message was consumed.
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        Unregister();
        _window.Dispose();
    }
}
