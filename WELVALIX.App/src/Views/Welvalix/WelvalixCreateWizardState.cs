/*
 * Tracks one component-creation run. Start sets the request and the expected anchor pins,
 * RecordClick adds points until the run is complete, Undo removes the last point, Finish closes a
 * freeform run, and Cancel resets everything. Fixed shapes complete when the click count equals
 * the anchor count, while freeform runs need Finish.
 */
namespace WELVALIX.App.Views.Welvalix;

using WELVALIX.Instrument.TestPlan;
using System;
using System.Collections.Generic;

/// <summary>
/// Plain state machine for the in-scope component creation wizard. Holds a
/// request plus collected (X, Y) clicks: grid/rect shapes complete when the
/// known anchor pin count is reached; freeform takes clicks until explicitly
/// finished.
/// </summary>
public sealed class WelvalixCreateWizardState
{
    private readonly List<(double X, double Y)> _collected = new();
    private int[] _anchorPinNumbers = Array.Empty<int>();
    private bool _finished;

    public WelvalixCreateComponentRequest? Request { get; private set; }

    public IReadOnlyList<(double X, double Y)> Collected => _collected;

    public bool IsFreeform => IsActive
        && Request!.Value.Shape == WelvalixComponentShape.ConnectorFree;

    public bool IsActive => Request is not null;

    public bool IsComplete => IsActive && (IsFreeform
        ? _finished
        : _collected.Count == _anchorPinNumbers.Length);

    /// <summary>
    /// For fixed shapes, with anchors [1, 8] after one click, this gives 8. Freeform numbers the
    /// clicks 1, 2, 3 and so on. Inactive or complete runs give 0.
    /// </summary>
    public int NextAnchorPin => IsActive && !IsComplete
        ? (IsFreeform ? _collected.Count + 1 : _anchorPinNumbers[_collected.Count])
        : 0;

    public void Start(WelvalixCreateComponentRequest request)
    {
        Request = request;
        _finished = false;
        _anchorPinNumbers = request.Shape switch
        {
            WelvalixComponentShape.ConnectorFree => Array.Empty<int>(),
            WelvalixComponentShape.Connector when request.Rows > 0 => WelvalixComponentTemplate.GridAnchorPins(request.Rows, request.Cols),
            WelvalixComponentShape.IcRect => WelvalixComponentTemplate.RectAnchorPins(request.PinCount, request.Rows),
            _ => WelvalixComponentTemplate.AnchorPins(request.Shape, request.PinCount)
        };
        // Clears the points, so restarting mid-run discards any earlier clicks.
        _collected.Clear();
    }

    public void RecordClick(double x, double y)
    {
        // Clicks after completion are ignored, so a fixed shape never collects more points than it
        // has anchors.
        if (!IsActive || IsComplete) return;
        _collected.Add((x, y));
    }

    public void Finish()
    {
        if (!IsActive || !IsFreeform) return;
        // A freeform run with no clicks cannot be finished.
        if (_collected.Count == 0) return;
        _finished = true;
    }

    public void Undo()
    {
        if (!IsActive) return;
        if (_collected.Count == 0) return;
        // For fixed shapes, undoing after completion makes the run incomplete again and reopens
        // clicking.
        _collected.RemoveAt(_collected.Count - 1);
        _finished = false;
    }

    public void Cancel()
    {
        Request = null;
        _anchorPinNumbers = Array.Empty<int>();
        _collected.Clear();
        _finished = false;
    }
}
