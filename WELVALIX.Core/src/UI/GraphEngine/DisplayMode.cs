/*
 * Picks how a curve is drawn; its numeric values are fixed at 0 through 4.
 */
namespace WELVALIX.Core.UI.GraphEngine;

/// <summary>Curve display mode.</summary>
public enum DisplayMode
{
    Line = 0,           // line connecting samples
    LineMarkers = 1,    // line + marker at each vertex
    Scatter = 2,
    VectorXY = 3,
    FillBetween = 4,
}
