/*
 * Lays out between 1 and 32 scope cells as a near-square grid and sizes one square cell to fit a
 * host area. Arrange picks rows and columns from the count alone. CellSide then takes those
 * numbers together with the host size, so callers run Arrange first and pass its result on.
 */
namespace WELVALIX.Core.UI.Welvalix
{
    /// <summary>
    /// Pure mini-scope grid geometry. Arranges the multi-scope view's 1-32
    /// independent scope cells into a grid — up to 4 rows × 8 columns — and
    /// computes a uniform square cell side so every scope is the same square.
    /// No Avalonia / drawing types: trivially unit-testable.
    /// </summary>
    public static class WelvalixMiniScopeGrid
    {
        /// <summary>
        /// Maximum cell count the multi-scope view hosts.
        /// </summary>
        public const int MaxCells = 32;

        /// <summary>
        /// Row cap — with at most <see cref="MaxCells"/> cells this keeps the
        /// extreme arrangement at <c>4x8</c>.
        /// </summary>
        public const int MaxRows = 4;

        /// <summary>
        /// Arrange <paramref name="count"/> cells into a <c>(rows, cols)</c> grid:
        /// <c>rows = floor(sqrt(n))</c> capped at <see cref="MaxRows"/>, and
        /// <c>cols = ceil(n / rows)</c>. E.g. n=1 → 1x1, n=4 → 2x2, n=5 → 2x3,
        /// n=32 → 4x8.
        /// </summary>
        public static (int Rows, int Cols) Arrange(int count)
        {
            // Counts outside 1..32 throw rather than being clamped, so callers must keep the count
            // in range.
            if (count < 1 || count > MaxCells)
                throw new System.ArgumentOutOfRangeException(nameof(count), count,
                    $"mini-scope cell count must be 1..{MaxCells}");

            // Example: n=20 gives floor(4.47)=4 rows and ceil(20/4)=5 columns. For n=32,
            // floor(5.66)=5 is capped to 4 rows, giving 8 columns. The last row may be partly
            // empty, as with n=5 in a 2x3 grid.
            int rows = (int)System.Math.Floor(System.Math.Sqrt(count));
            if (rows < 1) rows = 1;

            // Hard row cap — the "4" in the 4x8 extreme.
            if (rows > MaxRows) rows = MaxRows;

            int cols = (int)System.Math.Ceiling((double)count / rows);

            return (rows, cols);
        }

        /// <summary>
        /// Uniform square cell side (px) for a <paramref name="rows"/> ×
        /// <paramref name="cols"/> grid filling a
        /// <paramref name="hostW"/> × <paramref name="hostH"/> host, minus
        /// <paramref name="margin"/> on each side of every cell:
        /// <c>min(w / cols, h / rows) - 2*margin</c>, never below 0.
        /// </summary>
        public static double CellSide(double hostW, double hostH,
                                      int rows, int cols, double margin)
        {
            // A zero or negative host size or grid dimension gives 0 instead of dividing by zero.
            if (hostW <= 0 || hostH <= 0 || rows <= 0 || cols <= 0)
                return 0;
            // The smaller of width-per-column and height-per-row sets the side, which keeps cells
            // square. Example: an 800x400 host with 2 rows, 3 columns and margin 4 gives
            // min(266.7, 200) - 8 = 192.
            double side = System.Math.Min(hostW / cols, hostH / rows) - (2 * margin);
            return side > 0 ? side : 0;
        }
    }
}
