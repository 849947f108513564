/*
 * Positions the value labels for up to two horizontal cursors so each label sits centred on its
 * cursor line inside the plot and the two never overlap. Place first fixes one shared left edge
 * for both labels, then clamps each label's top into the allowed vertical band. Only when both
 * cursors are placed and closer than a label height plus the gap does it hand the non-moving label
 * to Dodge. Dodge shifts that label a full separation above or below the anchor, picking a side
 * that stays in bounds. An unplaced cursor gives a null top and never triggers a dodge.
 */
namespace WELVALIX.Core.UI.Cursors
{
    /// <summary>
    /// Pure placement rules for the Y-cursor value labels (spec rule P3):
    /// one label per placed cursor, pinned to that cursor's own y. When the two
    /// cursors are nearly co-level the labels would overlap, so one is offset on
    /// screen. Deterministic: the freshly-moved cursor keeps its spot, the other
    /// dodges. No Avalonia types — trivially unit-testable.
    /// </summary>
    public static class YCursorLabelLayout
    {
        /// <summary>Minimum gap (px) between adjacent labels.</summary>
        private const double Gap = 2.0;

        /// <summary>
        /// Compute the on-screen top (y) for each Y-label and their shared left (x).
        ///
        /// <para>Vertical: a label's top is its cursor's y minus half the label
        /// height (so the centre sits on the line), clamped so the whole label stays
        /// between <paramref name="plotTop"/> and <paramref name="plotBottom"/>.</para>
        ///
        /// <para>Horizontal: both labels are right-justified against one shared
        /// edge — <c>min(rightEdgeX, panelRightLimit - labelWidth)</c>, never below 0.</para>
        ///
        /// <para>All y values are in the same coordinate space as <paramref name="cyA"/>
        /// (AvaPlot pixels); <paramref name="labelWidth"/>/<paramref name="labelHeight"/>
        /// are the measured label width/height. <c>null</c> for a cursor = not placed.
        /// <paramref name="panelRightLimit"/> is the selected panel's right edge (AvaPlot
        /// pixels).</para>
        /// </summary>
        public static (double? A, double? B, double LeftA, double LeftB) Place(
            double? cyA, double? cyB, double labelHeight, double labelWidth,
            double plotTop, double plotBottom, double rightEdgeX,
            double panelRightLimit, bool aIsMoving)
        {
            // Single right-justified left edge shared by both labels, computed once so
            // they can never disagree. panelRightLimit - labelWidth keeps each label
            // inside the selected panel (P5).
            double panelLeft = panelRightLimit - labelWidth;
            // Example: rightEdgeX 400, panelRightLimit 350 and labelWidth 60 give a left of 290.
            // The label's right edge then lands on the panel edge instead of past it.
            double paneledLabelLeft = Math.Min(rightEdgeX, panelLeft);
            // Guarantee the label never escapes the plot's left edge; legitimate for a
            // selected panel narrower than one label's measured width.
            if (paneledLabelLeft < 0) paneledLabelLeft = 0;

            // Clamp the vertical pin keeping the whole label inside the plot's vertical
            // range.
            double paneledTop    = plotTop;
            double verticalBound = plotBottom - labelHeight;
            // When the plot is shorter than one label, the band collapses to plotTop. Without
            // this, Math.Clamp would get a minimum above its maximum and throw.
            if (verticalBound < paneledTop) verticalBound = paneledTop;

            // Example: a cursor at y 50 with a 12 px label gives a top of 44, which centres the
            // label on the line. With plotTop 0 and plotBottom 200, allowed tops run from 0 to
            // 188.
            double? a = cyA.HasValue ? System.Math.Clamp(cyA.Value - labelHeight / 2, paneledTop, verticalBound) : (double?)null;
            double? b = cyB.HasValue ? System.Math.Clamp(cyB.Value - labelHeight / 2, paneledTop, verticalBound) : (double?)null;

            // Both pinned to (nearly) the same line → they'd collide. Keep the moving
            // cursor's label on its line; nudge the other one label-height away.
            if (a.HasValue && b.HasValue && System.Math.Abs(a.Value - b.Value) < labelHeight + Gap)
            {
                // The separation is measured between tops, so one label height plus the 2 px gap
                // leaves exactly that gap between the two labels.
                double sep = labelHeight + Gap;
                if (aIsMoving)
                    b = Dodge(a.Value, b.Value, sep, paneledTop, verticalBound);
                else
                    a = Dodge(b.Value, a.Value, sep, paneledTop, verticalBound);
            }

            // Both left values are the same number, returned once for each label.
            return (a, b, paneledLabelLeft, paneledLabelLeft);
        }

        /// <summary>
        /// Move <paramref name="other"/> away from <paramref name="anchor"/> by
        /// <paramref name="sep"/>, toward whichever side it already sits on (below on
        /// equal), falling back to the other side if that would leave the bounds.
        /// </summary>
        private static double Dodge(double anchor, double other, double sep, double lo, double hi)
        {
            // Both candidate sides are clamped into the band before choosing, so the result is
            // always a valid top.
            double down = System.Math.Clamp(anchor + sep, lo, hi);
            double up   = System.Math.Clamp(anchor - sep, lo, hi);
            bool preferDown = other >= anchor;
            double candidate = preferDown ? down : up;
            // If clamping collapsed it onto the anchor, use the other side instead.
            if (System.Math.Abs(candidate - anchor) < sep - 1e-9)
                candidate = preferDown ? up : down;
            return candidate;
        }
    }
}
