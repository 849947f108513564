/*
 * Builds the colour editor's rows from the brushes that WelvalixBrushRegistry discovers, and records
 * each brush's starting colour as its default. Each BrushRow wraps one live brush. Writing its
 * Colour or HexText changes the brush at once and saves through the store. A hook on the brush
 * refreshes the row when anything else changes it. The window's handlers filter rows, reset
 * colours or open an editor by key, then notify the matching rows so their bindings re-read. Rows
 * must be disposed before they are dropped, and both the Closing handler and Reset All do this.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using WELVALIX.App.Theming;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace WELVALIX.App.Views;

/// <summary>
/// Live colour-palette editor (Options → Colours). Lists every brush
/// the app uses (snapshot at construction), lets the user filter by
/// substring, click a row to open <see cref="RgbSliderEditor"/> for
/// per-channel editing, or type a hex code directly. Each row also
/// surfaces a "Reset to default" button using the captured defaults.
///
/// Brushes outside our <see cref="WelvalixBrushRegistry"/> (third-party
/// theme brushes from Dock.Avalonia / Avalonia.Themes.Fluent) appear
/// too — they're live-editable but their resets won't survive a
/// theme upgrade (those frameworks own the canonical resource set).
/// </summary>
public partial class ColoursWindow : Window
{
	private readonly ColourOverrideStore _store;
	/// <summary>
	/// Colours as they were before a stored override or a colours window first changed each brush,
	/// keyed by brush name. Only these keys can be reset, so a brush that joins the registry later
	/// has no default here.
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<string, Color> _defaults = new();
	/// <summary>
	/// Master row list owned by the window. The filter builds subsets from it, and every row in it
	/// holds a hook on its brush until it is disposed.
	/// </summary>
	private readonly System.Collections.Generic.List<BrushRow> _allRows = new();

	public ColoursWindow(ColourOverrideStore store)
	{
		InitializeComponent();
		_store = store;

		// Snapshot defaults + build the row model list.
		foreach (var (key, brush) in WelvalixBrushRegistry.Discover())
		{
			// If Discover yields a key twice, the first colour seen is kept as the default but both
			// occurrences get a row.
			ColourOverrideStore.OriginalColours.TryAdd(key, brush.Color);
			_defaults[key] = ColourOverrideStore.OriginalColours[key];
			_allRows.Add(new BrushRow(key, brush, store));
		}

		// Starts bound to the master list itself; the filter and Reset All replace this binding
		// later.
		BrushList.ItemsSource = _allRows;

		// Unhook row-level PropertyChanged listeners while the window
		// is closing so the brushes hold no references to the rows.
		Closing += (_, _) =>
		{
			foreach (var row in _allRows) row.Dispose();
			_allRows.Clear();
		};
	}

	// -----------------------------------------------------------------
	//  Search filter — re-binds ItemsSource rather than walking visuals
	//  (cheaper on 80+ rows than toggling each row's visibility).
	private void OnSearchKeyUp(object? sender, Avalonia.Input.KeyEventArgs e)
	{
		// Runs on every key release. Null or whitespace-only text restores the full list.
		// Otherwise a row matches when the text is a case-insensitive substring of its key, so
		// typing "pill" keeps colourPillActive, colourPillInactive and the other pill brushes.
		var filter = SearchBox.Text?.Trim() ?? "";
		if (filter.Length == 0)
		{
			BrushList.ItemsSource = _allRows;
			return;
		}
		var filtered = _allRows
			.Where(r => r.Key.Contains(filter, StringComparison.OrdinalIgnoreCase))
			.ToList();
		BrushList.ItemsSource = filtered;
	}

	// -----------------------------------------------------------------
	//  Reset all — restores every captured-default brush value, then
	//  rebinds so the UI repaints with the reset colours. Overrides
	//  dictionary is cleared and saved (so the on-disk file matches a
	//  fresh-install state).
	private void OnResetAll(object? sender, RoutedEventArgs e)
	{
		foreach (var (key, brush) in WelvalixBrushRegistry.Discover())
		{
			// Brushes with no captured default, because they appeared after this window opened,
			// keep their current colour and any stored override.
			if (!_defaults.TryGetValue(key, out var defColour)) continue;
			brush.Color = defColour;
			_store.Overrides.Remove(key);
		}
		// One save after the loop rather than one per brush.
		_store.Save();

		// Rebind to force the row templates to re-read each row's brush.
		BrushList.ItemsSource = null;
		// Old rows are disposed so their brush hooks are removed. The new rows come from a fresh
		// Discover, so keys that appeared since construction now get rows too.
		foreach (var row in _allRows) row.Dispose();
		_allRows.Clear();
		foreach (var (key, brush) in WelvalixBrushRegistry.Discover())
			_allRows.Add(new BrushRow(key, brush, _store));
		// Bound to a copy rather than _allRows itself, so the control receives a different
		// collection instance from any earlier binding; the whole list is shown whatever the
		// search box holds.
		BrushList.ItemsSource = new System.Collections.Generic.List<BrushRow>(_allRows);
	}

	private void OnEditRow(object? sender, RoutedEventArgs e)
	{
		// Tag carries the row's Key through the template binding. A click from any other sender,
		// or a key the registry no longer finds, does nothing.
		if (sender is not Button btn || btn.Tag is not string key) return;
		var brush = WelvalixBrushRegistry.Find(key);
		if (brush is null) return;
		var dialog = new RgbSliderEditor(key, brush, _store);
		// ShowDialog returns a task that is not awaited, so the lines below run as soon as the
		// editor opens. Changes made while it stays open reach the rows through each BrushRow's
		// brush hook.
		dialog.ShowDialog(this);
		// Nudge the matching rows so the brush-preview swatch and hex
		// text re-read the brush once the editor has been opened.
		if (BrushList.ItemsSource is System.Collections.Generic.IEnumerable<BrushRow> src)
		{
			// Walks whatever list is currently bound, which may be a filtered subset; every row
			// with this key is notified.
			foreach (var r in src)
				if (r.Key == key)
				{
					r.NotifyChanged();
				}
		}
	}

	private void OnResetRow(object? sender, RoutedEventArgs e)
	{
		if (sender is not Button btn || btn.Tag is not string key) return;
		// Keys without a captured default have nothing to go back to and are ignored.
		if (!_defaults.TryGetValue(key, out var defColour)) return;
		var brush = WelvalixBrushRegistry.Find(key);
		if (brush is null) return;
		brush.Color = defColour;
		// Dropping the stored override before saving keeps the persisted overrides in step with
		// the brush now being back at its default.
		_store.Overrides.Remove(key);
		_store.Save();
		if (BrushList.ItemsSource is System.Collections.Generic.IEnumerable<BrushRow> src)
			foreach (var r in src)
				if (r.Key == key) { r.NotifyChanged(); }
	}

	/// <summary>
	/// Per-brush usage hints, keyed by the same name string the
	/// registry / resource dictionary uses. Surfaces in the Note
	/// column of every row so you don't have to guess (or git-blame)
	/// what <c>colourButtonEdging</c> was supposed to control. Lookup
	/// is case-sensitive — names are camelCase by convention; brushes
	/// without an entry just show a blank Note.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<string, string> BrushNotes =
		new(StringComparer.Ordinal)
		{
			["colourControlTextMajor"]    = "Consolas Regular 32 px - big value digits in IncDec controls (e.g. \"2 mA\" → the \"2\").",
			["colourControlTextMinor"]    = "Consolas Regular 24 px - unit suffix in IncDec controls (e.g. \"2 mA\" → the \"mA\").",
			["colourBannerText"]          = "Inter Bold 10 px - section-banner title text (e.g. \"CH.1 INPUT\", \"CH.1 SOURCE\").",
			["colourBannerGeneric"]       = "THE section-banner colour - every panel's title band, frame and divider lines.",
			["colourButtonText"]          = "Text / glyph foreground for Button.inc-class buttons (IncDec +/-, toolbar pills, Edit/Reset buttons).",
			["colourWELVALIXTraceGolden"]      = "WELVALIX V-I scope golden-reference overlay trace (typically gold).",
			["colourWELVALIXTraceLive"]        = "WELVALIX V-I scope live trace / current signature (typically red).",
			["colourWELVALIXTraceCaptured"]    = "WELVALIX V-I scope captured / DUT signature trace (typically blue). Legend label only today; trace render pending.",
			["colourLogoText"]            = "Top-right \"CaldaRex\" wordmark - the \"Electron\" half (white). Baked at app launch - restart to apply.",
			["colourLogoPlus"]            = "Top-right \"CaldaRex\" wordmark - the \"Plus\" half (brand blue). Baked at app launch - restart to apply.",
			["colourPanelFunction"]       = "Inter Regular 13 px - descriptor-control panel function label (e.g. \"Range\", \"Voltage\", \"Time/div\").",
			["colourPillEdgingActive"]    = "Border colour of a small toggle pill in its ON / active state.",
			["colourPillEdgingInactive"]  = "Border colour of a small toggle pill in its OFF / inactive state.",
			["colourPillInactive"]        = "Background of a small toggle pill in its OFF state.",
			["colourPillActive"]          = "Background of a small toggle pill in its ON state.",
			["colourPillTextInactive"]    = "Inter Regular 10 px - text colour of a small toggle pill in its OFF state.",
			["colourPillTextActive"]      = "Inter Regular 10 px - text colour of a small toggle pill in its ON state.",
			["colourBackdrop"]            = "Panel-gap colour shown BETWEEN tiles on the DISPLAY (vertical + horizontal splitters + info-strip dividers).",
			["colourRibbonBg"]            = "Background of the DISPLAY top action strip AND the bottom info strip. Icon backgrounds bake against this at launch - restart to apply to icons.",
			["colourPanelBg"]             = "Body background of every section panel (inside the banner+frame). The graphs' paper stays pure black on top of this.",
			["colourButtonEdging"]        = "Outer 1 px border on IncDec +/- buttons, toolbar pills, and other Button.inc-class buttons.",
			["colourIconNormal"]          = "Action / status icon - normal state (Connect/Run/HV/Stop bright glyph). Baked at app launch - restart to apply.",
			["colourIconDim"]             = "Action / status icon - dimmed / inactive state. Baked at app launch - restart to apply.",
			["colourIconRed"]             = "Action / status icon - failed / disconnected / warning state. Baked at app launch - restart to apply.",
			["colourIconAmber"]           = "Action / status icon - partial / pending state (e.g. some hosts up, some not). Baked at app launch - restart to apply.",
			["colourIconGreen"]           = "Action / status icon - connected / running / ready state. Baked at app launch - restart to apply.",
		};

	/// <summary>
	/// Row view-model. Holds a reference to the live SolidColorBrush
	/// from the registry, exposes Colour (with setter that mutates +
	/// auto-saves) and HexText (parsed from a hex string) so the row
	/// can host both the swatch + an editable hex field.
	/// </summary>
	public sealed class BrushRow : INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// Kept for the row's whole lifetime; both setters write straight into it.
		/// </summary>
		private readonly SolidColorBrush _brush;
		private readonly ColourOverrideStore _store;
		/// <summary>
		/// Held in a field so Dispose can detach exactly the delegate instance the constructor
		/// attached.
		/// </summary>
		private readonly EventHandler<AvaloniaPropertyChangedEventArgs> _brushHandler;

		public string Key { get; }

		public SolidColorBrush Brush => _brush;

		/// <summary>
		/// One-line usage hint for this brush, pulled from
		/// <see cref="BrushNotes"/>. Empty string when a brush has no
		/// hint recorded yet (e.g. third-party theme brushes like
		/// Dock.Avalonia's modernButtonEclipseBrushM).
		/// </summary>
		public string Note { get; }

		public Color Colour
		{
			get => _brush.Color;
			set
			{
				// Equal colours are skipped, so a binding that echoes the current value causes no
				// save and no notification.
				if (_brush.Color == value) return;
				_brush.Color = value;
				// Setting _brush.Color above also fires the brush hook, so listeners hear the
				// change from that path as well as from the call below.
				_store.SetAndSave(Key, value);
				NotifyChanged();
			}
		}

		/// <summary>
		/// Hex string (#RRGGBB) of the current brush colour. The row's
		/// TextBox is two-way bound to it; the setter parses the typed
		/// text (#RRGGBB or #AARRGGBB) and applies it to the brush.
		/// </summary>
		public string HexText
		{
			// Alpha is left out. A brush of #80FF0000 shows as #FF0000, and typing that text back
			// parses as fully opaque.
			get => $"#{_brush.Color.R:X2}{_brush.Color.G:X2}{_brush.Color.B:X2}";
			set
			{
				// Blank or whitespace input is ignored and leaves the brush unchanged.
				if (string.IsNullOrWhiteSpace(value)) return;
				try
				{
					// Color.Parse throws on text it cannot read. The catch below then leaves the
					// brush, the store and the typed text as they are.
					var parsed = Color.Parse(value.Trim());
					if (parsed != _brush.Color)
					{
						_brush.Color = parsed;
						_store.SetAndSave(Key, parsed);
						NotifyChanged();
					}
				}
				catch
				{
					// Swallow — bad hex shouldn't crash the row.
				}
			}
		}

		public event PropertyChangedEventHandler? PropertyChanged;

		public void NotifyChanged()
		{
			// Raises all three names because the swatch binds to Brush and the text box to
			// HexText. Brush is still the same object, but raising it makes the swatch binding
			// read it again.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Colour)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HexText)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Brush)));
		}

		public BrushRow(string key, SolidColorBrush brush, ColourOverrideStore store)
		{
			Key = key;
			_brush = brush;
			_store = store;
			// Note lookup — case-sensitive (camelCase keys); empty
			// string when there's no hint, so the XAML Note column sits
			// blank rather than showing NRE-bait.
			Note = BrushNotes.TryGetValue(key, out var n) ? n : "";
			// Hook the brush's PropertyChanged so external mutations
			// (e.g. the RGB editor's slider drag) refresh this row.
			_brushHandler = (_, e) =>
			{
				// Only colour changes count; other brush properties such as Opacity do not refresh
				// the row.
				if (e.Property == SolidColorBrush.ColorProperty) NotifyChanged();
			};
			// This subscription makes the brush hold a reference to the row, which is why Dispose
			// must run before a row is dropped.
			_brush.PropertyChanged += _brushHandler;
		}

		public void Dispose()
		{
			// Removing a handler that is already gone does nothing, so a second Dispose has no
			// effect.
			_brush.PropertyChanged -= _brushHandler;
		}
	}
}
