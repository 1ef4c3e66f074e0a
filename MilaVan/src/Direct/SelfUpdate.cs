using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using MilaVan.Foundation;
using MilaVan.Resources;

namespace MilaVan.Direct;

/// <summary>
/// Installs an update: downloads its installer into the cache folder, where UpdateDownloader checks it
/// against the maker's update key, and runs it. The installer sends the quit signal (it starts this
/// program with --quit, QuitRunningCopy sets the MilaVan.Quit event, and DirectApp quits through
/// QuitForInstaller) before it replaces the files. A failure at any step is reported.
/// </summary>
internal sealed class SelfUpdate
{
    public static SelfUpdate Shared { get; } = new();

    /// <summary>
    /// No timeout of its own: UpdateDownloader ends a download that stalls, not one that is long.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private static string Folder => Path.Combine(AppInfo.LocalDataFolder, "Updates");

    /// <summary>The progress window while an install runs; a second request brings it forward.</summary>
    private Window? _window;

    public async void Install(UpdateInfo update)
    {
        if (_window is not null)
        {
            WindowHelpers.Present(_window);
            return;
        }
        if (update.Installer is not { } installer)
        {
            ThisPC.Open(update.Download);
            return;
        }
        var status = new TextBlock { Text = Strings.Update_Preparing, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        var bar = new ProgressBar { IsIndeterminate = true, Maximum = 1, Height = 4, Margin = new Thickness(0, 16, 0, 0) };
        var body = new StackPanel { Width = 380, Margin = new Thickness(24, 22, 24, 22) };
        body.Children.Add(new TextBlock { Text = Strings.Update_ProgressTitle, FontSize = 18, FontWeight = FontWeights.SemiBold });
        body.Children.Add(status);
        body.Children.Add(bar);
        var window = _window = new Window
        {
            Title = "MilaVan",
            Content = body,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        window.SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));
        // Closing the window, by hand or through the quit, stops the download or the wait.
        var stop = new CancellationTokenSource();
        window.Closed += (_, _) => stop.Cancel();
        WindowHelpers.Present(window);
        try
        {
            // No update key is handed over: the source holds none, so the signature check
            // refuses every installer and the failure below is reported.
            var path = await new UpdateDownloader(Http).DownloadAsync(installer, Folder, new Progress<double>(done =>
            {
                status.Text = Strings.Update_Downloading;
                bar.IsIndeterminate = false;
                bar.Value = done;
            }), stop.Token);
            status.Text = Strings.Update_Installing;
            bar.IsIndeterminate = true;
            // Through the shell, so the installer can ask to run as administrator.
            using var setup = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })
                ?? throw new InvalidOperationException(path);
            // While it runs, the installer's quit signal closes this window with the rest of the app,
            // which ends the wait. An installer that ends on its own has not replaced this copy.
            await setup.WaitForExitAsync(stop.Token);
            window.CloseSafely();
            if (setup.ExitCode != 0)
            {
                Failed();
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        { }
        catch (Exception)
        {
            window.CloseSafely();
            Failed();
        }
        finally
        {
            _window = null;
        }
    }

    private static void Failed() =>
        _ = new AlertDialog(Strings.Update_FailedTitle, Strings.Update_FailedText, new[] { Strings.Update_OK }, 0, 0).Present(null);
}
