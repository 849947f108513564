/*
 * Sends the selected pin's golden signature to the session as voltage, resistance and frequency
 * whenever the pin selection store changes for this instrument. Subscribe and Unsubscribe add and
 * remove a single handler, and repeated calls do nothing. The handler runs synchronously on the
 * thread that called Set. The triple the device last reported (or, until it replies, the last one
 * sent) is kept and compared in rounded units, so selecting another pin whose signature the drive
 * already has sends nothing.
 */
using System;
using System.Linq;
using WELVALIX.App.Welvalix;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// When a plan pin is clicked, <see cref="WelvalixPinSelectionStore"/> fires.
    /// This subscriber looks up the clicked pin's <see cref="WelvalixPlanSignature"/>
    /// and applies its voltage / resistance / frequency to the session, but
    /// only if the values differ from what the drive is at, to avoid
    /// redundancy when the user clicks pins that share a signature.
    /// </summary>
    public sealed class WelvalixPinVrfPlayback
    {
        readonly string _instrumentId;
        readonly WelvalixSession _session;
        Action<string> _onPinSelectionChanged;
    Action<WELVALIX.Instrument.Manager.WelvalixConfigReply> _onConfigReply;
        (int v, int r, int f)? _lastPublished;

        public WelvalixPinVrfPlayback(string instrumentId, WelvalixSession session)
        {
            _instrumentId = instrumentId;
            _session = session;
        }

        public void Subscribe()
        {
            if (_onPinSelectionChanged != null) return;
            _onPinSelectionChanged = id =>
            {
                if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
                ApplyForSelectedPin();
            };
            WelvalixPinSelectionStore.Instance.Changed += _onPinSelectionChanged;
            _onConfigReply = r => _lastPublished = (r.TestVoltageMv, r.ResistanceOhms, r.FrequencyHz);
            _session.ConfigReplyReceived += _onConfigReply;
        }

        public void Unsubscribe()
        {
            if (_onPinSelectionChanged == null) return;
            WelvalixPinSelectionStore.Instance.Changed -= _onPinSelectionChanged;
            _onPinSelectionChanged = null;
            _session.ConfigReplyReceived -= _onConfigReply;
            _onConfigReply = null;
        }

        /// <summary>
        /// Apply the clicked pin's golden signature (voltage / resistance /
        /// frequency) via Session.SetVoltage / SetResistance / SetFrequency.
        /// Requires the pin to have a captured GoldenSignature; clicks on pins
        /// without one are ignored.
        /// </summary>
        public void ApplyForSelectedPin()
        {
            var pinUid = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
            // A cleared selection sends nothing, so the session keeps whatever was last sent.
            if (string.IsNullOrEmpty(pinUid)) return;
            var plan = WelvalixPlanStore.Instance.Get(_instrumentId).Plan;
            var sig = plan?.Pins.FirstOrDefault(p => p.Uid == pinUid)?.GoldenSignature;
            if (sig == null) return;   // No captured signature — nothing to override to.

            // Compare in integer mV / ohm / Hz units so tiny float differences
            // don't count as a change.
            int mv  = (int)System.Math.Round(sig.TestVoltageV * 1000.0);
            int ohm = (int)System.Math.Round(sig.ResistanceOhms);
            int khz = (int)System.Math.Round(sig.FrequencyHz);

            // Skip re-firing if the drive is already at this pin's signature.
            if (_lastPublished is var last && last.HasValue
                && last.Value.v == mv && last.Value.r == ohm && last.Value.f == khz)
                return;

            // The session receives the unrounded values, and the rounded triple serves only as the
            // comparison key. Every config reply replaces it with what the device reports, so
            // changes made to the session elsewhere (a capture hunt, the knobs) are seen here.
            _lastPublished = (mv, ohm, khz);
            _session.SetVoltage(sig.TestVoltageV);
            _session.SetResistance(sig.ResistanceOhms);
            _session.SetFrequency(sig.FrequencyHz);
        }
    }
}
