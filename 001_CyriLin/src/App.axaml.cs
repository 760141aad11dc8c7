using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CyriLin.ViewModels;
using CyriLin.Services;
using CyriLin.Views;

namespace CyriLin;

public partial class App : Application
{
    private TrayController? _tray;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new MainViewModel();
            var window = new MainWindow { DataContext = vm };
            desktop.MainWindow = window;
            SetUpScreenshotMode(window, vm, desktop);

            // In screenshot-capture mode the window is a fixed, deterministic
            // UI target with no user interaction: skip the tray entirely so
            // closing the window ends the process cleanly.
            if (Environment.GetEnvironmentVariable("LANDETRO_UI_SHOT") is { Length: > 0 }) return;

            _tray = new TrayController(vm, window, desktop);

            // Keep the process alive once the single window closes - hiding
            // now just parks it in the tray instead of triggering an exit.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Disposing on exit releases the tray icon.
            desktop.Exit += (_, _) => _tray?.Dispose();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void SetUpScreenshotMode(MainWindow window, MainViewModel model, IClassicDesktopStyleApplicationLifetime desktop)
    {
        // LANDETRO_UI_SHOT=<path.png>  - render the requested page, save to path, exit.
        // LANDETRO_UI_SHOT_PAGE=<page> - connect | profile | personal | direct-route | network
        var path = Environment.GetEnvironmentVariable("LANDETRO_UI_SHOT");
        if (string.IsNullOrEmpty(path)) return;

        window.Opened += (_, _) => DispatcherTimer.RunOnce(() =>
        {
            model.CurrentPage = Environment.GetEnvironmentVariable("LANDETRO_UI_SHOT_PAGE") switch
            {
                "connect" => AppPage.Connect,
                "network" => AppPage.Network,
                "profile" => AppPage.Profile,
                "direct-route" => AppPage.DirectRoute,
                "personal" => AppPage.PersonalServers,
                _ => model.CurrentPage,
            };

            // The second delay lets the switched page lay out before capture, about 1.2 seconds
            // after opening in total.
            DispatcherTimer.RunOnce(() =>
            {
                try
                {
                    // Bounds are in device-independent units, truncated to whole pixels at 96 DPI,
                    // so a width of 800.6 gives 800 pixels.
                    var size = new PixelSize((int)window.Bounds.Width, (int)window.Bounds.Height);
                    // A zero-size window saves no file but still exits.
                    if (size.Width > 0 && size.Height > 0)
                    {
                        using var bmp = new RenderTargetBitmap(size, new Vector(96, 96));
                        bmp.Render(window);
                        var directory = Path.GetDirectoryName(path);
                        // A bare file name has no directory part and saves into the working
                        // directory.
                        if (!string.IsNullOrEmpty(directory))
                            Directory.CreateDirectory(directory);
                        bmp.Save(path);
                    }
                }
                finally
                {
                    // Shutdown sits in finally so the process exits even when rendering or saving
                    // throws; in this mode nothing else would end it while the window stays open.
                    desktop.Shutdown(0);
                }
            }, TimeSpan.FromMilliseconds(700));
        }, TimeSpan.FromMilliseconds(500));
    }
}
