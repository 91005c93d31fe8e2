/*
 * Entry point: configures Avalonia with App and platform detection, then runs the classic desktop
 * lifetime with the arguments.
 */
using System;
using Avalonia;

namespace BriviMex.App
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args) =>
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UsePlatformDetect();
    }
}
