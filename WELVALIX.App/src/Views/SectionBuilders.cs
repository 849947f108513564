/*
 * Turns a ribbon section definition into an Avalonia control tree, picking a layout from the
 * section's type string and reading per-section options from its loosely typed config dictionary.
 * The wired Build entry point wraps the caller's parameter callback so that each click first moves
 * the help context to the section's anchor. It then hands that callback to a type-specific
 * builder, which hooks control events to dotted command keys such as
 * "{section.Id}.incrementVoltage". The second Build overload makes the same kinds of layouts
 * without any event wiring, and the wired overload falls back to it for types it does not handle.
 * Both overloads store the ribbon column count in a static field before dispatching, and the
 * builders read that field while deciding whether to use compact layouts, so it only holds for the
 * build that is in progress.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using WELVALIX.App.Controls;
using WELVALIX.App.Theming;
using WELVALIX.Core.Instruments;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Views;

/// <summary>
/// Builds Avalonia controls for ribbon sections based on their declared type.
/// Each section type gets a purpose-built control layout.
/// </summary>
public static class SectionBuilders
{
    /// <summary>
    /// Resolves a DUT-icon name (e.g. "dut_NPN") to an Avalonia Bitmap for the given
    /// selected/hover state. A null return leaves the button without its icon.
    /// </summary>
    public delegate Bitmap? DutIconResolver(string iconName, bool selected, bool hover);

    /// <summary>
    /// Builds the wired control for a ribbon section, dispatching on the section type.
    /// Types without a wired builder fall back to <see cref="Build(TileDef, int)"/>.
    /// </summary>
    public static Control Build(
        TileDef section,
        Action<string, object> onParameter,
        DutIconResolver? dutIconResolver = null,
        Func<string, bool>? isDutSelected = null,
        Func<string, bool>? isDutVisible = null,
        Func<string, string?>? dutHelpAnchorLookup = null,
        Action<string>? setHelpContext = null,
        int ribbonColumnCount = 2,
        IReadOnlyList<string>? dutSubset = null,
        bool buttonOnBlack = false)
    {
        // This is stored before any builder runs because every builder reads the static field
        // through RibbonCompactPolicy.IsCompact during this same call; building two ribbons with
        // different column counts one after the other is fine, but this value is overwritten on
        // every call.
        _ribbonColumnCount = ribbonColumnCount;
        // Every builder below receives the wrapped callback, so all their command keys also move
        // the help context; when no setter or anchor exists the original callback is passed
        // through as is.
        var wrappedOnParameter = WrapForHelpAnchor(onParameter, setHelpContext, section.HelpAnchor);
        // Unknown types go to the unwired overload, which is called without a column count and so
        // resets the static field to its default of 2 for that build; deviceType gets the DUT
        // arguments as well, and liveStatus needs no callback because it has no inputs.
        return section.Type switch
        {
            "rangeSelector" => BuildRangeSelectorWired(section, wrappedOnParameter),
            "sampling" => BuildSamplingWired(section, wrappedOnParameter),
            "sampleRate" => BuildSampleRateWired(section, wrappedOnParameter),
            "averaging" => BuildAveragingWired(section, wrappedOnParameter),
            "biasSource" => BuildBiasSourceWired(section, wrappedOnParameter),
            "timebase" => BuildTimebaseWired(section, wrappedOnParameter),
            "yScale" => BuildYScaleWired(section, wrappedOnParameter),
            "collectorSupply" => BuildCollectorSupplyWired(section, wrappedOnParameter),

            "collectorVoltage" => BuildCollectorVoltageWired(section, wrappedOnParameter),
            "collectorCurrent" => BuildCollectorCurrentWired(section, wrappedOnParameter),
            "collectorPower" => BuildCollectorPowerWired(section, wrappedOnParameter),
            "stepGenerator" => BuildStepGeneratorWired(section, wrappedOnParameter),
            "stepSize" => BuildStepSizeWired(section, wrappedOnParameter),
            "stepOffset" => BuildStepOffsetWired(section, wrappedOnParameter),
            "stepCount" => BuildStepCountWired(section, wrappedOnParameter),
            "stepClamp" => BuildStepClampWired(section, wrappedOnParameter),
            "liveStatus" => BuildLiveStatus(section),
            "deviceType" => BuildDeviceTypeWired(section, wrappedOnParameter, dutIconResolver, isDutSelected, isDutVisible,
                dutHelpAnchorLookup, setHelpContext, dutSubset, buttonOnBlack),
            "acquisitionMode" => BuildAcquisitionModeWired(section, wrappedOnParameter),
            _ => Build(section),
        };
    }

    /// <summary>
    /// Wraps the section's parameter callback so that any invocation also updates the
    /// app-level help/tooltip context to the section's anchor. Routing invocations through
    /// the section's callback (rather than eager setHelpContext at build time) is what
    /// makes the behaviour click-driven: only interactions with controls inside this
    /// specific section switch the cached anchor, leaving other sections untouched.
    /// </summary>
    private static Action<string, object> WrapForHelpAnchor(
        Action<string, object> onParameter,
        Action<string>? setHelpContext,
        string? sectionAnchor)
    {
        // With no setter, or a null or empty anchor, there is nothing to update, so the original
        // delegate is returned and no extra closure is made.
        if (setHelpContext == null || string.IsNullOrEmpty(sectionAnchor))
            return onParameter;
        // Example: with the anchor "bias" a click that sends ("ch1.togglePolarity", true) first
        // calls setHelpContext("bias") and then forwards the same key and value unchanged.
        return (key, value) =>
        {
            // The help context is set before the forwarded call, so anything the parameter handler
            // does already sees the new anchor.
            setHelpContext(sectionAnchor);
            onParameter(key, value);
        };
    }

    /// <summary>
    /// Grid of device-type buttons, built against the subset of DUT tags supplied by the caller.
    /// Each button shows a 48 px icon above its label.
    /// </summary>
    private static Control BuildDeviceTypeWired(TileDef section, Action<string, object> onParameter,
        DutIconResolver? dutIconResolver, Func<string, bool>? isDutSelected, Func<string, bool>? isDutVisible,
        Func<string, string?>? dutHelpAnchorLookup, Action<string>? setHelpContext,
        IReadOnlyList<string>? dutSubset = null, bool buttonOnBlack = false)
    {
        // 6-column grid. Each button packs its icon + label into the 72 px button height
        // (48 px icon at top, label below).
        var grid = new UniformGrid { Columns = 6 };

        // An explicit DUT subset is required.
        var resolvedSubset = dutSubset
            ?? throw new ArgumentNullException(nameof(dutSubset),
                "deviceType section requires an explicit DUT subset since 2026-05-20.");

        // With buttonOnBlack the buttons use a black background instead of the dark ribbon background.
        IBrush btnBg = buttonOnBlack ? new SolidColorBrush(Color.FromRgb(0, 0, 0)) : WelvalixColours.DarkBgBrush;

        // One button per tag, in the caller's order; tags repeated in the subset produce duplicate
        // buttons with the same Name.
        foreach (var tag in resolvedSubset)
        {
            // Unknown tags still get an icon name, because DutTagToIconName falls back to the NPN
            // icon.
            var iconName = DutTagToIconName(tag);

            // Stretch.None draws the bitmap at its own pixel size inside the 48 px box rather than
            // scaling it to fit.
            var img = new Image { Width = 48, Height = 48, Stretch = Avalonia.Media.Stretch.None };
            // Without a resolver the Image stays empty and only the label shows.
            if (dutIconResolver != null)
            {
                // Selection is read once here for the initial icon; only the hover handlers read
                // it again later.
                var selected = isDutSelected?.Invoke(tag) ?? false;
                // hover=false because nothing is under the pointer while the control is being
                // built.
                var bmp = dutIconResolver(iconName, selected, false);
                if (bmp != null) img.Source = bmp;
            }

            // Stack: icon over label, both centred within the 72 px button.
            var content = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1,
            };
            // Icon first so it sits above the label in the vertical stack.
            content.Children.Add(img);
            // Label size comes from the FontXS resource, 9 when it is not defined.
            content.Children.Add(new TextBlock
            {
                Text = DutLabel(tag),
                FontSize = (Application.Current?.FindResource("FontXS") as double?) ?? 9,
                Foreground = WelvalixColours.WhiteBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
            });

            // Tag carries the DUT identifier sent to the instrument when this button is selected.
            // Name carries the same identifier with a section prefix so buttons of different
            // sections sharing the same Tag can be told apart.
            var btn = new Button
            {
                Tag = tag,
                Name = $"{section.Id}_dut_{tag}",
                Height = 72,
                Padding = new Avalonia.Thickness(0),
                Background = (isDutSelected?.Invoke(tag) ?? false) ? WelvalixColours.BlueBrush : btnBg,
                BorderThickness = new Avalonia.Thickness(0),
                Content = content,
                Classes = { "dut" },
                IsVisible = isDutVisible?.Invoke(tag) ?? true,
            };

            // Tooltip text comes from DutTooltip, which returns the raw tag for tags it does not
            // list.
            ToolTip.SetTip(btn, DutTooltip(tag));

            // Per-button copy of the tag that the Click closure reads.
            var capturedDut2 = tag;
            // The click sends the DUT tag as the value of "{section.Id}.selectDut"; this method
            // never recolours the button after a click, so the highlight only changes when the
            // hover handlers run.
            btn.Click += (_, _) =>
            {
                // Per-button help anchor override: different DUTs live on different Help
                // sections, so the help context follows whichever device button was clicked.
                var dutAnchor = dutHelpAnchorLookup?.Invoke(capturedDut2);
                // A null anchor from the lookup leaves the help context as it is before the
                // parameter call.
                if (dutAnchor != null) setHelpContext?.Invoke(dutAnchor);
                // The DUT anchor is applied before onParameter runs, and onParameter may itself
                // set the section anchor if it is the wrapped callback.
                onParameter($"{section.Id}.selectDut", capturedDut2);
            };

            // Hover swap of background and icon. The black-background variant
            // (buttonOnBlack=true) skips the hover logic.
            if (dutIconResolver != null && !buttonOnBlack)
            {
                // These locals hold the exact image, icon name, button and tag that the two
                // pointer closures below work on.
                var capturedImg = img;
                var capturedIcon = iconName;
                var capturedBtn = btn;
                var capturedTag = tag;
                // On enter, selection is asked for again so the hover colour and icon reflect the
                // current selection, not the one in force at build time.
                btn.PointerEntered += (_, _) =>
                {
                    // Missing isDutSelected counts as not selected.
                    var sel = isDutSelected?.Invoke(capturedTag) ?? false;
                    // A selected button gets the blue hover brush, any other gets a fresh
                    // fixed-colour brush on every entry.
                    capturedBtn.Background = sel ? WelvalixColours.BlueHoverBrush : new SolidColorBrush(Color.Parse("#1A1A1A"));
                    // hover=true requests the hover variant of the icon; a null result keeps
                    // whatever bitmap is already showing.
                    var hoverBmp = dutIconResolver(capturedIcon, sel, true);
                    if (hoverBmp != null) capturedImg.Source = hoverBmp;
                };
                // On exit, background and icon return to their resting state for the current
                // selection.
                btn.PointerExited += (_, _) =>
                {
                    var sel = isDutSelected?.Invoke(capturedTag) ?? false;
                    // Unselected buttons return to the dark ribbon brush; this path only runs when
                    // buttonOnBlack is false, so it matches the background set at build time.
                    capturedBtn.Background = sel ? WelvalixColours.BlueBrush : WelvalixColours.DarkBgBrush;
                    // Same resolver with hover=false, so the icon swaps back only if the resolver
                    // returns a bitmap.
                    var normBmp = dutIconResolver(capturedIcon, sel, false);
                    if (normBmp != null) capturedImg.Source = normBmp;
                };
            }

            // UniformGrid with 6 columns places buttons row by row, so the 7th tag starts a second
            // row.
            grid.Children.Add(btn);
        }
        // Hidden buttons (isDutVisible false) still occupy their grid cell in a UniformGrid.
        return grid;
    }

    /// <summary>
    /// DUT tag -> abbreviated button label (NENH -> N-ENH, NJFET -> N-JFET, TRIACQ1 -> TRIAC Q1, ...).
    /// Other tags pass through verbatim.
    /// </summary>
    private static string DutLabel(string tag) => tag switch
    {
        "NENH" => "N-ENH",
        "PENH" => "P-ENH",
        "NDEPL" => "N-DEPL",
        "PDEPL" => "P-DEPL",
        "NJFET" => "N-JFET",
        "PJFET" => "P-JFET",
        "TRIACQ1" => "TRIAC Q1",
        "TRIACQ2" => "TRIAC Q2",
        "TRIACQ3" => "TRIAC Q3",
        "TRIACQ4" => "TRIAC Q4",
        _ => tag,
    };

    /// <summary>
    /// Human-readable tooltip per DUT tag; unknown tags show the tag itself.
    /// </summary>
    private static string DutTooltip(string tag) => tag switch
    {
        "NPN" => "NPN bipolar transistor",
        "PNP" => "PNP bipolar transistor",
        "NENH" => "N-channel enhancement MOSFET",
        "PENH" => "P-channel enhancement MOSFET",
        "NDEPL" => "N-channel depletion MOSFET",
        "PDEPL" => "P-channel depletion MOSFET",
        "NJFET" => "N-channel JFET",
        "PJFET" => "P-channel JFET",
        "DIODE" => "Diode",
        "ZENER" => "Zener",
        "OPTO" => "Opto-coupler",
        "SCR" => "Silicon-controlled rectifier",
        "TRIACQ1" => "Triac Quadrant 1",
        "TRIACQ2" => "Triac Quadrant 2",
        "TRIACQ3" => "Triac Quadrant 3",
        "TRIACQ4" => "Triac Quadrant 4",
        _ => tag,
    };

    /// <summary>
    /// Maps a DUT tag to the icon name passed to the resolver; note OPTO uses a longer name, and
    /// any unlisted tag gets the NPN icon instead of an error.
    /// </summary>
    private static string DutTagToIconName(string tag) => tag switch
    {
        "NPN" => "dut_NPN",
        "PNP" => "dut_PNP",
        "NENH" => "dut_NENH",
        "PENH" => "dut_PENH",
        "NDEPL" => "dut_NDEPL",
        "PDEPL" => "dut_PDEPL",
        "NJFET" => "dut_NJFET",
        "PJFET" => "dut_PJFET",
        "DIODE" => "dut_DIODE",
        "ZENER" => "dut_ZENER",
        "OPTO" => "dut_OPTOCOUPLER",
        "SCR" => "dut_SCR",
        "TRIACQ1" => "dut_TRIACQ1",
        "TRIACQ2" => "dut_TRIACQ2",
        "TRIACQ3" => "dut_TRIACQ3",
        "TRIACQ4" => "dut_TRIACQ4",
        _ => "dut_NPN",
    };

    /// <summary>
    /// Read-only readout panel: one row per configured field, label on the left and a value block
    /// on the right, with no input events and so no command keys.
    /// </summary>
    private static Control BuildLiveStatus(TileDef section)
    {
        // LiveStatusConfig parses the section's config; its Fields order fixes the row order.
        var config = LiveStatusConfig.FromSection(section);
        // Vertical stack, one child grid per field.
        var panel = new StackPanel { Spacing = 2 };

        // Each value TextBlock is named "{section.Id}_{source}" so writers can find it.
        foreach (var field in config.Fields)
        {
            // "Auto,*" keeps the label at its natural width and gives the value all remaining
            // width, so right alignment pushes it to the far edge.
            var rowGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Margin = new Avalonia.Thickness(0, 1, 0, 1),
            };

            // Label goes in column 0 by default, as no Grid.SetColumn call is made for it.
            rowGrid.Children.Add(new TextBlock
            {
                Text = field.Label,
                Foreground = new SolidColorBrush(Color.Parse("#AAAAAA")),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Margin = new Avalonia.Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });

            // The value TextBlock is the part other code updates, found through the Name built
            // from section Id and field Source.
            var value = new TextBlock
            {
                Name = section.Id + "_" + field.Source,
                Text = "-",
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Column 1 is the star column, so the value fills the remaining width.
            Grid.SetColumn(value, 1);
            rowGrid.Children.Add(value);

            // Each row is added as its own grid so label widths do not line up across rows.
            panel.Children.Add(rowGrid);
        }

        // An empty Fields list yields an empty panel.
        return panel;
    }

    // ---- Param Chain sections ----

    private static Control BuildSingleIncDecWired(TileDef section, Action<string, object> onParameter, string label, string defaultValue, string verbSuffix)
    {
        // Shared shape for single-stepper sections: one IncDecControl in a panel, with no option
        // row.
        var panel = new StackPanel { Spacing = 2 };
        // Compact mode depends on the static column count set by Build and on the section itself.
        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);
        // Example: section "cs" with verbSuffix "Voltage" gets the control name "cs_voltage" and
        // sends "cs.incrementVoltage" / "cs.decrementVoltage"; the suffix keeps its case in the
        // keys and is lowercased only in the Name.
        var inc = new IncDecControl { Name = section.Id + "_" + verbSuffix.ToLowerInvariant(), Label = label, Value = defaultValue, Compact = compact };
        // Steppers send only a direction through the key; the value is always true, so the
        // receiver must step by its own rules.
        inc.Incremented += (_, _) => onParameter(section.Id + ".increment" + verbSuffix, true);
        inc.Decremented += (_, _) => onParameter(section.Id + ".decrement" + verbSuffix, true);
        panel.Children.Add(inc);
        return panel;
    }

    /// <summary>
    /// Maximum-voltage stepper with a polarity pill and an Auto Z pill under it.
    /// </summary>
    private static Control BuildCollectorVoltageWired(TileDef section, Action<string, object> onParameter)
    {
        var panel = new StackPanel { Spacing = 2 };
        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);
        // "-30 V" is only the initial text; nothing in this method changes it after a click, and
        // the Name lets other code locate the control.
        var incVoltage = new IncDecControl { Name = section.Id + "_voltage", Label = "Maximum Voltage", Value = "-30 V", Compact = compact };
        incVoltage.Incremented += (_, _) => onParameter(section.Id + ".incrementVoltage", true);
        incVoltage.Decremented += (_, _) => onParameter(section.Id + ".decrementVoltage", true);
        panel.Children.Add(incVoltage);
        // Pill text is also only the initial label; the click sends a toggle key rather than a new
        // value.
        var polBtn = CreateSmallButton("Negative"); polBtn.Name = section.Id + "_polarity";
        polBtn.Click += (_, _) => onParameter(section.Id + ".togglePolarity", true);
        var autoZBtn = CreateSmallButton("Auto Z=270 R"); autoZBtn.Name = section.Id + "_autoZ";
        // A cycle key is used here, as opposed to the toggle key of the polarity pill, so the
        // receiver is free to step through more than two states.
        autoZBtn.Click += (_, _) => onParameter(section.Id + ".cycleAutoZ", true);
        // The option row goes into SubContent so it appears inside the stepper control and not as
        // a separate panel child.
        incVoltage.SubContent = CompactSectionLayout.BuildLeftRightOptionRow(polBtn, autoZBtn, compact);
        return panel;
    }

    /// <summary>
    /// Maximum-current stepper with one pulse-mode pill.
    /// </summary>
    private static Control BuildCollectorCurrentWired(TileDef section, Action<string, object> onParameter)
    {
        var panel = new StackPanel { Spacing = 2 };
        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);
        var incCurrent = new IncDecControl { Name = section.Id + "_current", Label = "Maximum Current", Value = "-100 mA", Compact = compact };
        incCurrent.Incremented += (_, _) => onParameter(section.Id + ".incrementCurrent", true);
        incCurrent.Decremented += (_, _) => onParameter(section.Id + ".decrementCurrent", true);
        panel.Children.Add(incCurrent);
        var pulseBtn = CreateSmallButton("Continuous"); pulseBtn.Name = section.Id + "_pulse";
        pulseBtn.Click += (_, _) => onParameter(section.Id + ".cyclePulse", true);
        // BuildOptionButtonRow receives a one-element list, so the same row layout is used as in
        // sections with several pills.
        incCurrent.SubContent = CompactSectionLayout.BuildOptionButtonRow(new List<Control> { pulseBtn }, compact);
        return panel;
    }

    /// <summary>
    /// Maximum-power stepper with two text blocks under it for a reading and a warning, neither of
    /// which has input events.
    /// </summary>
    private static Control BuildCollectorPowerWired(TileDef section, Action<string, object> onParameter)
    {
        var panel = new StackPanel { Spacing = 2 };
        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);
        var incPower = new IncDecControl { Name = section.Id + "_power", Label = "Maximum Power", Value = "1 W", Compact = compact };
        incPower.Incremented += (_, _) => onParameter(section.Id + ".incrementPower", true);
        incPower.Decremented += (_, _) => onParameter(section.Id + ".decrementPower", true);
        panel.Children.Add(incPower);
        // Starts empty; its Name "{section.Id}_actual" lets other code fill it in.
        var actual = new TextBlock { Name = section.Id + "_actual", Text = "", FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#AAAAAA")) };
        // The warning starts hidden as well as empty, so showing it means both setting text and
        // flipping IsVisible.
        var warning = new TextBlock { Name = section.Id + "_warning", Text = "", FontSize = 12, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Color.Parse("#FF4444")), IsVisible = false };
        // The reading and warning sit side by side inside the stepper; with the warning hidden the
        // horizontal panel leaves no space for it.
        incPower.SubContent = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6,
            Children = { actual, warning }
        };
        return panel;
    }

    /// <summary>
    /// Step-size stepper with polarity and current/voltage mode pills laid out left and right.
    /// </summary>
    private static Control BuildStepSizeWired(TileDef section, Action<string, object> onParameter)
    {
        var panel = new StackPanel { Spacing = 2 };
        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);
        var incStep = new IncDecControl { Name = section.Id + "_step", Label = "Step Size", Value = "-5 uA", Compact = compact };
        incStep.Incremented += (_, _) => onParameter(section.Id + ".incrementStep", true);
        incStep.Decremented += (_, _) => onParameter(section.Id + ".decrementStep", true);
        panel.Children.Add(incStep);
        var polBtn = CreateSmallButton("Negative"); polBtn.Name = section.Id + "_polarity";
        // Step polarity and mode have their own key names, separate from the collector's
        // togglePolarity.
        polBtn.Click += (_, _) => onParameter(section.Id + ".toggleStepPolarity", true);
        var modeBtn = CreateSmallButton("Current Mode"); modeBtn.Name = section.Id + "_mode";
        modeBtn.Click += (_, _) => onParameter(section.Id + ".toggleStepMode", true);
        incStep.SubContent = CompactSectionLayout.BuildLeftRightOptionRow(polBtn, modeBtn, compact);
        return panel;
    }

    /// <summary>
    /// Offset-level stepper with polarity and range pills and a centred hidden warning line below
    /// them.
    /// </summary>
    private static Control BuildStepOffsetWired(TileDef section, Action<string, object> onParameter)
    {
        var panel = new StackPanel { Spacing = 2 };
        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);
        var incOffset = new IncDecControl { Name = section.Id + "_offset", Label = "Offset Level", Value = "0 nA", Compact = compact };
        incOffset.Incremented += (_, _) => onParameter(section.Id + ".incrementOffset", true);
        incOffset.Decremented += (_, _) => onParameter(section.Id + ".decrementOffset", true);
        panel.Children.Add(incOffset);
        var polBtn = CreateSmallButton("Positive"); polBtn.Name = section.Id + "_polarity";
        polBtn.Click += (_, _) => onParameter(section.Id + ".toggleOffsetPolarity", true);
        var rangeBtn = CreateSmallButton("Range: 0-200 uA"); rangeBtn.Name = section.Id + "_range";
        // Range changes use a cycle key, so the receiver decides the order of ranges.
        rangeBtn.Click += (_, _) => onParameter(section.Id + ".cycleOffsetRange", true);
        // Hidden and empty until other code finds "{section.Id}_warning" and sets both its text
        // and visibility.
        var warning = new TextBlock { Name = section.Id + "_warning", Text = "", FontSize = 12, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Color.Parse("#FF4444")), HorizontalAlignment = HorizontalAlignment.Center, IsVisible = false };
        // Vertical stack: the pill row first and the warning underneath, both inside the stepper.
        incOffset.SubContent = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                CompactSectionLayout.BuildLeftRightOptionRow(polBtn, rangeBtn, compact),
                warning,
            }
        };
        return panel;
    }

    /// <summary>
    /// Step-count stepper with a maximum readout label on the left and a base/gate pulse pill on
    /// the right.
    /// </summary>
    private static Control BuildStepCountWired(TileDef section, Action<string, object> onParameter)
    {
        var panel = new StackPanel { Spacing = 2 };
        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);
        var incCount = new IncDecControl { Name = section.Id + "_count", Label = "Step", Value = "6", Compact = compact };
        incCount.Incremented += (_, _) => onParameter(section.Id + ".incrementCount", true);
        incCount.Decremented += (_, _) => onParameter(section.Id + ".decrementCount", true);
        panel.Children.Add(incCount);
        // A TextBlock and not a button, so the left slot of this option row has no click action.
        var maxLabel = new TextBlock { Name = section.Id + "_max", Text = "Max: -30 uA", FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#AAAAAA")), VerticalAlignment = VerticalAlignment.Center };
        var bgBtn = CreateSmallButton("Continuous"); bgBtn.Name = section.Id + "_bgPulse";
        bgBtn.Click += (_, _) => onParameter(section.Id + ".cycleBaseGatePulse", true);
        // BuildLeftRightOptionRow accepts any two controls, which is what allows a label on one
        // side.
        incCount.SubContent = CompactSectionLayout.BuildLeftRightOptionRow(maxLabel, bgBtn, compact);
        return panel;
    }

    /// <summary>
    /// Clamp is display only: one text line, and onParameter is never used.
    /// </summary>
    private static Control BuildStepClampWired(TileDef section, Action<string, object> onParameter)
    {
        var panel = new StackPanel { Spacing = 2 };
        var clampInfo = new TextBlock { Name = section.Id + "_clamp", Text = "Clamp: On Idle", FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#AAAAAA")), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Avalonia.Thickness(4, 2, 0, 0) };
        panel.Children.Add(clampInfo);
        return panel;
    }

    /// <summary>
    /// Voltage, current and power steppers stacked with small gaps, plus an optional row of pulse
    /// and Auto Z pills switched on by config flags.
    /// </summary>
    private static Control BuildCollectorSupplyWired(TileDef section, Action<string, object> onParameter)
    {
        // CollectorSupplyConfig reads the ShowPulse and ShowAutoZ flags from the section.
        var config = CollectorSupplyConfig.FromSection(section);
        var panel = new StackPanel { Spacing = 2 };
        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);

        var incVoltage = new IncDecControl { Name = section.Id + "_voltage", Label = "Maximum Voltage", Value = "0 V", Compact = compact };
        incVoltage.Incremented += (_, _) => onParameter(section.Id + ".incrementVoltage", true);
        incVoltage.Decremented += (_, _) => onParameter(section.Id + ".decrementVoltage", true);
        panel.Children.Add(incVoltage);

        // The 4 px top margin separates the second and third steppers; the first has none because
        // it sits at the top of the panel.
        var incCurrent = new IncDecControl { Name = section.Id + "_current", Label = "Maximum Current", Value = "0 mA", Margin = new Avalonia.Thickness(0, 4, 0, 0), Compact = compact };
        incCurrent.Incremented += (_, _) => onParameter(section.Id + ".incrementCurrent", true);
        incCurrent.Decremented += (_, _) => onParameter(section.Id + ".decrementCurrent", true);
        panel.Children.Add(incCurrent);

        var incPower = new IncDecControl { Name = section.Id + "_power", Label = "Maximum Power", Value = "0 W", Margin = new Avalonia.Thickness(0, 4, 0, 0), Compact = compact };
        incPower.Incremented += (_, _) => onParameter(section.Id + ".incrementPower", true);
        incPower.Decremented += (_, _) => onParameter(section.Id + ".decrementPower", true);
        panel.Children.Add(incPower);

        // The pill row is added only when at least one pill is enabled, so a section with neither
        // flag has no empty row.
        if (config.ShowPulse || config.ShowAutoZ)
        {
            var options = new List<Control>();
            if (config.ShowPulse)
            {
                // Pulse pill sends "{section.Id}.togglePulse"; the label is fixed at OFF until
                // other code changes it.
                var pulseBtn = CreateSmallButton($"PULSE: OFF"); pulseBtn.Name = section.Id + "_pulse";
                pulseBtn.Click += (_, _) => onParameter(section.Id + ".togglePulse", true);
                options.Add(pulseBtn);
            }
            if (config.ShowAutoZ)
            {
                // Auto Z here uses a toggle key, whereas the collectorVoltage section sends
                // cycleAutoZ.
                var autoZBtn = CreateSmallButton("AUTOZ: OFF"); autoZBtn.Name = section.Id + "_autoZ";
                autoZBtn.Click += (_, _) => onParameter(section.Id + ".toggleAutoZ", true);
                options.Add(autoZBtn);
            }
            // Unlike the single-purpose sections, this row goes into the panel below all three
            // steppers, not into one stepper's SubContent.
            panel.Children.Add(CompactSectionLayout.BuildOptionButtonRow(options, compact));
        }

        return panel;
    }

    /// <summary>
    /// Step size, offset and count steppers, followed by optional mode and clamp pills chosen by
    /// StepGeneratorConfig.
    /// </summary>
    private static Control BuildStepGeneratorWired(TileDef section, Action<string, object> onParameter)
    {
        var config = StepGeneratorConfig.FromSection(section);
        var panel = new StackPanel { Spacing = 2 };
        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);

        // Keys match the single-purpose stepSize section, so one receiver can serve both layouts
        // if their section Ids match.
        var incStep = new IncDecControl { Name = section.Id + "_step", Label = "Step Size", Value = "0", Compact = compact };
        incStep.Incremented += (_, _) => onParameter(section.Id + ".incrementStep", true);
        incStep.Decremented += (_, _) => onParameter(section.Id + ".decrementStep", true);
        panel.Children.Add(incStep);

        var incOffset = new IncDecControl { Name = section.Id + "_offset", Label = "Offset Level", Value = "0", Margin = new Avalonia.Thickness(0, 4, 0, 0), Compact = compact };
        incOffset.Incremented += (_, _) => onParameter(section.Id + ".incrementOffset", true);
        incOffset.Decremented += (_, _) => onParameter(section.Id + ".decrementOffset", true);
        panel.Children.Add(incOffset);

        // Labelled "Step Count" here, whereas the stepCount section uses the label "Step".
        var incCount = new IncDecControl { Name = section.Id + "_count", Label = "Step Count", Value = "0", Margin = new Avalonia.Thickness(0, 4, 0, 0), Compact = compact };
        incCount.Incremented += (_, _) => onParameter(section.Id + ".incrementCount", true);
        incCount.Decremented += (_, _) => onParameter(section.Id + ".decrementCount", true);
        panel.Children.Add(incCount);

        // As with the collector supply, the option row exists only when one of the flags is set.
        if (config.ShowMode || config.ShowClamp)
        {
            var options = new List<Control>();
            if (config.ShowMode)
            {
                var modeBtn = CreateSmallButton("MODE: V"); modeBtn.Name = section.Id + "_mode";
                // The key is toggleMode, not the toggleStepMode used by the stepSize section.
                modeBtn.Click += (_, _) => onParameter(section.Id + ".toggleMode", true);
                options.Add(modeBtn);
            }
            if (config.ShowClamp)
            {
                var clampBtn = CreateSmallButton("CLAMP: OFF"); clampBtn.Name = section.Id + "_clamp";
                clampBtn.Click += (_, _) => onParameter(section.Id + ".toggleClamp", true);
                options.Add(clampBtn);
            }
            // Pills go below all three steppers, in config order: mode first, clamp second.
            panel.Children.Add(CompactSectionLayout.BuildOptionButtonRow(options, compact));
        }

        return panel;
    }

    // ---- Construct sections from Q3 Construct JSON ----

    private static Control BuildRangeSelectorWired(TileDef section, Action<string, object> onParameter)
    {
        // Range stepper with optional AUTO-RANGE, NULL and SHORT pills beneath it.
        var panel = new StackPanel { Spacing = 2 };
        // Channel falls back to "ch1" when the config has no channel key.
        var channel = GetConfigString(section.Config, "channel", "ch1");
        var channelDisplay = ChannelFormatter.DisplayName(channel);

        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);
        // Increment and decrement keys carry no suffix: "{section.Id}.increment" and
        // "{section.Id}.decrement".
        var incRange = new IncDecControl { Name = section.Id + "_range", Label = "Range", Value = "2 mA", Compact = compact };
        incRange.Incremented += (_, _) => onParameter(section.Id + ".increment", true);
        incRange.Decremented += (_, _) => onParameter(section.Id + ".decrement", true);
        panel.Children.Add(incRange);

        var options = new List<Control>();
        // Each pill appears only when its flag is a real true (bool or JSON true); a string "true"
        // leaves it out.
        if (GetConfigBool(section.Config, "showAutoRange"))
        {
            var btn = CreateSmallButton("AUTO-RANGE: OFF"); btn.Name = section.Id + "_autoRange";
            btn.Click += (_, _) => onParameter(section.Id + ".toggleAutoRange", true);
            options.Add(btn);
        }
        if (GetConfigBool(section.Config, "showNull"))
        {
            var btn = CreateSmallButton("NULL: OFF"); btn.Name = section.Id + "_null";
            btn.Click += (_, _) => onParameter(section.Id + ".toggleNull", true);
            options.Add(btn);
        }
        if (GetConfigBool(section.Config, "showShort"))
        {
            var btn = CreateSmallButton("SHORT: OFF"); btn.Name = section.Id + "_short";
            btn.Click += (_, _) => onParameter(section.Id + ".toggleShort", true);
            options.Add(btn);
        }
        // With no flags set the stepper gets no SubContent at all, not an empty row.
        if (options.Count > 0)
        {
            incRange.SubContent = CompactSectionLayout.BuildOptionButtonRow(options, compact);
        }

        return panel;
    }

    /// <summary>
    /// Rate and averaging steppers in one panel, the same pair that the sampleRate and averaging
    /// sections build one at a time.
    /// </summary>
    private static Control BuildSamplingWired(TileDef section, Action<string, object> onParameter)
    {
        var panel = new StackPanel { Spacing = 2 };

        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);
        // Name and keys are fixed ("sampling_rate", "sampling.*") and ignore section.Id, so any
        // number of sampling-type sections send the same commands and carry the same control
        // names.
        var incRate = new IncDecControl { Name = "sampling_rate", Label = "Sample Rate", Value = "10 Hz", Compact = compact };
        incRate.Incremented += (_, _) => onParameter("sampling.incrementRate", true);
        incRate.Decremented += (_, _) => onParameter("sampling.decrementRate", true);
        panel.Children.Add(incRate);

        // Top margin 4 separates the averaging stepper from the rate stepper above it.
        var incAvg = new IncDecControl { Name = "sampling_avg", Label = "Averaging", Value = "1x", Margin = new Avalonia.Thickness(0, 4, 0, 0), Compact = compact };
        incAvg.Incremented += (_, _) => onParameter("sampling.incrementAvg", true);
        incAvg.Decremented += (_, _) => onParameter("sampling.decrementAvg", true);
        panel.Children.Add(incAvg);

        return panel;
    }

    /// <summary>
    /// Rate stepper alone, with the same fixed name and keys as in the combined sampling section.
    /// </summary>
    private static Control BuildSampleRateWired(TileDef section, Action<string, object> onParameter)
    {
        var panel = new StackPanel { Spacing = 2 };
        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);
        var incRate = new IncDecControl { Name = "sampling_rate", Label = "Sample Rate", Value = "10 Hz", Compact = compact };
        incRate.Incremented += (_, _) => onParameter("sampling.incrementRate", true);
        incRate.Decremented += (_, _) => onParameter("sampling.decrementRate", true);
        panel.Children.Add(incRate);
        return panel;
    }

    /// <summary>
    /// One button per mode listed in the config, in a horizontal row; each button sends its mode
    /// value unchanged.
    /// </summary>
    private static Control BuildAcquisitionModeWired(TileDef section, Action<string, object> onParameter)
    {
        var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 2 };
        // A missing "modes" key yields an empty panel without error.
        if (!section.Config.TryGetValue("modes", out var modesObj)) return panel;
        // Only an in-memory sequence of objects is accepted; a raw JsonElement array does not
        // match this pattern, so it also yields an empty panel.
        if (modesObj is not IEnumerable<object> modes) return panel;

        foreach (var mode in modes)
        {
            // Entries that are not string-keyed dictionaries are skipped silently.
            if (mode is not IDictionary<string, object?> dict) continue;
            // A missing "value" key gives a boxed int 0; a key that is present but null gives
            // null.
            var value = dict.TryGetValue("value", out var v) ? v : 0;
            // Label falls back to an empty string for a missing or null label.
            var label = dict.TryGetValue("label", out var l) ? (l?.ToString() ?? "") : "";
            // Example: an entry {value: 2, label: "Fast"} makes a button showing "Fast" whose Tag
            // is 2.
            var button = new Button
            {
                Tag = value,
                Content = label,
                Padding = new Avalonia.Thickness(8, 4),
                Background = WelvalixColours.DarkBgBrush,
                Foreground = WelvalixColours.WhiteBrush,
            };
            // The value is read back from the button's Tag at click time; that example button
            // sends ("{section.Id}.setMode", 2).
            button.Click += (s, _) =>
            {
                // A null Tag, from an entry whose value was null, makes the click do nothing.
                if (s is Button b && b.Tag != null)
                    onParameter(section.Id + ".setMode", b.Tag);
            };
            panel.Children.Add(button);
        }

        return panel;
    }

    /// <summary>
    /// Averaging stepper alone, named "sampling_avg" and sending "sampling.*" keys regardless of
    /// section Id.
    /// </summary>
    private static Control BuildAveragingWired(TileDef section, Action<string, object> onParameter)
    {
        var panel = new StackPanel { Spacing = 2 };
        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);
        var incAvg = new IncDecControl { Name = "sampling_avg", Label = "Averaging", Value = "1x", Compact = compact };
        incAvg.Incremented += (_, _) => onParameter("sampling.incrementAvg", true);
        incAvg.Decremented += (_, _) => onParameter("sampling.decrementAvg", true);
        panel.Children.Add(incAvg);
        return panel;
    }

    /// <summary>
    /// Voltage stepper with optional polarity and on/off pills, labelled from config.
    /// </summary>
    private static Control BuildBiasSourceWired(TileDef section, Action<string, object> onParameter)
    {
        var panel = new StackPanel { Spacing = 2 };

        var channel = GetConfigString(section.Config, "channel", "ch1");
        var channelDisplay = ChannelFormatter.DisplayName(channel);
        // A missing label key gives "Source Voltage", and so does a label key whose value is null.
        var label = GetConfigString(section.Config, "label", "Source Voltage");

        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);
        // The default label is shortened to "Voltage"; any custom label is shown as written.
        var displayLabel = label == "Source Voltage" ? "Voltage" : label;
        var incVoltage = new IncDecControl { Name = section.Id + "_voltage", Label = displayLabel, Value = "0 V", Compact = compact };
        incVoltage.Incremented += (_, _) => onParameter(section.Id + ".incrementVoltage", true);
        incVoltage.Decremented += (_, _) => onParameter(section.Id + ".decrementVoltage", true);
        panel.Children.Add(incVoltage);

        var options = new List<Control>();
        if (GetConfigBool(section.Config, "showPolarity"))
        {
            // Initial text is upper-case "POSITIVE" here, whereas the unwired builder shows
            // "Positive".
            var btn = CreateSmallButton("POSITIVE"); btn.Name = section.Id + "_polarity";
            btn.Click += (_, _) => onParameter(section.Id + ".togglePolarity", true);
            options.Add(btn);
        }
        if (GetConfigBool(section.Config, "showOnOff"))
        {
            var btn = CreateSmallButton("SOURCE: OFF"); btn.Name = section.Id + "_onoff";
            btn.Click += (_, _) => onParameter(section.Id + ".toggleEnabled", true);
            options.Add(btn);
        }
        // The pill row is attached only if at least one flag was set.
        if (options.Count > 0)
        {
            incVoltage.SubContent = CompactSectionLayout.BuildOptionButtonRow(options, compact);
        }

        return panel;
    }

    /// <summary>
    /// Time/div stepper that, unlike the others, keeps its own position on a ladder and sends the
    /// resulting value; it may also add a time-format selector and a navigation bar.
    /// </summary>
    private static Control BuildTimebaseWired(TileDef section, Action<string, object> onParameter)
    {
        // Local seconds-per-division ladder walked by the +/- steppers.
        int timebaseIdx = 2; // 5 s/div default
        // Both the index and the ladder are locals captured by SetTimebase, so each built timebase
        // control keeps its own separate position.
        double[] timebasePerDivLadder = { 1, 2, 5, 10, 20, 50, 100, 200, 500 };

        var panel = new StackPanel { Spacing = 2 };

        // Compact mode comes from the static column count and this section.
        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);
        // Name and keys use the fixed "xAxis" prefix, not section.Id, so all timebase sections
        // drive the same axis.
        var tbControl = new IncDecControl { Name = "xAxis_timebase", Label = "Time/div", Value = FormatTimeVal(timebasePerDivLadder[timebaseIdx]), Compact = compact };

        // Moves the index one rung, updates the shown text itself, then sends the new
        // seconds-per-division value.
        void SetTimebase(int direction)
        {
            // Clamped to 0..8: at 500 another increment stays on 500, and at 1 a decrement stays
            // on 1, yet the value is still sent again in both cases.
            timebaseIdx = Math.Clamp(timebaseIdx + direction, 0, timebasePerDivLadder.Length - 1);
            // Example: from the default index 2 (5), an increment moves to index 3 and gives 10.
            double secPerDiv = timebasePerDivLadder[timebaseIdx];
            // Update the IncDecControl value
            tbControl.Value = FormatTimeVal(secPerDiv);
            // Route the new timebase through the parameter callback
            onParameter("xAxis.setTimebase", secPerDiv);
        }

        tbControl.Incremented += (_, _) => SetTimebase(1);
        tbControl.Decremented += (_, _) => SetTimebase(-1);
        panel.Children.Add(tbControl);

        // Extras are collected in a separate panel so they can become the stepper's SubContent as
        // one unit.
        var tbExtra = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        if (GetConfigBool(section.Config, "showTimeFormat"))
        {
            var tsf = new TimeFormatSelector();
            // The selected format enum is sent as its int value.
            tsf.FormatChanged += (_, _) => onParameter("xAxis.setTimeFormat", (int)tsf.SelectedFormat);
            tbExtra.Children.Add(tsf);
        }

        if (GetConfigBool(section.Config, "showNavigation"))
        {
            // Every navigation event maps to its own "xAxis.*" key, except play/pause, which uses
            // "playback.togglePlayPause".
            var nav = new NavigationBar { Name = "xAxis_nav" };
            nav.RollingToggled += (_, _) => onParameter("xAxis.toggleRolling", true);
            nav.StepBack += (_, _) => onParameter("xAxis.stepBack", true);
            nav.StepForward += (_, _) => onParameter("xAxis.stepForward", true);
            nav.JumpBack += (_, _) => onParameter("xAxis.jumpBack", true);
            nav.JumpForward += (_, _) => onParameter("xAxis.jumpForward", true);
            nav.PlayPauseToggled += (_, _) => onParameter("playback.togglePlayPause", true);
            tbExtra.Children.Add(nav);
        }

        // Without either flag the stepper gets no SubContent.
        if (tbExtra.Children.Count > 0)
        {
            tbControl.SubContent = tbExtra;
        }

        return panel;
    }

    /// <summary>
    /// Y-axis stepper plus mode pills (AUTO, MANUAL, optional FSD, LOG) and an optional polarity
    /// group; the pills track their own highlight locally.
    /// </summary>
    private static Control BuildYScaleWired(TileDef section, Action<string, object> onParameter)
    {
        var panel = new StackPanel { Spacing = 2 };
        var compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section);

        // Row 1: Y/div value readout as a single IncDecControl (same pattern as Time/div).
        // The mode pills below it communicate the current scaling mode; the value display
        // is always the value that +/- will adjust.
        var modeLabelControl = new IncDecControl { Name = "yAxis_modeLabel", Label = "Current/div", Value = "", Compact = compact, ShowSteppers = true };
        ToolTip.SetTip(modeLabelControl,
            "Y axis: live Y/div value (or LOG bounds span). " +
            "+/- forces MANUAL mode and steps Y/div; in LOG mode walks the UPPER bound.");
        modeLabelControl.Incremented += (_, _) => onParameter("yAxis.incrementPerDiv", true);
        modeLabelControl.Decremented += (_, _) => onParameter("yAxis.decrementPerDiv", true);
        panel.Children.Add(modeLabelControl);

        var scaleRow = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        var scaleOptions = new List<Control>();

        // AUTO starts highlighted, so the local highlight assumes auto mode as the starting state.
        var autoBtn = CreateSmallButton("AUTO-PEAKS", active: true); autoBtn.Name = "yAxis_auto";
        var manualBtn = CreateSmallButton("MANUAL"); manualBtn.Name = "yAxis_manual";
        // FSD exists only when "showFsd" is true; it stays null otherwise and later code checks
        // for that.
        Button? fsdBtn = null;
        if (GetConfigBool(section.Config, "showFsd"))
        {
            fsdBtn = CreateSmallButton("FSD"); fsdBtn.Name = "yAxis_fsd";
            ToolTip.SetTip(fsdBtn, "Full-scale deflection: Y axis spans the active measurement " +
                "range (e.g. ±2 mA on the 2 mA range).");
        }
        var logBtn = CreateSmallButton("LOG"); logBtn.Name = "yAxis_log";

        ToolTip.SetTip(autoBtn,
            "Y axis auto-fit. Click to cycle: PEAKS (nice round bounds around the signal) " +
            "↔ NORMAL (0 → ladder-snapped max).");
        ToolTip.SetTip(manualBtn,
            "Y axis fixed scale set by the Current/div +/- stepper. " +
            "Also entered automatically when +/- is clicked from any other mode.");
        ToolTip.SetTip(logBtn,
            "Logarithmic Y axis. Right-click to set LOWER / UPPER bounds. " +
            "Inc/Dec on Current/div walks UPPER.");

        // Highlights the active mode pill; the AUTO pill toggles between "AUTO-PEAKS" and "AUTO-NORMAL".
        void ApplyActive(Button active)
        {
            // The array may hold a null FSD button, which the check below skips.
            foreach (var b in new[] { autoBtn, manualBtn, logBtn, fsdBtn! })
            {
                // Skips the FSD slot when that pill was not created.
                if (b == null) continue;
                // Exactly one pill ends up highlighted: the one passed in.
                ApplyButtonActive(b, b == active);
            }
        }

        // The AUTO pill both switches its sub-mode label and becomes the highlighted pill.
        autoBtn.Click += (_, _) =>
        {
            // The label flips on every click, even when AUTO was not the active mode: AUTO-PEAKS
            // becomes AUTO-NORMAL, and a second click goes back to AUTO-PEAKS.
            autoBtn.Content = autoBtn.Content?.ToString() == "AUTO-PEAKS" ? "AUTO-NORMAL" : "AUTO-PEAKS";
            // Only a toggle is sent; the pill's text and the receiver's sub-mode stay in step only
            // while every switch goes through this click.
            onParameter("yAxis.toggleAutoSubMode", true);
            ApplyActive(autoBtn);
        };
        // Mode names are sent as strings ("Manual", "Fsd", "Log"); the command is sent before the
        // highlight changes.
        manualBtn.Click += (_, _) => { onParameter("yAxis.setScaleMode", "Manual"); ApplyActive(manualBtn); };
        if (fsdBtn != null)
            fsdBtn.Click += (_, _) => { onParameter("yAxis.setScaleMode", "Fsd"); ApplyActive(fsdBtn); };
        logBtn.Click += (_, _) => { onParameter("yAxis.setScaleMode", "Log"); ApplyActive(logBtn); };

        // Right-click on LOG pops the LOWER/UPPER bounds flyout. Left-click default
        // behaviour (set Log mode) is preserved by only handling right-button presses.
        logBtn.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (_, ppe) =>
        {
            // Only right presses are handled, so a left press still reaches the button and its
            // Click sets Log mode.
            if (ppe.GetCurrentPoint(logBtn).Properties.IsRightButtonPressed)
            {
                // A new flyout with the same callback is made on each right-click, so it keeps no
                // state between openings.
                var flyout = new LogBoundsFlyout(onParameter);
                flyout.ShowAt(logBtn);
                // Marking the tunnelling press as handled keeps the right press from travelling on
                // to the button.
                ppe.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

        // Pill order in the row is AUTO, MANUAL, FSD (if present), LOG.
        scaleOptions.Add(autoBtn);
        scaleOptions.Add(manualBtn);
        if (fsdBtn != null) scaleOptions.Add(fsdBtn);
        scaleOptions.Add(logBtn);

        scaleRow.Children.Add(CompactSectionLayout.BuildOptionButtonRow(scaleOptions, compact));

        // The polarity group gets its own option row under the mode row.
        if (GetConfigBool(section.Config, "showPolarity"))
        {
            var polOptions = new List<Control>();
            // CENTRE / POS / NEG polarity group plus an INV pill that is only
            // visible while NEG is active.
            var cBtn = CreateSmallButton("CENTRE", active: true); cBtn.Name = "yAxis_centre";
            var pBtn = CreateSmallButton("POS"); pBtn.Name = "yAxis_pos";
            var nBtn = CreateSmallButton("NEG"); nBtn.Name = "yAxis_neg";
            var invBtn = CreateSmallButton("INV"); invBtn.Name = "yAxis_inv";
            // INV is hidden at start because CENTRE is the highlighted polarity.
            invBtn.IsVisible = false; // starts hidden, shows only when NEG is active

            ToolTip.SetTip(cBtn, "Symmetric scale: zero at centre, +scale at top, -scale at bottom. Default.");
            ToolTip.SetTip(pBtn, "Positive-only scale: zero at bottom, +scale at top. Hides negative excursions.");
            ToolTip.SetTip(nBtn, "Negative-only scale: zero at top, -scale at bottom. Hides positive excursions.");
            ToolTip.SetTip(invBtn, "Invert: flip the NEG axis so negative values plot upward (visible only in NEG mode).");

            // Only these three are mutually exclusive; INV is handled separately.
            var polGroup = new[] { cBtn, pBtn, nBtn };
            // Highlights one polarity pill and shows or hides INV; hiding INV also clears its
            // highlight.
            void ApplyPol(Button active, bool showInv)
            {
                foreach (var b in polGroup) ApplyButtonActive(b, b == active);
                invBtn.IsVisible = showInv;
                // Clears only the INV highlight colours; the invActive flag below is not touched
                // here.
                if (!showInv) ApplyButtonActive(invBtn, false);
            }
            cBtn.Click += (_, _) => { onParameter("yAxis.setPolarity", "Centre"); ApplyPol(cBtn, false); };
            pBtn.Click += (_, _) => { onParameter("yAxis.setPolarity", "Positive"); ApplyPol(pBtn, false); };
            // Only NEG passes showInv=true, so INV appears only after NEG is clicked.
            nBtn.Click += (_, _) => { onParameter("yAxis.setPolarity", "Negative"); ApplyPol(nBtn, true); };
            // INV toggle: flips its own highlight and dispatches toggleInvert.
            bool invActive = false;
            invBtn.Click += (_, _) =>
            {
                // Each click flips the local flag, then the highlight, then sends the toggle: on,
                // off, on for three clicks.
                invActive = !invActive;
                ApplyButtonActive(invBtn, invActive);
                onParameter("yAxis.toggleInvert", true);
            };

            polOptions.Add(cBtn);
            polOptions.Add(pBtn);
            polOptions.Add(nBtn);
            polOptions.Add(invBtn);

            // This row is added below the mode row inside the same scaleRow.
            scaleRow.Children.Add(CompactSectionLayout.BuildOptionButtonRow(polOptions, compact));
        }

        // scaleRow always holds at least the mode row, so this check always passes here.
        if (scaleRow.Children.Count > 0)
        {
            modeLabelControl.SubContent = scaleRow;
        }

        return panel;
    }

    /// <summary>
    /// Applies the pill active/inactive palette to a button (used for Y-axis mode + polarity toggles).
    /// </summary>
    private static void ApplyButtonActive(Button btn, bool active)
    {
        // Uses the same palette keys as CreateSmallButton, so a toggled pill looks the same as a
        // freshly created one in that state.
        btn.Background = WELVALIX.App.Theming.PillPalette.Brush(
            active ? "colourPillActive" : "colourPillInactive");
        // Text colour also follows the state; the warning red from CreateSmallButton is never
        // applied here.
        btn.Foreground = WELVALIX.App.Theming.PillPalette.Brush(
            active ? "colourPillTextActive" : "colourPillTextInactive");
        btn.BorderBrush = WELVALIX.App.Theming.PillPalette.Brush(
            active ? "colourPillEdgingActive" : "colourPillEdgingInactive");
    }

    /// <summary>
    /// Shared formatter for seconds-per-division values.
    /// </summary>
    internal static string FormatTimeVal(double secPerDiv)
    {
        // At 1 s and above it prints seconds with up to two decimals (5 → "5 s", 2.5 → "2.5 s");
        // below that it scales to ms (0.5 → "500 ms", 0.0025 → "2.5 ms").
        return secPerDiv >= 1 ? $"{secPerDiv:0.##} s" : $"{secPerDiv * 1000:0.##} ms";
    }

    // ---- Original builders ----

    /// <summary>
    /// Builds a section from the generic TileDef without parameter wiring.
    /// </summary>
    public static Control Build(TileDef section, int ribbonColumnCount = 2)
    {
        // Sets the shared static column count for this build; the wired overload's fallback path
        // reaches here with the default of 2.
        _ribbonColumnCount = ribbonColumnCount;
        // Visual-only layouts with no event wiring; types not listed (e.g. sampleRate, averaging,
        // acquisitionMode) become an "Unknown type" placeholder.
        return section.Type switch
        {
            "rangeSelector" => BuildRangeSelector(section),
            "sampling" => BuildSampling(section),
            "biasSource" => BuildBiasSource(section),
            "timebase" => BuildTimebase(section),
            "yScale" => BuildYScale(section),
            "collectorSupply" => BuildPlaceholder(section, "Collector Supply controls"),
            "collectorVoltage" => BuildPlaceholder(section, "Maximum Voltage"),
            "collectorCurrent" => BuildPlaceholder(section, "Maximum Current"),
            "collectorPower" => BuildPlaceholder(section, "Maximum Power"),
            "stepGenerator" => BuildPlaceholder(section, "Step Generator controls"),
            "stepSize" => BuildPlaceholder(section, "Step Size"),
            "stepOffset" => BuildPlaceholder(section, "Offset Level"),
            "stepCount" => BuildPlaceholder(section, "Step Count"),
            "stepClamp" => BuildPlaceholder(section, "Clamp"),
            "liveStatus" => BuildPlaceholder(section, "Live status readouts"),
            "deviceType" => BuildPlaceholder(section, "Device Type selector"),
            "fileSelector" => BuildFileSelector(section),
            "custom" => BuildPlaceholder(section, "Custom content"),
            _ => BuildPlaceholder(section, $"Unknown type: {section.Type}"),
        };
    }

    /// <summary>
    /// Unwired range stepper with pills in a wrapping row instead of inside the stepper.
    /// </summary>
    private static Control BuildRangeSelector(TileDef section)
    {
        var panel = new StackPanel { Spacing = 2 };

        // Current range display
        var incRange = new IncDecControl
        {
            Label = "Input Range",
            Value = GetConfigStringArray(section.Config, "ranges")?.LastOrDefault() ?? "2 mA"
        };
        panel.Children.Add(incRange);

        // Option buttons row
        var buttonRow1 = BuildWrappingButtonRow();
        // Pills are plain labels without click handlers.
        if (GetConfigBool(section.Config, "showAutoRange"))
            AddSmallButtonToWrappingRow(buttonRow1, "AUTO-RANGE: OFF");
        if (GetConfigBool(section.Config, "showNull"))
            AddSmallButtonToWrappingRow(buttonRow1, "NULL: OFF");
        if (GetConfigBool(section.Config, "showShort"))
            AddSmallButtonToWrappingRow(buttonRow1, "SHORT: OFF");
        // The empty wrap row is left out so it adds no top margin.
        if (buttonRow1.Children.Count > 0)
        {
            panel.Children.Add(buttonRow1);
        }

        return panel;
    }

    /// <summary>
    /// Static rate and averaging steppers with fixed texts and no names.
    /// </summary>
    private static Control BuildSampling(TileDef section)
    {
        var panel = new StackPanel { Spacing = 2 };

        var incRate = new IncDecControl { Label = "Sample Rate", Value = "10 Hz" };
        panel.Children.Add(incRate);

        var incAvg = new IncDecControl { Label = "Averaging", Value = "1x", Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        panel.Children.Add(incAvg);

        return panel;
    }

    private static Control BuildBiasSource(TileDef section)
    {
        var panel = new StackPanel { Spacing = 2 };

        // Uses the config label as written; the "Voltage" shortening happens only in the wired
        // builder.
        var label = GetConfigString(section.Config, "label", "Source Voltage") ?? "Source Voltage";

        var incVoltage = new IncDecControl { Label = label, Value = "0 V" };
        panel.Children.Add(incVoltage);

        var buttonRow = BuildWrappingButtonRow();
        // Pill labels here differ in case from the wired version ("Positive" against "POSITIVE").
        if (GetConfigBool(section.Config, "showPolarity"))
            AddSmallButtonToWrappingRow(buttonRow, "Positive");
        if (GetConfigBool(section.Config, "showOnOff"))
            AddSmallButtonToWrappingRow(buttonRow, "SOURCE: OFF");
        if (buttonRow.Children.Count > 0)
        {
            panel.Children.Add(buttonRow);
        }

        return panel;
    }

    /// <summary>
    /// Static timebase: fixed "5s" text plus the optional selector and navigation bar stacked
    /// directly in the panel.
    /// </summary>
    private static Control BuildTimebase(TileDef section)
    {
        var panel = new StackPanel { Spacing = 2 };

        // This text has no space ("5s"), unlike FormatTimeVal's "5 s".
        var incTime = new IncDecControl { Label = "Time/div", Value = "5s" };
        panel.Children.Add(incTime);

        if (GetConfigBool(section.Config, "showTimeFormat"))
        {
            var timeFormat = new TimeFormatSelector { Margin = new Avalonia.Thickness(0, 4, 0, 0) };
            panel.Children.Add(timeFormat);
        }

        if (GetConfigBool(section.Config, "showNavigation"))
        {
            var nav = new NavigationBar { Margin = new Avalonia.Thickness(0, 4, 0, 0) };
            panel.Children.Add(nav);
        }

        return panel;
    }

    /// <summary>
    /// Static Y-scale preview: caption, a large AUTO readout, and pill rows without handlers.
    /// </summary>
    private static Control BuildYScale(TileDef section)
    {
        var panel = new StackPanel { Spacing = 2 };

        panel.Children.Add(new TextBlock
        {
            Text = "Y Scale",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#AAAAAA"))
        });

        panel.Children.Add(new TextBlock
        {
            Text = "AUTO",
            FontSize = 28,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontFamily = new FontFamily("Consolas")
        });

        // Top margin 0 so the first pill row sits right under the large readout.
        var buttonRow1 = BuildWrappingButtonRow(0);
        // AUTO is highlighted, the same starting mode as the wired version.
        AddSmallButtonToWrappingRow(buttonRow1, "AUTO", active: true);
        AddSmallButtonToWrappingRow(buttonRow1, "MANUAL");
        if (GetConfigBool(section.Config, "showFsd"))
            AddSmallButtonToWrappingRow(buttonRow1, "FSD");
        // Unlike the optional rows elsewhere, this row is always added.
        panel.Children.Add(buttonRow1);

        // The static polarity row has no INV pill.
        if (GetConfigBool(section.Config, "showPolarity"))
        {
            var buttonRow2 = BuildWrappingButtonRow();
            AddSmallButtonToWrappingRow(buttonRow2, "CENTRE", active: true);
            AddSmallButtonToWrappingRow(buttonRow2, "POS");
            AddSmallButtonToWrappingRow(buttonRow2, "NEG");
            panel.Children.Add(buttonRow2);
        }

        return panel;
    }

    /// <summary>
    /// File selector whose compact mode uses the static column count, which is 2 when reached
    /// through the wired fallback.
    /// </summary>
    private static Control BuildFileSelector(TileDef section)
    {
        var showGotoButtons = GetConfigBool(section.Config, "showGotoButtons");
        return new FileSelector
        {
            ShowGotoButtons = showGotoButtons,
            Compact = RibbonCompactPolicy.IsCompact(_ribbonColumnCount, section),
        };
    }

    /// <summary>
    /// Small text label that stands in for a section type without a real layout.
    /// </summary>
    private static Control BuildPlaceholder(TileDef section, string text)
    {
        var panel = new TextBlock
        {
            Text = text,
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.Parse("#757575")),
            Margin = new Avalonia.Thickness(4)
        };
        return panel;
    }

    // ---- Helper methods ----

    private static Avalonia.Controls.WrapPanel BuildWrappingButtonRow(double topMargin = 2)
    {
        // WrapPanel lets the pills flow onto more lines when the ribbon column is narrow.
        var row = new Avalonia.Controls.WrapPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Margin = new Avalonia.Thickness(0, topMargin, 0, 0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };
        return row;
    }

    /// <summary>
    /// Creates a pill and adds it to a wrapping row with right and bottom gaps.
    /// </summary>
    private static void AddSmallButtonToWrappingRow(Avalonia.Controls.WrapPanel row, string content, bool active = false, bool warning = false)
    {
        var button = CreateSmallButton(content, active, warning);
        // The right gap spaces pills horizontally and the bottom gap spaces wrapped lines.
        button.Margin = new Avalonia.Thickness(0, 0, 4, 2);
        row.Children.Add(button);
    }

    /// <summary>
    /// Standard 20 px pill; active picks the active palette, and warning replaces only the text
    /// colour and makes it bold.
    /// </summary>
    internal static Button CreateSmallButton(string content, bool active = false, bool warning = false)
    {
        // Brushes come from PillPalette so the pill colours follow the theme.
        var bg = WELVALIX.App.Theming.PillPalette.Brush(active ? "colourPillActive" : "colourPillInactive");
        // Warning takes priority over active for the text colour; background and border still
        // follow active.
        var fg = warning
            ? WELVALIX.App.Theming.PillPalette.Brush("WelvalixWarningRed")
            : WELVALIX.App.Theming.PillPalette.Brush(active ? "colourPillTextActive" : "colourPillTextInactive");
        var border = WELVALIX.App.Theming.PillPalette.Brush(active ? "colourPillEdgingActive" : "colourPillEdgingInactive");

        // PillLabel.Pad reshapes the text before display, so Content may not equal the string
        // passed in.
        var button = new Button
        {
            Content = WELVALIX.Core.UI.PillLabel.Pad(content),
            Height = 20,
            Padding = new Avalonia.Thickness(6, 0),
            FontSize = 10,
            Background = bg,
            Foreground = fg,
            BorderBrush = border,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        // The "inc" style class gives programmatically created pills the same styling
        // as pill buttons declared in XAML.
        button.Classes.Add("inc");
        // Bold marks warning pills in addition to their text colour.
        if (warning) button.FontWeight = FontWeight.Bold;

        return button;
    }

    /// <summary>
    /// Returns the value's ToString when present and non-null, otherwise the fallback; a
    /// JsonElement string yields its text, while a number yields its raw JSON text.
    /// </summary>
    private static string? GetConfigString(Dictionary<string, object?> config, string key, string? fallback = "")
    {
        if (config.TryGetValue(key, out var val))
            return val?.ToString() ?? fallback;
        return fallback;
    }

    /// <summary>
    /// True only for a real bool true or a JsonElement of kind True; strings such as "true",
    /// numbers, and missing keys all read as false.
    /// </summary>
    private static bool GetConfigBool(Dictionary<string, object?> config, string key)
    {
        if (config.TryGetValue(key, out var val))
        {
            if (val is bool b) return b;
            if (val is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.True)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts a boxed int or a JSON number; anything else, including a missing key, gives the
    /// fallback.
    /// </summary>
    private static int GetConfigInt(Dictionary<string, object?> config, string key, int fallback = 0)
    {
        if (config.TryGetValue(key, out var val))
        {
            if (val is int i) return i;
            // JsonElement.GetInt32 throws if the number does not fit an Int32 (e.g. 2.5 or
            // 3000000000), so such values raise an exception rather than falling back.
            if (val is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.Number)
                return je.GetInt32();
        }
        return fallback;
    }

    /// <summary>
    /// Only JsonElement arrays are read; a CLR array or list under the key gives null.
    /// </summary>
    private static int[]? GetConfigIntArray(Dictionary<string, object?> config, string key)
    {
        if (config.TryGetValue(key, out var val) && val is System.Text.Json.JsonElement je)
        {
            // Each element must be an Int32-sized number or GetInt32 throws.
            if (je.ValueKind == System.Text.Json.JsonValueKind.Array)
                return je.EnumerateArray().Select(e => e.GetInt32()).ToArray();
        }
        return null;
    }

    /// <summary>
    /// Like the int version, this reads only JsonElement arrays and returns null otherwise.
    /// </summary>
    private static string[]? GetConfigStringArray(Dictionary<string, object?> config, string key)
    {
        if (config.TryGetValue(key, out var val) && val is System.Text.Json.JsonElement je)
        {
            // JSON null elements become ""; non-string elements make GetString throw.
            if (je.ValueKind == System.Text.Json.JsonValueKind.Array)
                return je.EnumerateArray().Select(e => e.GetString() ?? "").ToArray();
        }
        return null;
    }

    /// <summary>
    /// Shared by every builder during one Build call; each public Build call overwrites it before
    /// dispatching.
    /// </summary>
    private static int _ribbonColumnCount = 2;
}
