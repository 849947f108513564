/*
 * Tracks the visible time-axis span in one of two modes: rolling, where GetWindow follows the
 * current time, or parked at a stored start. Every navigation call except the setters parks the
 * view, and GotoLive returns it to rolling. Steps move by one division, which is the window over
 * the major division count, or by a whole window. The start never goes below zero.
 */
using System;

namespace WELVALIX.Core.UI;

public sealed class XAxisNavigation
{
    public bool IsRolling { get; private set; } = true;
    private double _timebaseWindow;
    private int _majorDivisions;
    /// <summary>
    /// This value is kept while rolling, so SetRolling(false) returns to the last parked start
    /// rather than the live span.
    /// </summary>
    private double _windowStart;

    public double TimebaseWindow => _timebaseWindow;

    public XAxisNavigation(double timebaseWindow, int majorDivisions = 10)
    {
        _timebaseWindow = timebaseWindow;
        _majorDivisions = majorDivisions;
    }

    public void SetTimebaseWindow(double window) => _timebaseWindow = window;
    public void SetMajorDivisions(int divs) => _majorDivisions = Math.Max(1, divs);
    public void SetRolling(bool rolling) => IsRolling = rolling;

    // Restore a previously-saved scroll window. windowStart is the left-edge
    //    time of the view in seconds; clamped to ≥0 so the axis can't be pushed
    //    backwards past the start of the signal.
    public void SetWindowStart(double start) => _windowStart = Math.Max(0, start);

    public void JumpTo(double windowStart)
    {
        IsRolling = false;
        _windowStart = Math.Max(0, windowStart);
    }

    /// <summary>Returns (xMin, xMax) for the current window. When rolling, xMin=0
    ///    until currentTime surpasses the window, then tracks currentTime.</summary>
    public (double xMin, double xMax) GetWindow(double currentTime)
    {
        if (IsRolling)
        {
            // With a 10 s window, time 4 gives (0, 10) and time 25 gives (15, 25).
            if (currentTime < _timebaseWindow)
                return (0, _timebaseWindow);
            return (currentTime - _timebaseWindow, currentTime);
        }
        return (_windowStart, _windowStart + _timebaseWindow);
    }

    public void GotoZero()
    {
        _windowStart = 0;
        IsRolling = false;
    }

    public void StepForward()
    {
        IsRolling = false;
        // Forward moves have no upper limit here; with a 10 s window and 10 divisions, this adds 1
        // s.
        _windowStart += _timebaseWindow / _majorDivisions;
    }

    public void StepBack()
    {
        IsRolling = false;
        _windowStart = Math.Max(0, _windowStart - _timebaseWindow / _majorDivisions);
    }

    public void JumpForward()
    {
        IsRolling = false;
        _windowStart += _timebaseWindow;
    }

    public void JumpBack()
    {
        IsRolling = false;
        _windowStart = Math.Max(0, _windowStart - _timebaseWindow);
    }

    // Snap: the window start anchors to a division boundary so the first press lands exactly
    //    on the nearest line to the left/right instead of drifting just past it; a press
    //    already ON a boundary drops/raises by one division so the step isn't a no-op.
    public void StepBackSnapped()
    {
        IsRolling = false;
        double div = _timebaseWindow / _majorDivisions;
        // With 1 s divisions, a start of 3.4 snaps to 3, and an exact 3 drops to 2.
        double target = Math.Floor(_windowStart / div) * div;
        if (Math.Abs(target - _windowStart) < 1e-9) target -= div;
        _windowStart = Math.Max(0, target);
    }

    public void StepForwardSnapped()
    {
        IsRolling = false;
        double div = _timebaseWindow / _majorDivisions;
        // A start of 3.4 rises to 4 and an exact 4 rises to 5; the 1e-9 tolerance treats float
        // values very close to a boundary as on the line.
        double target = Math.Ceiling(_windowStart / div) * div;
        if (Math.Abs(target - _windowStart) < 1e-9) target += div;
        _windowStart = target;
    }

    public void GotoStart()
    {
        IsRolling = false;
        _windowStart = 0;
    }

    public void JumpToCentre(double centreTime)
    {
        IsRolling = false;
        // Near the start the centre is lost: centre 3 with a 10 s window gives start 0, not -2.
        _windowStart = Math.Max(0, centreTime - _timebaseWindow / 2.0);
    }

    public void GotoLive() => IsRolling = true;
}
