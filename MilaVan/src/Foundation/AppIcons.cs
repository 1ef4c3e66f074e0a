using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MilaVan.Foundation;

/// <summary>The app's logo and icon, from the pictures built into it.</summary>
public static class AppIcons
{
    /// <summary>The logo, once <see cref="Start"/> has loaded it.</summary>
    public static ImageSource Logo { get; private set; } = null!;

    /// <summary>Loads the pictures, frozen so every window can draw them, and gives each
    /// window that has no icon of its own the app's.</summary>
    public static void Start()
    {
        Logo = Load("Logo.png");
        var icon = Load("MilaVan.ico");
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is Window { Icon: null } window) window.Icon = icon;
            }));
    }

    /// <summary>The logo drawn <paramref name="size"/> units square.</summary>
    public static Image LogoImage(int size) => new() { Source = Logo, Width = size, Height = size };

    private static BitmapFrame Load(string name)
    {
        var frame = BitmapFrame.Create(new Uri($"pack://application:,,,/src/Resources/{name}"),
            BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        frame.Freeze();
        return frame;
    }
}
