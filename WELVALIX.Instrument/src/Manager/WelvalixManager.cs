/*
 * Coordinates one instrument link: it owns the USB device handle, the calibration in use, the
 * operating point and the decode path that turns raw frames into signature captures. The read
 * thread hands each framed packet to ProcessPacket. ProcessPacket decodes the frame with the
 * loaded calibration or a neutral default, feeds the resync gate, reports valid data to the
 * connect state machine, and feeds the calibration-capture averagers and the activity detector
 * before raising events. Operating-point fields are written under _paramLock and snapshotted under
 * the same lock by the decoder, so each frame is converted with one consistent set of parameters.
 * The calibration-capture methods write raw codes straight to the device and do nothing while it
 * is closed.
 */
using System.Diagnostics;
using WELVALIX.Instrument.Cal;
using WELVALIX.Instrument.Driver;
using WELVALIX.Instrument.Models;
using WELVALIX.Instrument.Protocol;

namespace WELVALIX.Instrument.Manager;

public sealed partial class WelvalixManager : IDisposable
{
    /// <summary>
    /// Default-constructed calibration used for decoding and command building whenever no
    /// calibration is loaded, so those paths always get a non-null calibration.
    /// </summary>
    private static readonly WelvalixCalibration NeutralCal = new();

    /// <summary>
    /// Discard buffer for draining pending bytes during connect and resync; the bytes read into it
    /// are never examined.
    /// </summary>
    private readonly byte[] _rxScratch = new byte[2080];

    /// <summary>
    /// Accumulates raw bytes from the read loop and yields complete frames; it is cleared on resync
    /// and in StopReadThread so a new session never starts with a partial frame.
    /// </summary>
    private readonly WelvalixPacketBuffer _packetBuffer = new();
    /// <summary>
    /// Told the checksum result of every decoded frame; when OnFrame returns true, ProcessPacket
    /// flushes the receive path through TryResyncFrames. StopReadThread resets it.
    /// </summary>
    private readonly WelvalixFrameResyncGate _resyncGate = new(16);

    #region properties (construction inputs)

    public WelvalixVariantTag Variant { get; init; }
    public string CalFilePath { get; init; }
    public string LogPath { get; init; }

    /// <summary>
    /// Taken from the downloaded or captured calibration, null when that field is blank, and
    /// cleared on every disconnect.
    /// </summary>
    public string? SerialNumber { get; private set; }

    public string? CalCertId { get; private set; }

    public uint FtdiDeviceIndex { get; init; }

    #endregion

    #region connection state

    /// <summary>
    /// Replaced or nulled by the connect task, both timers, the read thread and Disconnect; most
    /// readers copy it to a local before checking IsOpen.
    /// </summary>
    private volatile FtdiDevice? _ftdi;
    public bool IsConnected => _ftdi?.IsOpen == true;
    private bool _disposed;

    #endregion

    #region calibration state

    /// <summary>
    /// Null means uncalibrated: ProcessPacket then only reports raw frames and produces no
    /// signature, and command building falls back to NeutralCal. Cleared at the start of every
    /// connect and on disconnect.
    /// </summary>
    private volatile WelvalixCalibration? _calibration;
    public bool IsCalLoaded => _calibration != null;
    public WelvalixCalibration? Calibration => _calibration;
    private string? _calSummary;

    #endregion

    #region activity detector

    private readonly WelvalixActivityDetector _activityDetector = new();

    /// <summary>
    /// Both percentages are passed to the activity detector on every frame, so a change applies
    /// from the next decoded packet.
    /// </summary>
    public double OpenCircuitPercent { get; set; } = 0.5;

    public double StablePercent { get; set; } = 1.0;

    public double GoldenMatchPercent { get; set; } = 1.5;

    public int SettleCycles { get; set; } = 5;

    #endregion

    #region test parameters (volatile, set by UI thread, read by read-loop thread)

    /// <summary>
    /// Initial values match ResetOperatingPointToDefault; every write to these three happens under
    /// _paramLock.
    /// </summary>
    private volatile WelvalixTestVoltage _testVoltage = WelvalixTestVoltage.V5;
    private volatile WelvalixResistance _resistance = WelvalixResistance.R1K;
    private volatile WelvalixTestFrequency _frequency = WelvalixTestFrequency.Hz100;

