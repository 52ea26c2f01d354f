/*
 * Shows one button row per tag, in the table's order, with name, value and quality columns. Each
 * row shows the tag's current state once and then follows changes through a subscription.
 * Callbacks may arrive off the UI thread, so each update is posted to the dispatcher. The
 * subscriptions are collected so that closing the window can remove them all. Clicking a row opens
 * the numeric keypad, and a parsed number is written back with Good quality.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.TagsEngine;
using Runtime.Views.Controls;

namespace Runtime;

/// <summary>
/// The tag table (name, value, quality), kept current; tapping a tag opens the numeric keypad.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly TagManager? _tagManager;
    private readonly List<TagSubscription> _subscriptions = new();

    public MainWindow()
    {
        Title = "Runtime";
        Width = 640;
        Height = 480;
        // Binding to the resource observable, rather than reading the brush once, lets the
        // background follow the app-level resource by key.
        this[!BackgroundProperty] = this.GetResourceObservable("RtBrushBgPrimary").ToBinding();

        // This is null when no TagsModule is registered; the name list is then empty and the
        // window shows no rows.
        _tagManager = (ExecutionEngine.Instance.ModuleManager.GetModule("TagsModule") as TagsModule)?.TagManager;
        var rows = new StackPanel { Margin = new Thickness(12), Spacing = 6 };
        foreach (var name in _tagManager?.GetTagNames() ?? Array.Empty<string>())
            rows.Children.Add(CreateRow(name));

        Content = new ScrollViewer { Content = rows };
        Closed += (_, _) => _subscriptions.ForEach(s => _tagManager?.Unsubscribe(s));
    }

    private Button CreateRow(string name)
    {
        var value = Cell(1, "RtBrushAccent");
        var quality = Cell(2, "RtBrushTextPrimary");
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,2*,*") };
        grid.Children.Add(Cell(0, "RtBrushTextPrimary", name));
        grid.Children.Add(value);
        grid.Children.Add(quality);

        // The initial read and every change callback share this. With invariant culture, a value
        // of 2.5 shows as "2.5" whatever the system locale.
        void Show(object? v, TagQuality q)
        {
            value.Text = Convert.ToString(v, CultureInfo.InvariantCulture);
            quality.Text = q.ToString();
        }

        var tag = _tagManager!.GetTag(name);
        // For a tag missing from the table, Convert.ToString of null gives an empty value, and
        // quality shows as Bad.
        Show(tag?.GetValue(), tag?.GetQuality() ?? TagQuality.Bad);
        _subscriptions.Add(_tagManager.Subscribe(name, (_, v, q) => Dispatcher.UIThread.Post(() => Show(v, q))));

        var row = new Button
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12),
            FontSize = 18
        };
        row[!BackgroundProperty] = row.GetResourceObservable("RtBrushSurface").ToBinding();
        row.Click += async (_, _) => await EditTag(name);
        return row;
    }

    private static TextBlock Cell(int column, string brush, string text = "")
    {
        var cell = new TextBlock { Text = text };
        cell[!TextBlock.ForegroundProperty] = cell.GetResourceObservable(brush).ToBinding();
        Grid.SetColumn(cell, column);
        return cell;
    }

    /// <summary>
    /// A keypad result that parses as a number is written to the tag; anything else leaves it as
    /// it was.
    /// </summary>
    private async Task EditTag(string name)
    {
        var current = Convert.ToString(_tagManager?.GetTag(name)?.GetValue(), CultureInfo.InvariantCulture) ?? "";
        var result = await new NumericKeypadWindow(current).ShowDialog<string?>(this);
        // A null or non-numeric keypad result fails the parse, and the tag keeps its value. A
        // number is passed on, and SetExternalTagValue converts it to the tag's own data type.
        if (double.TryParse(result, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            _tagManager?.SetExternalTagValue(name, number, TagQuality.Good);
    }
}
