/*
 * Converts current-limit values between the milliamp figure shown on the device card and the amp
 * value sent to the setter.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Pure unit-conversion helpers for the device-card current-limit edit path.
/// </summary>
public static class CurrentEditHelper
{
    /// <summary>UI display in mA → setter value in A.</summary>
    public static double MilliAmpsToAmps(double mA) => mA / 1000.0;

    /// <summary>Setter value in A → UI display in mA.</summary>
    public static double AmpsToMilliAmps(double amps) => amps * 1000.0;

    /// <summary>
    /// Converts a user-typed value into amperes for emit.
    /// <list type="bullet">
    /// <item>If <paramref name="isMilliAmps"/> is true: the typed number is in mA — divide by 1000.</item>
    /// <item>Otherwise: the typed number is already in A.</item>
    /// </list>
    /// The return is unsigned — current-limit is a magnitude, not a bipolar drive value.
    /// </summary>
    public static double ToAmps(double displayValue, bool isMilliAmps)
    {
        // The sign is dropped before scaling, so -250 typed in mA becomes 0.25 A.
        double abs = System.Math.Abs(displayValue);
        // Outside mA mode the value passes through except for its sign, so -0.5 becomes 0.5.
        return isMilliAmps ? abs / 1000.0 : abs;
    }
}