    private readonly object _paramLock = new();

    #endregion

    #region read thread

    private Thread? _readThread;
    private CancellationTokenSource? _readCts;
    private WelvalixActivity _lastActivity;
    private bool _haveLoggedActivity;
    // Connection keepalive: a read command is sent every 250 ms
    // regardless of activity.
    private Timer? _keepAliveTimer;
    private const int KeepAliveIntervalMs = 250;
    // Delay between the stream-start writes.
    private const int StreamStartGapMs = 200;
    public const int UsbSettleDelayMs = 1000;

    // 5 V / 10 mA envelope toggle. When true, the operating point is clamped
    // to the voltage limit and floored to the protective minimum resistance.
    private bool _limit5v10ma;

    // Connect-watchdog. Single-use timer started after the stream-start
    // writes; if no valid packet has arrived when it fires, the connect is
    // declared failed and a reply is emitted so the test UI can update.
    private Timer? _connectWatchdog;
    private const int ConnectWatchdogMs = 8000;

    // Distinguishes a user-initiated disconnect from an unexpected link loss
    // detected by the read thread.
    private bool _userInitiatedDisconnect;

    // Per-tick throughput gauge state. RateTx is computed as
    // (BytesOut - _lastBytesOut) / dt.
    private long _lastBytesIn;
    private long _lastBytesOut;
    private Stopwatch _rateClock = Stopwatch.StartNew();

    /// <summary>
    /// The two gauges share _rateClock and only the receive read restarts it, so reading RateTxKBs
    /// before RateRxKBs measures both over the same interval. Each read also moves its own byte
    /// baseline forward.
    /// </summary>
    public double RateTxKBs => SnapshotRate(out _, ref _lastBytesOut, _ftdi?.BytesOut ?? 0, transmit: true);
    public double RateRxKBs => SnapshotRate(out _, ref _lastBytesIn, _ftdi?.BytesIn ?? 0, transmit: false);

    /// <summary>
    /// Returns KB/s since the previous baseline: 2048 new bytes over 0.5 s gives 2048 / 1024 / 0.5
    /// = 4.0. A non-positive elapsed time only records the baseline and returns 0, which avoids
    /// dividing by zero.
    /// </summary>
    private double SnapshotRate(out double seconds, ref long last, long current, bool transmit)
    {
        seconds = _rateClock.Elapsed.TotalSeconds;
        if (seconds <= 0) { last = current; return 0; }
        long delta = current - last;
        last = current;
        if (!transmit) _rateClock.Restart();
        return delta / 1024.0 / seconds;
    }

    #endregion

    #region events

    public event Action? Connected;
    public event Action? Disconnected;
    public event Action<WelvalixConfigReply>? ConfigReplyReceived;
    public event Action<string>? CalStatusChanged;
    public event Action<string>? CalSaveFailed;
    public event Action<SignatureCapture>? MeasurementReceived;
    public event Action<WelvalixActivity, int>? ActivityChanged;

    #endregion

    #region cal-capture instrument methods

    /// <summary>
    /// Raised from the read thread with the rolling average after every valid frame, but only while
    /// capture mode is on.
    /// </summary>
    public event Action<WelvalixRawCountSample>? CalRawCountsChanged;

    private volatile bool _calCaptureMode;
    public bool IsCalCaptureMode => _calCaptureMode;

    private readonly WelvalixRawCountAverager _calAverager = new();
    private readonly WelvalixRollingRawCountAverager _calLiveAverager =
        new(32);

    /// <summary>
    /// Both averagers are reset before the flag is set, so the first samples they receive belong to
    /// this capture session.
    /// </summary>
    public void EnterCalCaptureMode()
    {
        _calAverager.Reset();
        _calLiveAverager.Reset();
        _calCaptureMode = true;
    }

    /// <summary>
    /// Exceptions from subscribers are swallowed so a faulty handler cannot break the read loop
    /// that calls this.
    /// </summary>
    private void FeedCalLive(WelvalixRawSamples raw)
    {
        _calLiveAverager.Add(raw);
        var current = _calLiveAverager.Current;
        try { CalRawCountsChanged?.Invoke(current); }
        catch { }
    }

