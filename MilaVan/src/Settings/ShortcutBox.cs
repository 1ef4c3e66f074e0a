using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using MilaVan.Foundation;
using MilaVan.Resources;
using MilaVan.Shell;

namespace MilaVan.Settings;

/// <summary>
/// Records a global shortcut as a <see cref="HotKey"/> into Preferences: the search shortcut, or,
/// when <c>optional</c>, the clipboard-history one, which may also be left empty (Backspace or
/// Delete). While it has the focus the app's own shortcuts are let go, so pressing one of them
/// records it instead of opening its window; Escape leaves the shortcut as it was.
/// </summary>
internal sealed class ShortcutBox : TextBox
{
    private readonly bool _optional;
    private readonly string _property;

    public ShortcutBox(bool optional = false)
    {
        _optional = optional;
        _property = optional ? nameof(Preferences.ClipboardHistoryShortcut) : nameof(Preferences.SearchShortcut);
        IsReadOnly = true;
        AutomationProperties.SetName(this, Strings.Settings_RecordShortcut);
        GotKeyboardFocus += (_, _) =>
        {
            HotKeyManager.Shared.Suspend();
            Text = Strings.Settings_TypeShortcut;
        };
        LostKeyboardFocus += (_, _) =>
        {
            HotKeyManager.Shared.Resume();
            Show();
        };
        // The shortcut can change elsewhere (sync) and be refused by Windows, so both are followed
        // while the box is on screen.
        PropertyChangedEventHandler changed = (_, e) => { if (e.PropertyName == _property) Show(); };
        Loaded += (_, _) =>
        {
            Preferences.Shared.PropertyChanged += changed;
            HotKeyManager.Shared.ConflictChanged += Show;
            Show();
        };
        Unloaded += (_, _) =>
        {
            Preferences.Shared.PropertyChanged -= changed;
            HotKeyManager.Shared.ConflictChanged -= Show;
        };
        Show();
    }

    private HotKey? Shortcut
    {
        get => _optional ? Preferences.Shared.ClipboardHistoryShortcut : Preferences.Shared.SearchShortcut;
        set
        {
            if (_optional) Preferences.Shared.ClipboardHistoryShortcut = value;
            else Preferences.Shared.SearchShortcut = value;
        }
    }

    private void Show()
    {
        if (IsKeyboardFocused) return;
        Text = Shortcut?.ToString() ?? "";
        bool conflict = _optional ? HotKeyManager.Shared.ClipboardHistoryHasConflict : HotKeyManager.Shared.HasConflict;
        ToolTip = conflict ? Strings.Settings_ShortcutConflictTip : Strings.Settings_ShortcutTip;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        var key = e.Key switch { Key.System => e.SystemKey, Key.ImeProcessed => e.ImeProcessedKey, _ => e.Key };
        var modifiers = Keyboard.Modifiers;
        // Tab still moves on, and a modifier alone is only the start of a shortcut.
        if (key == Key.Tab && modifiers == ModifierKeys.None
            || key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            base.OnPreviewKeyDown(e);
            return;
        }
        e.Handled = true;
        if (modifiers == ModifierKeys.None && key == Key.Escape)
            Keyboard.ClearFocus();
        else if (modifiers == ModifierKeys.None && key is Key.Back or Key.Delete && _optional)
        {
            Shortcut = null;
            Keyboard.ClearFocus();
        }
        // A chord Windows would not register (no Ctrl, Alt or Win, and not a function key) is
        // ignored, and the box keeps listening.
        else if (new HotKey(modifiers, key) is { IsValid: true } shortcut)
        {
            Shortcut = shortcut;
            Keyboard.ClearFocus();
        }
    }
}
