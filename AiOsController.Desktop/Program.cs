/*
 * Entry point that keeps the command-line arguments in a static property, then builds and starts
 * the Avalonia app with a classic desktop lifetime.
 */
using System;
using Avalonia;
using Avalonia.Logging;

namespace AiOsController.Desktop;

internal static class Program
{
    public static string[] Args { get; private set; } = Array.Empty<string>();

    [STAThread]
    public static void Main(string[] args)
    {
        // Set before the app starts, so the arguments are already available once any window opens.
        Args = args;
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
}
