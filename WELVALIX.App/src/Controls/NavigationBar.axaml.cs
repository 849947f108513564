/*
 * Presents a row of navigation buttons that only raise plain events, leaving all navigation logic
 * to subscribers; the control itself just reflects state that callers set. Clicking the rolling
 * button only raises RollingToggled, so the pill's look changes only when the owner sets IsRolling
 * in response. ShowPlayButton shows or hides the play button and sizes its grid column to match,
 * and IsPlaying swaps that button's glyph and colour.
 */
using System;
using Avalonia.Controls;
using WELVALIX.App.Theming;

namespace WELVALIX.App.Controls;

public partial class NavigationBar : UserControl
{
    /// <summary>
    /// Each event is raised with this control as sender and EventArgs.Empty, and no internal state
    /// changes on click.
    /// </summary>
    public event EventHandler? RollingToggled;
    public event EventHandler? JumpBack;
    public event EventHandler? StepBack;
    public event EventHandler? StepForward;
    public event EventHandler? JumpForward;
    public event EventHandler? PlayPauseToggled;

    private bool _isRolling = true;
    private bool _showPlayButton = false;

    public bool IsRolling { get => _isRolling; set
    {
        _isRolling = value;
        RollingBtn.Content    = Core.UI.PillLabel.Pad(value ? "ROLLING" : "MANUAL");
        RollingBtn.Background = PillPalette.Brush(value ? "colourPillActive"     : "colourPillInactive");
        RollingBtn.Foreground = PillPalette.Brush(value ? "colourPillTextActive" : "colourPillTextInactive");
        RollingBtn.BorderBrush= PillPalette.Brush(value ? "colourPillEdgingActive" : "colourPillEdgingInactive");
        // Keeps the "active" style class in step with the value; the check stops a second copy
        // being added.
        if (value) { if (!RollingBtn.Classes.Contains("active")) RollingBtn.Classes.Add("active"); }
        else         RollingBtn.Classes.Remove("active");
    }}
    public bool ShowPlayButton { get => _showPlayButton; set
    {
        _showPlayButton = value;
        PlayPauseBtn.IsVisible = value;
        // Column 2 holds PlayPauseBtn; at zero width the other four star columns share the row,
        // while a star width gives it an equal fifth.
        NavGrid.ColumnDefinitions[2].Width = value
            ? new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star)
            : new Avalonia.Controls.GridLength(0);
    }}
    /// <summary>
    /// Display only: clicking raises PlayPauseToggled, and the owner must set this for the glyph to
    /// change.
    /// </summary>
    public bool IsPlaying { get => _isPlaying; set
    {
        _isPlaying = value;
        PlayPauseBtn.Content = value ? "⏸" : "▶";
        var grey  = PillPalette.Brush("WelvalixLabelGrey");
        var green = PillPalette.Brush("WelvalixGreen");
        PlayPauseBtn.Foreground = value ? green : grey;
    }}
    private bool _isPlaying;

    public string DisplayFromText
    {
        // A null label text reads back as an empty string.
        get => DisplayFromLabel.Text ?? "";
        set => DisplayFromLabel.Text = value;
    }

    public NavigationBar()
    {
        InitializeComponent();

        RollingBtn.Click    += (s, e) => RollingToggled?.Invoke(this, EventArgs.Empty);
        // Runs the setter once so the padded label and pill brushes for the default true are
        // applied over the markup's plain content.
        IsRolling = _isRolling;  // apply initial state
        JumpBackBtn.Click   += (s, e) => JumpBack?.Invoke(this, EventArgs.Empty);
        StepBackBtn.Click   += (s, e) => StepBack?.Invoke(this, EventArgs.Empty);
        StepFwdBtn.Click    += (s, e) => StepForward?.Invoke(this, EventArgs.Empty);
        JumpFwdBtn.Click    += (s, e) => JumpForward?.Invoke(this, EventArgs.Empty);
        PlayPauseBtn.Click  += (s, e) => PlayPauseToggled?.Invoke(this, EventArgs.Empty);

        // Column 2 hidden until ShowPlayButton is set
        NavGrid.ColumnDefinitions[2].Width = new Avalonia.Controls.GridLength(0);

        ToolTip.SetTip(RollingBtn,   "ROLLING: auto-follow latest data. MANUAL: fixed window.");
        ToolTip.SetTip(JumpBackBtn,  "Go to start of recording (T=0)");
        ToolTip.SetTip(StepBackBtn,  "Step back one division");
        ToolTip.SetTip(PlayPauseBtn, "Play / Pause");
        ToolTip.SetTip(StepFwdBtn,   "Step forward one division");
        ToolTip.SetTip(JumpFwdBtn,   "Jump to latest data and resume rolling");
    }
}
