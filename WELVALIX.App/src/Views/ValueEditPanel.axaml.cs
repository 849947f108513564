/*
 * Lets the user edit one value. Configure sets the label, the starting text and an optional border
 * colour, FocusInput selects the text, and the key handler records the outcome. Enter stores the
 * text in ResultValue and sets Confirmed, Escape clears Confirmed, and both raise CloseRequested
 * so the owner can close the view.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;
using WELVALIX.App.Views;

namespace WELVALIX.App.Views;

/// <summary>
/// In-page label + TextBox for value entry.
/// </summary>
public partial class ValueEditPanel : UserControl
{
    public bool Confirmed { get; private set; }
    public string? ResultValue { get; private set; }

    public event EventHandler? CloseRequested;

    public ValueEditPanel()
    {
        InitializeComponent();
    }

    public void Configure(string label, string initialValue, string? borderColour = null)
    {
        LabelText.Text = $"Enter {label}:";
        InputBox.Text = initialValue;

        // Apply caller's accent colour
        if (!string.IsNullOrEmpty(borderColour))
        {
            // Color.Parse accepts colour names or hex strings such as "#2B90DC" and throws on text
            // it cannot parse.
            var brush = new SolidColorBrush(Avalonia.Media.Color.Parse(borderColour));
            OuterBorder.BorderBrush = brush;
            InputBox.BorderBrush = brush;
        }
    }

    public void FocusInput()
    {
        InputBox.Focus();
        InputBox.SelectAll();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ResultValue = InputBox.Text;
            Confirmed = true;
            CloseRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // ResultValue keeps its earlier value, so callers check Confirmed before reading it.
            Confirmed = false;
            CloseRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }
}
