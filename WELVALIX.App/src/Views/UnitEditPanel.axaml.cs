/*
 * Code-behind for a pop-up editor that edits a value either as a decimal in one of two units or as
 * a whole number, and reports the outcome through properties and a close event. A caller first
 * calls ConfigureUnits or ConfigureInteger to set the mode, limits, colours and starting text,
 * then FocusInput. The unit buttons convert the typed number through a shared base value. Enter
 * stores the parsed, scaled and clamped result and requests closing, while Escape requests closing
 * without confirming.
 */
using System;
using System.Globalization;
using WELVALIX.Core.UI;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace WELVALIX.App.Views;

public partial class UnitEditPanel : UserControl
{
    /// <summary>
    /// Raised on both Enter and Escape, so the listener reads Confirmed and ResultValue to tell
    /// them apart.
    /// </summary>
    public event EventHandler? CloseRequested;
    /// <summary>
    /// In unit mode this is in base units, the typed number times the selected multiplier: for
    /// example, 2.5 with a large multiplier of 1000 gives 2500.
    /// </summary>
    public double? ResultValue { get; private set; }
    public bool Confirmed { get; private set; }
    public bool IsIntegerMode { get; private set; }

    private string _smallName = "";
    private string _largeName = "";
    private double _smallMultiplier = 1.0;
    private double _largeMultiplier = 1.0;
    private bool _isSmallUnit = true;
    private bool _hasUnits = true;
    /// <summary>
    /// Limits in base units. Left at the double extremes, they mean no clamping in unit mode.
    /// ConfigureInteger stores its int limits here as well.
    /// </summary>
    private double _minBase = double.MinValue;
    private double _maxBase = double.MaxValue;
    private IBrush _accentBrush = new SolidColorBrush(Color.Parse("#CCCC00"));

    private static readonly IBrush ActiveFg = new SolidColorBrush(Color.Parse("#000000"));
    private static readonly IBrush InactiveBg = new SolidColorBrush(Color.Parse("#303030"));
    private static readonly IBrush InactiveFg = new SolidColorBrush(Color.Parse("#FFFFFF"));

    public UnitEditPanel()
    {
        InitializeComponent();
    }

    public void ConfigureUnits(string label, string currentDisplayText,
        string smallUnitName, double smallUnitMultiplier,
        string largeUnitName, double largeUnitMultiplier,
        string bannerColour = "#CCCC00", bool startInSmallUnit = true,
        double minBase = double.MinValue, double maxBase = double.MaxValue)
    {
        _smallName = smallUnitName;
        _largeName = largeUnitName;
        _smallMultiplier = smallUnitMultiplier;
        _largeMultiplier = largeUnitMultiplier;
        _hasUnits = true;
        IsIntegerMode = false;
        _minBase = minBase;
        _maxBase = maxBase;

        _accentBrush = new SolidColorBrush(Color.Parse(bannerColour));

        LabelText.Text = $"Enter {label}:";
        OuterBorder.BorderBrush = _accentBrush;
        InputBox.BorderBrush = _accentBrush;

        BtnSmall.Content = smallUnitName;
        BtnLarge.Content = largeUnitName;
        UnitPanel.IsVisible = true;

        // Picks the starting unit from the shown text by ordinal match. Small is tested first, so
        // if both names appear, small wins, unless the large name itself contains the small name.
        bool displayHasSmallUnit = currentDisplayText.Contains(smallUnitName, StringComparison.Ordinal);
        bool displayHasLargeUnit = currentDisplayText.Contains(largeUnitName, StringComparison.Ordinal);
        if (displayHasSmallUnit && !(displayHasLargeUnit && largeUnitName.Contains(smallUnitName, StringComparison.Ordinal)))
            _isSmallUnit = true;
        else if (displayHasLargeUnit)
            _isSmallUnit = false;
        else
            _isSmallUnit = startInSmallUnit;

        InputBox.Text = StripUnitsAndSign(currentDisplayText);
        SetSmallUnit(_isSmallUnit);
    }

    public void ConfigureInteger(string label, string currentDisplayText,
        string bannerColour = "#CCCC00", int minValue = 1, int maxValue = 24)
    {
        _hasUnits = false;
        IsIntegerMode = true;
        _minBase = minValue;
        _maxBase = maxValue;

        _accentBrush = new SolidColorBrush(Color.Parse(bannerColour));

        LabelText.Text = $"Enter {label}:";
        OuterBorder.BorderBrush = _accentBrush;
        InputBox.BorderBrush = _accentBrush;

        UnitPanel.IsVisible = false;
        // Integer mode only trims the text and strips no units.
        InputBox.Text = currentDisplayText.Trim();
    }

    public void FocusInput()
    {
        InputBox.Focus();
        InputBox.SelectAll();
    }

    /// <summary>
    /// Only recolours the buttons and records the choice; the unit handlers convert the text before
    /// calling this.
    /// </summary>
    private void SetSmallUnit(bool isSmall)
    {
        _isSmallUnit = isSmall;
        BtnSmall.Background = isSmall ? _accentBrush : InactiveBg;
        BtnSmall.Foreground = isSmall ? ActiveFg : InactiveFg;
        BtnLarge.Background = isSmall ? InactiveBg : _accentBrush;
        BtnLarge.Foreground = isSmall ? InactiveFg : ActiveFg;
    }

    private void OnSelectSmall(object? sender, RoutedEventArgs e)
    {
        // Converts through the base value: 2.5 in a large unit with multiplier 1000 becomes 2500
        // in a small unit with multiplier 1. G6 keeps six significant digits. Unparsable text is
        // left as typed, but the unit still switches.
        if (_isSmallUnit) return;
        if (double.TryParse(InputBox.Text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
        {
            double baseVal = val * _largeMultiplier;
            double converted = baseVal / _smallMultiplier;
            InputBox.Text = converted.ToString("G6", CultureInfo.InvariantCulture);
        }
        SetSmallUnit(true);
    }

    private void OnSelectLarge(object? sender, RoutedEventArgs e)
    {
        if (!_isSmallUnit) return;
        if (double.TryParse(InputBox.Text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
        {
            double baseVal = val * _smallMultiplier;
            double converted = baseVal / _largeMultiplier;
            InputBox.Text = converted.ToString("G6", CultureInfo.InvariantCulture);
        }
        SetSmallUnit(false);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (IsIntegerMode)
            {
                string s = InputBox.Text?.Trim() ?? "";
                // An entry that does not parse still closes the panel below, without setting
                // ResultValue or Confirmed here.
                if (int.TryParse(s, out int intVal))
                {
                    // Bounds come from the int limits stored as doubles, so an entry of 30 with
                    // the defaults 1..24 becomes 24.
                    intVal = Math.Clamp(intVal, (int)_minBase, (int)_maxBase);
                    ResultValue = intVal;
                    Confirmed = true;
                }
            }
            else
            {
                if (double.TryParse(InputBox.Text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                {
                    double baseVal = _isSmallUnit ? val * _smallMultiplier : val * _largeMultiplier;
                    // Clamps only when some limit was given. For example, with limits 0..100, an
                    // entry of 250 is stored as 100.
                    if (_minBase > double.MinValue || _maxBase < double.MaxValue)
                        baseVal = Math.Clamp(baseVal, _minBase, _maxBase);
                    ResultValue = baseVal;
                    Confirmed = true;
                }
            }
            CloseRequested?.Invoke(this, EventArgs.Empty);
            // Marks the key as consumed so it is not routed on after the panel has asked to close.
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Confirmed = false;
            CloseRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }

    private static string StripUnitsAndSign(string text)
        => WelvalixValueFormat.StripUnits(text);
}