    public void ExitCalCaptureMode() => _calCaptureMode = false;

    private int _lastDacCode;
    public int CurrentDacCode => _lastDacCode;

    /// <summary>
    /// The amplitude code is recorded even while the device is closed, so CurrentDacCode shows the
    /// last request. The offset falls back to the calibration's DacAt0V and then to 0. Both codes
    /// go out in one register batch addressed at 4, and write failures are ignored.
    /// </summary>
    public void SetRawDacCode(int amplitudeCode, int? offsetCode = null)
    {
        _lastDacCode = amplitudeCode;
        int offsetCodeUsed = offsetCode ?? _calibration?.DacAt0V ?? 0;
        if (_ftdi == null || !_ftdi.IsOpen) return;
        try
        {
            var payload = WelvalixProtocol.BuildRegisterWriteBatch(
                startAddr: 4,
                new uint[] { (uint)amplitudeCode, (uint)offsetCodeUsed });
            _ftdi.Write(payload, payload.Length);
        }
        catch { }
    }

    private int _lastDcOutputCode;
    public int CurrentDcOutputCode => _lastDcOutputCode;

    public void SetDcOutputCalCode(int scaleNominalMv, int dacCode)
    {
        // As with SetRawDacCode, the code is recorded first; the sequence is sent only when the
        // device is open, and errors are ignored.
        _lastDcOutputCode = dacCode;
        if (_ftdi == null || !_ftdi.IsOpen) return;
        // BuildDcOutput runs the stream at 100 Hz, so its frames are decoded with that frequency's
        // averager.
        lock (_paramLock) { _frequency = WelvalixTestFrequency.Hz100; }
        try
        {
            var seq = WelvalixCommandSequence.BuildDcOutput(scaleNominalMv, dacCode);
            _ftdi.Write(seq, seq.Length);
        }
        catch { }
    }

    /// <summary>
    /// Writes a single zero to register 1, then sends the operating point again (BuildDcOutput
    /// zeroed the DAC amplitude and offset) with a reply; nothing is sent while the device is
    /// closed.
    /// </summary>
    public void ExitDcOutputCalMode()
    {
        if (_ftdi == null || !_ftdi.IsOpen) return;
        try
        {
            var reset = WelvalixProtocol.BuildRegisterWriteBatch(
                startAddr: 1, new uint[] { 0 });
            _ftdi.Write(reset, reset.Length);
        }
        catch { }
        EmitStateReply("exitDcOutputCal");
    }

