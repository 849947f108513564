/*
 * Keeps one process-wide table of factory graph presets, keyed by numeric code. RegisterDefaults
 * fills it once, and Get, GetOrDefault and GetForInstrument read from it. Register refuses any
 * code already present, so each number maps to exactly one preset for the life of the process.
 * Readers receive the result of Clone rather than the stored object. GetOrDefault maps an
 * instrument name to a default code when the requested code is absent. RegisterDefaults builds a
 * few full templates and derives most other presets from them through CloneWith, assigning only
 * the fields that differ.
 */
namespace WELVALIX.Core.UI.GraphEngine;

/// <summary>
/// Static preset registry. Contains factory presets only.
/// Presets are code-locked — numbers are immutable, new presets get new numbers.
/// </summary>
public static class PresetRegistry
{
    /// <summary>
    /// Shared by every caller for the whole process. Only Register adds entries and only
    /// ClearForTesting empties it, and emptying it lets RegisterDefaults load the defaults again.
    /// </summary>
    private static readonly Dictionary<int, GraphPreset> _presets = new Dictionary<int, GraphPreset>();

    /// <summary>
    /// Returns the dictionary itself, typed as read-only, so it holds the registered instances
    /// rather than clones and shows later registrations as they happen.
    /// </summary>
    public static IReadOnlyDictionary<int, GraphPreset> All { get { return _presets; } }

    /// <summary>
    /// Register a preset. Throws if the code is already taken.
    /// </summary>
    public static void Register(GraphPreset preset)
    {
        // preset must be non-null, because its Code is read before anything else. A duplicate
        // throws and leaves the first registration in place, naming it in the message; for
        // example, a second preset with code 100 after the defaults reports 'VCE-IC'.
        if (_presets.ContainsKey(preset.Code))
            throw new InvalidOperationException(
                "Preset code " + preset.Code + " already registered as '" + _presets[preset.Code].Name + "'. Codes are immutable — use a new number.");
        // Stores the caller's own instance, and the duplicate check above means this line never
        // replaces an entry.
        _presets[preset.Code] = preset;
    }

    /// <summary>Get a preset by code. Returns null if not found.</summary>
    public static GraphPreset Get(int code)
    {
        GraphPreset preset;
        // An unknown code gives null rather than throwing. Deprecated presets are still returned
        // here; only GetForInstrument filters them out.
        return _presets.TryGetValue(code, out preset) ? preset.Clone() : null;
    }

    /// <summary>
    /// Get a preset by code, falling back to the instrument default if not found.
    /// Returns a generic minimal preset if no instrument default exists either.
    /// </summary>
    public static GraphPreset GetOrDefault(int code, string instrument)
    {
        GraphPreset preset;
        // An exact code hit wins whatever the instrument, so code 1000 asked for with 'CTL503'
        // still returns the SPA100 Magnitude preset.
        if (_presets.TryGetValue(code, out preset))
            return preset.Clone();

        // Fall back to the instrument default preset
        int fallback;
        // The instrument string is matched exactly and case-sensitively. 'spa100', null or any
        // unrecognised name lands on default and uses code 100, the CTL503 VCE-IC preset.
        // RegisterDefaults registers 100, 1000 and 2000, so those three fallbacks resolve once the
        // defaults are loaded.
        switch (instrument)
        {
            // Each case picks the code of that instrument's default preset. That code is looked up
            // like any other, so a fallback only helps if a preset with that code is registered.
            case "CTL503": fallback = 100; break;
            case "SPA100": fallback = 1000; break;
            case "SPA120": fallback = 1100; break;
            case "CPA10": fallback = 2000; break;
            case "WELVALIX": fallback = 3000; break;
            default: fallback = 100; break;
        }

        GraphPreset defaultPreset;
        // The fallback is looked up in the same table. If RegisterDefaults has not run, or the
        // code was never registered, this lookup fails too and control drops to the generic preset
        // below.
        if (_presets.TryGetValue(fallback, out defaultPreset))
            return defaultPreset.Clone();

        // Built fresh and never registered. It carries the requested code and instrument with Name
        // 'Unknown', and every other property keeps GraphPreset's defaults, so axes and mode are
        // whatever that type initialises.
        return new GraphPreset { Code = code, Name = "Unknown", Instrument = instrument };
    }

