using System.Runtime.CompilerServices;
using System.Windows;

namespace MilaVan.Foundation;

/// <summary>
/// Closing windows without tripping over one that is already on its way out: WPF throws when a
/// window is closed again from inside its own closing, or shown once it has closed.
/// </summary>
public static class WindowClosing
{
    private enum State { Open, Closing, Closed }

    /// <summary>Where each window stands; unset until the window is loaded or closed from here.</summary>
    private static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
        "ClosingState", typeof(State?), typeof(WindowClosing));

    /// <summary>Work that waits until no window is closing.</summary>
    private static readonly List<Action> s_waiting = [];

    /// <summary>Set once the app has begun to quit, so a second request leaves at once.</summary>
    public static bool Quitting { get; set; }

    /// <summary>Follows every window from the moment it is loaded.</summary>
    [ModuleInitializer]
    internal static void Register() => EventManager.RegisterClassHandler(typeof(Window),
        FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => Track((Window)sender)));

    private static void Track(Window window)
    {
        if (window.GetValue(StateProperty) is not null) return;
        window.SetValue(StateProperty, State.Open);
        // Attached after the window's own handlers, so a close one of them cancelled is seen as such.
        window.Closing += (_, e) => Set(window, e.Cancel ? State.Open : State.Closing);
        window.Closed += (_, _) => Set(window, State.Closed);
    }

    private static void Set(Window window, State state)
    {
        window.SetValue(StateProperty, state);
        if (state == State.Closing || s_waiting.Count == 0 || Application.Current is not { } app
            || app.Windows.OfType<Window>().Any(IsClosing))
            return;
        var actions = s_waiting.ToArray();
        s_waiting.Clear();
        foreach (var action in actions) app.Dispatcher.BeginInvoke(action);
    }

    /// <summary>Runs <paramref name="action"/> on the UI thread once no window is closing, so a
    /// dialog does not open over a window that is going away.</summary>
    public static void WhenNoneClosing(Action action)
    {
        if (Application.Current is not { } app) return;
        app.Dispatcher.BeginInvoke(() =>
        {
            if (app.Windows.OfType<Window>().Any(IsClosing)) s_waiting.Add(action);
            else action();
        });
    }

    /// <summary>Closes the window unless it is closing or closed already.</summary>
    public static void CloseSafely(this Window window)
    {
        if (window.IsClosingOrClosed()) return;
        Track(window);
        window.SetValue(StateProperty, State.Closing);
        try
        {
            window.Close();
        }
        catch (InvalidOperationException)
        {
            // The window was in a state WPF does not close from; it is left to close itself.
        }
    }

    /// <summary>Between the start of its close and its Closed event.</summary>
    public static bool IsClosing(Window window) => window.GetValue(StateProperty) is State.Closing;

    public static bool IsClosingOrClosed(this Window window) =>
        window.GetValue(StateProperty) is State.Closing or State.Closed;

    /// <summary>Brings forward the one window of its kind that <paramref name="current"/> holds,
    /// or a new one from <paramref name="create"/> when there is none or it is going away.</summary>
    public static void ShowSingle<T>(Func<T?> current, Func<T> create, Action<T> show) where T : Window =>
        show(current() is { } open && !open.IsClosingOrClosed() ? open : create());

    /// <summary>The window a dialog can be given as its owner: one that is showing and not going
    /// away; otherwise null.</summary>
    public static Window? Owner(Window? window) =>
        window is { IsVisible: true } && !window.IsClosingOrClosed() ? window : null;
}
