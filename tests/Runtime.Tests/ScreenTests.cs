/*
 * Tests the Avalonia screens headlessly. They check that the app's theme brushes resolve, that
 * tapping a tag row opens the numeric keypad and writes the entered number, and how keypad keys
 * edit its display. Buttons are clicked by raising Click directly, and Dispatcher.UIThread.RunJobs
 * is called so that queued UI work runs before asserting.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.TagsEngine;
using Runtime.Views.Controls;

[assembly: AvaloniaTestApplication(typeof(Runtime.Tests.ScreenTests))]

namespace Runtime.Tests;

[Collection("Engine")]
public class ScreenTests
{
    /// <summary>
    /// The assembly attribute uses this builder, so tests run under the real App with its resources
    /// but on the headless platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private static void Press(Window keypad, params string[] labels)
    {
        // Buttons are found by their label; Single throws if a label is missing or appears twice.
        var buttons = ((Grid)keypad.Content!).Children.OfType<Button>().ToList();
        foreach (var label in labels)
            buttons.Single(b => (string?)b.Content == label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    private static string? Display(Window keypad) => ((Grid)keypad.Content!).Children.OfType<TextBox>().Single().Text;

    [AvaloniaFact]
    public void AppProvidesTheThemeBrushes()
    {
        foreach (var key in new[] { "RtBrushBgPrimary", "RtBrushSurface", "RtBrushTextPrimary", "RtBrushAccent" })
            Assert.True(Application.Current!.TryGetResource(key, null, out _), key);
    }

    [AvaloniaFact]
    public void TappingATagWritesTheKeypadNumberOnly()
    {
        using var project = new TempProject().Write("tags.json", """{"tags":[{"name":"Setpoint","initialValue":22}]}""").Start();
        var tags = ((TagsModule)ExecutionEngine.Instance.ModuleManager.GetModule("TagsModule")!).TagManager;
        var window = new MainWindow();
        window.Show();
        // The window lists one button per tag; with a single tag there is exactly one row.
        var row = ((StackPanel)((ScrollViewer)window.Content!).Content!).Children.OfType<Button>().Single();

        // Clicking the row opens the keypad as an owned window; the first RunJobs lets it appear,
        // the second lets OK close it and apply the value.
        void Edit(params string[] labels)
        {
            row.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            Press(window.OwnedWindows.Single(), labels);
            Dispatcher.UIThread.RunJobs();
        }

        Edit("Clear", "7", ".", "5", "OK");
        Assert.Equal(7.5, tags.GetTag("Setpoint")!.GetValue());
        // An empty entry is not a number, so OK leaves the earlier 7.5 in place.
        Edit("Clear", "OK");
        Assert.Equal(7.5, tags.GetTag("Setpoint")!.GetValue());
        window.Close();
    }

    [AvaloniaFact]
    public void KeypadEditsTheDisplay()
    {
        var keypad = new NumericKeypadWindow("");
        Press(keypad, "+/-");
        Assert.Equal("", Display(keypad));
        // Sign toggling on an empty display does nothing, and the second decimal point is ignored,
        // giving 1.25.
        Press(keypad, "1", ".", "2", ".", "5");
        Assert.Equal("1.25", Display(keypad));
        Press(keypad, "+/-");
        Assert.Equal("-1.25", Display(keypad));
        // Toggling the sign back and pressing Back removes the last digit, giving 1.2.
        Press(keypad, "+/-", "Back");
        Assert.Equal("1.2", Display(keypad));
        Press(keypad, "Clear");
        Assert.Equal("", Display(keypad));
    }

    [AvaloniaFact]
    public void KeypadOkClosesWithTheDisplayText()
    {
        var owner = new Window();
        owner.Show();
        var keypad = new NumericKeypadWindow("4");
        // The dialog's task completes only when OK closes the window; starting from "4" and
        // pressing 2 yields "42".
        var result = keypad.ShowDialog<string?>(owner);
        Press(keypad, "2", "OK");
        Dispatcher.UIThread.RunJobs();

        Assert.True(result.IsCompleted);
        Assert.Equal("42", result.Result);
    }
}
