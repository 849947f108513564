/*
 * Marker shapes for curves: cross, circle, square, diamond or triangle.
 */
namespace WELVALIX.Core.UI.GraphEngine;

public enum MarkerType
{
    Cross,
    Circle,
    Square,
    Diamond,
    Triangle,
}
