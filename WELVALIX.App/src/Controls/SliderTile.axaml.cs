/*
 * Maps a 0–1 slider position to a playback speed via PlaybackSliderMath, shows it in the readout
 * and raises SpeedChanged only when the user moves the slider. The Speed setter raises
 * _suppressEvent so its own slider move updates the readout without notifying listeners.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Controls;

/// <summary>
/// Horizontal speed-style slider. Uses the shared PlaybackSliderMath
/// formula so every speed slider across the app shares the same feel.
/// </summary>
public partial class SliderTile : UserControl
{
    private bool _suppressEvent;

    public double Speed
    {
        get => PlaybackSliderMath.PositionToSpeed(PositionSlider.Value);
        set
        {
            // Raised before the assignment because ValueChanged runs inside it. The finally block
            // clears it even if the set throws.
            _suppressEvent = true;
            try   { PositionSlider.Value = PlaybackSliderMath.SpeedToPosition(value); }
            finally { _suppressEvent = false; }
            // This also refreshes the readout when the position doesn't change, since then no
            // ValueChanged fires.
            UpdateSpeedLabel(value);
        }
    }

    public string Label
    {
        get => LabelText.Text ?? "";
        set => LabelText.Text = value;
    }

    public event System.Action<double>? SpeedChanged;

    public SliderTile()
    {
        InitializeComponent();
        UpdateSpeedLabel(Speed);
    }

    private void OnPositionChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        var speed = PlaybackSliderMath.PositionToSpeed(e.NewValue);
        UpdateSpeedLabel(speed);
        if (_suppressEvent) return;
        SpeedChanged?.Invoke(speed);
    }

    private void UpdateSpeedLabel(double speed)
    {
        // From 10 up the decimal is dropped: 12.4 shows as 12×, and 1.5 shows as 1.5×.
        SpeedLabel.Text = speed >= 10
            ? $"{speed:0}×"
            : $"{speed:0.0}×";
    }
}
