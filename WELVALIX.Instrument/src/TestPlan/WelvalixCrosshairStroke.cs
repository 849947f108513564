/*
 * Computes a crosshair stroke width that divides out the current user scale, so the line keeps the
 * same on-screen thickness at every zoom. The method holds no state, and the result depends only
 * on its two arguments.
 */
namespace WELVALIX.Instrument.TestPlan;

using System;

/// <summary>
/// Pan-invariant crosshair stroke sizing.
///
/// A crosshair is a screen-space construction marker: its stroke thickness
/// must read identically at every zoom and Zoom-to-Panel. The crosshair
/// renders INSIDE the ScaleTransform that carries the panel and the zoom
/// (a crosshair must land under the panel's actual contact — Zoom-to-Panel
/// QA — so it CANNOT be a panel-excluded layer like the loupe
/// indicator), so its stroke gets counter-compensated by the visual's actual
/// combined linear scale: stroke = baseDip / linearScale,
/// linearScale = sqrt(|ScaleX * ScaleY|).
///
/// Pure main-thread arithmetic only — no WPF, no timers (ADR_AF_0019 rule 8;
/// the V1 smoothing surface is unaffected).
/// SRS ref: [WELVALIX.CROSSHAIR.001].
/// </summary>
public static class WelvalixCrosshairStroke
{
    /// <summary>
    /// Counter-compensated stroke thickness: <c>baseDip / max(userScale,
    /// 1e-4)</c>, where <paramref name="userScale"/> is the linear (square-root)
    /// composed USER scale — the artwork scale the user perceives, EXCLUDING the panel
    /// fit (so the crosshair's on-screen stroke is independent of how the panel is fit,
    /// [WELVALIX16095939-doc] §2.2 picture‑in‑frame). Counter-compensating by the user scale alone keeps its
    /// thickness constant at every zoom / Zoom-to-Panel. The linear scale is floored at
    /// <c>1e-4</c> so a zero or near-zero scale can't divide by zero.
    /// </summary>
    /// <param name="baseDip">Stroke thickness in device-independent pixels at scale 1.</param>
    /// <param name="userScale">The area's LINEAR composed user scale — <c>sqrt(|zoom x panel|)</c>.</param>
    public static double ForScale(double baseDip, double userScale)
    {
        // Example: baseDip 2 at userScale 4 gives 0.5, which the scale transform enlarges back to
        // 2 on screen. Math.Max also floors a negative scale to 1e-4, so any scale of 0 or below
        // returns baseDip × 10000; for baseDip 2 that is 20000.
        return baseDip / Math.Max(userScale, 1e-4);
    }
}
