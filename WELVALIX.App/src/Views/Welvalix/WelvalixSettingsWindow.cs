/*
 * Builds the whole settings window in code: window properties, a set of local styles, and a
 * scrolling stack of titled sections, each a Grid of label, value or drop-down, and description
 * cells. Local helper functions create every repeated piece. Every named control (info values,
 * combo boxes, the scroller, the local time readout) is registered in one NameScope, which is
 * attached to the window and completed at the end. The description style binds its maximum width
 * to the scroller's width through a converter resource, so the resource, the scroller's name and
 * the scope must agree. Drop-downs and info values are created empty, and the two action buttons
 * pass their clicks to OnOpenColours and OnOpenCalibrate.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace WELVALIX.App.Views.Welvalix;

public partial class WelvalixSettingsWindow : Window
{
    /// <summary>
    /// Works in a fixed order: resources and styles first, then controls, then the name scope. The
    /// helpers below are local functions that capture nameScope, labelGrey and white.
    /// </summary>
    private void BuildLayout()
    {
        // A single scope for every named control built here; it is attached to the window only
        // after all registrations are done.
        var nameScope = new NameScope();

        Title = "Settings";
        Width = 720.0;
        Height = 640.0;
        MinWidth = 560.0;
        // Centres over the owning window when the window is opened with an owner.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The `as IBrush` cast leaves Background null, rather than throwing, if the resource is
        // missing or is not a brush.
        Background = this.FindResource("WelvalixDarkBg") as IBrush;

        // Stored before the styles are built because the settingDesc style fetches this same
        // resource as its binding converter; adding it later would leave that converter null.
        Resources["DescWidth"] = CreateDescWidthResource();

        // Looked up once as plain objects and shared by the styles and helpers below; where they
        // are cast with `as IBrush`, a missing resource gives a null brush.
        object? labelGrey = this.FindResource("WelvalixLabelGrey");
        object? white = this.FindResource("WelvalixWhite");

        // Base colours for every Button in this window, including the Colours… and Calibrate
        // buttons.
        Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(4282471489u)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(uint.MaxValue)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(4282006074u)),
            }
        });
        // The hover and pressed states reach into the button template's ContentPresenter, so their
        // colours are set on the presenter rather than on the Button's own properties.
        Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(4284118360u)),
                new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(uint.MaxValue)),
                new Setter(ContentPresenter.BorderBrushProperty, new ImmutableSolidColorBrush(4284111450u)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(4281286447u)),
                new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(uint.MaxValue)),
            }
        });
        // Applies only to combos that carry the setting class, which AddSetting adds; they stretch
        // across the 200-pixel middle column of each setting grid.
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("setting"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Layoutable.MarginProperty, new Thickness(0.0, 6.0, 0.0, 0.0)),
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
            }
        });
        // Descendant selector, so the drop-down entries get the same 12-point size as the closed
        // combo.
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("setting").Descendant().OfType<ComboBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
            }
        });
        // The top margin of 8 matches the settingDesc top margin, so the label and the description
        // start on the same line beside the combo, whose own top margin is 6.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("settingLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, labelGrey),
                new Setter(TextBlock.FontSizeProperty, 12.0),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Layoutable.MarginProperty, new Thickness(0.0, 8.0, 0.0, 0.0)),
            }
        });
        // Description text sits in the star column and wraps. Its MaxWidth binding finds
        // DescScroller by name in nameScope, which is held weakly, and passes that control's
        // Bounds.Width through the DescWidth converter, so renaming the scroller or its
        // registration breaks the limit.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("settingDesc"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, labelGrey),
                new Setter(TextBlock.FontSizeProperty, 12.0),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Layoutable.MarginProperty, new Thickness(12.0, 8.0, 0.0, 8.0)),
                new Setter(Layoutable.MaxWidthProperty, new Binding("Bounds.Width")
                {
                    ElementName = "DescScroller",
                    NameScope = new WeakReference<INameScope?>(nameScope),
                    Converter = (IValueConverter?)this.FindResource("DescWidth"),
                }),
            }
        });

        // Bold white section title, used only through Section.
        TextBlock SectionHeader(string text) => new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.Bold,
            FontSize = 12.0,
            Foreground = white as IBrush,
        };

        // One-pixel rule whose colour follows the colourBackdrop resource through an observable
        // binding, so a later change to that resource repaints dividers that already exist.
        Border Divider()
        {
            var border = new Border { Height = 1.0 };
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("colourBackdrop"));
            return border;
        }

        // Column and row strings use Grid's definition syntax: "160,200,*" gives two fixed columns
        // of 160 and 200 pixels and a star column that takes the rest. Passing null for rows
        // leaves no row definitions, so every child shares the single implicit row, which the
        // button-and-note sections rely on.
        Grid SettingsGrid(string columns, string? rows)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
            if (rows != null)
            {
                grid.RowDefinitions = new RowDefinitions(rows);
            }
            // Small top gap that separates the grid from the divider above it.
            grid.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
            return grid;
        }

        // Stacks the title, the divider and the body with 6 pixels between them.
        StackPanel Section(string header, Control body) => new StackPanel
        {
            Spacing = 6.0,
            Children = { SectionHeader(header), Divider(), body }
        };

        // Grey caption in column 0 of a two-column info grid.
        TextBlock InfoLabel(int row, string text)
        {
            var label = new TextBlock
            {
                Text = text,
                Foreground = labelGrey as IBrush,
                FontSize = 12.0,
                Margin = new Thickness(0.0, 2.0, 0.0, 2.0),
            };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            return label;
        }

        // Value cell in column 1 that gets no text here; registering its name makes it findable
        // through the window's scope. The scope rejects a second control under a name it already
        // holds, so each call needs a distinct name.
        TextBlock InfoValue(int row, string name, bool wrap)
        {
            var value = new TextBlock { Name = name };
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            nameScope.Register(name, value);
            value.Foreground = white as IBrush;
            value.FontSize = 12.0;
            value.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);
            // Monospace font for the version and paths; wrapping is turned on only where the
            // caller asks, which is for the two folder paths.
            value.FontFamily = new FontFamily("Consolas");
            if (wrap)
            {
                value.TextWrapping = TextWrapping.Wrap;
            }
            return value;
        }

        // Uses the settingLabel class, so its colour, size and margins come from the style above
        // rather than being set here.
        TextBlock SettingLabel(int row, string text)
        {
            var label = new TextBlock { Text = text };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            label.Classes.Add("settingLabel");
            return label;
        }

        // Fills one row of a three-column setting grid: the label in column 0, an empty named
        // combo in column 1 and the wrapped description in column 2. The row index must be one of
        // the grid's defined rows; for example, the capture grid defines thirteen Auto rows for
        // indices 0 to 12.
        void AddSetting(Grid grid, int row, string label, string comboName, string description)
        {
            grid.Children.Add(SettingLabel(row, label));

            var combo = new ComboBox();
            Grid.SetRow(combo, row);
            Grid.SetColumn(combo, 1);
            combo.Classes.Add("setting");
            combo.Name = comboName;
            // The combo gets no items here; its registered name is the only handle by which it can
            // be reached.
            nameScope.Register(comboName, combo);
            grid.Children.Add(combo);

            var desc = new TextBlock { Text = description };
            Grid.SetRow(desc, row);
            Grid.SetColumn(desc, 2);
            desc.Classes.Add("settingDesc");
            grid.Children.Add(desc);
        }

        // Button sized by its content in the Auto column 0 and pinned to the top, so a tall
        // wrapped note beside it does not stretch it.
        Button ActionButton(string content)
        {
            var button = new Button
            {
                Content = content,
                Padding = new Thickness(14.0, 6.0, 14.0, 6.0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            Grid.SetColumn(button, 0);
            return button;
        }

        // Wrapped note in the star column 1 beside an ActionButton; its 12-pixel left margin
        // matches the gap before the description column.
        TextBlock ActionNote(string text)
        {
            var note = new TextBlock
            {
                Margin = new Thickness(12.0, 2.0, 0.0, 0.0),
                FontSize = 11.0,
                Foreground = labelGrey as IBrush,
                TextWrapping = TextWrapping.Wrap,
                Text = text,
            };
            Grid.SetColumn(note, 1);
            return note;
        }

        // The intro takes its natural height, and the star row gives the scroller all the
        // remaining height.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(16.0),
        };
        Content = root;

        var intro = new TextBlock
        {
            Text = "WELVALIX system settings. Colour theming lives on its own page; instrument parameters (V / R / F) are on the Signature Generator panel.",
            Foreground = labelGrey as IBrush,
            FontSize = 12.0,
            Margin = new Thickness(0.0, 0.0, 0.0, 12.0),
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(intro, 0);
        root.Children.Add(intro);

        // The name must stay DescScroller, because the settingDesc MaxWidth binding looks it up by
        // this name.
        var descScroller = new ScrollViewer { Name = "DescScroller" };
        Grid.SetRow(descScroller, 1);
        nameScope.Register("DescScroller", descScroller);
        descScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // With horizontal scrolling disabled, the content is measured against the viewport width,
        // so the descriptions wrap instead of widening the page; the vertical bar appears only
        // when the sections are taller than the window.
        descScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        root.Children.Add(descScroller);

        // All sections go into one vertical stack inside the scroller, 18 pixels apart.
        var sections = new StackPanel { Spacing = 18.0 };
        descScroller.Content = sections;

        // General
        var generalGrid = SettingsGrid("160,*", "Auto,Auto,Auto");
        // Three read-only info rows; only the two path rows wrap, since folder paths can be long.
        generalGrid.Children.Add(InfoLabel(0, "Application"));
        generalGrid.Children.Add(InfoValue(0, "AppVersionText", false));
        generalGrid.Children.Add(InfoLabel(1, "Settings folder"));
        generalGrid.Children.Add(InfoValue(1, "SettingsPathText", true));
        generalGrid.Children.Add(InfoLabel(2, "Colour overrides"));
        generalGrid.Children.Add(InfoValue(2, "ColoursPathText", true));
        sections.Children.Add(Section("GENERAL", generalGrid));

        // Appearance
        var appearanceGrid = SettingsGrid("Auto,*", null);
        // Opens the colour page through OnOpenColours. This grid has no row definitions, so the
        // button and its note share row 0.
        var coloursButton = ActionButton("Colours…");
        coloursButton.Click += OnOpenColours;
        appearanceGrid.Children.Add(coloursButton);
        appearanceGrid.Children.Add(ActionNote("Edit any named colour in the app: top/bottom ribbon background (colourRibbonBg), panel background (colourPanelBg), traces, banners, buttons… Changes apply live and persist. Icon colours bake at launch. Restart to apply those."));
        sections.Children.Add(Section("APPEARANCE", appearanceGrid));

        // Mini-scopes
        var miniScopeGrid = SettingsGrid("160,200,*", "Auto,Auto");
        // Row indices 0 and 1 match the two Auto rows defined for this grid.
        AddSetting(miniScopeGrid, 0, "Mode", "MiniScopeCountCombo",
            "Previous + Next shows the two neighbouring pins. Dynamic shows one scope per pin of the selected component. [Default=Dynamic]");
        AddSetting(miniScopeGrid, 1, "Max mini-scopes", "MiniScopeMaxCombo",
            "Dynamic cap (8 / 16 / 32). A component with more pins windows to this many, anchored so the count never reduces near the end. [Default=16]");
        sections.Children.Add(Section("MINI-SCOPES", miniScopeGrid));

        // Auto frequency
        var autoFreqGrid = SettingsGrid("160,200,*", "Auto");
        AddSetting(autoFreqGrid, 0, "Change threshold", "AutoFreqGainCombo",
            "How much a nearby frequency must open the eye before Auto-frequency moves there. Below this it stays at 100Hz. Higher = stickier. [Default=15%]");
        sections.Children.Add(Section("AUTO FREQUENCY", autoFreqGrid));

        // Capture timing
        var captureGrid = SettingsGrid("160,200,*", "Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto");
        // Thirteen settings on rows 0 to 12, in the order the user sees them; inserting a setting
        // means adding an Auto row to the definition string and shifting every later index.
        AddSetting(captureGrid, 0, "Settle cycles", "SettleCyclesCombo",
            "Steady frames required before a golden is captured. Higher = the trace must hold longer (more stable) before capture. [Default=10]");
        AddSetting(captureGrid, 1, "Stable %", "StablePercentCombo",
            "How close, frame-to-frame, the trace must be to count as 'not moving'. LOWER = stricter (a slowly-drifting trace no longer counts as settled). [Default=0.75%]");
        AddSetting(captureGrid, 2, "Open-circuit %", "OpenCircuitPercentCombo",
            "Flat-trace band that reads as 'probe off / no part'. Resets the settle counter. [Default=0.50%]");
        AddSetting(captureGrid, 3, "Golden match %", "GoldenMatchPercentCombo",
            "Good/Bad tolerance: how far a tested pin may differ from its golden and still pass. [Default=1.50%]");
        AddSetting(captureGrid, 4, "Capture hold cycles", "CaptureHoldCyclesCombo",
            "After settling, the Auto-Capture walk holds this many frames within the TIGHTER band below before capturing. 0 = capture on settle (old behaviour). Higher = waits until very stable. [Default=8]");
        AddSetting(captureGrid, 5, "Capture stable %", "CaptureStablePercentCombo",
            "The TIGHTER 'very stable' band for the pre-capture hold (lower than Stable %). Lower = stricter; catches slow drift the settle band misses. [Default=0.30%]");
        AddSetting(captureGrid, 6, "Hunt frequency on capture", "HuntFrequencyCombo",
            "On: each Auto-Capture pin sweeps the test frequency for the most-open eye before settling, so the golden records its best frequency. Off: capture at the current frequency. [Default=On]");
        AddSetting(captureGrid, 7, "Continuous capture/test", "ContinuousCaptureCombo",
            "On: while you keep the probe on a pin after a capture or test, it re-settles and re-captures or re-tests again, so a signature that is still moving keeps refining until you lift. Off: one capture or test per touch. [Default=On]");
        AddSetting(captureGrid, 8, "Skip Shorts threshold", "SkipShortsOhmsCombo",
            "The Auto Test 'Skip Shorts' scan marks dark grey and auto-skips any pin whose golden is a pure resistance below this value. The test leads alone are about 0.6 ohm, so 1.0 ohm catches shorts and common-net ties without skipping real low-value parts. [Default=1.0 ohm]");
        AddSetting(captureGrid, 9, "Recapture below %", "RecaptureMatchCombo",
            "With continuous capture on: after the first capture, if the live signature drifts below this match (vs the just-captured golden) it re-captures, so a slowly-settling pin (a supply-rail cap charging) keeps refining until you lift. [Default=99.8%]");
        AddSetting(captureGrid, 10, "Recapture floor %", "RecaptureFloorCombo",
            "The lower bound: below this match the trace has moved too far to be a gentle settle (a transition, or about to lift), so it waits rather than re-capturing mid-change. [Default=98.5%]");
        AddSetting(captureGrid, 11, "Recapture cycles", "RecaptureCyclesCombo",
            "How many frames the drift must hold inside the band above before a re-capture fires, so a brief blip does not trigger one. [Default=8]");
        AddSetting(captureGrid, 12, "Save compare snapshots", "SaveCompareSnapshotsCombo",
            "On: each Basic-mode Compare auto-saves a snapshot (golden + DUT) to the Recent Compares strip. Off: comparisons still work, but nothing is written to disk. [Default=On]");
        sections.Children.Add(Section("CAPTURE TIMING", captureGrid));

        // Layout
        var layoutGrid = SettingsGrid("160,200,*", "Auto,Auto");
        // Same three-column pattern as the capture grid, using two rows.
        AddSetting(layoutGrid, 0, "Action strip", "ActionStripCombo",
            "Full: every action is its own big button. Compact (for laptops / under 1920 wide): the four document buttons (Open/New Plan, Open/New Test) collapse into one File menu so the strip fits without scrolling. [Default=Compact]");
        AddSetting(layoutGrid, 1, "Recent Compares", "RecentComparesCombo",
            "Shown: the Recent Compares thumbnail strip appears in Basic mode. Hidden: it is removed so the VI Scope gets the extra height. [Default=Shown]");
        sections.Children.Add(Section("LAYOUT", layoutGrid));

        // Sounds
        var soundsGrid = SettingsGrid("160,200,*", "Auto");
        // Single-row grid, so the only index available is 0.
        AddSetting(soundsGrid, 0, "Play sounds", "SoundsCombo",
            "On: play a shutter on each captured golden, a good or bad chime on each Auto-Test verdict, and a completion sound at the end of a walk (the classic WELVALIX sounds). Off: silent. [Default=On]");
        sections.Children.Add(Section("SOUNDS", soundsGrid));

        // Test sequence sort
        var sortGrid = SettingsGrid("160,200,*", "Auto");
        // Single Auto row, so this is the only setting this grid can hold.
        AddSetting(sortGrid, 0, "Strip width", "SortStripWidthCombo",
            "Default column width for the Edit-panel Sort button, as a percent of the board. 10% = 10 columns. Smaller = more, narrower columns. [Default=10%]");
        sections.Children.Add(Section("TEST SEQUENCE SORT", sortGrid));

        // Time zone
        var timeZoneGrid = SettingsGrid("160,200,*", "Auto,Auto");
        // Row 0 is an ordinary setting; row 1 pairs a label with a live time readout instead of a
        // combo.
        AddSetting(timeZoneGrid, 0, "Local offset from UTC", "TimezoneCombo",
            "Shifts on-screen timestamps (e.g. Recent Compares) from UTC to your local time. Files are always stored in UTC. [Default=UTC]");
        timeZoneGrid.Children.Add(SettingLabel(1, "Local time now"));
        // Placed in column 2, which leaves the combo column empty on this row. Its 12-pixel left
        // and 8-pixel top margins match the description style, so it lines up with the text above.
        var localTimeText = new TextBlock { Name = "LocalTimeText" };
        Grid.SetRow(localTimeText, 1);
        Grid.SetColumn(localTimeText, 2);
        // Registered like the other named controls so it can be reached by name; it gets no text
        // here.
        nameScope.Register("LocalTimeText", localTimeText);
        localTimeText.Foreground = white as IBrush;
        localTimeText.FontSize = 13.0;
        localTimeText.FontFamily = new FontFamily("Consolas");
        localTimeText.Margin = new Thickness(12.0, 8.0, 0.0, 2.0);
        localTimeText.VerticalAlignment = VerticalAlignment.Top;
        timeZoneGrid.Children.Add(localTimeText);
        sections.Children.Add(Section("TIME ZONE", timeZoneGrid));

        // Calibration
        var calibrationGrid = SettingsGrid("Auto,*", null);
        // Wired to OnOpenCalibrate. Like the Colours row, it relies on the single implicit row of
        // a grid with no row definitions.
        var calibrateButton = ActionButton("Calibrate WELVALIX100…");
        calibrateButton.Click += OnOpenCalibrate;
        calibrationGrid.Children.Add(calibrateButton);
        calibrationGrid.Children.Add(ActionNote("Voltage calibration against a reference meter (manual entry or the live 34465A DMM). Walks the DAC ±10/±1/0 V trim and ADC capture points, then the measured series resistances. Saves a local-authoritative cal. The WELVALIX100 must be connected."));
        sections.Children.Add(Section("CALIBRATION", calibrationGrid));

        // Attached only after every Register call, so the window's scope already holds all the
        // named controls when lookups start going through it.
        NameScope.SetNameScope(this, nameScope);
        // Marks the scope complete; after this point it accepts no further registrations, so any
        // new named control must be registered above this line.
        nameScope.Complete();
    }
}
