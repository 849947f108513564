/*
 * Runs the connect sequence and the connect-button state machine. ConnectAsync opens the device,
 * downloads and adopts the EEPROM calibration, drains stale bytes, resets the operating point,
 * starts the read thread and keepalive, sends the stream-start frames and arms a one-shot
 * watchdog. The state stays "connecting" until the first valid frame reaches OnStreamDataObserved
 * or the watchdog fires. Both of those transitions are decided under _connectStateLock, so only
 * one of them takes effect. Link loss and user disconnect both end in OnDisconnectedFromComms,
 * which uses _userInitiatedDisconnect to choose between idle and linkLost.
 */
using System.IO;
using WELVALIX.Instrument.Protocol;
using WELVALIX.Instrument.Driver;
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Manager;

public sealed partial class WelvalixManager
{
    /// <summary>
    /// Takes one of idle, connecting, connected, disconnecting, failed or linkLost;
    /// ConnectButtonTextForState maps each to button text.
    /// </summary>
    private volatile string _connectButtonState = "idle";

    private readonly object _connectStateLock = new();

    /// <summary>
    /// Returns true once the stream-start frames are sent, not when data arrives; confirmation
    /// comes later as a "streaming" or "connectTimeout" reply.
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        // Always yield first so the calling thread (which may be the UI
        // thread) gets control back immediately.
        await Task.Yield();

        _connectButtonState = "connecting";
        ConfigReplyReceived?.Invoke(BuildReply("connecting"));

        // Drop the Manager's stale cal copy; on success it is replaced by
        // the downloaded cal.
        _calibration = null;

