using System.Windows;
using System.Windows.Controls;
using MilaVan.Resources;

namespace MilaVan.Foundation;

/// <summary>A message or a question in the app's own look, with buttons that say what they do.</summary>
public static class MessageDialog
{
    public static MessageBoxResult Show(string text, string title, MessageBoxButton button, MessageBoxImage image) =>
        Show(null, text, title, button, image);

    public static MessageBoxResult Show(Window? owner, string text) =>
        Show(owner, text, "", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>The first button is the default.</summary>
    public static MessageBoxResult Show(Window? owner, string text, string title, MessageBoxButton button,
        MessageBoxImage image)
    {
        (string, MessageBoxResult)[] buttons = button switch
        {
            MessageBoxButton.OKCancel => [(Strings.Dialog_OK, MessageBoxResult.OK), (Strings.Dialog_Cancel, MessageBoxResult.Cancel)],
            MessageBoxButton.YesNo => [(Strings.Dialog_Yes, MessageBoxResult.Yes), (Strings.Dialog_No, MessageBoxResult.No)],
            MessageBoxButton.YesNoCancel => [(Strings.Dialog_Yes, MessageBoxResult.Yes), (Strings.Dialog_No, MessageBoxResult.No),
                (Strings.Dialog_Cancel, MessageBoxResult.Cancel)],
            _ => [(Strings.Dialog_OK, MessageBoxResult.OK)],
        };
        return Ask(owner, title, text, image, buttons[0].Item2, buttons);
    }

    /// <summary>
    /// Asks, and waits for the answer: the result of the button pressed, or None when the dialog
    /// is closed without one. The Cancel button also answers to Escape.
    /// </summary>
    public static MessageBoxResult Ask(Window? owner, string title, string text, MessageBoxImage image,
        MessageBoxResult defaultResult, params (string Text, MessageBoxResult Result)[] buttons)
    {
        var result = MessageBoxResult.None;
        var dialog = new Window
        {
            Title = "MilaVan",
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        dialog.SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));

        var body = new DockPanel { Margin = new Thickness(24, 22, 24, 22) };
        // Segoe Fluent Icons: warning, error, question and information.
        var glyph = image switch
        {
            MessageBoxImage.Warning => "\uE7BA",
            MessageBoxImage.Error => "\uEA39",
            MessageBoxImage.Question => "\uE9CE",
            MessageBoxImage.Information => "\uE946",
            _ => null,
        };
        if (glyph is not null)
        {
            var icon = new TextBlock { Text = glyph, Style = Ui.IconStyle, FontSize = 32, Margin = new Thickness(0, 2, 18, 0) };
            DockPanel.SetDock(icon, Dock.Left);
            body.Children.Add(icon);
        }
        var words = new StackPanel { MaxWidth = 420, MinWidth = 280 };
        if (title.Length > 0)
            words.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        words.Children.Add(new TextBlock { Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(words);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(24, 0, 24, 20) };
        foreach (var (label, value) in buttons)
        {
            var button = new Button { Content = label, MinWidth = 96, Margin = new Thickness(8, 0, 0, 0),
                IsDefault = value == defaultResult, IsCancel = value == MessageBoxResult.Cancel };
            if (button.IsDefault && Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
                button.Style = accent;
            button.Click += (_, _) => { result = value; dialog.CloseSafely(); };
            actions.Children.Add(button);
        }
        var shell = new DockPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        shell.Children.Add(actions);
        shell.Children.Add(Ui.Scrolling(body));
        dialog.Content = shell;

        // With no window to centre on, the dialog stays above other programs and shows in the
        // taskbar, so it can still be found.
        if (WindowClosing.Owner(owner) is { } anchor)
        {
            dialog.Owner = anchor;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.ShowInTaskbar = false;
        }
        else
        {
            dialog.Topmost = true;
        }
        dialog.ShowDialog();
        return result;
    }
}
