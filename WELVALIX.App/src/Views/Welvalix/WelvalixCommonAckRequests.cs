/*
 * Broadcasts operator acknowledge requests from any view to every listener through one shared
 * instance, tagged with the instrument id. Each listener decides whether the id is its own.
 */
using System;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Cross-view notifier for the operator-clicked Common-section <c>Ack</c>
    /// button. A click fires the singleton event so subscribers can pull fresh
    /// data for the matching instrument.
    /// </summary>
    public sealed class WelvalixCommonAckRequests
    {
        public static WelvalixCommonAckRequests Instance { get; } = new();

        /// <summary>
        /// Fires when any UI element requests a fresh acknowledge read. The string
        /// argument is the instrument id; subscribers should early-return when it
        /// does not match their own session's identity.
        /// </summary>
        public event Action<string>? Requested;

        // Returns whether the request was dispatched to at least one subscriber.
        public bool Request(string instrumentId)
        {
            // Copying the event to a local first means a listener removed on another thread
            // between the null check and the call cannot cause a null invocation.
            var handler = Requested;
            if (handler == null) return false;
            handler(instrumentId);
            return true;
        }
    }
}
