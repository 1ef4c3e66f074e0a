using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows.Input;
using MilaVan.Resources;

namespace MilaVan.Foundation;

/// <summary>
/// A capture hotkey: a key combination.
/// </summary>
/// <param name="Modifiers">Modifier keys (<see cref="ModifierKeys"/>: Win = 8, also).</param>
/// <param name="Key">Main key (<see cref="Key"/>).</param>
public readonly record struct HotKey(ModifierKeys Modifiers, Key Key)
{
    /// <summary>
    /// Is the combination usable: a function key or at least one of Ctrl, Alt or Win.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Key is >= Key.F1 and <= Key.F24 ||
        (Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0;

    /// <summary>
    /// Builds the readable, localized name of the combination, the form shown to the user.
    /// </summary>
    public override string ToString()
    {
        // Modifier order is fixed as Ctrl, Alt, Shift, Win, so equal combinations always give the
        // same text, e.g. Control|Shift with key S gives "Ctrl+Shift+S" when resources hold those
        // names.
        var parts = new List<string>();
        if (Modifiers.HasFlag(ModifierKeys.Control)) parts.Add(Strings.Key_Ctrl);
        if (Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add(Strings.Key_Alt);
        if (Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add(Strings.Key_Shift);
        if (Modifiers.HasFlag(ModifierKeys.Windows)) parts.Add(Strings.Key_Win);
        // The main key is always appended last, after the modifiers; a struct with no modifiers
        // yields just the key name.
        parts.Add(KeyName(Key));
        // Parts are joined with "+", so a key whose name is "+" would read ambiguously; OemPlus is
        // named "=" instead.
        return string.Join("+", parts);
    }

    /// <summary>
    /// Key name: numerals as 0-9, named keys from the resources, others as is.
    /// </summary>
    public static string KeyName(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => string.Format(
            Strings.Key_NumPad, (int)key - (int)Key.NumPad0),
        Key.Space => Strings.Key_Space,
        Key.Enter => Strings.Key_Enter,
        Key.Tab => Strings.Key_Tab,
        Key.Escape => Strings.Key_Esc,
        Key.Back => Strings.Key_Backspace,
        Key.Insert => Strings.Key_Insert,
        Key.Delete => Strings.Key_Delete,
        Key.Home => Strings.Key_Home,
        Key.End => Strings.Key_End,
        Key.PageUp => Strings.Key_PageUp,
        Key.PageDown => Strings.Key_PageDown,
        Key.Left => Strings.Key_Left,
        Key.Right => Strings.Key_Right,
        Key.Up => Strings.Key_Up,
        Key.Down => Strings.Key_Down,
        Key.Pause => Strings.Key_Pause,
        Key.OemMinus => "-",
        Key.OemPlus => "=",
        Key.OemComma => ",",
        Key.OemPeriod => ".",
        _ => key.ToString(),
    };
}
