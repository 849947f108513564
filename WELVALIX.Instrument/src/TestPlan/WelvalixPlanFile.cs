/*
 * Defines the test-plan data model that is written to JSON. A plan holds images, components, pins
 * and a numbered sequence as mutable lists and properties with defaults, so a freshly built object
 * is complete. Pins refer to their component through ComponentUid, to an image through ImageRef,
 * and to the sequence through their Uid. Components refer to a Common pin's component through
 * CommonDomain. Per-pin overrides fall back to the plan-level stability and match settings, and
 * WelvalixUid makes new short identifiers.
 */
namespace WELVALIX.Instrument.TestPlan;

using System.Text.Json.Serialization;

/// <summary>
/// Test-plan document — on disk a <c>&lt;plan&gt;/&lt;plan&gt;.ept</c> JSON file, plus the PCB
/// photo and the first captured golden signatures recorded as
/// BASE64V arrays. Schema follows TEST_PLAN_SPEC.md verbatim.
/// Records carry their own per-component and per-pin View block
/// (Zoom / ViewCentreX / ViewCentreY / LabelSize / LabelRotation)
/// so each item remembers its selected zoom and last known pan
/// position. These per-record fields capture geometry, not lockdown.
///
/// <para>v2 images model: <see cref="Images"/> holds the PCBs/stencils in the
/// plan; exactly one is active (<see cref="ActiveImageId"/>) and every
/// component / pin / target point lives on that active image. The legacy
/// single-image field <see cref="PcbImagePath"/> and per-pin <c>imageRef</c>
/// remain as backward-compatible projections so the single-image code path
/// is unchanged.</para>
/// </summary>
public sealed class WelvalixPlanFile
{
    public int    SchemaVersion     { get; set; } = 1;
    public string PlanId            { get; set; } = "";
    public string PlanName          { get; set; } = "";
    public string CreatedAt         { get; set; } = "";
    public string CreatedBy         { get; set; } = "";
    /// <summary>
    /// These are the default stability and match settings for every pin; a pin's non-null override
    /// takes precedence over each.
    /// </summary>
    public int    StabilityCycles   { get; set; } = 4;
    public double MatchThresholdPct { get; set; } = 1.0;

    /// <summary>
    /// All PCBs/stencils in this plan (v2). Auto-wrapped into a single image if a
    /// pre-v2 file is opened (see WelvalixPlanReader).
    /// </summary>
    public List<WelvalixPlanImage> Images { get; set; } = new();

    /// <summary>The image currently being edited; every 2D point lives on it.</summary>
    public string ActiveImageId { get; set; } = "";

    /// <summary>
    /// Back-compat alias: the first image's <see cref="WelvalixPlanImage.Path"/>.
    /// Not serialised; setting it on a plan with no images creates a first
    /// image, otherwise it replaces the first image's path.
    /// </summary>
    [JsonIgnore]
    public string PcbImagePath
    {
        // Reads the first image, which need not be the active one, and returns an empty string
        // when the plan has no images.
        get => Images.Count > 0 ? Images[0].Path : "";
        set
        {
            // Either branch leaves ActiveImageId as it is.
            if (Images.Count == 0)
                Images.Add(new WelvalixPlanImage { Id = "IMG01", Path = value });
            else
                Images[0].Path = value;
        }
    }

    /// <summary>
    /// Components and pins are flat lists joined by Uid; a pin's ComponentUid names its component's
    /// Uid.
    /// </summary>
    public List<WelvalixPlanComponent> Components { get; set; } = new();
    public List<WelvalixPlanPin>       Pins       { get; set; } = new();
    /// <summary>
    /// Entries point at pins by Uid; WelvalixPinSequenceSort.SortInPlace clears and rebuilds this
    /// list together with the order of Pins.
    /// </summary>
    public List<WelvalixPlanSequenceEntry> Sequence { get; set; } = new();
}

/// <summary>
/// One PCB/stencil photo in a v2 (multi-image) test plan. The plan may hold
/// several; the operator switches which is active. Points belong to the image
/// they were drawn on (<see cref="WelvalixPlanPin.ImageRef"/> /
/// <see cref="WelvalixPlanProbe.ImageRef"/> reference <see cref="Id"/>).
/// </summary>
public sealed class WelvalixPlanImage
{
    /// <summary>
    /// Referenced by ActiveImageId and by pin and probe ImageRef; WelvalixPlanImageOps.Remove
    /// compares it with exact, case-sensitive equality.
    /// </summary>
    public string Id   { get; set; } = "";
    /// <summary>
    /// WelvalixPlanImageOps.FindByPath compares paths ignoring case.
    /// </summary>
    public string Path { get; set; } = "";
}

