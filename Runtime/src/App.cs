/*
 * Sets up the Avalonia application: the Fluent theme and four brushes that the window looks up by
 * key. On a classic desktop lifetime it starts the process-wide engine with the first command-line
 * argument as project folder, shows the main window, and stops the engine when the app exits.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Runtime.Modules.ExecutionEngine;

namespace Runtime;

public sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Resources["RtBrushBgPrimary"] = new SolidColorBrush(Color.Parse("#1E2A38"));
        Resources["RtBrushSurface"] = new SolidColorBrush(Color.Parse("#2B3A4D"));
        Resources["RtBrushTextPrimary"] = new SolidColorBrush(Color.Parse("#F2F5F8"));
        Resources["RtBrushAccent"] = new SolidColorBrush(Color.Parse("#3FA9F5"));
    }

    public override void OnFrameworkInitializationCompleted()
    {
        UiSmokeChecks.Run();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The engine starts before the window is built, because the MainWindow constructor
            // reads the tag table from the already registered TagsModule.
            ExecutionEngine.Instance.Start(desktop.Args?.FirstOrDefault());
            desktop.MainWindow = new MainWindow();
            desktop.Exit += (_, _) => ExecutionEngine.Instance.Stop();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
