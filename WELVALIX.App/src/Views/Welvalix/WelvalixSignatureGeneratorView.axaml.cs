/*
 * Builds the signature-generator panel entirely in code: three steppers and four latch pills, each
 * click re-raised as a parameterless event for the host to act on. State flows back in through the
 * Set methods, which only change how pills and steppers look. Layout is one Columns flag that
 * starts false (stacked). ToggleLayout and SetColumns change the flag and rebuild the LayoutHost
 * content through ApplyLayout. The view never reads the layout store itself, so a host must call
 * SetColumns to match the stored choice.
 */
using WELVALIX.App.Controls;
using WELVALIX.App.Theming;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Sig Gen body as a UserControl: the three steppers (Voltage / Resistance /
/// Frequency) stacked or side-by-side, with the Limit / Auto / Comet pills on the
/// Voltage and Frequency heads. The 5V/Auto-Voltage/Auto-Frequency/Comet/Degauss
/// toggles are operator-session state — they NEVER persist to ASPS or the .welvalix-oed file.
///
/// Hosted by WelvalixSignatureGeneratorWindow (the WYSIWYG diagram) and, from this
/// session, directly inside Settings' SignatureGeneratorTab.axaml's HOST region
/// (the second SIG GEN diagram). Stacked-vs-horizontal layout is the same
/// SysConfig-backed WelvalixSigGenLayoutStore for both surfaces — flipping one
/// flips both (user request 2026-05-13).
/// </summary>
public partial class WelvalixSignatureGeneratorView : UserControl
{
    /// <summary>
    /// Diagram steppers — the Caster menu's live signature panel and the
    /// Signature Generator box. Lower/raise only the next probe drive; these
    /// never register HIGH/LOW pairs with the parent window's MIDI numpad.
    /// </summary>
    public IncDecControl VoltageCtl { get; }
    /// <summary>
    /// Get-only and assigned once in the constructor, so hosts always see the same stepper
    /// instances across layout rebuilds.
    /// </summary>
    public IncDecControl ResistanceCtl { get; }
    public IncDecControl FrequencyCtl { get; }

    // Limit + Auto live on the respective control faces as sub-controls.
    private readonly WelvalixPillButton _limitPill;
    /// <summary>
    /// The Voltage box owns this pill and _limitPill; the Frequency box owns _autoPill and
    /// _cometPill.
    /// </summary>
    private readonly WelvalixPillButton _autoVoltagePill;
    /// <summary>
    /// Despite its name, this is the Auto Frequency pill, and its clicks raise AutoToggled.
    /// </summary>
    private readonly WelvalixPillButton _autoPill;
    private readonly WelvalixPillButton _cometPill;

    // Event paths for the diagram's manual steppers and latched overrides.
    // Step events from the diagram's three IncDecControl steppers, and "-" face
    // click events from the auto-mode buttons on the respective rows. They
    // don't carry up/down/value payloads: the View just forwards each event
    // (the ViewModel does the step math, the spec's applied-value readout, the
    // IPC, and the auto-mode toggles).
    public event System.Action? VoltageIncremented;
    /// <summary>
    /// Each stepper event fires once per click with no payload, so a handler must work out the new
    /// value itself.
    /// </summary>
    public event System.Action? VoltageDecremented;
    public event System.Action? ResistanceIncremented;
    public event System.Action? ResistanceDecremented;
    public event System.Action? FrequencyIncremented;
    public event System.Action? FrequencyDecremented;
    /// <summary>
    /// The pill events fire on every click without an on/off argument; the latched state only comes
    /// back through the SetXxxActive methods.
    /// </summary>
    public event System.Action? LimitToggled;
    public event System.Action? AutoToggled;
    public event System.Action? AutoVoltageToggled;
    public event System.Action? CometToggled;

    /// <summary>Column (horizontal-band) vs arced (stacked) layout for this instance.</summary>
    public bool Columns { get; private set; }

    public WelvalixSignatureGeneratorView()
    {
        // Must run first, because ApplyLayout at the end of the constructor assigns
        // LayoutHost.Child.
        InitializeComponent();

        // ------- Build the three diagram boxes --------
        VoltageCtl    = new IncDecControl { Label = "Voltage",    Value = "-", ContentAlignment = VerticalAlignment.Top };
        ResistanceCtl = new IncDecControl { Label = "Resistance", Value = "-", ContentAlignment = VerticalAlignment.Top };
        FrequencyCtl  = new IncDecControl { Label = "Frequency",  Value = "-", ContentAlignment = VerticalAlignment.Top };

        // Explain each stepper and the number it changes — previously these
        // controls said nothing, leaving the operator to guess which knob they
        // were turning (or assume a value had no effect).
        Avalonia.Controls.ToolTip.SetTip(VoltageCtl,
            "Lower / raise the test voltage one step. Higher voltage drives more current through the part.");
        Avalonia.Controls.ToolTip.SetTip(ResistanceCtl,
            "Lower / raise the source resistance one step. Sets how hard the signature is driven (current ≈ voltage / resistance).");
        Avalonia.Controls.ToolTip.SetTip(FrequencyCtl,
            "Lower / raise the test frequency one step. Frequency reveals capacitance and inductance in the V-I loop.");

        // The lambdas drop sender and args; with no subscriber the null-conditional turns a click
        // into a no-op.
        VoltageCtl.Incremented    += (_, _) => VoltageIncremented?.Invoke();
        VoltageCtl.Decremented    += (_, _) => VoltageDecremented?.Invoke();
        ResistanceCtl.Incremented += (_, _) => ResistanceIncremented?.Invoke();
        ResistanceCtl.Decremented += (_, _) => ResistanceDecremented?.Invoke();
        FrequencyCtl.Incremented  += (_, _) => FrequencyIncremented?.Invoke();
        FrequencyCtl.Decremented  += (_, _) => FrequencyDecremented?.Invoke();

        // Limit + Auto + Comet latch pills sit on the Voltage / Frequency
        // boxes as small sub-buttons under the value row. They are NOT persisted to ASPS or files.
        _limitPill = new WelvalixPillButton { Label = "Limit 5V/10mA", HorizontalAlignment = HorizontalAlignment.Left };
        Avalonia.Controls.ToolTip.SetTip(_limitPill,
            "Logic-safe mode: cap probe drive at ±5 V and floor the series resistance so current can't exceed 10 mA. Protects sensitive logic; toggle off for the full range.");
        // Clicking the pill does not change its own look here; it only raises LimitToggled, and
        // the highlight changes when the host calls SetLimitActive.
        _limitPill.Clicked += (_, _) => LimitToggled?.Invoke();

        _autoVoltagePill = new WelvalixPillButton { Label = "Auto Voltage", HorizontalAlignment = HorizontalAlignment.Left };
        Avalonia.Controls.ToolTip.SetTip(_autoVoltagePill,
            "Auto-voltage: while engaged, drops the voltage until a part that won't settle becomes stable, or (when Auto Frequency is off) raises it to the biggest still-stable signal, respecting the 5V/10mA limit. Returns to your set voltage when you lift the probe. Latched. Can run alongside Auto Frequency: Auto Frequency finds the eye first, and only if the part still won't settle does Auto Voltage then drop the voltage.");
        _autoVoltagePill.Clicked += (_, _) => AutoVoltageToggled?.Invoke();
        // Right and bottom margins of 6 and 3 px space the pills apart, both side by side and
        // between rows when the WrapPanel wraps on a narrow box.
        _limitPill.Margin       = new Thickness(0, 0, 6, 3);
        _autoVoltagePill.Margin = new Thickness(0, 0, 6, 3);
        // IncDecControl.SubContent renders below the centred value/notation group
        // but above the "Edit" widen affordance. Voltage owns Limit and Auto Voltage;
        // Frequency owns Auto and Comet so the auto-mode can latch independently of the
        // logic-safe clamp.
        VoltageCtl.SubContent = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children = { _limitPill, _autoVoltagePill }
        };

        // This pill shares the Frequency box with Comet, so frequency auto-mode can latch
        // separately from the Limit clamp on the Voltage box.
        _autoPill = new WelvalixPillButton { Label = "Auto Frequency", HorizontalAlignment = HorizontalAlignment.Left };
        Avalonia.Controls.ToolTip.SetTip(_autoPill,
            "Auto-frequency: while engaged, finds the test frequency that most opens the V-I eye of whatever you're probing, then resets to 100 Hz when you lift the probe, ready for the next part. Latched; toggle off to hold a fixed frequency.");
        _autoPill.Clicked += (_, _) => AutoToggled?.Invoke();

        _cometPill = new WelvalixPillButton { Label = "Comet", HorizontalAlignment = HorizontalAlignment.Left };
        Avalonia.Controls.ToolTip.SetTip(_cometPill,
            "Comet: a moving dot that rides the live V-I trace to show which way the loop is travelled. A capacitor and an inductor draw the same ellipse, so the spin direction is the only thing that tells them apart. Default off.");
        _cometPill.Clicked += (_, _) => CometToggled?.Invoke();
        _autoPill.Margin  = new Thickness(0, 0, 6, 3);
        _cometPill.Margin = new Thickness(0, 0, 6, 3);
        // SubContent is set once; later layout rebuilds move the whole stepper, so these pill rows
        // go with it.
        FrequencyCtl.SubContent = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children = { _autoPill, _cometPill }
        };

        // The first render uses Columns false, so the panel is stacked until a caller picks the
        // band layout.
        ApplyLayout();
    }

    // Active-state setters: the window calls these from the ViewModel's
    // property-change hookup so the pills render their latched state.
    public void SetLimitActive(bool active) => _limitPill.IsActive = active;
    /// <summary>
    /// These setters only push display state into the pills, and the view keeps no copy of the
    /// flags.
    /// </summary>
    public void SetAutoActive(bool active)  => _autoPill.IsActive  = active;
    public void SetAutoVoltageActive(bool active) => _autoVoltagePill.IsActive = active;
    public void SetCometActive(bool active) => _cometPill.IsActive = active;

    /// <summary>
    /// Enable / disable the three steppers together; disabled steppers are greyed.
    /// </summary>
    public void SetControlsEnabled(bool on)
    {
        // A fresh array of the three steppers is built on every call. Both IsEnabled and Opacity
        // are set, so enabling again restores full opacity 1.0 after a 0.4 dim.
        foreach (var ctl in new Control[] { VoltageCtl, ResistanceCtl, FrequencyCtl })
        {
            ctl.IsEnabled = on;
            ctl.Opacity = on ? 1.0 : 0.4;
        }
    }

    /// <summary>Flip the layout and re-render in place.</summary>
    public void ToggleLayout()
    {
        // Unlike SetColumns there is no early return, because the value always changes here.
        Columns = !Columns;
        ApplyLayout();
    }

    /// <summary>
    /// Set the layout to an explicit value and re-render. No-op when unchanged.
    /// Called by the Settings Signature Generator tab as a callback when the
    /// user picks a layout in Settings — guarantees the caster window matches
    /// the Settings selection regardless of any missed Avalonia binding
    /// refresh. (Bound two-way on the diagram's LayoutRadios; the click
    /// handler invokes this directly as well, in case AvaloniaList-of-
    /// RadioButton binding propagation doesn't fire selection updates
    /// reliably in this Avalonia version.)
    /// </summary>
    public void SetColumns(bool columns)
    {
        // An unchanged value returns early, so the whole panel tree is not rebuilt for nothing.
        if (Columns == columns) return;
        Columns = columns;
        ApplyLayout();
    }

    /// <summary>
    /// Build the container swapped into the LayoutHost: the three steppers
    /// arranged as a horizontal band (Columns) or stacked (arced), followed
    /// by a divider line below them in a vertical stack.
    /// </summary>
    private void ApplyLayout()
    {
        // Divider colour comes from the recipe's "Generic" banner colour via
        // the colour registry. Hex literals are forbidden (see CLAUDE.md's
        // COLOUR THEME section); the fallback is transparent so the divider
        // disappears rather than rendering an off-theme straylight black
        // line when no scheme is loaded yet.
        IBrush dividerBrush = PillPalette.Brush("colourBannerGeneric");

        // The same three stepper objects are reused on every call, so their values, tooltips,
        // pills and event hookups carry over between layouts.
        Control steppers = SectionLayout.Arrange(
            new Control[] { VoltageCtl, ResistanceCtl, FrequencyCtl },
            Columns, dividerBrush);
        // A 6 px top margin separates the steppers from whatever sits above the view.
        steppers.Margin = new Thickness(0, 6, 0, 0);

        // The divider uses the same brush lookup as the steppers, so both change together when the
        // palette entry changes.
        Control divider = SectionDivider.Line(dividerBrush);
        divider.Margin = new Thickness(0, 6, 0, 0);   // sit 6 px below the steppers

        // A vertical stack keeps the divider under the steppers in both the band and the stacked
        // layout.
        var root = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Children = { steppers, divider }
        };

        // Replacing Child drops the previous container, so each call leaves exactly one layout in
        // the host.
        LayoutHost.Child = root;
    }
}
