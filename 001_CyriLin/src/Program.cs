/*
 * Starts the Avalonia desktop app with App as its application class, picking the platform backend
 * at runtime and sending logs to trace.
 */
using Avalonia;
using System;

namespace CyriLin;

sealed class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
