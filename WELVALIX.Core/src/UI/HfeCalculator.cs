/*
 * Computes transistor current gain as collector current divided by base current.
 */
namespace WELVALIX.Core.UI;


/// <summary>
/// Shared calculation logic for hFE = IC / IB — computed from DMM readings.
///
/// Toolkit-agnostic.
/// </summary>
public static class HfeCalculator
{
    /// <summary>
    /// Compute hFE = IC / IB.
    /// Returns <c>null</c> if either input is null or IB is zero.
    /// </summary>
    public static double? Compute(double? ic, double? ib)
    {
        if (ic is null || ib is null)
            return null;
        // Only an exactly zero IB is rejected. A tiny IB gives a very large gain, opposite signs
        // give a negative one, and IC and IB must be in the same unit.
        if (ib.Value == 0.0)
            return null;
        return ic.Value / ib.Value;
    }
}
