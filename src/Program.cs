/*
 * Starts the Avalonia desktop app from App, picking the platform backend automatically, sending
 * warnings and worse to trace output and enabling ReactiveUI.
 */
using Avalonia;
using Avalonia.Logging;
using Avalonia.ReactiveUI;

namespace TauDebugger {
    internal class Program {
        public static void Main(string[] args) => BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace(LogEventLevel.Warning)
                .UseReactiveUI();
    }
}