    /// <summary>All active presets for a given instrument.</summary>
    public static IEnumerable<GraphPreset> GetForInstrument(string instrument)
    {
        // The query runs lazily, so filtering, sorting and cloning happen again each time the
        // result is enumerated. Instrument is compared exactly and the result is sorted by code,
        // so the order presets were registered in has no effect on the order returned.
        return _presets.Values
            .Where(p => p.Instrument == instrument && !p.Deprecated)
            .OrderBy(p => p.Code)
            .Select(p => p.Clone());
    }

    // -----------------------------------------------------------------------
    // Default presets
    // -----------------------------------------------------------------------

    public static void RegisterDefaults()
    {
        // Any entry at all, even one preset added by an earlier Register call, makes this skip
        // every default. A second call returns quietly instead of throwing on duplicate codes, and
        // after ClearForTesting the empty table lets the defaults load again.
        if (_presets.Count > 0) return; // already registered

        // Template for the BJT output family. Besides 100 itself, codes 101-105, 500 and 503 are
        // derived from it, and so is the FET template 300, which in turn yields 301, 302, 700 and
        // 701. A field set here reaches all of those unless a derived lambda assigns it.
        var vceIc = new GraphPreset
        {
            Code = 100,
            Name = "VCE-IC",
            Description = "Collector Voltage vs Collector Current",
            Instrument = "CTL503",
            Mode = DisplayMode.Line,
            MultiTrace = true,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "VCE (V) COLLECTOR-EMITTER VOLTAGE",
                BaseUnit = "V",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "V",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "IC (mA) COLLECTOR CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
        };

        // Registered before any copies are taken from it, so the vceIc object itself is the stored
        // entry for code 100.
        Register(vceIc);

        // VCE-IB: same as VCE-IC but Y axis is base current
        Register(vceIc.CloneWith(p => {
            // In each CloneWith lambda, p is the new preset being built. Fields the lambda doesn't
            // assign are whatever CloneWith carries over from the source preset.
            p.Code = 101;
            p.Name = "VCE-IB";
            p.Description = "Collector Voltage vs Base Current";
            p.YAxis.Label = "IB (µA) BASE CURRENT";
            p.YAxis.BaseUnit = "A";
            p.YAxis.UnitMode = UnitMode.Locked;
            // Both the µA label and the µ locked prefix are set, while BaseUnit stays amperes; the
            // Y axis moves from milli to micro through the prefix, not through the unit.
            p.YAxis.LockedPrefix = "µ";
        }));

        // VBE-IC: swap X axis to base-emitter voltage
        Register(vceIc.CloneWith(p => {
            p.Code = 102;
            // Only the X label changes, so units, prefixes, trace mode and cursor settings are
            // those of VCE-IC.
            p.Name = "VBE-IC";
            p.Description = "Base-Emitter Voltage vs Collector Current";
            p.XAxis.Label = "VBE (V) BASE-EMITTER VOLTAGE";
        }));

        // VCE-VBE: base input curve
        Register(vceIc.CloneWith(p => {
            p.Code = 103;
            p.Name = "VCE-VBE";
            p.Description = "Collector Voltage vs Base-Emitter Voltage";
            p.YAxis.Label = "VBE (V) BASE-EMITTER VOLTAGE";
            // Y changes from current to voltage, and BaseUnit and LockedPrefix are set with the
            // label. Setting only the label would keep the 'A' unit and 'm' prefix from vceIc.
            p.YAxis.BaseUnit = "V";
            p.YAxis.UnitMode = UnitMode.Locked;
            p.YAxis.LockedPrefix = "";
            p.YAxis.CursorAutoUnit = "V";
        }));

        // VBE-IB: base characteristic curve
        Register(vceIc.CloneWith(p => {
            // Combines the X change of 102 with the Y change of 101. Both are repeated in full
            // because every lambda starts from vceIc, not from the presets derived earlier.
            p.Code = 104;
            p.Name = "VBE-IB";
            p.Description = "Base-Emitter Voltage vs Base Current";
            p.XAxis.Label = "VBE (V) BASE-EMITTER VOLTAGE";
            p.YAxis.Label = "IB (µA) BASE CURRENT";
            p.YAxis.BaseUnit = "A";
            p.YAxis.UnitMode = UnitMode.Locked;
            p.YAxis.LockedPrefix = "µ";
        }));

        // -------------------------------------------------------------------
        // Code 105 — BJT transfer characteristic, semi-log.
        // VBE on linear X, IC on log10 Y.
        // -------------------------------------------------------------------
        Register(vceIc.CloneWith(p => {
            // Differs from 102 in more than the label. It turns multi-trace off and puts IC on a
            // log10 axis in plain amperes, which is why the prefix is cleared and zero is excluded
            // below.
            p.Code = 105;
            p.Name = "LOG-VBE-IC";
            p.Description = "Base-Emitter Voltage vs Collector Current (Log)";
            p.XAxis.Label = "VBE (V) BASE-EMITTER VOLTAGE";
            p.YAxis.Type = AxisType.Logarithmic;
            p.YAxis.Label = "IC (A) COLLECTOR CURRENT";
            p.YAxis.BaseUnit = "A";
            p.YAxis.UnitMode = UnitMode.Locked;
            p.YAxis.LockedPrefix = "";   // Amperes — no SI prefix
            p.YAxis.IncludeZero = false; // log axis cannot include 0
            p.MultiTrace = false;         // single trace
        }));

        // Code 200 — HFE vs IC.
        var hfeIc = new GraphPreset
        {
            Code = 200,
            Name = "HFE-IC",
            Description = "Current Gain vs Collector Current",
            Instrument = "CTL503",
            Mode = DisplayMode.LineMarkers,
            MultiTrace = false,
            Marker = MarkerType.Cross,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "IC (mA) COLLECTOR CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "HFE CURRENT GAIN",
                BaseUnit = "",
                UnitMode = UnitMode.Auto,
                LockedPrefix = "",
                IncludeZero = true,
                CursorFormat = "F1",
                CursorAutoUnit = "",
            },
            ExtraControls = new HfeIcControls(),
        };
        // HfeIcControls is attached only to this preset. 202 is cloned from hfeIc later, so
        // whether 202 carries these controls depends on what CloneWith copies.
        Register(hfeIc);

