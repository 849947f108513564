/*
 * Converts a pin-transparency percentage into an opacity by clamping it to 0..100 and scaling
 * linearly.
 */
namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Pure helper for the per-pin fade applied when "Pin transparency" is in
    /// effect. Extracted so the formula can be verified by a self-test scenario
    /// without spinning up the full Avalonia UI stack.
    /// </summary>
    public static class WelvalixPinTransparency
    {
        /// <summary>
        /// Maps a transparency percentage (0..100) to a canvas opacity (0..1),
        /// linearly: 0% → opaque, 100% → invisible. Out-of-range values are
        /// clamped.
        /// </summary>
        public static double OpacityFor(int transparencyPercent)
        {
            int clamped = transparencyPercent < 0 ? 0 : transparencyPercent > 100 ? 100 : transparencyPercent;
            // For example, 25 gives (100 - 25) / 100.0 = 0.75, and -10 clamps to 0 and gives 1.0.
            return (100 - clamped) / 100.0;
        }
    }
}