    /// <summary>
    /// Serializes the calibration to text and writes it to the device EEPROM, reporting character
    /// and word counts. It does not change the in-memory calibration; any exception is returned as
    /// its type name and message rather than thrown.
    /// </summary>
    public (bool Success, string Message) UploadCalToEeprom(WelvalixCalibration cal)
    {
        if (cal == null) return (false, "no cal");
        if (_ftdi == null || !_ftdi.IsOpen) return (false, "WELVALIX not connected");
        try
        {
            var text = WelvalixCalText.Serialize(cal);
            int words = _ftdi.WriteEepromText(text);
            return (true, $"uploaded {text.Length} chars / {words} EEPROM words");
        }
        catch (Exception ex) { return (false, ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>
    /// Installs the calibration in memory only: no disk write, no summary or identity update, and
    /// no status event. A null argument is ignored.
    /// </summary>
    public void MarkCalDeviceAuthoritative(WelvalixCalibration cal)
    {
        if (cal == null) return;
        _calibration = cal;
    }

    /// <summary>
    /// Returns an empty string while the device is closed, which LoadCalFromText treats as no
    /// calibration. It uses the same EEPROM range that ConnectAsync reads.
    /// </summary>
    public string ReadCalTextFromEeprom()
    {
        var ftdi = _ftdi;
        if (ftdi == null || !ftdi.IsOpen) return "";
        return ftdi.ReadEepromText(128u, 1023u);
    }

    /// <summary>
    /// Blocks the caller until WaitAndAverage returns. Frames are added only while capture mode is
    /// on, so without EnterCalCaptureMode the result depends on the timeout alone.
    /// </summary>
    public WelvalixRawCountSample ReadAveragedRawCounts(int frames, int timeoutMs)
    {
        _calAverager.Reset();
        return _calAverager.WaitAndAverage(frames, timeoutMs);
    }

    /// <summary>
    /// Runs on the read thread. It discards any partial frame, then reads and throws away whatever
    /// is pending, stopping at the first empty or error status or after 16 passes.
    /// </summary>
    private void TryResyncFrames()
    {
        var f = _ftdi;
        if (f == null || !f.IsOpen) return;
        try
        {
            _packetBuffer.Clear();
            for (int pass = 0; pass < 16; pass++)
            {
                int avail = f.BytesAvailable();
                if (avail <= 0) break;
                f.Read(_rxScratch, Math.Min(avail, _rxScratch.Length));
            }
        }
        catch { }
    }

    /// <summary>
    /// Without a calibration, frames are decoded against NeutralCal only to detect the stream and
    /// feed capture; no signature or activity event is raised.
    /// </summary>
    private void ProcessPacket(byte[] data)
    {
        var cal = _calibration;
        if (cal == null)
        {
            // The samples-per-frame count depends on the selected frequency, so decoding must use
            // the same frequency the device was commanded with.
            int samplesPerFrame = WelvalixSamplingTable.AveragerFor(_frequency);
            var rawNoCal = WelvalixProtocol.DecodePacket(data, NeutralCal, samplesPerFrame);
            if (_resyncGate.OnFrame(rawNoCal.ChecksumValid)) TryResyncFrames();
            if (rawNoCal.ChecksumValid)
            {
                OnStreamDataObserved();
                if (_calCaptureMode)
                {
                    _calAverager.Add(rawNoCal);
                    FeedCalLive(rawNoCal);
                }
            }
            return;
        }
        WelvalixTestVoltage voltageSnapshot;
        WelvalixResistance resistanceSnapshot;
        WelvalixTestFrequency frequencySnapshot;
        // All three parameters are copied in one locked step so a concurrent UI change cannot mix
        // old and new values within one frame.
        lock (_paramLock)
        {
            voltageSnapshot = _testVoltage;
            resistanceSnapshot = _resistance;
            frequencySnapshot = _frequency;
        }
        int samples = WelvalixSamplingTable.AveragerFor(frequencySnapshot);
        var raw = WelvalixProtocol.DecodePacket(data, cal, samples);
        if (_resyncGate.OnFrame(raw.ChecksumValid)) TryResyncFrames();
        // Invalid frames stop here, after feeding the resync gate, so they neither complete a
        // connect nor reach the averagers.
        if (!raw.ChecksumValid) return;
        OnStreamDataObserved();
        if (_calCaptureMode)
        {
            _calAverager.Add(raw);
            FeedCalLive(raw);
        }
        // Uses the calibrated true resistance for the selected range when one is present.
        // Otherwise it uses the enum's own integer value, which BuildReply also reports as ohms.
        double rInt = cal.TrueResistances.TryGetValue((int)resistanceSnapshot, out var rv) ? rv : (int)resistanceSnapshot;
        var cap = WelvalixProtocol.ConvertToSignature(raw, rInt, voltageSnapshot, resistanceSnapshot, frequencySnapshot, 0);
        var activity = _activityDetector.Update(
            cap,
            openCircuitPercent: OpenCircuitPercent,
            stablePercent: StablePercent);
        // The capture carries the activity state and stable count so MeasurementReceived
        // subscribers see the same values as ActivityChanged.
        cap.Activity = activity.ToString();
        cap.StableCount = _activityDetector.StableCount;
        try { MeasurementReceived?.Invoke(cap); } catch { }
        try { ActivityChanged?.Invoke(activity, _activityDetector.StableCount); } catch { }
        // Logs the first activity state and then only changes, not every frame.
        if (!_haveLoggedActivity || activity != _lastActivity)
        {
            Console.WriteLine($"[WELVALIX-ACTIVITY] {activity} stableCount={_activityDetector.StableCount}");
            _lastActivity = activity;
            _haveLoggedActivity = true;
        }
    }

    #endregion
}
