/*
 * Relays capture-completion notices from capture code to any listeners through one shared
 * instance, passing the instrument id along. Flash raises the event synchronously on the caller's
 * thread, so listeners must move to the UI thread themselves.
 */
using System;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Process-wide capture-flash notifier. Capture paths call <see cref="Flash"/>
    /// and subscribers show a visual flash for the given instrument.
    /// </summary>
    public sealed class WelvalixCaptureFlash
    {
        public static WelvalixCaptureFlash Instance { get; } = new();

        /// <summary>
        /// Fires when a capture completes. The string argument is the instrument id.
        /// Subscribers marshal to the UI thread for any visible state change.
        /// </summary>
        public event Action<string>? Flashed;

        /// <summary>
        /// Fire the flash for <paramref name="instrumentId"/>.
        /// </summary>
        public void Flash(string instrumentId)
        {
            Flashed?.Invoke(instrumentId);
        }
    }
}
