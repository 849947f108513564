/*
 * Holds the state behind the cursor, slope, HV, Run, connect, info and device-type buttons, and
 * turns each state into ButtonVisuals for the view. Each mutator changes one field, calls
 * EnforceDependencies when another button depends on that field, then raises StateChanged with a
 * key such as "HV" or "Ring:NPN" so the view can re-read the matching visuals. The interlocks form
 * a chain: Slope needs both cursor sets on, Run needs HV at 2, and HV needs the aggregate phase to
 * be Connected. Rings and ribbon placements are kept in two dictionaries, and toolbar button names
 * are routed to placements rather than rings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVALIX.Core.UI;

/// <summary>
/// Describes how one button should look; colours are hex strings, and the defaults give a dark,
/// fully opaque, visible button with no tint and no text.
/// </summary>
public record ButtonVisuals
{
    public string IconName { get; init; } = "";
    public string Background { get; init; } = "#0C0C0C";
    public string? IconTint { get; init; } = null;
    public double IconOpacity { get; init; } = 1.0;
    public string Text { get; init; } = "";
    public string TextColour { get; init; } = "#FFFFFF";
    public bool IsVisible { get; init; } = true;
}

public class ButtonStateManager
{
    /// <summary>
    /// These are small state indices: the cursors, HV and Run take 0..2, and Slope takes 0 or 1.
    /// For HV and Run, 0 is disabled, 1 shows the confirm prompt and 2 is on, matching the visuals
    /// below.
    /// </summary>
    private int _xCursorState, _yCursorState, _slopeState, _hvState, _runState;
    private ConnectPhase _connectPhase = ConnectPhase.Idle;
    /// <summary>
    /// Holds the last N of M instruments passed to SetAggregateConnectState; the single-instrument
    /// path stores 1 or 0 out of 1.
    /// </summary>
    private int _connectedCount = 0;
    private int _totalCount = 0;
    private int _advancedState;
    /// <summary>
    /// Graph Info position 0..4, where 0 is off and 1..4 each select a corner, as GetInfoVisuals
    /// shows.
    /// </summary>
    private int _infoState;
    private bool _hfeState;
    private bool _vaState;
    public string? SelectedDut { get; private set; }

    /// <summary>
    /// Raised after a change, with a key naming the button such as "XCursors", "Connect", "DUT" or
    /// "Ring:{name}". One call may raise several keys: turning the X cursors off while Slope is on
    /// raises "Slope" and then "XCursors".
    /// </summary>
    public event Action<string>? StateChanged;

    /// <summary>
    /// Fires when a ribbon/toolbar button's placement changes, with the button name and its new
    /// <see cref="RibbonPlacement"/>.
    /// </summary>
    public event Action<string, RibbonPlacement>? PlacementChanged;

    /// <summary>When false, Run is not forced off when HV leaves the On state.</summary>
    public bool HvRequired { get; set; } = true;

    /// <summary>
    /// Seeds a ring for every DUT and a placement for each of the ten toolbar buttons; names
    /// outside these tables read as ring off and placement None.
    /// </summary>
    public ButtonStateManager()
    {
        // Only the first six DUT types start visible (ring = solid)
        foreach (var dut in AllDuts)
            _ringStates[dut] = Array.IndexOf(AllDuts, dut) < 6; // First 6: NPN/PNP Bipolar + NMOS/PMOS Enh + NMOS/PMOS Dep
        // Default placements: XCursors, YCursors and JsonExport in TopRibbon, others None
        _placementStates["XCursors"] = RibbonPlacement.TopRibbon;
        _placementStates["YCursors"] = RibbonPlacement.TopRibbon;
        _placementStates["Slope"] = RibbonPlacement.None;
        _placementStates["hFE"] = RibbonPlacement.None;
        _placementStates["VA"] = RibbonPlacement.None;
        _placementStates["TextSize"] = RibbonPlacement.None;
        _placementStates["PngCapture"] = RibbonPlacement.None;
        _placementStates["CsvExport"] = RibbonPlacement.None;
        _placementStates["JsonExport"] = RibbonPlacement.TopRibbon;
        _placementStates["Info"] = RibbonPlacement.None;
    }

    public int GetXCursorState() => _xCursorState;
    public int GetYCursorState() => _yCursorState;
    public int GetSlopeState() => _slopeState;
    public int GetHvState() => _hvState;
    public int GetRunState() => _runState;
    /// <summary>
    /// Only Connected reads as 1; Connecting and every other phase read as 0.
    /// </summary>
    public int GetConnectState() => _connectPhase == ConnectPhase.Connected ? 1 : 0;
    public ConnectPhase GetConnectPhase() => _connectPhase;

    /// <summary>Number of instruments currently connected, as last set through
    /// <see cref="SetAggregateConnectState"/>.</summary>
    public int GetConnectedCount() => _connectedCount;
    public int GetAdvancedState() => _advancedState;
    public int GetInfoState() => _infoState;
    public bool GetHfeState() => _hfeState;
    public bool GetVaState() => _vaState;

    public void CycleXCursors()
    {
        // Wraps 0→1→2→0; landing on 0 lets EnforceDependencies drop Slope.
        _xCursorState = (_xCursorState + 1) % 3;
        EnforceDependencies();
        StateChanged?.Invoke("XCursors");
    }

    public void CycleYCursors()
    {
        _yCursorState = (_yCursorState + 1) % 3;
        EnforceDependencies();
        StateChanged?.Invoke("YCursors");
    }

    public void CycleInfo()
    {
        // Steps through five Graph Info positions, with 4 wrapping back to 0 (off); nothing
        // depends on this state, so no dependency check runs.
        _infoState = (_infoState + 1) % 5;
        StateChanged?.Invoke("Info");
    }

    public void ToggleHfe()
    {
        _hfeState = !_hfeState;
        StateChanged?.Invoke("hFE");
    }

    public void ToggleVa()
    {
        _vaState = !_vaState;
        StateChanged?.Invoke("VA");
    }

    public bool TryToggleSlope()
    {
        // A refused click returns false and raises no event, so the caller can tell it apart from
        // a real toggle.
        if (!IsSlopeAvailable())
            return false;

        _slopeState = _slopeState == 0 ? 1 : 0;
        StateChanged?.Invoke("Slope");
        return true;
    }

    public bool TryCycleHv()
    {
        // HV only steps while fully connected; in Connecting or Disconnected the click is refused.
        if (_connectPhase != ConnectPhase.Connected)
            return false;

        _hvState = (_hvState + 1) % 3;
        // Stepping 2→0 turns HV off. If Run was on and HvRequired is true, this also resets Run to
        // 0 and raises "Run" before "HV".
        EnforceDependencies();
        StateChanged?.Invoke("HV");
        return true;
    }

    public bool TryCycleRun()
    {
        // Run is always gated by HV == On (state 2), whatever HvRequired says.
        if (_hvState != 2)
            return false;

        // Once the gate passes, Run steps 0→1→2→0 on its own; if HV later leaves 2, Run is reset
        // only through EnforceDependencies.
        _runState = (_runState + 1) % 3;
        StateChanged?.Invoke("Run");
        return true;
    }

    public void SetConnectPhase(ConnectPhase phase)
    {
        // Single-instrument convenience wrapper. Maps the phase to the aggregate fields
        // (Connected => 1/1, otherwise 0/1) so GetConnectedCount() and GetConnectState() stay consistent.
        SetAggregateConnectState(phase == ConnectPhase.Connected ? 1 : 0, 1, phase);
    }

    /// <summary>
    /// Multi-instrument-aware connect-state setter.
    /// <paramref name="connectedCount"/> and <paramref name="totalCount"/> carry the N/M connected
    /// ratio. Any aggregate phase other than Connected forces HV/Run back to 0.
    /// </summary>
    public void SetAggregateConnectState(int connectedCount, int totalCount, ConnectPhase aggregatePhase)
    {
        // The counts are stored as given, without range checks; only the phase feeds the
        // interlocks.
        _connectedCount = connectedCount;
        _totalCount = totalCount;
        _connectPhase = aggregatePhase;
        if (aggregatePhase != ConnectPhase.Connected)
        {
            // Run is zeroed here whatever HvRequired says, unlike the reset in
            // EnforceDependencies, so losing the connection always stops Run.
            _hvState = 0;
            _runState = 0;
        }
        // A single Connect event fires regardless of whether HV/Run dropped.
        EnforceDependencies();
        StateChanged?.Invoke("Connect");
    }

    /// <summary>
    /// Bool setter for callers that only know connected / disconnected. Routes through
    /// <see cref="SetConnectPhase"/> so the connected count is updated as well.
    /// </summary>
    public void SetConnected(bool connected) => SetConnectPhase(connected ? ConnectPhase.Connected : ConnectPhase.Idle);

    public void ToggleAdvanced()
    {
        _advancedState = _advancedState == 0 ? 1 : 0;
        StateChanged?.Invoke("Advanced");
    }

    public void SetXCursorState(int state)
    {
        // Clamps out-of-range input, so 5 becomes 2 and -1 becomes 0; the event fires even when
        // the value is unchanged.
        _xCursorState = Math.Clamp(state, 0, 2);
        EnforceDependencies();
        StateChanged?.Invoke("XCursors");
    }

    public void SetYCursorState(int state)
    {
        _yCursorState = Math.Clamp(state, 0, 2);
        EnforceDependencies();
        StateChanged?.Invoke("YCursors");
    }

    public void SetHvState(int state)
    {
        // There is no connect check here; EnforceDependencies forces HV back to 0 when not
        // Connected, so SetHvState(2) while disconnected ends at 0 and raises "HV" twice.
        _hvState = Math.Clamp(state, 0, 2);
        EnforceDependencies();
        StateChanged?.Invoke("HV");
    }

    public void SetRunState(int state)
    {
        _runState = Math.Clamp(state, 0, 2);
        StateChanged?.Invoke("Run");
    }

    public void SelectDut(string dut)
    {
        // Re-selecting the current DUT does nothing and raises no event; null is compared like any
        // other value.
        if (SelectedDut == dut)
            return;
        SelectedDut = dut;
        StateChanged?.Invoke("DUT");
    }

    public bool GetRing(string name)
    {
        // Toolbar buttons keep no ring of their own: theirs reads as solid exactly when placed on
        // TopRibbon, so a BottomRibbon placement reads as off. Unknown names also read as off.
        if (ToolbarButtons.Contains(name)) return GetPlacement(name) == RibbonPlacement.TopRibbon;
        return _ringStates.TryGetValue(name, out var s) && s;
    }

    public void ToggleRing(string name)
    {
        if (ToolbarButtons.Contains(name))
        {
            // Toolbar buttons flip between TopRibbon and None, and a BottomRibbon button goes to
            // TopRibbon; this branch raises PlacementChanged only, not StateChanged.
            var current = GetPlacement(name);
            var next = current == RibbonPlacement.TopRibbon ? RibbonPlacement.None : RibbonPlacement.TopRibbon;
            SetPlacement(name, next);
            return;
        }
        // A name with no entry starts as off, so its first toggle makes it solid.
        if (_ringStates.ContainsKey(name))
            _ringStates[name] = !_ringStates[name];
        else
            _ringStates[name] = true;
        StateChanged?.Invoke($"Ring:{name}");
    }

    public void SetRing(string name, bool solid)
    {
        if (ToolbarButtons.Contains(name))
        {
            // Solid maps to TopRibbon and not solid maps to None, so restoring a ring of false
            // also clears a BottomRibbon placement.
            SetPlacement(name, solid ? RibbonPlacement.TopRibbon : RibbonPlacement.None);
            return;
        }
        _ringStates[name] = solid;
        StateChanged?.Invoke($"Ring:{name}");
    }

    public RibbonPlacement GetPlacement(string name)
    {
        return _placementStates.TryGetValue(name, out var p) ? p : RibbonPlacement.None;
    }

    public void SetPlacement(string name, RibbonPlacement placement)
    {
        _placementStates[name] = placement;
        // Placement changes are reported through PlacementChanged only; StateChanged is not raised here.
        PlacementChanged?.Invoke(name, placement);
    }

    public void CyclePlacement(string name)
    {
        var current = GetPlacement(name);
        // Cycles None → TopRibbon → BottomRibbon → None; any undefined enum value falls back to
        // None.
        var next = current switch
        {
            RibbonPlacement.None => RibbonPlacement.TopRibbon,
            RibbonPlacement.TopRibbon => RibbonPlacement.BottomRibbon,
            RibbonPlacement.BottomRibbon => RibbonPlacement.None,
            _ => RibbonPlacement.None
        };
        SetPlacement(name, next);
    }

    public bool CanClickRing(string name)
    {
        return true;
    }

    public bool IsSlopeAvailable()
    {
        // Each cursor set counts as on in state 1 or 2.
        return _xCursorState > 0 && _yCursorState > 0;
    }

    public bool IsToolbarVisible(string name) => GetRing(name);

    /// <summary>
    /// Keeps the AllDuts order, whatever order the rings were set in.
    /// </summary>
    public List<string> GetVisibleDuts() => AllDuts.Where(d => GetRing(d)).ToList();

    public bool IsDeviceTypeSectionVisible() => AllDuts.Any(d => GetRing(d));

    /// <summary>
    /// Only state 2 adds a tint; states 0 and 1 differ by opacity and text, and any other value
    /// gets the record defaults.
    /// </summary>
    public ButtonVisuals GetHvVisuals() => _hvState switch
    {
        0 => new() { IconName = "hv", Background = "#0C0C0C", IconOpacity = 0.4, Text = "HV Disabled", TextColour = "#FFFFFF" },
        1 => new() { IconName = "hv", Background = "#0C0C0C", IconOpacity = 1.0, Text = "HV Enable?", TextColour = "#FFFFFF" },
        2 => new() { IconName = "hv", Background = "#0C0C0C", IconTint = "#FF4444", IconOpacity = 1.0, Text = "HV On", TextColour = "#FFFFFF" },
        _ => new()
    };

    public ButtonVisuals GetRunVisuals() => _runState switch
    {
        0 => new() { IconName = "play", Background = "#0C0C0C", IconOpacity = 0.4, Text = "Run Disabled", TextColour = "#FFFFFF" },
        1 => new() { IconName = "play", Background = "#0C0C0C", IconOpacity = 1.0, Text = "Run?", TextColour = "#FFFFFF" },
        2 => new() { IconName = "play", Background = "#0C0C0C", IconTint = "#00CC00", IconOpacity = 1.0, Text = "Running", TextColour = "#FFFFFF" },
        _ => new()
    };

    public ButtonVisuals GetAdvancedVisuals() => _advancedState switch
    {
        0 => new() { IconName = "advanced", Background = "#0C0C0C", IconOpacity = 0.4, Text = "Advanced", TextColour = "#FFFFFF" },
        1 => new() { IconName = "advanced", Background = "#202820", IconOpacity = 1.0, Text = "Advanced", TextColour = "#FFFFFF" },
        _ => new()
    };

    public ButtonVisuals GetXCursorVisuals() => _xCursorState switch
    {
        0 => new() { IconName = "cursor_XAB_inactive", Background = "#0C0C0C", IconOpacity = 0.4, Text = "X Cursors", TextColour = "#757575" },
        1 => new() { IconName = "cursor_XAB_active", Background = "#0C0C0C", IconOpacity = 1.0, Text = "X Cursors", TextColour = "#FFFFFF" },
        2 => new() { IconName = "cursor_XAB_locked", Background = "#0C0C0C", IconOpacity = 1.0, Text = "X Cursors", TextColour = "#FFFFFF" },
        _ => new()
    };

    public ButtonVisuals GetYCursorVisuals() => _yCursorState switch
    {
        0 => new() { IconName = "cursor_YAB_inactive", Background = "#0C0C0C", IconOpacity = 0.4, Text = "Y Cursors", TextColour = "#757575" },
        1 => new() { IconName = "cursor_YAB_active", Background = "#0C0C0C", IconOpacity = 1.0, Text = "Y Cursors", TextColour = "#FFFFFF" },
        2 => new() { IconName = "cursor_YAB_locked", Background = "#0C0C0C", IconOpacity = 1.0, Text = "Y Cursors", TextColour = "#FFFFFF" },
        _ => new()
    };

    public ButtonVisuals GetSlopeVisuals()
    {
        // An unavailable Slope uses opacity 0.2 and grey text, dimmer than the available-but-off
        // 0.4, so all three cases look different.
        if (!IsSlopeAvailable())
            return new() { IconName = "cursor_slope", Background = "#0C0C0C", IconOpacity = 0.2, Text = "Slope", TextColour = "#757575" };

        return _slopeState switch
        {
            0 => new() { IconName = "cursor_slope", Background = "#0C0C0C", IconOpacity = 0.4, Text = "Slope", TextColour = "#FFFFFF" },
            1 => new() { IconName = "cursor_slope", Background = "#0C0C0C", IconOpacity = 1.0, Text = "Slope", TextColour = "#FFFFFF" },
            _ => new()
        };
    }

    public ButtonVisuals GetHfeVisuals()
    {
        // Off and on differ only by icon and text colour; opacity stays at 1 in both.
        if (!_hfeState)
            return new() { IconName = "hfe_off", Background = "#0C0C0C", IconOpacity = 1.0, Text = "hFE/gm", TextColour = "#757575" };

        return new() { IconName = "hfe_on", Background = "#0C0C0C", IconOpacity = 1.0, Text = "hFE/gm", TextColour = "#FFFFFF" };
    }

    public ButtonVisuals GetVaVisuals()
    {
        if (!_vaState)
            return new() { IconName = "va_off", Background = "#0C0C0C", IconOpacity = 1.0, Text = "Early Voltage", TextColour = "#757575" };

        return new() { IconName = "va_on", Background = "#0C0C0C", IconOpacity = 1.0, Text = "Early Voltage", TextColour = "#FFFFFF" };
    }

    /// <summary>
    /// The fallback copies state 0, so an unexpected index still shows Graph Info as off.
    /// </summary>
    public ButtonVisuals GetInfoVisuals() => _infoState switch
    {
        0 => new() { IconName = "graph_info_off", Background = "#0C0C0C", IconOpacity = 0.4, Text = "Graph Info", TextColour = "#FFFFFF" },
        1 => new() { IconName = "graph_info_lr", Background = "#0C0C0C", IconOpacity = 1.0, Text = "Graph Info", TextColour = "#FFFFFF" },
        2 => new() { IconName = "graph_info_ll", Background = "#0C0C0C", IconOpacity = 1.0, Text = "Graph Info", TextColour = "#FFFFFF" },
        3 => new() { IconName = "graph_info_ul", Background = "#0C0C0C", IconOpacity = 1.0, Text = "Graph Info", TextColour = "#FFFFFF" },
        4 => new() { IconName = "graph_info_ur", Background = "#0C0C0C", IconOpacity = 1.0, Text = "Graph Info", TextColour = "#FFFFFF" },
        _ => new() { IconName = "graph_info_off", Background = "#0C0C0C", IconOpacity = 0.4, Text = "Graph Info", TextColour = "#FFFFFF" }
    };

    public ButtonVisuals GetCommsVisuals()
    {
        // Only the background and text colour are set; the text is grey unless the phase is
        // Connected.
        if (_connectPhase != ConnectPhase.Connected)
            return new() { Background = "#0C0C0C", TextColour = "#757575" };
        return new() { Background = "#0C0C0C", TextColour = "#FFFFFF" };
    }


    /// <summary>
    /// Resets each dependent field at most once per call, and raises its event only when it
    /// actually changes that field.
    /// </summary>
    private void EnforceDependencies()
    {
        if (!IsSlopeAvailable() && _slopeState > 0)
        {
            _slopeState = 0;
            StateChanged?.Invoke("Slope");
        }
        // HvRequired only affects this reset; TryCycleRun still refuses unless HV is 2.
        if (HvRequired && _hvState != 2 && _runState > 0)
        {
            _runState = 0;
            StateChanged?.Invoke("Run");
        }
        if (_connectPhase != ConnectPhase.Connected && _hvState > 0)
        {
            _hvState = 0;
            StateChanged?.Invoke("HV");
        }
    }

    /// <summary>
    /// The order matters: it decides which DUTs start solid and the order GetVisibleDuts returns.
    /// </summary>
    public static readonly string[] AllDuts = new[]
    {
        "NPN", "PNP", "NENH", "PENH", "NDEPL", "PDEPL",
        "NJFET", "PJFET", "DIODE", "ZENER", "OPTO", "SCR",
        "TRIACQ1", "TRIACQ2", "TRIACQ3", "TRIACQ4"
    };

    /// <summary>
    /// Ring flags for names outside ToolbarButtons, mainly the AllDuts entries; ToggleRing and
    /// SetRing add any new name.
    /// </summary>
    private readonly Dictionary<string, bool> _ringStates = new();
    private readonly Dictionary<string, RibbonPlacement> _placementStates = new();
    /// <summary>
    /// Membership here sends a name to _placementStates in GetRing, ToggleRing and SetRing;
    /// matching is case-sensitive under the default comparer.
    /// </summary>
    private static readonly HashSet<string> ToolbarButtons = new()
    {
        "XCursors", "YCursors", "Slope", "Info", "PngCapture", "CsvExport", "JsonExport", "hFE", "VA", "TextSize"
    };
}
