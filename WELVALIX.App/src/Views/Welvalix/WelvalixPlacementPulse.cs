/*
 * Drives one shared timer that advances a phase and hands every subscriber the resulting level.
 * Subscribers are kept in a list without duplicates. The timer is created on the first Subscribe,
 * then stopped, dropped and reset to phase 0 once the list is empty.
 */
using System;
using System.Collections.Generic;
using Avalonia.Threading;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Global "placement" pulse: subscribers receive a pulse LEVEL
    /// (0.6..1.0, a sine around 0.8) to apply via <c>Polygon.Opacity</c>.
    /// <para>
    /// A single shared <see cref="DispatcherTimer"/> drives the sine; it starts on
    /// the first subscriber and stops when the last one leaves, so the pulse costs
    /// nothing while nobody is subscribed.
    /// </para>
    /// </summary>
    public sealed class WelvalixPlacementPulse
    {
        public static WelvalixPlacementPulse Instance { get; } = new();

        // One full sine cycle takes ten ticks (500 ms).
        const double TickMs = 50.0;                          // ~20 Hz
        const double StepRad = 0.6283185307179586;

        readonly List<Action<double>> _subs = new();
        DispatcherTimer _timer;
        double _phase;

        // The pulse level at a given sine phase. Static so the self-test can
        // verify the sine without spinning up Avalonia.
        public static double LevelAt(double phase) =>
            0.8 + 0.2 * Math.Sin(phase);

        public void Subscribe(Action<double> onLevel)
        {
            if (!_subs.Contains(onLevel)) _subs.Add(onLevel);
            if (_timer != null) return;          // already ticking
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TickMs) };
            _timer.Tick += (_, _) =>
            {
                _phase += StepRad;
                // Wrapping keeps the phase within 0..2π, so it never grows without bound.
                if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
                var level = LevelAt(_phase);
                // A copy of the list is iterated, so a subscriber may unsubscribe from inside its
                // own callback.
                foreach (var s in _subs.ToArray()) s(level);
            };
            _timer.Start();
        }

        public void Unsubscribe(Action<double> onLevel)
        {
            // Removing an action that was never added changes nothing, but that action still
            // receives the 1.0 level below.
            _subs.Remove(onLevel);
            if (_subs.Count == 0)
            {
                _timer?.Stop();
                _timer = null;
                // Because the phase is reset, the next first subscriber starts from 0.8 and rises
                // to about 0.92 on the first tick.
                _phase = 0;
            }
            // Whoever just left snaps back to full brightness so the pin is
            // never left stuck at the dim end of the pulse.
            onLevel(1.0);
        }
    }
}
