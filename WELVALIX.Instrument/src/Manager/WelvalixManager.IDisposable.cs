/*
 * Ends a session on request or on disposal, and builds the reply snapshot that each state change
 * sends to the UI. Disconnect stops the watchdog, keepalive and read thread before releasing the
 * device, then lets OnDisconnectedFromComms reset the state to idle.
 */
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Manager;

public sealed partial class WelvalixManager
{
    public void Disconnect()
    {
        // The watchdog is stopped first so it cannot fire during teardown and report a connect
        // timeout.
        StopConnectWatchdog();
        _userInitiatedDisconnect = true;
        _connectButtonState = "disconnecting";
        ConfigReplyReceived?.Invoke(BuildReply("disconnecting"));

        // With no device there is nothing to release, but the state still passes through
        // OnDisconnectedFromComms so the UI returns to idle.
        if (_ftdi == null)
        {
            OnDisconnectedFromComms();
            return;
        }

        StopKeepAlive();
        StopReadThread();
        try { _ftdi.Dispose(); }
        catch { }
        _ftdi = null;
        Disconnected?.Invoke();
        OnDisconnectedFromComms();
    }

    public void Dispose()
    {
        // Repeat calls return at once. Disposal raises no events and does not change the button
        // state.
        if (_disposed) return;
        _disposed = true;
        StopConnectWatchdog();
        StopKeepAlive();
        StopReadThread();
        try { _ftdi?.Dispose(); }
        catch { }
        _ftdi = null;
    }

    public WelvalixConfigReply GetCurrentReply() => BuildReply("init");

    /// <summary>
    /// Reads the current fields without taking _paramLock; the button text is derived from the same
    /// state value the reply reports.
    /// </summary>
    private WelvalixConfigReply BuildReply(string reason) => new()
    {
        IsConnected = IsConnected,
        Variant = Variant.ToString(),
        CalLoaded = IsCalLoaded,
        CalSummary = _calSummary,
        SerialNumber = SerialNumber,
        CalCertId = CalCertId,
        TestVoltageMv = (int)_testVoltage,
        ResistanceOhms = (int)_resistance,
        FrequencyHz = (int)_frequency,
        Reason = reason,
        ConnectButtonState = _connectButtonState,
        ConnectButtonText = ConnectButtonTextForState(_connectButtonState),
        LimitActive = _limit5v10ma,
    };

    /// <summary>
    /// Idle and any unrecognised state show "Connect".
    /// </summary>
    private static string ConnectButtonTextForState(string state) => state switch
    {
        "connecting" => "Connecting…",
        "connected" => "Connected",
        "disconnecting" => "Disconnecting…",
        "failed" => "Retry",
        "linkLost" => "Link lost",
        _ => "Connect",
    };

    /// <summary>
    /// Appends the calibration date only when one is present.
    /// </summary>
    private static string SummariseLoaded(WelvalixCalibration cal) =>
        string.IsNullOrEmpty(cal.CalibrationDate)
            ? "loaded"
            : "loaded — " + cal.CalibrationDate;
}
