using System.Diagnostics;
using Avalonia;

namespace Runtime;

internal static class Program
{
    /// <summary>
    /// The first argument, when given, is the project folder.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        Trace.Listeners.Add(new ConsoleTraceListener());
        Trace.AutoFlush = true;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect();
}