/// <summary>
/// A named part on the board; its pins are the entries of WelvalixPlanFile.Pins whose ComponentUid
/// equals its Uid.
/// </summary>
public sealed class WelvalixPlanComponent
{
    public string Uid  { get; set; } = "";
    /// <summary>
    /// When Common pins exist, the sequence sort orders segmented-bus domains by this name using
    /// ordinal comparison.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Segmented-bus subset this component's GND belongs to:
    /// references the ComponentUid of the Common pin that drives that GND.
    /// Null when the plan has no segmented bus (the common case).
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CommonDomain { get; set; }

    public List<WelvalixPlanNote> Notes { get; set; } = new();

    // Per-item view block. Filled by the capture flow from the live
    // WelvalixImageViewer state. Zoom 0 = AutoFit at record time, paints
    // back to a fit-rect on open; positive = MagX at record time.
    public double Zoom            { get; set; }
    public double ViewCentreX     { get; set; }
    public double ViewCentreY     { get; set; }
    public int    LabelSize       { get; set; }
    public int    LabelRotation   { get; set; }
}

/// <summary>
/// One test point on the board; golden, history and last-match results accumulate on it as captures
/// and compares run.
/// </summary>
public sealed class WelvalixPlanPin
{
    /// <summary>
    /// Sequence entries and the sort's output lists use this as the key, and it is the last
    /// tie-break when two pins of a component share a PinNumber.
    /// </summary>
    public string Uid            { get; set; } = "";
    /// <summary>
    /// Empty means no component; the sequence sort then puts this pin in a group of its own.
    /// </summary>
    public string ComponentUid   { get; set; } = "";
    public string Label          { get; set; } = "";
    /// <summary>
    /// Orders pins within a component, and the lowest number decides where the whole component
    /// falls in the sequence.
    /// </summary>
    public int    PinNumber      { get; set; }
    /// <summary>
    /// These are image pixel coordinates. The sequence sort splits the image width or height into
    /// strips and compares these values, clamping any outside the image into the first or last
    /// strip.
    /// </summary>
    public double PixelX         { get; set; }
    public double PixelY         { get; set; }

    /// <summary>
    /// Which image (v2 <see cref="WelvalixPlanImage.Id"/>) this pin lives on. Empty
    /// while the plan has a single image (the default v1 model) — then the
    /// pin belongs to the active image. Set once a second image is added.
    /// </summary>
    public string? ImageRef { get; set; } = "";
    public List<WelvalixPlanNote> Notes { get; set; } = new();

    // Per-item view block. Same shape as WelvalixPlanComponent.
    public double Zoom            { get; set; }
    public double ViewCentreX     { get; set; }
    public double ViewCentreY     { get; set; }
    public int    LabelSize       { get; set; }
    public int    LabelRotation   { get; set; }

    public int  MuxSignal { get; set; }
    public int  MuxCommon { get; set; }

    /// <summary>
    /// The optional shared Common/GND probe for a <see cref="WelvalixPlanPinKind.Signal"/>
    /// pin (SIGNAL_PIN_SPEC §4) — a physical point on the board with its own
    /// coordinate. Null = no common probe (the default; typical in segmented-bus
    /// mode, where the component's GND Common pin covers the return). Independent
    /// of Kind, which stays Signal.
    /// </summary>
    public WelvalixPlanProbe? Common { get; set; }

    /// <summary>
    /// How this pin is wired (SIGNAL_PIN_SPEC §3): an ordinary per-nail
    /// <see cref="WelvalixPlanPinKind.Signal"/> (default) or a domain's shared
    /// <see cref="WelvalixPlanPinKind.Common"/> (GND) pin — no mux channel, no golden,
    /// at most one per component, appearing as a pin number right after the Signal
    /// pins. Omitted when Signal.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public WelvalixPlanPinKind Kind { get; set; }
    /// <summary>
    /// Written as the enum member's name, because the writer registers JsonStringEnumConverter.
    /// </summary>
    public WelvalixPlanPinStatus Status { get; set; }
    /// <summary>
    /// True while the operator has flagged this pin to be skipped during
    /// sequence steps (S / Space / Double-click). Point + plan stay loaded;
    /// the pin is just excluded from the navigation cycle. Defaults to
    /// false for older plans.
    /// </summary>
    public bool   NoTest          { get; set; }

    /// <summary>
    /// When true, skip the pre-test short check for this Signal pin and record an
    /// immediate PASS instead (point<->point shorts remain, as they are the
    /// short-under-test itself). For a signal pin known to be electrically dead.
    /// Omitted from the file when false (the default), keeping v1 plans
    /// byte-identical. Has no effect on a <see cref="WelvalixPlanPinKind.Common"/> pin.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SkipShort { get; set; }