        // -------------------------------------------------------------------
        // GM-VGS (Transconductance vs Gate Voltage)
        // Code 304 = MOSFET-specific, 704 = JFET-specific twin.
        // -------------------------------------------------------------------
        var gmVgs = new GraphPreset
        {
            Code = 304,
            Name = "GM-VGS",
            Description = "Transconductance vs Gate-Source Voltage",
            Instrument = "CTL503",
            Mode = DisplayMode.LineMarkers,
            MultiTrace = false,
            Marker = MarkerType.Cross,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "VGS (V) GATE-SOURCE VOLTAGE",
                BaseUnit = "V",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "GM (S) TRANSCONDUCTANCE",
                BaseUnit = "S",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
            },
            ExtraControls = new GmVgsControls(),
        };
        // 304 and 704 come from one template, so the MOSFET and JFET GM-VGS plots share axes,
        // controls and the name GM-VGS and differ only in code and description. Neither axis sets
        // a cursor format or cursor unit, so both keep AxisConfig's defaults.
        Register(gmVgs);
        // The clone is taken after 304 is registered. Registration order has no effect on lookups,
        // since presets are found by key.
        Register(gmVgs.CloneWith(p => {
            p.Code = 704;
            p.Description = "JFET Transconductance vs Gate-Source Voltage";
        }));

        // HFE-VCE: VCE on X
        Register(hfeIc.CloneWith(p => {
            // Registered after 304 and 704 even though its code is lower. Get looks presets up by
            // key and GetForInstrument sorts by code, so this order never shows.
            p.Code = 202;
            p.Name = "HFE-VCE";
            p.Description = "Current Gain vs Collector-Emitter Voltage";
            p.XAxis.Label = "VCE (V) COLLECTOR-EMITTER VOLTAGE";
            // X moves from milliampere current to plain volts. Unit, mode, prefix and cursor unit
            // change together, while the Y axis keeps HFE's unitless Auto setup.
            p.XAxis.BaseUnit = "V";
            p.XAxis.UnitMode = UnitMode.Locked;
            p.XAxis.LockedPrefix = "";
            p.XAxis.CursorAutoUnit = "V";
        }));

        // Code 203 — RO vs IC.
        Register(new GraphPreset
        {
            Code = 203,
            Name = "RO-IC",
            Description = "Output Resistance vs Collector Current",
            Instrument = "CTL503",
            Mode = DisplayMode.LineMarkers,
            MultiTrace = false,
            Marker = MarkerType.Cross,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "IC (mA) COLLECTOR CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "rO (kΩ) OUTPUT RESISTANCE",
                BaseUnit = "kΩ",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
                CursorFormat = "F2",
            },
        });

        // FET presets — same axis units as VCE-IC, FET labels
        var fetVds = vceIc.CloneWith(p => {
            // fetVds is the FET template. It keeps vceIc's units and prefixes, changes only text,
            // and is itself the source for 301, 302 and 700.
            p.Code = 300;
            p.Name = "VDS-ID";
            p.Description = "Drain-Source Voltage vs Drain Current";
            p.XAxis.Label = "VDS (V) DRAIN-SOURCE VOLTAGE";
            p.YAxis.Label = "ID (mA) DRAIN CURRENT";
        });
        // Registered before its clones are taken, so fetVds is the stored entry for 300.
        Register(fetVds);

        Register(fetVds.CloneWith(p => {
            p.Code = 301;
            p.Name = "VGS-ID";
            p.Description = "Gate-Source Voltage vs Drain Current";
            // Only the X label changes from VDS to VGS; the axis stays plain volts.
            p.XAxis.Label = "VGS (V) GATE-SOURCE VOLTAGE";
        }));

        Register(fetVds.CloneWith(p => {
            p.Code = 302;
            p.Name = "VDS-VGS";
            p.Description = "Drain-Source Voltage vs Gate-Source Voltage";
            // Y becomes gate voltage in plain volts, with unit, mode and prefix set together, as
            // in 103.
            p.YAxis.Label = "VGS (V) GATE-SOURCE VOLTAGE";
            p.YAxis.BaseUnit = "V";
            p.YAxis.UnitMode = UnitMode.Locked;
            p.YAxis.LockedPrefix = "";
            p.YAxis.CursorAutoUnit = "V";
        }));

        // -------------------------------------------------------------------
        // Code 303 — RDS-ID (On-Resistance vs Drain Current)
        // -------------------------------------------------------------------
        Register(new GraphPreset
        {
            Code = 303,
            Name = "RDS-ID",
            Description = "On-Resistance vs Drain Current",
            Instrument = "CTL503",
            Mode = DisplayMode.LineMarkers,
            MultiTrace = false,
            Marker = MarkerType.Cross,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "ID (mA) DRAIN CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "R_{DS(on)} (Ω) ON-RESISTANCE",
                BaseUnit = "Ω",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
                CursorFormat = "F3",
            },
        });

        // -------------------------------------------------------------------
        // Code 400 — VF-IF Forward Voltage vs Forward Current
        // -------------------------------------------------------------------
        var vfIf = new GraphPreset
        {
            Code = 400,
            Name = "VF-IF",
            Description = "Forward Voltage vs Forward Current",
            Instrument = "CTL503",
            Mode = DisplayMode.Line,
            MultiTrace = false,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "VF (V) FORWARD VOLTAGE",
                BaseUnit = "V",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "V",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "IF (mA) FORWARD CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
        };
        // vfIf is the single-trace diode template for 401, 402 and 451.
        Register(vfIf);

        // VR-IR Reverse Voltage vs Reverse Current
        Register(vfIf.CloneWith(p => {
            p.Code = 401;
            p.Name = "VR-IR";
            p.Description = "Reverse Voltage vs Reverse Current";
            p.XAxis.Label = "VR (V) REVERSE VOLTAGE";
            // The reverse current is shown in microamperes through the µ prefix, while X keeps the
            // forward template's plain volts.
            p.YAxis.Label = "IR (µA) REVERSE CURRENT";
            p.YAxis.BaseUnit = "A";
            p.YAxis.UnitMode = UnitMode.Locked;
            p.YAxis.LockedPrefix = "µ";
        }));

        // -------------------------------------------------------------------
        // Code 402 — LOG-VF-IF
        // Semi-log diode forward bias. VF on linear X, IF on log10 Y.
        // -------------------------------------------------------------------
        Register(vfIf.CloneWith(p => {
            // Keeps VF on a linear X axis and puts IF on a log10 Y axis in plain amperes. This is
            // the same change that 105 makes to the BJT template.
            p.Code = 402;
            p.Name = "LOG-VF-IF";
            p.Description = "Forward Voltage vs Forward Current (Log)";
            p.YAxis.Type = AxisType.Logarithmic;
            p.YAxis.Label = "IF (A) FORWARD CURRENT";
            p.YAxis.BaseUnit = "A";
            p.YAxis.UnitMode = UnitMode.Locked;
            p.YAxis.LockedPrefix = "";
            p.YAxis.IncludeZero = false; // log axis cannot include 0
        }));

        // VZ-IZ: Zener diode reverse breakdown curve. Axes are VZ (x) / IZ (y).
        Register(new GraphPreset
        {
            Code = 450,
            Name = "VZ-IZ",
            Description = "Zener Voltage vs Zener Current",
            Instrument = "CTL503",
            Mode = DisplayMode.Line,
            MultiTrace = false,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "VZ (V) ZENER VOLTAGE",
                BaseUnit = "V",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "V",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "IZ (mA) ZENER CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
        });

        // Code 451 — Zener forward VF-IF.
        Register(vfIf.CloneWith(p => {
            // Reuses the name VF-IF from 400 together with its axes. Only the code and the
            // description tell the two apart.
            p.Code = 451;
            p.Name = "VF-IF";
            p.Description = "Zener Forward Voltage vs Forward Current";
        }));

        // PRESET 452: VZ-RZDYN — Zener dynamic resistance vs Zener voltage.
        Register(new GraphPreset
        {
            Code = 452,
            Name = "VZ-RZDYN",
            Description = "Zener Voltage vs Dynamic Resistance",
            Instrument = "CTL503",
            Mode = DisplayMode.LineMarkers,
            MultiTrace = false,
            Marker = MarkerType.Cross,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "VZ (V) ZENER VOLTAGE",
                BaseUnit = "V",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "V",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "rZ (Ω) DYNAMIC RESISTANCE",
                BaseUnit = "Ω",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
                CursorFormat = "F3",
            },
        });

        // -------------------------------------------------------------------
        // Optocoupler presets 500-503
        // -------------------------------------------------------------------

        var ctrCte = vceIc.CloneWith(p => {
            // Code 500 repeats VCE-IC under the optocoupler code range. Its name and axes are
            // those of 100, and only the code and description differ.
            p.Code = 500;
            p.Name = "VCE-IC";
            p.Description = "Optocoupler Output Family";
        });
        // ctrCte is registered once and is not used as a template afterwards.
        Register(ctrCte);

        // Multi-trace family with both axes in milliamperes: LED input current on X and collector
        // current on Y.
        Register(new GraphPreset
        {
            Code = 501,
            Name = "IF-IC",
            Description = "LED Forward Current vs Collector Current",
            Instrument = "CTL503",
            Mode = DisplayMode.Line,
            MultiTrace = true,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "IF (mA) LED FORWARD CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "IC (mA) COLLECTOR CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
        });

        // Y is a ratio in percent, given in BaseUnit with no prefix and shown with one decimal
        // place (F1).
        Register(new GraphPreset
        {
            Code = 502,
            Name = "CTR-IF",
            Description = "Current Transfer Ratio vs LED Forward Current",
            Instrument = "CTL503",
            Mode = DisplayMode.LineMarkers,
            MultiTrace = false,
            Marker = MarkerType.Cross,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "IF (mA) LED FORWARD CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "CTR (%) CURRENT TRANSFER RATIO",
                BaseUnit = "%",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
                CursorFormat = "F1",
            },
        });

        // -------------------------------------------------------------------
        // Code 503 — VCE-VF (single trace, Y-axis LED forward voltage)
        // -------------------------------------------------------------------
        Register(vceIc.CloneWith(p => {
            // Y switches from collector current to LED voltage in plain volts, cursor unit
            // included, while X stays VCE.
            p.Code = 503;
            p.Name = "VCE-VF";
            p.Description = "Collector-Emitter Voltage vs LED Forward Voltage";
            p.YAxis.Label = "VF (V) LED FORWARD VOLTAGE";
            p.YAxis.BaseUnit = "V";
            p.YAxis.UnitMode = UnitMode.Locked;
            p.YAxis.LockedPrefix = "";
            p.YAxis.CursorAutoUnit = "V";
        }));

        // -------------------------------------------------------------------
        // SCR presets 600-602
        // -------------------------------------------------------------------
        Register(new GraphPreset
        {
            Code = 600,
            Name = "VAK-IAK",
            Description = "Anode-Cathode Voltage vs Anode Current",
            Instrument = "CTL503",
            Mode = DisplayMode.Line,
            MultiTrace = true,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "VAK (V) ANODE-CATHODE VOLTAGE",
                BaseUnit = "V",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "V",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "IAK (mA) ANODE CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
        });

        // Swaps the roles used by 600: current (IG) is on X and voltage (VAK) is on Y.
        Register(new GraphPreset
        {
            Code = 601,
            Name = "IG-VAK",
            Description = "Gate Current vs Anode-Cathode Voltage",
            Instrument = "CTL503",
            Mode = DisplayMode.LineMarkers,
            MultiTrace = false,
            Marker = MarkerType.Cross,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "IG (mA) GATE CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "VAK (V) ANODE-CATHODE VOLTAGE",
                BaseUnit = "V",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "V",
            },
        });

        // Code 602 puts current on both axes, in milliamperes, as a single trace with markers.
        Register(new GraphPreset
        {
            Code = 602,
            Name = "IH-IG",
            Description = "Holding Current vs Gate Current",
            Instrument = "CTL503",
            Mode = DisplayMode.LineMarkers,
            MultiTrace = false,
            Marker = MarkerType.Cross,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "IG (mA) GATE CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "IH (mA) HOLDING CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
        });

        // -------------------------------------------------------------------
        // TRIAC presets 650-654 — one main-terminal family per quadrant
        // -------------------------------------------------------------------
        var vmtImt = new GraphPreset
        {
            Code = 650,
            Name = "VMT-IMT Q1",
            Description = "Main Terminal Voltage vs Current (Q1: MT2+, IG+)",
            Instrument = "CTL503",
            Mode = DisplayMode.Line,
            MultiTrace = true,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "VMT2-1 (V) MAIN TERMINAL VOLTAGE",
                BaseUnit = "V",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "V",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "IMT (mA) MAIN TERMINAL CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
        };
        // vmtImt is registered as Q1 and cloned for Q2-Q4. The quadrant's polarity appears only in
        // Name and Description. Every quadrant keeps VMT on X in volts and IMT on Y in mA.
        Register(vmtImt);

        // Q2 changes only code, name and description; the axes stay those of Q1.
        Register(vmtImt.CloneWith(p => {
            p.Code = 651;
            p.Name = "VMT-IMT Q2";
            p.Description = "Main Terminal Voltage vs Current (Q2: MT2-, IG+)";
        }));

        Register(vmtImt.CloneWith(p => {
            p.Code = 652;
            p.Name = "VMT-IMT Q3";
            p.Description = "Main Terminal Voltage vs Current (Q3: MT2-, IG-)";
        }));

        Register(vmtImt.CloneWith(p => {
            p.Code = 653;
            p.Name = "VMT-IMT Q4";
            p.Description = "Main Terminal Voltage vs Current (Q4: MT2+, IG-)";
        }));

        // Code 654 puts a quadrant index on X. That axis has no unit, Auto mode, F0 cursor format
        // and zero excluded, while Y is gate trigger current in mA.
        Register(new GraphPreset
        {
            Code = 654,
            Name = "IGT-Q",
            Description = "Gate Trigger Current per Quadrant",
            Instrument = "CTL503",
            Mode = DisplayMode.LineMarkers,
            MultiTrace = false,
            Marker = MarkerType.Cross,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "QUADRANT",
                BaseUnit = "",
                UnitMode = UnitMode.Auto,
                LockedPrefix = "",
                IncludeZero = false,
                CursorFormat = "F0",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "IGT (mA) GATE TRIGGER CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
        });

        // -------------------------------------------------------------------
        // JFET presets 700-703
        // -------------------------------------------------------------------
        var jfetVds = fetVds.CloneWith(p => {
            // jfetVds comes from fetVds, which comes from vceIc, so an edit to either template
            // reaches 700 and 701 unless these lambdas assign that field.
            p.Code = 700;
            p.Name = "VDS-ID";
            p.Description = "JFET Drain-Source Voltage vs Drain Current";
        });
        Register(jfetVds);

        Register(jfetVds.CloneWith(p => {
            p.Code = 701;
            p.Name = "VGS-ID";
            p.Description = "JFET Gate-Source Voltage vs Drain Current";
            // 701 differs from 700 only in moving the X label to gate-source voltage; the units
            // stay plain volts.
            p.XAxis.Label = "VGS (V) GATE-SOURCE VOLTAGE";
        }));

        // Code 702 — IDSS (JFET)
        // -------------------------------------------------------------------
        Register(new GraphPreset
        {
            Code = 702,
            Name = "IDSS",
            Description = "JFET Drain Saturation Current Measurement",
            Instrument = "CTL503",
            Mode = DisplayMode.LineMarkers,
            MultiTrace = false,
            Marker = MarkerType.Cross,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "VDS (V) DRAIN-SOURCE VOLTAGE",
                BaseUnit = "V",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "V",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "ID (mA) DRAIN CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
        });

        // -------------------------------------------------------------------
        // Code 703 — VP-ID (JFET)
        // -------------------------------------------------------------------
        Register(new GraphPreset
        {
            Code = 703,
            Name = "VP-ID",
            Description = "JFET Pinch-Off Voltage vs Drain Current",
            Instrument = "CTL503",
            Mode = DisplayMode.LineMarkers,
            MultiTrace = false,
            Marker = MarkerType.Cross,
            XAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "VGS (V) GATE-SOURCE VOLTAGE",
                BaseUnit = "V",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "V",
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "ID (mA) DRAIN CURRENT",
                BaseUnit = "A",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "m",
                IncludeZero = true,
                CursorFormat = "F3",
                CursorAutoUnit = "A",
            },
        });

        // -------------------------------------------------------------------
        // SPA-100 Frequency Response preset
        // -------------------------------------------------------------------
        Register(new GraphPreset
        {
            Code = 1000,
            Name = "Magnitude",
            Description = "Frequency Response Magnitude",
            Instrument = "SPA100",
            Mode = DisplayMode.Line,
            MultiTrace = false,
            XAxis = new AxisConfig
            {
                Type = AxisType.Logarithmic,
                Label = "Frequency (Hz)",
                BaseUnit = "Hz",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = false,
                LogFloor = 1.0,
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Decibel,
                Label = "Magnitude (dBV)",
                BaseUnit = "dBV",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = false,
            },
        });

        // -------------------------------------------------------------------
        // Voltage-Time preset — CPA-10 time-domain waveform.
        // -------------------------------------------------------------------
        Register(new GraphPreset
        {
            Code = 2000,
            Name = "Voltage-Time",
            Description = "Voltage Waveform",
            Instrument = "CPA10",
            Mode = DisplayMode.Line,
            MultiTrace = false,
            XAxis = new AxisConfig
            {
                Type = AxisType.Time,
                Label = "Time",
                BaseUnit = "s",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = false,
            },
            YAxis = new AxisConfig
            {
                Type = AxisType.Linear,
                Label = "Voltage (V)",
                BaseUnit = "V",
                UnitMode = UnitMode.Locked,
                LockedPrefix = "",
                IncludeZero = true,
            },
            ExtraControls = new TriggerControls(),
        });
    }

    /// <summary>Test-only reset. Do not call in production code.</summary>
    internal static void ClearForTesting() => _presets.Clear();
}
