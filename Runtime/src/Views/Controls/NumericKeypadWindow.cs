/*
 * Builds a fixed-size dialog with a read-only text box above a three-column grid of fifteen
 * buttons. Each button runs an action that edits the text box's string, and OK closes the window
 * with that string as the dialog result. Because the box is read-only, these button actions are
 * the only way the value changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Runtime.Views.Controls;

/// <summary>
/// Modal numeric keypad for touch-friendly numeric input.
/// Usage: var result = await keypad.ShowDialog&lt;string?&gt;(parentWindow);
/// </summary>
public sealed class NumericKeypadWindow : Window
{
    /// <summary>
    /// Its Text is the value being edited and the value that Confirm returns.
    /// </summary>
    private readonly TextBox _display;

    public NumericKeypadWindow(string initialValue)
    {
        Width  = 320;
        Height = 450;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = "Numeric Keypad";

        _display = new TextBox
        {
            Text          = initialValue,
            IsReadOnly    = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize      = 20,
            Margin        = new Thickness(0, 0, 0, 12)
        };

        var grid = new Grid
        {
            Margin = new Thickness(12),
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            RowDefinitions    = new RowDefinitions("Auto,*,*,*,*,*")
        };

        grid.Children.Add(_display);
        // Spanning all three columns keeps the display full width above the buttons.
        Grid.SetColumnSpan(_display, 3);

        AddButton(grid, "7", 1, 0, () => Append("7"));
        AddButton(grid, "8", 1, 1, () => Append("8"));
        AddButton(grid, "9", 1, 2, () => Append("9"));
        AddButton(grid, "4", 2, 0, () => Append("4"));
        AddButton(grid, "5", 2, 1, () => Append("5"));
        AddButton(grid, "6", 2, 2, () => Append("6"));
        AddButton(grid, "1", 3, 0, () => Append("1"));
        AddButton(grid, "2", 3, 1, () => Append("2"));
        AddButton(grid, "3", 3, 2, () => Append("3"));
        AddButton(grid, ".", 4, 0, AppendDot);
        AddButton(grid, "0", 4, 1, () => Append("0"));
        AddButton(grid, "+/-", 4, 2, ToggleSign);
        AddButton(grid, "Back", 5, 0, Backspace);
        AddButton(grid, "Clear", 5, 1, () => _display.Text = "");
        AddButton(grid, "OK", 5, 2, Confirm);

        Content = grid;
    }

    /// <summary>
    /// The handler discards the sender and event arguments, so callers can pass plain parameterless
    /// actions.
    /// </summary>
    private void AddButton(Grid grid, string label, int row, int col, Action onClick)
    {
        var btn = new Button
        {
            Content            = label,
            Margin             = new Thickness(3),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment   = VerticalAlignment.Stretch,
            FontSize           = 18
        };
        btn.Click += (_, _) => onClick();
        grid.Children.Add(btn);
        Grid.SetRow(btn, row);
        Grid.SetColumn(btn, col);
    }

    /// <summary>
    /// Concatenating onto null yields just the digit. Leading zeros are kept, so pressing "0" then
    /// "5" gives "05".
    /// </summary>
    private void Append(string text) => _display.Text = _display.Text + text;

    private void AppendDot()
    {
        var current = _display.Text ?? "";
        // Only one dot is allowed in the whole string, so "1.5" is unchanged, and "" becomes ".".
        if (!current.Contains('.'))
            _display.Text = current + ".";
    }

    private void ToggleSign()
    {
        var current = _display.Text ?? "";
        // Empty or whitespace text is left alone, so a lone "-" cannot be produced; "3" becomes
        // "-3", and "-3" becomes "3".
        if (string.IsNullOrWhiteSpace(current)) return;
        _display.Text = current.StartsWith('-') ? current[1..] : "-" + current;
    }

    private void Backspace()
    {
        var current = _display.Text ?? "";
        // The length check avoids slicing an empty string, which would throw.
        if (current.Length > 0)
            _display.Text = current[..^1];
    }

    /// <summary>
    /// The text is returned exactly as typed, without parsing, so the caller must convert it to a
    /// number.
    /// </summary>
    private void Confirm() => Close(_display.Text);
}
