/*
 * Keeps the HMI's shared gap sizes and numeric pill measurements as constants, so every view takes
 * its spacing and pill sizing from one source.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// HMI canonical constants — spacing and pill sizing defined in one place.
/// </summary>
public static class UiSpec
{
    /// <summary>
    /// Widget-to-widget spacing.
    /// </summary>
    public static class Gap
    {
        /// <summary>
        /// These are const, so their values are compiled into callers, and changing one needs those
        /// callers rebuilt.
        /// </summary>
        public const double TraceKey = 8;  // left gutter spacing (trace keys)

        public const double PillInner = 2; // numeric pill inner gap

        public const double Strip = 6;     // wide strips

        public const double RowItem = 4;   // row items, vertical sub-stacks, pill spacing
    }

    /// <summary>
    /// Numeric pill sizing.
    /// </summary>
    public static class Pill
    {
        public const double Height = 20;

        public const double FontSize = 10;

        public const double PaddingX = 6;
    }
}
