/*
 * Record bundling trace samples with optional A and B cursor positions on each axis.
 */
namespace WELVALIX.Core.UI.Cursors;

public sealed record DerivedContext(
    IReadOnlyList<(double[] Xs, double[] Ys)> Traces,
    double? CursorAx,
    double? CursorBx,
    double? CursorAy,
    double? CursorBy);
