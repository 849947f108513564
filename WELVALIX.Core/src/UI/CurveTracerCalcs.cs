/*
 * Computes transistor parameters from measured values. Each guard treats a denominator below 1e-15
 * in magnitude as zero and returns infinity or NaN instead of dividing.
 */
using System;

namespace WELVALIX.Core.UI;

/// <summary>
/// Pure math for the Curve Tracer measurement panel: hFE, gm, Early voltage, ro, go and linear
/// interpolation, as static functions on doubles.
/// </summary>
public static class CurveTracerCalcs
{
    /// <summary>hFE at one matched point. tib in amps; returns Ic/tib (dimensionless), or +Inf when
    /// tib is effectively zero.</summary>
    public static double CalculateHFE(double ic, double tib)
    {
        if (Math.Abs(tib) < 1e-15) return double.PositiveInfinity;
        // For example, Ic of 5 mA and Ib of 50 µA gives 100.
        return ic / tib;
    }

    /// <summary>
    /// gm at matched Vgs across two rows: (Ic_b - Ic_a) / (Vgs_b - Vgs_a). Returns NaN if Vgs
    /// equal within ε so the display layer can pick its own sentinel.
    /// </summary>
    public static double CalculateGM(double ic_a, double ic_b, double vgs_a, double vgs_b)
    {
        double dVgs = vgs_b - vgs_a;
        if (Math.Abs(dVgs) < 1e-15) return double.NaN;
        // For example, Ic rising from 2 mA to 4 mA as Vgs goes from 2 V to 2.5 V gives 0.004 S.
        return (ic_b - ic_a) / dVgs;
    }

    /// <summary>
    /// Early voltage Va = |Ic/Go - Vce|, where Go is the output conductance dIc/dVce.
    /// Returns NaN if Go is zero/too-small (no slope).
    /// </summary>
    public static double CalculateVA(double ic_a, double go, double vce_a)
    {
        if (Math.Abs(go) < 1e-15) return double.NaN;
        // For example, Ic of 1 mA, Go of 1e-5 S and Vce of 5 V give |1e-3/1e-5 - 5| = 95 V.
        return Math.Abs(ic_a / go - vce_a);
    }

    /// <summary>
    /// Small-signal ro: deltaVce / deltaIc. Returns +Inf if ΔIc ≈ 0 ("infinite ro").
    /// </summary>
    public static double CalculateRO(double deltaVce, double deltaIc)
    {
        if (Math.Abs(deltaIc) < 1e-15) return double.PositiveInfinity;
        return deltaVce / deltaIc;
    }

    /// <summary>
    /// Go = deltaIc / deltaVce (mirror of CalculateRO). Returns NaN if ΔVce ≈ 0 (no slope).
    /// </summary>
    public static double CalculateGO(double deltaIc, double deltaVce)
    {
        if (Math.Abs(deltaVce) < 1e-15) return double.NaN;
        return deltaIc / deltaVce;
    }

    /// <summary>
    /// Linear interpolation: given arrays xData &amp; yData (paired, monotonic-or-not, ≥2 entries),
    /// return yData at targetX. Returns NaN if targetX is outside the curve's x range.
    /// </summary>
    public static double InterpolateAtX(double[] xData, double[] yData, double targetX)
    {
        if (xData.Length < 2 || yData.Length < 2 || xData.Length != yData.Length)
            return double.NaN;
        for (int i = 0; i < xData.Length - 1; i++)
        {
            double x0 = xData[i], x1 = xData[i + 1];
            // Testing both comparison orders lets a segment run either way, so a descending sweep
            // still matches; if the curve doubles back, the first segment containing targetX wins.
            if ((targetX >= x0 && targetX <= x1) || (targetX <= x0 && targetX >= x1))
            {
                double dx = x1 - x0;
                // A vertical segment (repeated x) returns the first point's y instead of dividing
                // by zero.
                if (Math.Abs(dx) < 1e-15) return yData[i];
                double t = (targetX - x0) / dx;
                // For example, x from 1 to 3 with y from 10 to 30 and a target of 2 gives t = 0.5
                // and a result of 20.
                return yData[i] + t * (yData[i + 1] - yData[i]);
            }
        }
        return double.NaN;
    }
}