    /// <summary>
    /// Per-pin override of <see cref="WelvalixPlanFile.StabilityCycles"/>. Null =
    /// inherit the plan value; set = this pin stabilises for this many cycles
    /// instead. Omitted from the file when null, so v1 plans are unchanged.
    /// </summary>
    public int? StabilityCyclesOverride { get; set; }

    /// <summary>
    /// Per-pin override of <see cref="WelvalixPlanFile.MatchThresholdPct"/>. Null =
    /// inherit the plan value; set = this pin matches against this tolerance
    /// percentage instead. Omitted from the file when null.
    /// </summary>
    public double? MatchThresholdPctOverride { get; set; }

    public WelvalixPlanSignature? GoldenSignature { get; set; }
    public List<WelvalixPlanSignature> History    { get; set; } = new();

    /// <summary>
    /// Echo of the most recent successful Compare run against this
    /// pin. Null until the first match — unlike GoldenSignature
    /// (which auto-reseats with the captured DUT), this is a faithful
    /// record of what every match said vs the golden. Stamped by the
    /// UI's compare click; the saved <c>.ept</c> doubles as the match
    /// log once it lands here.
    /// </summary>
    public double?            LastMatchValue { get; set; }
    /// <summary>
    /// Null until set; the writer then omits it, as it omits every null property.
    /// </summary>
    public WelvalixPlanSignature?  LastDutSignature { get; set; }
}

/// <summary>
/// A domain's shared GND probe (SIGNAL_PIN_SPEC §3/§4): a physical point on the
/// board that is NOT itself a nail in the pin set — it has its own coordinate
/// and label. Carried by a <see cref="WelvalixPlanPinKind.Signal"/> pin's optional
/// <see cref="WelvalixPlanPin.Common"/>, while the probe stays out of the sequence /
/// stats / counts. No outcome or golden.
/// </summary>
public sealed class WelvalixPlanProbe
{
    /// <summary>
    /// Position on the same pixel grid as pin coordinates; the sequence sort reads only pins, so a
    /// probe never affects the order.
    /// </summary>
    public double PixelX { get; set; }
    public double PixelY { get; set; }

    /// <summary>
    /// Which image (v2 <see cref="WelvalixPlanImage.Id"/>) this probe lives on. Empty
    /// on a single-image plan (probe on the active image). Set once a second
    /// image is added — then the owning Signal's <see cref="WelvalixPlanPin.ImageRef"/>
    /// is the natural home, with this available for a different-image probe.
    /// </summary>
    public string? ImageRef { get; set; } = "";
    public string Label { get; set; } = "";
}

/// <summary>
/// One captured (V,I) sweep, persisted as BASE64V arrays under
/// GoldenSignature and entries in History. Floats stored inline as
/// little-endian binary64 with line-wrap at 76 chars.
/// </summary>
public sealed class WelvalixPlanSignature
{
    /// <summary>
    /// Voltage and current samples of one sweep; both default to empty arrays, which the scope
    /// projection treats as no data.
    /// </summary>
    public double[] V { get; set; } = Array.Empty<double>();
    public double[] I { get; set; } = Array.Empty<double>();
    /// <summary>
    /// Copied unchanged into WelvalixScopeFromPin by the scope projection.
    /// </summary>
    public double TestVoltageV   { get; set; }
    public double ResistanceOhms { get; set; }
    public double FrequencyHz    { get; set; }
    /// <summary>
    /// Plain strings; this model neither parses nor checks their format.
    /// </summary>
    public string CapturedAt     { get; set; } = "";
    public string CapturedBy     { get; set; } = "";
}

/// <summary>
/// A text note with At and By strings, held in a component's or pin's Notes list.
/// </summary>
public sealed class WelvalixPlanNote
{
    public string At   { get; set; } = "";
    public string By   { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>
/// One step of the test order: the 1-based position and the pin Uid it points to.
/// </summary>
public sealed class WelvalixPlanSequenceEntry
{
    public int    Sequence { get; set; }
    public string Uid      { get; set; } = "";
}

/// <summary>
/// Eight-hex-char UID per TEST_PLAN_SPEC §3 — enough headroom for any
/// realistic plan without delegating ordering to .uidseq.
/// </summary>
public static class WelvalixUid
{
    /// <summary>
    /// Takes the first four bytes of a new random GUID and writes them as eight uppercase hex
    /// digits, so a UID is short but random.
    /// </summary>
    public static string New()
        => Convert.ToHexString(Guid.NewGuid().ToByteArray(), 0, 4);
}