        try
        {
            StopKeepAlive();
            StopReadThread();
            try { _ftdi?.Dispose(); } catch { }
            _ftdi = new FtdiDevice();
            _ftdi.Open(FtdiDeviceIndex);
            Connected?.Invoke();

            // The calibration is downloaded before streaming starts, so the stream-start sequence
            // and the first decoded frames already use it.
            string dl = _ftdi.ReadEepromText(128u, 1023u);
            OnCalDownloadCompleted(dl);
            await Task.Delay(50);

            // Drain any residual stream data pending after open.
            {
                // At most 12 passes spaced 10 ms apart. A negative status means a dead handle and
                // turns into a connect failure through the catch.
                int drainPass = 0;
                while (drainPass < 12)
                {
                    int avail = _ftdi.BytesAvailable();
                    if (avail < 0) throw new IOException("FT_GetStatus dead link during connect drain");
                    if (avail == 0) break;
                    _ftdi.Read(_rxScratch, Math.Min(avail, _rxScratch.Length));
                    await Task.Delay(10);
                    drainPass++;
                }
            }
            await Task.Delay(50);

            // Reset the GUI operating point to the schedule defaults so every
            // device lands at the same screen value.
            ResetOperatingPointToDefault();

            // The read thread starts before the stream-start writes so the first frames are
            // consumed as soon as they arrive.
            StartReadThread();
            StartKeepAlive();

            var startFrames = WelvalixCommandSequence.BuildStreamStartSequence(_calibration ?? NeutralCal);
            for (int i = 0; i < startFrames.Count; i++)
            {
                // The gap is inserted between frames, not before the first. The loop stops early
                // if the device closes mid-sequence.
                if (i > 0) await Task.Delay(StreamStartGapMs);
                var ftdi = _ftdi;
                if (ftdi == null || !ftdi.IsOpen) break;
                try { ftdi.Write(startFrames[i], startFrames[i].Length); }
                catch { /* link lost mid-sequence; read loop reports it */ }
            }
            await Task.Delay(StreamStartGapMs);

            // The connection stays "connecting" until the first valid packet
            // arrives or the watchdog fires.
            StartConnectWatchdog();

            ConfigReplyReceived?.Invoke(BuildReply("connecting"));
            return true;
        }
        catch (Exception ex)
        {
            // Teardown stops the keepalive and read thread before disposing the device, so neither
            // uses a disposed handle. It then sets the failed state and raises Disconnected.
            _calSummary = "connect failed: " + ex.GetType().Name + ": " + ex.Message;
            try { CalStatusChanged?.Invoke(_calSummary); } catch { }
            StopKeepAlive();
            StopReadThread();
            _ftdi?.Dispose();
            _ftdi = null;
            OnConnectFailed();
            Disconnected?.Invoke();
            return false;
        }
    }

    // Read-loop observed valid data: flips "connecting" → "connected".
    public void OnStreamDataObserved()
    {
        bool flipped = false;
        // The state check and the watchdog stop happen under the same lock as the watchdog's own
        // check, so a frame and a timeout cannot both win.
        lock (_connectStateLock)
        {
            if (_connectButtonState == "connecting")
            {
                _connectButtonState = "connected";
                StopConnectWatchdogLocked();
                flipped = true;
            }
        }
        // The reply is raised outside the lock so subscribers never run while it is held.
        if (flipped) ConfigReplyReceived?.Invoke(BuildReply("streaming"));
    }

    private void StartConnectWatchdog()
    {
        // Any earlier watchdog is replaced. None is armed if the state has already left
        // "connecting", for example because a frame arrived during the stream-start gaps.
        lock (_connectStateLock)
        {
            StopConnectWatchdogLocked();
            if (_connectButtonState != "connecting") return;
            _connectWatchdog = new Timer(_ =>
            {
                try { OnConnectWatchdogFired(); } catch { }
            }, null, ConnectWatchdogMs, Timeout.Infinite);
        }
    }

    private void StopConnectWatchdog()
    {
        lock (_connectStateLock) { StopConnectWatchdogLocked(); }
    }

    /// <summary>
    /// The caller must hold _connectStateLock.
    /// </summary>
    private void StopConnectWatchdogLocked()
    {
        try { _connectWatchdog?.Dispose(); } catch { }
        _connectWatchdog = null;
    }

    // If the state is still "connecting" when the one-shot fires, declare
    // failure, release the device, and emit a reply so the test UI can update.
    public void OnConnectWatchdogFired()
    {
        // If the first valid frame flipped the state before this timer ran, the check returns and
        // the live session is left alone.
        lock (_connectStateLock)
        {
            if (_connectButtonState != "connecting") return;
            _connectButtonState = "failed";
        }
        // Teardown runs outside the lock because StopReadThread joins the read thread, which may
        // itself be waiting on this lock in OnStreamDataObserved.
        StopKeepAlive();
        StopReadThread();
        try { _ftdi?.Dispose(); } catch { }
        _ftdi = null;
        ConfigReplyReceived?.Invoke(BuildReply("connectTimeout"));
    }

    public void ResetOperatingPointToDefault()
    {
        lock (_paramLock)
        {
            _testVoltage = WelvalixTestVoltage.V5;
            _resistance = WelvalixResistance.R1K;
            _frequency = WelvalixTestFrequency.Hz100;
        }
    }

    public void OnConnectFailed()
    {
        _connectButtonState = "failed";
        ConfigReplyReceived?.Invoke(BuildReply("failed"));
    }

    /// <summary>
    /// Clears calibration and identity on any disconnect, so the next connect must download them
    /// again.
    /// </summary>
    public void OnDisconnectedFromComms()
    {
        StopConnectWatchdog();
        SerialNumber = null;
        CalCertId = null;
        _calibration = null;
        _calSummary = null;
        // The flag is consumed here, so a later link loss is reported as linkLost again.
        if (_userInitiatedDisconnect)
        {
            _connectButtonState = "idle";
            _userInitiatedDisconnect = false;
        }
        else
        {
            _connectButtonState = "linkLost";
        }
        ConfigReplyReceived?.Invoke(BuildReply("disconnected"));
        CalStatusChanged?.Invoke("not connected");
    }

    public void SetConnectButtonStateForTests(string state)
    {
        _connectButtonState = state;
    }

    // Idle, failed and link-lost states connect; connected disconnects.
    // A click while connecting or disconnecting is ignored.
    private void HandleConnectClicked()
    {
        // Idle, failed and linkLost connect; connected disconnects; connecting and disconnecting
        // fall through and do nothing.
        string state = _connectButtonState;
        if (state == "idle" ||
            state == "failed" ||
            state == "linkLost")
        {
            _ = ConnectAsync();
            return;
        }
        if (state == "connected")
        {
            Disconnect();
            return;
        }
    }

    private void StartReadThread()
    {
        // Any previous read thread is stopped first, so only one loop reads the device.
        StopReadThread();
        _readCts = new CancellationTokenSource();
        var token = _readCts.Token;
        _readThread = new Thread(() => ReadLoop(token))
        {
            IsBackground = true,
            Name = $"welvalix-read-{Variant}",
        };
        _readThread.Start();
    }

    private void StartKeepAlive()
    {
        StopKeepAlive();
        // Fires every KeepAliveIntervalMs, starting one interval after creation; exceptions in the
        // callback are swallowed so the timer keeps running.
        _keepAliveTimer = new Timer(
            callback: _ =>
            {
                try { SendKeepalivePacket(); }
                catch { }
            },
            state: null,
            dueTime: KeepAliveIntervalMs,
            period: KeepAliveIntervalMs);
    }

    private void SendKeepalivePacket()
    {
        var f = _ftdi;
        if (f == null || !f.IsOpen) return;
        try
        {
            byte[] keepAlive = WelvalixCommandSequence.BuildKeepaliveRead();
            f.Write(keepAlive, keepAlive.Length);
        }
        catch (Exception)
        {
            // Link loss is detected by the read thread — don't double-fire
            // OnConnectFailed here for a transient write failure.
        }
    }

    private void StopKeepAlive()
    {
        try { _keepAliveTimer?.Dispose(); } catch { }
        _keepAliveTimer = null;
    }

    /// <summary>
    /// Joins for at most 500 ms, then drops the references and clears the framing state so the next
    /// session starts from empty buffers.
    /// </summary>
    private void StopReadThread()
    {
        try { _readCts?.Cancel(); } catch { }
        try { _readThread?.Join(TimeSpan.FromMilliseconds(500)); } catch { }
        _readCts?.Dispose();
        _readCts = null;
        _readThread = null;
        _packetBuffer.Clear();
        _resyncGate.Reset();
    }
}
