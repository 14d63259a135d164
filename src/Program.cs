/*
 * Entry point that configures Avalonia with platform detection, the Inter font and trace logging,
 * then runs App.
 */
using System;
using Avalonia;

namespace TradeJournal;

internal sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }
}
