/*
 * Keeps the last zoom and pan snapshot for each instrument id, with ids matched without regard to
 * case. Set replaces the entry and always raises Changed with the id, even when the value has not
 * changed. Listeners then call TryGet to read the new value.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>Snapshot of the PCB image viewport (zoom &amp; pan state).</summary>
    public readonly record struct WelvalixPcbViewport(
        double CenterX, double CenterY,
        double VisibleW, double VisibleH,
        double ImageW,   double ImageH,
        int RotationDegrees)
    {
        /// <summary>
        /// A default snapshot, which is what TryGet returns for an unknown id, has zero sizes and
        /// reports false here.
        /// </summary>
        public bool IsValid => ImageW > 0 && ImageH > 0 && VisibleW > 0 && VisibleH > 0;
    }

    /// <summary>
    /// Per-instrument store of the latest PCB viewport state. The owning
    /// PCB tab writes whenever its zoom/pan changes; the admin thumbnail
    /// (separately) reads to draw a live view rect overlay. Mirrors the
    /// design of WelvalixPlanStore / WelvalixComponentSelectionStore.
    /// </summary>
    public sealed class WelvalixPcbViewportStore
    {
        public static WelvalixPcbViewportStore Instance { get; } = new();

        readonly Dictionary<string, WelvalixPcbViewport> _map = new(StringComparer.OrdinalIgnoreCase);

        public event Action<string> Changed;

        public void Set(string instrumentId, WelvalixPcbViewport viewport)
        {
            _map[instrumentId] = viewport;
            Changed?.Invoke(instrumentId);
        }

        public bool TryGet(string instrumentId, out WelvalixPcbViewport viewport) =>
            _map.TryGetValue(instrumentId, out viewport);
    }
}
