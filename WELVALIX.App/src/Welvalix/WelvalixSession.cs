/*
 * Wraps an instrument manager for the UI. The constructor picks the cal file path, configures the
 * manager, loads thresholds from a settings file, and forwards the manager's four events through a
 * marshal delegate so subscribers receive them on the UI thread. Operator and calibration calls
 * pass straight to the manager, mostly as named action strings or config dictionaries, and the
 * averaged raw-count read is pushed onto the task pool. Comms rates have no event, so a repeating
 * timer reads the manager's rate properties and raises CommsStatsChanged through the same marshal
 * path. Dispose silences further polls, stops the timer, disconnects if needed and then disposes
 * the manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using Avalonia.Threading;                 // Dispatcher.UIThread.Post — marshal bg events to UI
using WELVALIX.Core.Settings;                  // SystemSettings — WelvalixSettings thresholds
using WELVALIX.Instrument.Manager;
using WELVALIX.Instrument.Models;
using WELVALIX.Instrument.Protocol;            // WelvalixRawCountSample — factory-cal raw-count tuple

namespace WELVALIX.App.Welvalix;

/// <summary>
/// WELVALIX instrument session.
///
/// Owns one <see cref="WelvalixManager"/> and marshals its events onto the UI thread.
/// Decoupled from any view: the WELVALIX tab subscribes; nothing else in the shell does.
/// The UI thread only renders, all device I/O is on the manager's own background thread.
///
/// Comms rate is polled by a timer (there is no device-rate stats event).
/// </summary>
public sealed class WelvalixSession : IDisposable
{
    /// <summary>InstrumentId in the experiment tree.</summary>
    public const string InstrumentId = "welvalix";

    /// <summary>
    /// Created in the constructor and owned by the session: Dispose disconnects and disposes it, so
    /// callers must not use the session afterwards.
    /// </summary>
    private readonly WelvalixManager _manager;
    /// <summary>
    /// Every outward event goes through this delegate; with an identity invoker the handlers run
    /// inline on whichever thread raised the manager event or timer tick.
    /// </summary>
    private readonly Action<Action> _marshal;
    /// <summary>
    /// Volatile because Dispose writes it on the caller's thread while PollCommsStats reads it on
    /// the timer's thread-pool thread.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Null means polling is off; StartCommsPolling and StopCommsPolling use that null check as
    /// their running flag.
    /// </summary>
    private Timer? _commsTimer;
    /// <summary>
    /// Kept so ReloadWelvalixThresholds re-reads the same directory later; null here makes every reload
    /// a no-op.
    /// </summary>
    private readonly string? _settingsDir;

    /// <summary>Config reply from the device. UI thread.</summary>
    public event Action<WelvalixConfigReply>? ConfigReplyReceived;

    /// <summary>Measurement from the device. UI thread.</summary>
    public event Action<SignatureCapture>? MeasurementReceived;

    /// <summary>Comms snapshot (TxKBs/RxKBs rates). UI thread.</summary>
    public event Action<WelvalixCommsStats>? CommsStatsChanged;

    /// <summary>Human-readable calibration status. UI thread.</summary>
    public event Action<string>? CalStatusChanged;

    /// <summary>Averaged factory-cal raw-count sample. UI thread.</summary>
    public event Action<WelvalixRawCountSample>? CalRawCountsChanged;

    /// <summary>
    /// <paramref name="variant"/> selects the variant-specific protocol paths of the manager.
    ///
    /// <paramref name="calFilePath"/> is the cal file selected by the app settings (full path):
    /// when supplied (non-empty) it is the cal file the connect path runs with; when null/empty
    /// the session falls back to <see cref="WelvalixCalFileResolver.Resolve"/> (variant→standard-file mapping).
    ///
    /// <paramref name="marshal"/> is the UI-thread post (Avalonia <c>Dispatcher.UIThread.Post</c>
    /// by default; an identity invoker or a recording fake can be injected for tests).
    /// </summary>
    public WelvalixSession(WelvalixVariantTag variant, uint ftdiDeviceIndex = 0,
        string? settingsDir = null, string? calFilePath = null,
        Action<Action>? marshal = null)
    {
        // Dispatcher.UIThread.Post queues the closure and returns, so the manager's background
        // thread never waits for a UI handler to finish.
        _marshal = marshal ?? (a => Dispatcher.UIThread.Post(a));
        // Settings-selected cal file wins when non-empty; otherwise the variant→standard-file
        // mapping over the supplied settings dir.
        string calPath = !string.IsNullOrEmpty(calFilePath)
            ? calFilePath
            : WelvalixCalFileResolver.Resolve(settingsDir, variant);
        // Variant, device index and cal path are set once here; the session exposes no way to
        // change them afterwards, so a different variant needs a new session.
        _manager = new WelvalixManager
        {
            Variant = variant,
            FtdiDeviceIndex = ftdiDeviceIndex,
            CalFilePath = calPath
        };
        _settingsDir = settingsDir;
        // Thresholds live in system_settings.json. A missing/unreadable/invalid file leaves
        // the manager's defaults in place, never throws.
        ApplyWelvalixThresholds(_manager, settingsDir);

        // The public event is read inside the posted closure, so whoever is subscribed when it
        // runs on the UI thread gets the value, and with no subscriber the closure does nothing.
        _manager.ConfigReplyReceived += r => _marshal(() => ConfigReplyReceived?.Invoke(r));
        _manager.MeasurementReceived += m => _marshal(() => MeasurementReceived?.Invoke(m));
        _manager.CalStatusChanged += s => _marshal(() => CalStatusChanged?.Invoke(s));
        _manager.CalRawCountsChanged += s => _marshal(() => CalRawCountsChanged?.Invoke(s));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Set before teardown so any timer tick that reaches PollCommsStats from here on returns
        // without reading the manager's rates.
        _disposed = true;
        // The timer goes first so no new tick starts while the manager is being disconnected and
        // disposed.
        StopCommsPolling();
        // Disconnect is called only when the manager reports a connection; Dispose follows either
        // way.
        if (_manager.IsConnected)
            _manager.Disconnect();
        _manager.Dispose();
    }

    /// <summary>Start the comms poll (one timer; emits <see cref="CommsStatsChanged"/>).</summary>
    public void StartCommsPolling(double intervalMs = 1000)
    {
        // A second call while polling keeps the existing timer and its original interval; to
        // change the interval, call StopCommsPolling first.
        if (_commsTimer != null) return;
        // AutoReset true makes it fire every interval, and Elapsed runs on a thread-pool thread,
        // which is why PollCommsStats posts through the marshal delegate.
        var t = new Timer(intervalMs) { AutoReset = true };
        t.Elapsed += (_, _) => PollCommsStats();
        _commsTimer = t;
        t.Start();
    }

    /// <summary>Stop the comms poll (also called by <see cref="Dispose"/>).</summary>
    public void StopCommsPolling()
    {
        // Does nothing when polling is off, so Dispose can call it unconditionally.
        if (_commsTimer == null) return;
        _commsTimer.Stop();
        _commsTimer.Dispose();
        // Clearing the field lets a later StartCommsPolling create a fresh timer.
        _commsTimer = null;
    }

    /// <summary>Synchronous single poll — called by the timer; public so tests can drive it.</summary>
    public void PollCommsStats()
    {
        // After Dispose no CommsStatsChanged is raised, even from a tick that was already queued.
        if (_disposed) return;
        // Both rates are read here, before posting, so the closure carries fixed values; e.g. tx
        // 12.5 and rx 3.0 arrive on the UI thread as WelvalixCommsStats(12.5, 3.0) regardless of what
        // the manager reads later.
        double tx = _manager.RateTxKBs;
        double rx = _manager.RateRxKBs;
        _marshal(() => CommsStatsChanged?.Invoke(new WelvalixCommsStats(tx, rx)));
    }

    // ---- operator controls ----

    /// <summary>One snapshot cycle (status readback) — the operator "Snapshot" control. Non-blocking.</summary>
    public void RequestSnapshot() => _manager.ProcessAction("snapshot");

    /// <summary>
    /// The connect/disconnect toggle button — pass-through to the manager's connectClicked
    /// action, which picks connect-vs-disconnect from its own current connection state.
    /// Non-blocking (connect runs on the manager's BG thread).
    /// </summary>
    public void ConnectClicked() => _manager.ProcessAction("connectClicked");

    /// <summary>Operator voltage value. Non-blocking.</summary>
    public void SetVoltage(double volts) => _manager.ProcessConfigRequest(new Dictionary<string, object?>
    {
        ["action"] = "setVoltage",
        ["value"] = volts
    });

    /// <summary>Operator resistance value. Non-blocking.</summary>
    public void SetResistance(double ohms) => _manager.ProcessConfigRequest(new Dictionary<string, object?>
    {
        ["action"] = "setResistance",
        ["value"] = ohms
    });

    /// <summary>Operator frequency value. Non-blocking.</summary>
    public void SetFrequency(double hz) => _manager.ProcessConfigRequest(new Dictionary<string, object?>
    {
        ["action"] = "setFrequency",
        ["value"] = hz
    });

    // Per-axis ▲/▼ steps — the manager's own single-axis increment/decrement actions.
    public void IncrementVoltage() => _manager.ProcessAction("incrementVoltage");
    public void DecrementVoltage() => _manager.ProcessAction("decrementVoltage");
    public void IncrementResistance() => _manager.ProcessAction("incrementResistance");
    public void DecrementResistance() => _manager.ProcessAction("decrementResistance");
    public void IncrementFrequency() => _manager.ProcessAction("incrementFrequency");
    public void DecrementFrequency() => _manager.ProcessAction("decrementFrequency");

    /// <summary>Voltage↔Current output-limit mode toggle — the manager's toggleLimit action.</summary>
    public void ToggleLimitMode() => _manager.ProcessAction("toggleLimit");

    /// <summary>Connected state of the manager — drives the shell's connection dot.</summary>
    public bool IsConnected => _manager.IsConnected;

    /// <summary>Latest commanded sine DAC code.</summary>
    public int CurrentDacCode => _manager.CurrentDacCode;

    // ---- WELVALIX Cal-page: factory-calibration primitives (the device seam) ----

    /// <summary>Enter raw calibration capture mode.</summary>
    public void EnterCalCaptureMode() => _manager.EnterCalCaptureMode();
    /// <summary>Leave calibration capture mode.</summary>
    public void ExitCalCaptureMode() => _manager.ExitCalCaptureMode();
    /// <summary>True while calibration capture mode is active on the device.</summary>
    public bool IsCalCaptureMode => _manager.IsCalCaptureMode;

    /// <summary>
    /// The manager's live <see cref="WelvalixCalibration"/>. Consumers must not cache the
    /// reference across a capture/save.
    /// </summary>
    public WelvalixCalibration Calibration => _manager.Calibration;

    /// <summary>Save a freshly captured cal locally into the manager. No EEPROM write.</summary>
    public void SaveCapturedCalibration(WelvalixCalibration cal) => _manager.SaveLocalCapturedCal(cal);

    /// <summary>Write a raw DAC code to the device.</summary>
    public void SetRawDacCode(int amplitudeCode, int? offsetCode = null)
        => _manager.SetRawDacCode(amplitudeCode, offsetCode);

    /// <summary>Set the DC output-cal code at one scale row.</summary>
    public void SetDcOutputCalCode(int scaleNominalMv, int dacCode)
        => _manager.SetDcOutputCalCode(scaleNominalMv, dacCode);

    /// <summary>The current DC output-cal code.</summary>
    public int CurrentDcOutputCode => _manager.CurrentDcOutputCode;

    /// <summary>Return from DC output-cal mode to normal readback.</summary>
    public void ExitDcOutputCalMode() => _manager.ExitDcOutputCalMode();

    /// <summary>Write the cal to the device EEPROM; returns (success, failureSummary).</summary>
    public (bool success, string summary) UploadCalToEeprom(WelvalixCalibration cal) => _manager.UploadCalToEeprom(cal);

    /// <summary>Mark the cal as device-authoritative.</summary>
    public void MarkCalDeviceAuthoritative(WelvalixCalibration cal) => _manager.MarkCalDeviceAuthoritative(cal);

    /// <summary>Read the cal text straight from device EEPROM.</summary>
    public string? ReadCalTextFromEeprom() => _manager.ReadCalTextFromEeprom();

    /// <summary>
    /// Read one device-averaged factory-cal raw-count sample on the Task pool; the blocking
    /// averaged read uses up to <paramref name="frames"/> frames and <paramref name="timeoutMs"/>
    /// — callers must marshal the awaited result to the UI thread.
    /// </summary>
    public Task<WelvalixRawCountSample> ReadAveragedRawCountsAsync(int frames, int timeoutMs)
        => Task.Run(() => _manager.ReadAveragedRawCounts(frames, timeoutMs));

    /// <summary>
    /// Re-read system_settings.json and re-apply the WELVALIX thresholds to the live
    /// manager — the settings editor's Save path. Never throws into the caller.
    /// </summary>
    public void ReloadWelvalixThresholds() => ApplyWelvalixThresholds(_manager, _settingsDir);

    /// <summary>
    /// settings → manager hydration seam: load the shared settings/system_settings.json under
    /// <paramref name="settingsDir"/> and overwrite the manager's thresholds
    /// (OpenCircuitPercent, StablePercent, GoldenMatchPercent, SettleCycles) from it.
    /// Fail-closed: null dir, missing file, or ANY parse/read/IO error leaves the prior
    /// defaults in place (never throws — a bad settings file must not break instrument bring-up).
    /// </summary>
    private static void ApplyWelvalixThresholds(WelvalixManager manager, string? settingsDir)
    {
        // Null or empty directory returns at once, leaving the manager's current thresholds
        // untouched and logging nothing.
        if (string.IsNullOrEmpty(settingsDir)) return;
        // The file is settings/system_settings.json under the root, as every other reader has it.
        string path = Path.Combine(settingsDir, "settings", "system_settings.json");
        // A missing file also returns silently; only failures while loading or applying reach the
        // warning below.
        if (!File.Exists(path)) return;
        try
        {
            // If Load throws, none of the four thresholds change; if a later assignment throws,
            // the ones set before it stay applied, so a reload can leave a mix of old and new
            // values.
            SystemSettings s = SystemSettings.Load(path);
            manager.OpenCircuitPercent = s.Welvalix.OpenCircuitPercent;
            manager.StablePercent = s.Welvalix.StablePercent;
            manager.GoldenMatchPercent = s.Welvalix.GoldenMatchPercent;
            manager.SettleCycles = s.Welvalix.SettleCycles;
        }
        catch (Exception ex)
        {
            // Fail-closed: keep the prior defaults; never let a bad file break bring-up.
            Console.WriteLine($"[WelvalixSession] WARNING: could not read WELVALIX thresholds from {path}: {ex.GetType().Name} — using defaults.");
        }
    }
}
