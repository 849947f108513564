/*
 * Turns the Create-Component form's controls into events for the hosting page and keeps the Create
 * button's enabled state matched to the chosen shape and sizes. The page pushes data in by calling
 * the public Set methods and ClearNameAfterCreate, and user actions go back out as events. Each
 * combo box shows display strings, while a private list holds the matching ids at the same index,
 * so a selected index maps back to an id. Suppress flags mute selection events while the page
 * refills a list. Every shape change runs through ApplySelectedShape, which rebuilds the size
 * options and ends in UpdateCreateEnabled.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using WELVALIX.Core.UI;
using WELVALIX.App.Theming;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// The Create-Component form.  Pick a PCB image, shape, pin count and
/// optional name + notes, then [Create Component].  Code-behind only wires
/// UI events and raises them to the page.
/// </summary>
public partial class WelvalixEditTestpointsView : UserControl
{
    /// <summary>
    /// Set while SetImages replaces the image list, so the selection changes that this causes are
    /// not reported as user picks through ImageSelected.
    /// </summary>
    private bool _suppressImageEvent;
    /// <summary>
    /// Set while SetDomainOptions refills DomainMoreBox, for the same reason as
    /// _suppressImageEvent.
    /// </summary>
    private bool _suppressDomainEvent;
    /// <summary>
    /// Holds the domain uid the page last passed to SetDomainOptions.
    /// </summary>
    private string? _domainCurrentUid;

    /// <summary>Raised with the chosen shape, pin count, name and notes
    /// when a new component is requested.</summary>
    public event System.Action<WelvalixCreateComponentRequest>? CreateRequested;

    /// <summary>
    /// True between the page's SetCreateActive(true) and SetCreateActive(false); while true,
    /// OnCreateClicked turns a Create click into a cancel.
    /// </summary>
    private bool _createActive;
    /// <summary>
    /// Holds the one pulse subscription, so the same delegate instance can be unsubscribed later;
    /// it is null whenever no subscription exists.
    /// </summary>
    private System.Action<double>? _pulseHandler;

    /// <summary>Set the Create Component button to its active or
    /// inactive style.  Called by the page on Create-state
    /// enter / exit.</summary>
    public void SetCreateActive(bool active)
    {
        _createActive = active;
        CreateBtn.Background = PillPalette.Brush(
            active ? "colourPillActive" : "colourPillInactive");
        EscCancelHint.IsVisible = active;
        if (active)
        {
            // The null check stops repeated SetCreateActive(true) calls from adding a second
            // handler that would also drive the opacity.
            if (_pulseHandler == null)
            {
                _pulseHandler = level => CreateBtn.Opacity = level;
                WelvalixPlacementPulse.Instance.Subscribe(_pulseHandler);
            }
        }
        else if (_pulseHandler != null)
        {
            // Unsubscribes with the stored delegate, then clears it so the next activation
            // subscribes again.
            WelvalixPlacementPulse.Instance.Unsubscribe(_pulseHandler);
            _pulseHandler = null;
        }
    }

    /// <summary>
    /// Raised with a domain uid from either a recent-domain button or the dropdown; the view does
    /// not change its own highlighting, because button colours change only when SetDomainOptions
    /// runs again.
    /// </summary>
    public event System.Action<string>? DomainSelected;

    /// <summary>
    /// Builds one pill button per recent domain, highlighting the one whose uid matches currentUid
    /// under an ordinal comparison. When there are no recent domains, the whole row hides even if
    /// all is non-empty.
    /// </summary>
    public void SetDomainOptions(
        System.Collections.Generic.IReadOnlyList<(string Uid, string Display)> recent,
        System.Collections.Generic.IReadOnlyList<(string Uid, string Display)> all,
        string? currentUid)
    {
        _domainCurrentUid = currentUid;
        // The buttons are rebuilt from scratch on each call, so the old click handlers are dropped
        // along with their buttons.
        DomainButtons.Children.Clear();
        DomainRow.IsVisible = recent.Count > 0;
        if (recent.Count == 0) { DomainMoreBox.IsVisible = false; return; }

        foreach (var (uid, name) in recent)
        {
            var active = string.Equals(uid, currentUid,
                System.StringComparison.Ordinal);
            var btn = new Button
            {
                Content = PillLabel.Pad(name),
                Tag = uid,
                Height = 20,
                FontSize = 10,
                Padding = new Avalonia.Thickness(6, 0),
                Margin = new Avalonia.Thickness(0, 0, 4, 4),
                BorderThickness = new Avalonia.Thickness(1),
                HorizontalContentAlignment =
                    Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment =
                    Avalonia.Layout.VerticalAlignment.Center,
            };
            btn.Classes.Add("shapebtn");
            btn.Background = PillPalette.Brush(
                active ? "colourPillActive" : "colourPillInactive");
            btn.Foreground = PillPalette.Brush(
                active ? "colourPillTextActive" : "colourPillTextInactive");
            btn.BorderBrush = PillPalette.Brush(
                active ? "colourPillEdgingActive" : "colourPillEdgingInactive");
            // Each button raises the uid it was built for.
            var captured = uid;
            btn.Click += (_, _) => DomainSelected?.Invoke(captured);
            DomainButtons.Children.Add(btn);
        }

        // Only the counts are compared: 3 recent and 5 in total shows the dropdown, while 3 and 3
        // hides it.
        bool showMore = all.Count > recent.Count;
        DomainMoreBox.IsVisible = showMore;
        if (showMore)
        {
            _suppressDomainEvent = true;
            _domainUids.Clear();
            var names = new System.Collections.Generic.List<string>();
            // Stays at -1, which leaves the dropdown empty with its placeholder, when currentUid
            // is null or is not in all.
            int selected = -1;
            for (int i = 0; i < all.Count; i++)
            {
                _domainUids.Add(all[i].Uid);
                names.Add(all[i].Display);
                if (string.Equals(all[i].Uid, currentUid,
                    System.StringComparison.Ordinal))
                    selected = i;
            }
            DomainMoreBox.ItemsSource = names;
            DomainMoreBox.SelectedIndex = selected;
            _suppressDomainEvent = false;
        }
    }

    public event System.Action? ShapeSelected;
    public event System.Action<string>? ImageSelected;
    public event System.Action? AddImageRequested;
    public event System.Action<string>? DeleteImageRequested;
    /// <summary>
    /// Raised when Create is clicked while the create state is active.
    /// </summary>
    public event System.Action? CreateCancelled;
    private WelvalixComponentShape _selectedShape = WelvalixComponentShape.DIP;
    /// <summary>
    /// Because IcDip starts out selected, Create can be enabled at startup as soon as its pin count
    /// has a selection.
    /// </summary>
    private bool _shapeSelected = true;    // default component shape is already chosen
    /// <summary>
    /// Set by SetSelectedComponent and cleared by ClearNameAfterCreate.
    /// </summary>
    private string? _selectedComponentUid; // UID of the component selected on the PCB image
    /// <summary>
    /// Parallel to ImageBox's items: index i of the combo holds the display name for _imageIds[i].
    /// </summary>
    private readonly System.Collections.Generic.List<string> _imageIds = new();
    /// <summary>
    /// Parallel to DomainMoreBox's items and holds every domain in the order of all, not only the
    /// recent ones.
    /// </summary>
    private readonly System.Collections.Generic.List<string> _domainUids = new();
    /// <summary>
    /// Records whether the name text came from the user or from code, and supplies the name for a
    /// request through ResolveCreateName.
    /// </summary>
    private readonly WelvalixCreateNameField _nameField = new();

    // Shape options shown in the shapebar, in catalogue order.
    private static readonly (WelvalixComponentShape Shape, string Label)[] ShapeOptions =
    {
        (WelvalixComponentShape.SinglePin,    "Single Pin"),
        (WelvalixComponentShape.TwoPin,    "2 pin"),
        (WelvalixComponentShape.ThreePin,  "3 pin"),
        (WelvalixComponentShape.FourPin,   "4 pin"),
        (WelvalixComponentShape.FivePin,   "5 pin"),
        (WelvalixComponentShape.DIP,     "IC-DIP"),
        (WelvalixComponentShape.QFP,  "IC-Square"),
        (WelvalixComponentShape.IcRect, "IC-Rectangle"),
        (WelvalixComponentShape.Connector, "Connector"),
        (WelvalixComponentShape.ConnectorFree,   "Connector-Free"),
        (WelvalixComponentShape.Common,    "COMMON"),
    };

    public WelvalixEditTestpointsView()
    {
        // The order matters: the shape buttons must exist before ApplySelectedShape colours them,
        // and RowsBox and ColsBox must be filled before it calls UpdateCreateEnabled. The event
        // handlers are attached afterwards, so the initial selections raise nothing.
        InitializeComponent();
        BuildShapeButtons();

        // Populate static dropdowns
        RowsBox.ItemsSource = System.Linq.Enumerable.Range(1, 16).ToArray();
        // Columns run from 2 to 96, which is 95 entries, while rows run from 1 to 16.
        var cols = new System.Collections.Generic.List<int>();
        for (int c = 2; c <= 96; c++) cols.Add(c);
        ColsBox.ItemsSource = cols.ToArray();
        // The boxed ints are matched by value, so the connector grid defaults to 4 rows by 16
        // columns, which gives 64 pins.
        RowsBox.SelectedItem = 4;
        ColsBox.SelectedItem = 16;

        ApplySelectedShape();   // build the correct size options for the default shape

        // Dropdowns inside this control are white-on-black, sized at the
        // control's minimum height + a 10 font.
        ImageBox.Foreground = new SolidColorBrush(Colors.White);
        ImageBox.PlaceholderForeground = new SolidColorBrush(Colors.White);
        ImageBox.MinHeight = 20;
        ImageBox.FontSize = 10;
        foreach (var combo in new[] { SizeBox, FirstSideBox, RowsBox, ColsBox })
        {
            combo.MinHeight = 20;
            combo.FontSize = 10;
        }
        // Name/Notes boxes match the size combo boxes above them (the
        // larger of two same-slot heights: explicit set first, then the
        // live value).
        foreach (var box in new[] { NameBox, NotesBox })
        {
            box.MinHeight   = 20;
            // NaN lets each box size itself from MinHeight and its content instead of a fixed
            // height.
            box.Height      = double.NaN;
            box.FontSize    = 10;
            box.Padding     = new Avalonia.Thickness(6, 0);
            box.Foreground  = new SolidColorBrush(Colors.White);
        }
        // Keeps the name and notes boxes at the rendered height of the size combo. A height of
        // zero is ignored, and changes under half a pixel are skipped so that jitter does not set
        // MinHeight again.
        SizeBox.SizeChanged += (_, e) =>
        {
            double h = e.NewSize.Height;
            if (h <= 0) return;
            if (System.Math.Abs(NameBox.MinHeight - h) > 0.5) NameBox.MinHeight = h;
            if (System.Math.Abs(NotesBox.MinHeight - h) > 0.5) NotesBox.MinHeight = h;
        };

        AddImageBtn.Content = PillLabel.Pad("Add Image…");
        AddImageBtn.Height = 20;
        AddImageBtn.FontSize = 10;
        AddImageBtn.Padding = new Thickness(6, 0);
        AddImageBtn.BorderThickness = new Thickness(1);
        AddImageBtn.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        AddImageBtn.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center;
        AddImageBtn.Classes.Add("shapebtn");
        AddImageBtn.Background = PillPalette.Brush("colourPillInactive");
        AddImageBtn.Foreground = PillPalette.Brush("colourPillTextInactive");
        AddImageBtn.BorderBrush = PillPalette.Brush("colourPillEdgingInactive");
        ToolTip.SetTip(AddImageBtn, "Add a PCB image (top or bottom) to this test plan.");
        AddImageBtn.Click += (_, _) => AddImageRequested?.Invoke();

        DeleteImageBtn.Content = PillLabel.Pad("Delete Image");
        DeleteImageBtn.Height = 20;
        DeleteImageBtn.FontSize = 10;
        DeleteImageBtn.Padding = new Thickness(6, 0);
        DeleteImageBtn.BorderThickness = new Thickness(1);
        DeleteImageBtn.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        DeleteImageBtn.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center;
        DeleteImageBtn.Classes.Add("shapebtn");
        DeleteImageBtn.Background = PillPalette.Brush("colourPillInactive");
        DeleteImageBtn.Foreground = PillPalette.Brush("colourPillTextInactive");
        DeleteImageBtn.BorderBrush = PillPalette.Brush("colourPillEdgingInactive");
        ToolTip.SetTip(DeleteImageBtn, "Remove the selected PCB image from this test plan.");
        // Reads the selection at click time and raises nothing when no image is selected.
        DeleteImageBtn.Click += (_, _) =>
        {
            var i = ImageBox.SelectedIndex;
            if (i >= 0 && i < _imageIds.Count)
                DeleteImageRequested?.Invoke(_imageIds[i]);
        };

        ImageBox.SelectionChanged += (_, _) =>
        {
            if (_suppressImageEvent) return;
            var i = ImageBox.SelectedIndex;
            if (i >= 0 && i < _imageIds.Count)
                ImageSelected?.Invoke(_imageIds[i]);
        };

        // The first-side options for a rectangle depend on the total pin count, so they are
        // rebuilt whenever the total changes.
        SizeBox.SelectionChanged += (_, _) =>
        {
            if (_selectedShape == WelvalixComponentShape.IcRect)
                RepopulateFirstSide();
            UpdateCreateEnabled();
        };
        RowsBox.SelectionChanged += (_, _) => UpdateCreateEnabled();
        ColsBox.SelectionChanged += (_, _) => UpdateCreateEnabled();
        FirstSideBox.SelectionChanged += (_, _) => UpdateCreateEnabled();
        NameBox.TextChanged      += (_, _) =>
        {
            var text = NameBox.Text ?? "";
            // When code set _nameField before NameBox.Text, as SetSelectedComponent does, the
            // texts match and the change is not recorded as a user edit.
            if (text != _nameField.Text)
                _nameField.SetByUser(text);
            UpdateCreateEnabled();
        };

        CreateBtn.Click += (_, _) => OnCreateClicked();

        DomainMoreBox.Foreground = new SolidColorBrush(Colors.White);
        DomainMoreBox.MinHeight  = 20;
        DomainMoreBox.FontSize   = 10;
        DomainMoreBox.SelectionChanged += (_, _) =>
        {
            if (_suppressDomainEvent) return;
            var i = DomainMoreBox.SelectedIndex;
            if (i >= 0 && i < _domainUids.Count)
                DomainSelected?.Invoke(_domainUids[i]);
        };
    }

    /// <summary>
    /// The same button starts a create when idle and cancels once the page has marked the create
    /// state as active.
    /// </summary>
    private void OnCreateClicked()
    {
        if (_createActive)
            CreateCancelled?.Invoke();
        else
            RaiseCreate();
    }

    /// <summary>
    /// The selected index is the active id if it is present, otherwise the first image, otherwise
    /// none. For example, with images [A, B] and activeId "B" it is 1, with an unknown activeId it
    /// is 0, and with no images it is -1 and the placeholder shows.
    /// </summary>
    public void SetImages(System.Collections.Generic.IReadOnlyList<(string Id, string Display)> images,
                          string? activeId)
    {
        // Because the refill is suppressed, falling back to the first image does not raise
        // ImageSelected.
        _suppressImageEvent = true;
        _imageIds.Clear();
        var names = new System.Collections.Generic.List<string>();
        var selected = -1;
        for (var i = 0; i < images.Count; i++)
        {
            _imageIds.Add(images[i].Id);
            names.Add(images[i].Display);
            // Uses ordinal string equality, so a null activeId never matches.
            if (images[i].Id == activeId) selected = i;
        }
        ImageBox.ItemsSource = names;
        ImageBox.SelectedIndex = selected >= 0 ? selected
                               : names.Count > 0 ? 0
                               : -1;
        ImageBox.PlaceholderText = names.Count == 0
            ? "No image - click Add Image…"
            : null;
        _suppressImageEvent = false;
    }

    /// <summary>
    /// A null component clears the uid but leaves the name and notes text as they were. Only the
    /// first note's text is shown.
    /// </summary>
    public void SetSelectedComponent(WelvalixPlanComponent? component)
    {
        _selectedComponentUid = component?.Uid;
        if (component != null)
        {
            // The field is set before the text so that the TextChanged handler sees matching
            // values.
            _nameField.SetProgrammatically(component.Name);
            NameBox.Text = component.Name;
            NotesBox.Text = component.Notes.Count > 0 ? component.Notes[0].Text : "";
        }
        UpdateCreateEnabled();
    }

    public void ClearNameAfterCreate()
    {
        _nameField.Clear();
        NameBox.Text = "";
        NotesBox.Text = "";
        _selectedComponentUid = null;
        UpdateCreateEnabled();
    }

    // ---- shape bar ----

    private void BuildShapeButtons()
    {
        ShapeButtons.Children.Clear();
        foreach (var (shape, label) in ShapeOptions)
        {
            var btn = new Button
            {
                Content = PillLabel.Pad(label),
                Tag = shape,
                Height = 20,
                FontSize = 10,
                Padding = new Thickness(6, 0),
                Margin = new Thickness(0, 0, 4, 4),
                BorderThickness = new Thickness(1),
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            btn.Classes.Add("shapebtn");
            ToolTip.SetTip(btn, ShapeTip(shape));

            btn.Click += (_, _) =>
            {
                // Tag holds the shape that the button was built with.
                var newShape = (WelvalixComponentShape)btn.Tag!;
                // Deselecting keeps _selectedShape, so its size options stay visible, but
                // UpdateCreateEnabled then disables Create.
                if (_shapeSelected && newShape == _selectedShape)
                {
                    // Clicking the selected shape again deselects it.
                    _shapeSelected = false;
                }
                else
                {
                    // This is also true when a shape is picked again after being deselected. For
                    // example, clicking IcDip, then IcDip again, then IcDip a third time clears
                    // the name.
                    bool shapeChanged = !_shapeSelected || newShape != _selectedShape;
                    _selectedShape = newShape;
                    _shapeSelected = true;
                    if (shapeChanged)
                    {
                        _nameField.Clear();
                        NameBox.Text = "";
                    }
                }
                // Runs on every click, including a deselect, so the size selections reset to their
                // defaults.
                ApplySelectedShape();
                ShapeSelected?.Invoke();
            };

            ShapeButtons.Children.Add(btn);
        }
    }

    private static string ShapeTip(WelvalixComponentShape shape) => shape switch
    {
        WelvalixComponentShape.SinglePin    => "One test point (a single pin).",
        WelvalixComponentShape.TwoPin    => "A 2-pin part in a row: resistor, capacitor, diode...",
        WelvalixComponentShape.ThreePin  => "A 3-pin part in a row: transistor, regulator...",
        WelvalixComponentShape.FourPin   => "A 4-pin part in a row.",
        WelvalixComponentShape.FivePin   => "A 5-pin part in a row.",
        WelvalixComponentShape.DIP     => "Dual-inline IC: two rows of pins. Set the total pin count, then place row by row.",
        WelvalixComponentShape.QFP  => "Square IC with pins on all four sides (QFP). Set the total pin count.",
        WelvalixComponentShape.IcRect => "Rectangular IC with pins on four sides. Set total pins + the first-side count.",
        WelvalixComponentShape.Connector => "Connector with a pin grid. Set rows x columns.",
        WelvalixComponentShape.ConnectorFree   => "Connector with no fixed count: pins are added as you click.",
        WelvalixComponentShape.Common    => "COMMON (reference) attach point - one click. Often ground, but can be a rail (+HT, +12V) or a bridged speaker output. Never tested; it halts the Auto walk so you can move the COMMON lead.",
        _ => "",
    };

    // ---- shape-dependent panels ----

    private void ApplySelectedShape()
    {
        // Recolours every shape button; when no shape is selected, none of them is shown as
        // active.
        foreach (var child in ShapeButtons.Children)
        {
            if (child is Button btn)
            {
                var active = _shapeSelected && (WelvalixComponentShape)btn.Tag! == _selectedShape;
                btn.Background = PillPalette.Brush(
                    active ? "colourPillActive" : "colourPillInactive");
                btn.Foreground = PillPalette.Brush(
                    active ? "colourPillTextActive" : "colourPillTextInactive");
                btn.BorderBrush = PillPalette.Brush(
                    active ? "colourPillEdgingActive" : "colourPillEdgingInactive");
            }
        }

        var isConnector = _selectedShape == WelvalixComponentShape.Connector;
        var isFreePin   = _selectedShape == WelvalixComponentShape.ConnectorFree;
        var isRect      = _selectedShape == WelvalixComponentShape.IcRect;

        // Size options.
        var counts = WelvalixComponentSizeCatalogue.ValidPinCounts(_selectedShape);
        SizeBox.ItemsSource = counts;
        // Default a rectangle to 100 total pins.
        var defaultIdx = isRect && System.Array.IndexOf(counts, 100) >= 0
            ? System.Array.IndexOf(counts, 100)
            : counts.Length > 0 ? 0 : -1;
        SizeBox.SelectedIndex = defaultIdx;

        // The size row hides when only one count is offered, but that single count is still
        // selected at index 0 and used by RaiseCreate.
        SizeRow.IsVisible   = !isConnector && !isFreePin && counts.Length > 1;
        GridRow.IsVisible   = isConnector;
        FirstSideCol.IsVisible = isRect;

        // Rebuilds the first-side options directly, so they are also correct when the SizeBox
        // handlers are not yet attached.
        if (isRect) RepopulateFirstSide();
        UpdateCreateEnabled();
    }

    private void RepopulateFirstSide()
    {
        // Without a total there are no options and no selection, which keeps Create disabled for
        // rectangles.
        if (SizeBox.SelectedItem is not int total)
        {
            FirstSideBox.ItemsSource = System.Array.Empty<int>();
            return;
        }
        // Offers from 2 up to perSide - 2 pins. For example, 100 pins gives 2 to 48 with 25
        // preselected, 10 pins gives [2, 3] with 2 preselected, and 6 pins gives no options at
        // all, so Create stays disabled.
        int perSide = total / 2;
        var firstSideCounts = new System.Collections.Generic.List<int>();
        for (int c = 2; c <= perSide - 2; c++)
            firstSideCounts.Add(c);
        FirstSideBox.ItemsSource = firstSideCounts;
        // Preselect a quarter of the total when it is on offer.
        int defaultFirstSide = total / 4;
        if (firstSideCounts.Contains(defaultFirstSide))
            FirstSideBox.SelectedItem = defaultFirstSide;
        else if (firstSideCounts.Count > 0)
            FirstSideBox.SelectedIndex = firstSideCounts.Count / 2;
    }

    /// <summary>
    /// Create needs a selected shape plus the selections that shape uses: rows and columns for a
    /// connector, total and first side for a rectangle, nothing for a free connector, and a pin
    /// count for every other shape.
    /// </summary>
    private void UpdateCreateEnabled()
    {
        bool sizeOk;
        switch (_selectedShape)
        {
            case WelvalixComponentShape.ConnectorFree:
                sizeOk = true;
                break;
            case WelvalixComponentShape.Connector:
                sizeOk = RowsBox.SelectedIndex >= 0
                         && ColsBox.SelectedIndex >= 0;
                break;
            case WelvalixComponentShape.IcRect:
                sizeOk = SizeBox.SelectedIndex >= 0
                         && FirstSideBox.SelectedIndex >= 0;
                break;
            default:
                sizeOk = SizeBox.SelectedIndex >= 0;
                break;
        }
        CreateBtn.IsEnabled = _shapeSelected && sizeOk;
    }

    private void RaiseCreate()
    {
        // Re-checks the selections and returns silently, raising nothing, if any is missing.
        if (!_shapeSelected) return;

        int pinCount = 0, rows = 0, cols = 0;
        switch (_selectedShape)
        {
            case WelvalixComponentShape.Connector:
                if (RowsBox.SelectedIndex < 0 || ColsBox.SelectedIndex < 0) return;
                rows = (int)RowsBox.SelectedItem!;
                cols = (int)ColsBox.SelectedItem!;
                // Example: the default 4 rows by 16 columns gives 64 pins.
                pinCount = rows * cols;
                break;
            case WelvalixComponentShape.IcRect:
                if (SizeBox.SelectedIndex < 0 || FirstSideBox.SelectedIndex < 0) return;
                pinCount = (int)SizeBox.SelectedItem!;
                // The first-side count travels in the rows field of the request, and cols stays 0.
                rows = (int)FirstSideBox.SelectedItem!;  // first-side count on rows
                break;
            case WelvalixComponentShape.ConnectorFree:
                break;   // pinCount stays 0 ⇒ free-pin mode downstream.
            default:
                if (SizeBox.SelectedIndex < 0) return;
                pinCount = (int)SizeBox.SelectedItem!;
                break;
        }

        var name = _nameField.ResolveCreateName();
        var notes = (NotesBox.Text ?? "").Trim();

        var req = new WelvalixCreateComponentRequest(
            _selectedShape, pinCount, name, notes,
            rows, cols);

        // The name field and boxes are kept until ClearNameAfterCreate runs, so a cancelled
        // create keeps the user's entry.
        CreateRequested?.Invoke(req);
    }
}
