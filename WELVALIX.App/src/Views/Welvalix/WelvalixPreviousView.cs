/*
 * Holds at most one saved scale and translation for a scope view. Capture replaces it, TryGet
 * reads it back, and only a new capture changes it.
 */
namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Snapshots a scope view (scale + translate) so it can be restored later. Plain store with no
/// Avalonia types. <see cref="TryGet"/> returns false until the first capture.
/// </summary>
public sealed class WelvalixPreviousView
{
    /// <summary>
    /// Null until the first Capture; TryGet tests this nullable tuple.
    /// </summary>
    private (double Scale, double Tx, double Ty)? _snapshot;

    /// <summary>Captures the current view. Overwrites any prior snapshot.</summary>
    public void Capture(double scale, double tx, double ty)
        => _snapshot = (scale, tx, ty);

    /// <summary>True once a snapshot exists; writes its components to the out params.</summary>
    public bool TryGet(out double scale, out double tx, out double ty)
    {
        if (_snapshot is { } s)
        {
            scale = s.Scale;
            tx = s.Tx;
            ty = s.Ty;
            return true;
        }
        // Out parameters must be assigned, so all three read 0 when there is no snapshot.
        scale = tx = ty = 0.0;
        return false;
    }
}
