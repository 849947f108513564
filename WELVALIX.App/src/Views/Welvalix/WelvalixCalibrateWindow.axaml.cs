/*
 * Runs a guided calibration of the instrument's DC output against a LAN multimeter, then turns the
 * results into a record, a report and an EEPROM image. Two CalBlock instances (the ±10 V and ±1 V
 * blocks) and a ZeroBlock build their own rows and call back into the window for every output
 * code, meter reading, trim loop and A/D capture. Fitted codes live in the blocks, captured A/D
 * counts in window fields, and BuildCal reads both. Block B must be fitted before the ZeroBlock
 * can derive 0 V. Create must precede Program, and Download must precede Verify; OnAuto chains
 * them and only uploads when every verify point passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using WELVALIX.App.Welvalix;
using WELVALIX.Core.Serial;
using WELVALIX.Core.UI;
using WELVALIX.Instrument.Cal;
using WELVALIX.Instrument.Models;
using WELVALIX.Instrument.Protocol;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// WELVALIX100 voltage calibration. Sequential: Block A (±10 V, ×10 gain), Block B (±1 V, ×1 gain),
/// Block C (0 V, derived from the ±1 V fit's code intercept). Each block has both polarities:
/// the output is set to a fixed preset, the 34465A is read and the value entered; Recalculate
/// does a two-point solve through those two points; a ±1-trim loop then refines each endpoint
/// toward ±0.05 %, and each verify reading shows its residual error.
/// Writes the CAL record + a _report.md next to it, and (if connected) uploads it to the
/// device EEPROM, reads it back and verifies it.
/// Presets and tolerances are code constants, not shown in UI.
/// </summary>
public partial class WelvalixCalibrateWindow : Window
{
    #region Theme brushes


    /// <summary>
    /// Shared by every tick and error label in the window and both nested blocks: TickOn marks done
    /// or within tolerance, TickOff not yet done, Fail a verify reading out of tolerance.
    /// </summary>
    private static readonly IBrush TickOn  = new SolidColorBrush(Color.Parse("#00CC00"));
    private static readonly IBrush TickOff = new SolidColorBrush(Color.Parse("#555555"));
    private static readonly IBrush Fail    = new SolidColorBrush(Color.Parse("#FF4444"));
    private static readonly IBrush Label   = new SolidColorBrush(Color.Parse("#AAAAAA"));

    #endregion

    #region State

    // Error tolerance is a code constant: ±0.05 % per-endpoint pass criterion.
    private const double PassPercent = 0.05;

    /// <summary>
    /// The device session: it receives output codes, streams the raw A/D counts, and uploads and
    /// reads back the EEPROM record.
    /// </summary>
    private readonly WelvalixSession _session;
    /// <summary>
    /// Owned by this window; the Closing handler disposes it, so a reconnect needs a new window.
    /// </summary>
    private readonly DmmClient _dmm = new DmmClient();
    /// <summary>
    /// Each block keeps its own fitted and trimmed endpoint codes; BuildCal copies them straight
    /// into the record.
    /// </summary>
    private readonly CalBlock _b10, _b1;
    /// <summary>
    /// Holds a reference to _b1 so it can take the 0 V code from the ±1 V fit and trim with that
    /// fit's slope.
    /// </summary>
    private readonly ZeroBlock _zero;

    /// <summary>
    /// _createdText is the serialized record that VerifyStep compares with _downloadedText; an
    /// empty string means that step has not produced anything yet.
    /// </summary>
    private string _createdText = "", _createdReport = "", _downloadedText = "";

    // Last output DAC code requested via SetDcOutput (for live read-back).
    private int _lastDcCode;

    // Captured raw ADC counts at the two endpoint calibration points (±10 V). Null until
    // that point's "Cal ADC" has captured them.
    private double? _adc0At10V, _adc1At10V, _adc0AtNeg10V, _adc1AtNeg10V;

    // Raw ADC counts captured at the 0 V point (Block C "Cal ADC"). Together with the
    // endpoints above, these fill all six A/D fields of the CAL record.
    private double? _adc0At0V, _adc1At0V;

    // The record assembled by the Create step; kept for the upload and report steps.
    private WelvalixCalibration? _createdCal;

    /// <summary>
    /// Chooses which pair of A/D fields StoreAdc fills. Only the ±10 V block offers Pos10 and
    /// Neg10; the ZeroBlock uses Zero.
    /// </summary>
    internal enum AdcPoint { Pos10, Neg10, Zero }

    #endregion

    /// <summary>
    /// InitializeComponent has to run before any named control (BlocksHost, CertIdText,
    /// HeaderStatus) is touched below.
    /// </summary>
    public WelvalixCalibrateWindow(WelvalixSession session)
    {
        _session = session;
        InitializeComponent();

        // Bracket the whole calibration so the A/D-counts CAL values can be read off the stream.
        _session.EnterCalCaptureMode();
        // Feeds the LIVE ADC line for as long as the window is open; the Closing handler
        // unsubscribes so the session stops calling into a closed window.
        _session.CalRawCountsChanged += OnCalRawCounts;

        // Arguments: title, output scale in mV, meter range string, target volts, then the preset
        // codes for the positive and negative measurement. Both blocks read the meter on the "10V"
        // range.
        _b10 = new CalBlock(this, "Block A: ±10 V  (×10 gain)", 10000, "10V", 10.0, 28945, -27015);
        _b1 = new CalBlock(this, "Block B: ±1 V  (×1 gain)", 1000, "10V", 1.0, 29550, -27575);
        // Must be built after _b1 because it captures that block instance.
        _zero = new ZeroBlock(this, _b1);

        BlocksHost.Children.Add(_b10.Root);
        BlocksHost.Children.Add(_b1.Root);
        BlocksHost.Children.Add(_zero.Root);

        // A fresh cert ID each time the window opens; AUTO replaces it again, and manual Create
        // replaces it only if it still shows "-".
        CertIdText.Text = WelvalixCalCertId.Generate();
        HeaderStatus.Text = session.IsConnected
            ? "WELVALIX100 connected. Connect the 34465A, then work down each block."
            : "WELVALIX100 NOT connected. Connect it first; cal writes are no-ops otherwise.";

        // Undoes the constructor's setup: unsubscribe, leave DC-output and capture modes on the
        // session, then release the meter connection.
        Closing += (_, _) =>
        {
            _session.CalRawCountsChanged -= OnCalRawCounts;
            _session.ExitDcOutputCalMode();
            _session.ExitCalCaptureMode();
            _dmm.Dispose();
        };
    }

    // Live raw A/D counts, shown as counts (not volts).
    private void OnCalRawCounts(WelvalixRawCountSample s)
    {
        // A sample with no frames shows dashes instead of zero counts, which could be mistaken for
        // a real reading.
        LiveAdc.Text = s.FrameCount > 0 ? $"ADC0 {s.Adc0:0}      ADC1 {s.Adc1:0}" : "ADC0 -      ADC1 -";
    }

    #region Helpers other class blocks use

    /// <summary>
    /// Every output change in the window goes through here, so the clamp and _lastDcCode always
    /// match what was sent; the live line drops back to "reading…" until a fresh meter value
    /// arrives.
    /// </summary>
    internal void SetDcOutput(int scaleNominalMv, int code)
    {
        code = WelvalixTwoPointDacCal.ClampDacCode(code);
        _lastDcCode = code;
        _session.SetDcOutputCalCode(scaleNominalMv, code);
        ShowLiveDac(null);
    }

    // Live reading line: "code C → +0.01234 V" (or with no value → "code C → reading…").
    // Pass the fresh 34465A measurement; a null volts means "just started".
    internal void ShowLiveDac(double? volts)
    {
        // The format always prints a sign and five decimals, so 9.99871 shows as "+9.99871 V" and
        // -0.5 as "-0.50000 V".
        LiveDac.Text = volts is { } v
            ? $"code {_lastDcCode}      →      {v:+0.00000;-0.00000} V"
            : $"code {_lastDcCode}      →      reading…";
    }

    /// <summary>
    /// Returns null when the meter is not connected, returns nothing valid, or throws; each case is
    /// logged. Callers treat null as "leave the box as it was" or, in the trim loop, as a reason to
    /// abort.
    /// </summary>
    internal async Task<double?> ReadDmmAsync(string range)
    {
        if (!_dmm.IsConnected) { Log("34465A not connected. Connect first or type the value."); return null; }
        try
        {
            // Read on a worker thread (blocking LAN I/O), then show it.
            var v = await Task.Run(() => _dmm.Read(range));
            if (v is { } value)
            {
                ShowLiveDac(value);
                return value;
            }
            Log("34465A returned no valid reading (empty/garbage) — re-take this point.");
            return null;
        }
        catch (Exception ex) { Log("34465A read failed: " + ex.Message); return null; }
    }

    // Clear captured endpoint ADC counts at the start of a new auto run (fresh run).
    private void ResetCapturedAdc()
    {
        // Only OnAuto calls this, so a manual Create keeps whatever counts earlier Cal ADC clicks
        // captured, while an AUTO record never carries counts from a previous run.
        _adc0At10V = _adc1At10V = _adc0AtNeg10V = _adc1AtNeg10V = _adc0At0V = _adc1At0V = null;
    }

    /// <summary>
    /// Stores both channels of one capture together, so a point's Adc0 and Adc1 always come from
    /// the same averaged sample.
    /// </summary>
    private void StoreAdc(AdcPoint p, double a0, double a1)
    {
        switch (p)
        {
            case AdcPoint.Pos10:  _adc0At10V = a0;  _adc1At10V = a1;  break;
            case AdcPoint.Neg10:  _adc0AtNeg10V = a0;  _adc1AtNeg10V = a1;  break;
            case AdcPoint.Zero:   _adc0At0V = a0;  _adc1At0V = a1;  break;
        }
    }

    // Set the output to a code, let it settle, average the device's raw ADC counts, record them
    // for this point and show a tick. Called from each point's "Cal ADC" button and from AUTO.
    internal async Task CalAdcAsync(int scaleNominalMv, int code, AdcPoint point, string label, TextBlock tick)
    {
        // Without a session the output cannot be set and no counts stream, so nothing is stored
        // and the tick stays as it was.
        if (!_session.IsConnected)
        {
            Log($"Cal ADC {label}: WELVALIX not connected.");
            return;
        }
        SetDcOutput(scaleNominalMv, code);
        await Task.Delay(3000); // 3 s settle, consistent with the fit loop
        Log($"Cal ADC {label}: averaging the device's raw ADC counts…");
        // If no frames arrive, the point's stored counts are left unchanged and its tick is not
        // lit, so BuildCal keeps the record's existing A/D value for that point.
        var s = await _session.ReadAveragedRawCountsAsync(32, 6000);
        if (s.FrameCount == 0) { Log($"Cal ADC {label}: NO ADC frames arrived. Is the WELVALIX streaming measurements?"); return; }
        StoreAdc(point, s.Adc0, s.Adc1);
        Log($"Cal ADC {label}: ADC0={s.Adc0:0}  ADC1={s.Adc1:0}  ({s.FrameCount} frames).");
        if (tick != null) SetTick(tick, true);
    }

    internal void Log(string line)
    {
        // Appends one line per call and moves the caret to the end so the read-only box scrolls to
        // the newest line.
        LogBox.Text = string.IsNullOrEmpty(LogBox.Text) ? line : LogBox.Text + "\n" + line;
        LogBox.CaretIndex = LogBox.Text.Length;
    }

    // Shared 34465A-trim loop used by an endpoint's ±1-trim and 0 V's Zero In.
    // SET the code, wait 3 s, READ the DMM, push the reading into the caller's fields,
    // decide the next code by slope in DAC codes (WelvalixDacTrim), and repeat until within pass,
    // the target is crossed, or 50 steps have been taken. The best code seen is then left
    // written to the device and returned with its measured volts.
    internal async Task<(int code, double meas)> AutoTrimAsync(
        int scaleNominalMv, int startCode, double target, double voltsPerCode, int slopeSign,
        string range, Action<int> onCode, Action<double> onReading, string label)
    {
        // bestErr starts at MaxValue so the first real reading always becomes the best. bestCode
        // starts at startCode, so if no reading arrives the output is set back to where it began.
        int code = startCode;
        int bestCode = startCode;
        int lastDir = 0;
        double bestErr = double.MaxValue, bestMeas = double.NaN;
        // Each pass sets a code, waits 3 s and reads, so a full 50-step run takes at least 150 s.
        for (int guard = 0; guard < 50; guard++)
        {
            SetDcOutput(scaleNominalMv, code);
            onCode(code);
            await Task.Delay(3000); // 3 s settle
            double? meas = await ReadDmmAsync(range);
            if (meas == null) { Log(label + ": trim aborted (no DMM reading)."); break; }
            double m = meas.Value;
            onReading(m);
            double err = Math.Abs(m - target);
            // Best is recorded before any stop test, so on a crossing the closer of the last two
            // codes is already in bestCode.
            if (err < bestErr) { bestErr = err; bestCode = code; bestMeas = m; }
            int step = WelvalixDacTrim.Step(m, target, voltsPerCode, slopeSign);
            // Step returns 0 when the reading is close enough to the target; the current code is
            // then kept even if an earlier code was slightly closer.
            if (step == 0) // within tolerance — done
            {
                Log($"{label}: settled at {m:0.00000} V (code {code}, {guard} step(s)).");
                bestCode = code;
                bestMeas = m;
                break;
            }
            // Overshoot: if the direction just flipped, we crossed the target —
            // revert to the closer code and stop.
            if (lastDir != 0 && step != lastDir)
            {
                Log($"{label}: walked in to {m:0.00000} V, crossed target, best code {bestCode} ({guard} step(s)).");
                break;
            }
            lastDir = step;
            // The clamp keeps every tried code inside the DAC range; at a range limit the same
            // code can be retried until the cap.
            code = WelvalixTwoPointDacCal.ClampDacCode(code + step);
            // The last pass of the loop; reaching it means neither the tolerance nor a crossing
            // ended the walk.
            if (guard == 49)
                Log($"{label}: hit the 50-step cap at {m:0.00000} V (best code {bestCode}). Start code was far, suspect the fit.");
        }

        // Leave the best code written (output stays at the best seen).
        SetDcOutput(scaleNominalMv, bestCode);
        // onCode receives the kept code last, so the caller's calibrated code matches the device
        // output.
        onCode(bestCode);
        // Repeating the best reading makes the caller's box, and the values that box feeds,
        // describe the kept code rather than the last code tried; NaN means no reading ever
        // arrived.
        if (!double.IsNaN(bestMeas)) onReading(bestMeas);
        return (bestCode, bestMeas);
    }

    #endregion

    #region Top bar events

    /// <summary>
    /// Parses host[:port] from the box; a blank host is rejected before any network call.
    /// </summary>
    private async void OnConnectDmm(object? sender, RoutedEventArgs e)
    {
        var (ip, port) = ParseAddress(DmmAddress.Text ?? "");
        if (ip == null) { DmmStatus.Text = "bad address"; return; }
        DmmStatus.Text = "connecting…";
        // The button stays disabled while the connect runs on a worker thread, so a second click
        // cannot start a parallel connect.
        ConnectBtn.IsEnabled = false;
        var ok = await Task.Run(() => _dmm.Connect(ip, port, 5000));
        ConnectBtn.IsEnabled = true;
        DmmStatus.Text = ok ? "connected" : "connect FAILED";
        Log(ok ? $"34465A connected at {ip}:{port}" : $"34465A connect failed ({ip}:{port})");
    }

    /// <summary>
    /// Local time in a fixed format; one stamp is taken per Create and written to both the record
    /// and the report.
    /// </summary>
    private static string NowStamp() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    // Tick colours: green on success, dark grey when not done, red on verify-fail.
    private static void SetTick(TextBlock tick, bool ok, bool failRed = false)
        => tick.Foreground = ok ? TickOn : (failRed ? Fail : TickOff);

    // Re-testing resets the post-download progression so each fresh run starts
    // with ticks dark.
    private void ResetStepTicks()
    {
        // Darkens all four step ticks so a new AUTO run cannot show ticks left over from an
        // earlier run.
        SetTick(CreateTick, false);
        SetTick(ProgramTick, false);
        SetTick(DownloadTick, false);
        SetTick(VerifyTick, false);
    }

    // Lock every step button while a run is in flight so the user cannot
    // re-run partial steps and desync the artifacts.
    private void SetStepButtonsEnabled(bool on)
    {
        // Toggles only AUTO and the four step buttons; the block rows, Connect and Close keep
        // their own state.
        AutoBtn.IsEnabled = on;
        CreateBtn.IsEnabled = on;
        ProgramBtn.IsEnabled = on;
        DownloadBtn.IsEnabled = on;
        VerifyBtn.IsEnabled = on;
    }

    // ONE BUTTON: fit ±10 V and ±1 V, refine each endpoint with a ±1-trim loop,
    // derive 0 V from the ±1 V code intercept and zero it in, build the artifacts,
    // then upload, download and verify. Nothing is programmed unless every point passes.
    private async void OnAuto(object? sender, RoutedEventArgs e)
    {
        // AUTO reads every point from the meter, so without a connection it stops before changing
        // any state.
        if (!_dmm.IsConnected)
        {
            Log("AUTO needs the 34465A connected. Connect first.");
            return;
        }
        // The serial goes into the record and file name, so an empty or whitespace entry stops
        // AUTO before the cert ID or ticks change.
        if ((SerialEntry.Text ?? "").Trim().Length == 0)
        {
            Log("Enter the Serial # before AUTO (it goes on the cal record).");
            HeaderStatus.Text = "Enter a Serial # first.";
            return;
        }

        // AUTO starts a fresh run: new Cal Cert ID, cleared tick states, no
        // step buttons re-runnable until the run ends.
        CertIdText.Text = WelvalixCalCertId.Generate();
        // Ticks and captured counts are cleared before any output is touched, so anything lit or
        // stored after this comes from this run.
        ResetStepTicks();
        ResetCapturedAdc();
        SetStepButtonsEnabled(false);

        try
        {
            Log("AUTO: fit ±10 V then ±1 V (once each), ±1-trim each endpoint, then 0 V zero-in via the 34465A…");

            // Order matters: the ZeroBlock reads _b1's measured points and slope, so the ±1 V
            // block has to finish first. A block whose Recalculate fails returns early, but AUTO
            // still goes on to the next block.
            await _b10.AutoRunAsync();   // ±10 V: measure both points, Recalc, trim ±10, ADC
            await _b1.AutoRunAsync();    // ±1 V: measure both points, Recalc, trim ±1
            await _zero.AutoZeroAsync(); // 0 V: from the ±1 V fit, trim to 0, ADC

            // File/report is built on every run — against the freshly measured fit numbers, whether
            // or not they pass, so the record still documents exactly what the device did.
            await CreateArtifactsAsync(showReport: false);

            // Checks the readings stored by the verify rows and Block C, which the trim loops
            // filled through their reading callbacks.
            if (!AllVerifiedPass())
            {
                Log("Cal FAILED: a verification error exceeds 0.05 %. NOT programmed to the device.");
                HeaderStatus.Text = "Cal FAILED (red rows): created files only, not programmed.";
                // This dialog is modal, so the finally block below re-enables the buttons only
                // after the user closes the report.
                await ShowReportAsync(_createdReport); // record is on disk; show it too
                return;
            }

            // Each stage runs only if the one before it returned true: upload, a 2 s pause,
            // read-back, then compare.
            if (await ProgramStepAsync())
            {
                // Let the device commit the EEPROM before reading back, to avoid
                // a download that races the final EE write.
                Log("Waiting 2 s for the EEPROM to commit before read-back…");
                await Task.Delay(2000);
                if (await DownloadStepAsync())
                    VerifyStep();
            }
            // The report is shown whether or not the upload, read-back or compare succeeded; the
            // ticks and log show how far the chain got.
            await ShowReportAsync(_createdReport);
        }
        catch (Exception ex)
        {
            Log("AUTO failed: " + ex.Message);
        }
        finally
        {
            // Runs after exceptions and early returns too, so the step buttons never stay locked.
            SetStepButtonsEnabled(true);
        }
    }

    #endregion

    #region Step functions — callable from buttons AND AUTO

    /// <summary>Step 1 / Create: build the record + report files.</summary>
    private async Task CreateArtifactsAsync(bool showReport)
    {
        // All five codes must be valid DAC codes. A block that was never fitted still has its
        // initial value of 0, and Block C has its initial code until Compute runs.
        if (Array.Exists(new[] { _b10.CalibratedPos, _b10.CalibratedNeg, _b1.CalibratedPos, _b1.CalibratedNeg, _zero.ZeroCode },
                         c => !WelvalixTwoPointDacCal.IsValidDacCode(c)))
        {
            Log($"CREATE aborted: a calibrated DAC code is out of range (valid {-32768}..{32767}): " +
                $"±10V {_b10.CalibratedPos}/{_b10.CalibratedNeg}, " +
                $"±1V {_b1.CalibratedPos}/{_b1.CalibratedNeg}, 0V {_zero.ZeroCode}. Re-measure the affected block.");
            return;
        }

        // One stamp for both the record and the report file, so the two always carry the same
        // date.
        var date = NowStamp();
        var cal = BuildCal(date);
        // Program uploads this exact object later, not a rebuilt one, so later edits to the blocks
        // are not uploaded until Create runs again.
        _createdCal = cal; // retained so the upload step uploads exactly this record
        // This text is the reference that VerifyStep compares against what the device returns.
        _createdText = WelvalixCalText.Serialize(cal);
        _createdReport = WriteCalFiles(cal, date);
        // Passes the finished record to the session right after it is built, before any upload.
        _session.SaveCapturedCalibration(cal);
        SetTick(CreateTick, true);
        Log($"CREATE: cal file + report written ({_createdText.Length} chars of cal text).");
        if (showReport) await ShowReportAsync(_createdReport);
    }

    /// <summary>Manual Create button: builds the cal file + report and shows it.</summary>
    private async void OnCreate(object? sender, RoutedEventArgs e)
    {
        // The same serial rule as AUTO, because BuildCal writes the trimmed text into the record.
        if ((SerialEntry.Text ?? "").Trim().Length == 0)
        {
            Log("Enter a Serial # before Create.");
            HeaderStatus.Text = "Enter a Serial # first.";
            return;
        }
        // Keeps an existing cert ID, so repeated manual Creates reuse the same ID until AUTO runs
        // or the window is reopened.
        if (string.IsNullOrWhiteSpace(CertIdText.Text) || CertIdText.Text == "-")
            CertIdText.Text = WelvalixCalCertId.Generate();
        await CreateArtifactsAsync(showReport: true);
        HeaderStatus.Text = "1 · Created cal file + report. Next → 2 · Program (upload).";
    }

    /// <summary>Step 2 / Program: upload the created record to the device EEPROM.</summary>
    private async Task<bool> ProgramStepAsync()
    {
        // Requires a Create in this window; without one there is no record to upload.
        if (_createdCal == null) { Log("PROGRAM: click 1 · Create first."); return false; }
        if (!_session.IsConnected) { Log("PROGRAM: WELVALIX not connected, cannot upload."); return false; }
        Log("PROGRAM: uploading cal to device EEPROM…");
        // The upload runs on a worker thread and returns a success flag plus a message, which is
        // logged either way.
        var (ok, msg) = await Task.Run(() => _session.UploadCalToEeprom(_createdCal));
        Log("PROGRAM (upload): " + msg);
        // A failed upload paints the tick dark grey, not red.
        SetTick(ProgramTick, ok);
        return ok;
    }

    /// <summary>Manual Program button: uploads the created record to the device EEPROM.</summary>
    private async void OnProgram(object? sender, RoutedEventArgs e)
    {
        // Runs the upload even if the last Create came from an earlier run, as long as a record
        // exists.
        var ok = await ProgramStepAsync();
        HeaderStatus.Text = ok ? "2 · Uploaded to EEPROM. Next → 3 · Download." : "2 · Upload failed (see log).";
    }

    /// <summary>Step 3 / Download: read the record back from the device EEPROM.</summary>
    private async Task<bool> DownloadStepAsync()
    {
        // No read is attempted without a session, and the previous _downloadedText is kept.
        if (!_session.IsConnected) { Log("DOWNLOAD: WELVALIX not connected, cannot read back."); return false; }
        Log("DOWNLOAD: reading cal text back from device EEPROM…");
        // Overwrites the previous read-back; any non-empty text counts as a successful download,
        // and VerifyStep judges its content.
        _downloadedText = await Task.Run(() => _session.ReadCalTextFromEeprom());
        var ok = _downloadedText.Length > 0;
        Log($"DOWNLOAD: {_downloadedText.Length} chars read back from the device.");
        SetTick(DownloadTick, ok);
        return ok;
    }

    /// <summary>Manual Download button: reads the record back from the device and shows it.</summary>
    private async void OnDownload(object? sender, RoutedEventArgs e)
    {
        // The read-back text is shown in the report dialog only when something came back.
        var ok = await DownloadStepAsync();
        if (ok) await ShowReportAsync(_downloadedText);
        HeaderStatus.Text = ok ? "3 · Downloaded EEPROM text. Next → 4 · Verify." : "3 · Download returned nothing (see log).";
    }

    /// <summary>Step 4 / Verify: check of device text vs. created text.</summary>
    private bool VerifyStep()
    {
        // Both texts must exist; the checks are ordered so the message names the earliest missing
        // step.
        if (_createdText.Length == 0) { Log("VERIFY: click 1 · Create first."); return false; }
        if (_downloadedText.Length == 0) { Log("VERIFY: click 3 · Download first."); return false; }
        // Compares the text created in this window with the text read from the device; ok and the
        // message come back together.
        var (ok, msg) = WelvalixCalEepromVerify.Check(_createdText, _downloadedText);
        Log("VERIFY: " + msg);
        // Turns the tick green on a match and red on a mismatch, the only step tick that can turn
        // red.
        SetTick(VerifyTick, ok, failRed: true);
        if (ok && _createdCal != null)
            _session.MarkCalDeviceAuthoritative(_createdCal);
        return ok;
    }

    /// <summary>Manual Verify button: checks the device text vs. the created text.</summary>
    private void OnVerify(object? sender, RoutedEventArgs e)
    {
        // The null-conditional accesses print empty serial and cert ID if Verify passes with no
        // retained record.
        var ok = VerifyStep();
        HeaderStatus.Text = ok
            ? $"4 · VERIFIED: device EEPROM matches the created cal ({_createdCal?.Serial} / {_createdCal?.CalCertId})."
            : "4 · VERIFY FAILED: see log.";
    }

    #endregion

    #region Build + report + file output

    private WelvalixCalibration BuildCal(string date)
    {
        // Starting from a clone keeps every field this method does not set, including any A/D
        // count not captured in this run; without a session calibration a new record is used.
        var cal = _session.Calibration?.Clone() ?? new WelvalixCalibration();
        cal.DacAt10V = _b10.CalibratedPos;
        cal.DacAtNeg10V = _b10.CalibratedNeg;
        cal.DacAt1V = _b1.CalibratedPos;
        cal.DacAtNeg1V = _b1.CalibratedNeg;
        cal.DacAt0V = _zero.ZeroCode;

        // The six CAL-record A/D counts: each point captured both A/D channels
        // (Adc0, Adc1) at its calibration point.
        if (_adc0At10V is double a0) cal.Adc0At10V = (int)Math.Round(a0);
        if (_adc1At10V is double a1) cal.Adc1At10V = (int)Math.Round(a1);
        if (_adc0AtNeg10V is double a2) cal.Adc0AtNeg10V = (int)Math.Round(a2);
        if (_adc1AtNeg10V is double a3) cal.Adc1AtNeg10V = (int)Math.Round(a3);
        if (_adc0At0V is double a4) cal.Adc0At0V = (int)Math.Round(a4);
        if (_adc1At0V is double a5) cal.Adc1At0V = (int)Math.Round(a5);

        // Date, serial and cert ID are set before CalculateCoefficients, which runs last so it
        // sees every code and count set above.
        cal.CalibrationDate = date;
        cal.Serial = (SerialEntry.Text ?? "").Trim();
        cal.CalCertId = CertIdText.Text ?? "";
        cal.CalculateCoefficients();
        return cal;
    }

    // Did every verified point pass? 0 V passes below 1 mV absolute, endpoints at ≤ 0.05 %;
    // used to decide whether to upload.
    private bool AllVerifiedPass() =>
        VerifyPoints().All(p => Math.Abs(p.TargetVolts) < 1e-12
            ? Math.Abs(p.MeasuredVolts) < 0.001
            : Math.Abs(WelvalixTwoPointDacCal.ErrorPercent(p.MeasuredVolts, p.TargetVolts)) <= PassPercent);

    // Returns the report so the caller can pick when to show it (AUTO shows it
    // once after upload+verify; the manual Create button shows it immediately).
    private string WriteCalFiles(WelvalixCalibration cal, string date)
    {
        // The report and the .txt file are built from the same record and the same verify rows, so
        // the two files agree.
        var report = WelvalixCalReport.Build(cal, VerifyPoints(), Reference(), date);
        var dir = SettingsDir();
        var stem = WelvalixCalReport.FileStem(cal);
        // A write failure is swallowed, so the report string is still returned and shown even when
        // nothing reached disk.
        TryWrite(Path.Combine(dir, stem + ".txt"), WelvalixCalText.Serialize(cal));
        var reportPath = Path.Combine(dir, stem + "_report.md");
        TryWrite(reportPath, report);
        Log("Report: " + reportPath);
        return report;
    }

    // The five fixed verify rows (Block A +10, Block A -10, Block B +1, Block B -1,
    // Block C 0) that WelvalixCalReport lays out into the Markdown report. Uses the
    // signed verified reading for each endpoint and the measured residual for 0 V.
    private List<WelvalixCalVerifyPoint> VerifyPoints() => new()
    {
        new WelvalixCalVerifyPoint("+10 V", 10.0, _b10.VerifiedPos),
        new WelvalixCalVerifyPoint("-10 V", -10.0, _b10.VerifiedNeg),
        new WelvalixCalVerifyPoint("+1 V", 1.0, _b1.VerifiedPos),
        new WelvalixCalVerifyPoint("-1 V", -1.0, _b1.VerifiedNeg),
        new WelvalixCalVerifyPoint("0 V", 0.0, _zero.MeasuredZero),
    };

    /// <summary>
    /// Shows how the verify values were obtained. It is checked when Create runs, so a meter
    /// disconnected later is not reflected in earlier reports.
    /// </summary>
    private string Reference() => _dmm.IsConnected ? "Keysight 34465A (LAN)" : "manual entry";

    // Read-only, scrollable report preview — same dark styling as the window so
    // the exact .md that was written is what gets checked on screen.
    private async Task ShowReportAsync(string report)
    {
        // NoWrap with a ScrollViewer keeps the Markdown table rows aligned as written, with
        // horizontal scrolling for wide lines.
        var box = new TextBlock
        {
            Text = report,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.NoWrap,
            Margin = new Avalonia.Thickness(12)
        };
        var dlg = new Window
        {
            Title = "Calibration Report",
            Width = 720,
            Height = 560,
            Background = new SolidColorBrush(Color.Parse("#1A1A1A")),
            Content = new ScrollViewer { Content = box },
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Modal: the caller's await does not continue until this dialog is closed.
        await dlg.ShowDialog(this);
    }

    private static void TryWrite(string path, string text)
    {
        // Errors are ignored on purpose; the report still reaches the screen through
        // ShowReportAsync.
        try { File.WriteAllText(path, text); }
        catch { /* screen still shows it */ }
    }

    // <root>/settings/cal (falls back to the app directory), created if missing.
    private static string SettingsDir()
    {
        // When no root is found the folder goes under the application's base directory.
        var dir = Path.Combine(WelvalixRootResolver.FindRoot(AppContext.BaseDirectory) ?? AppContext.BaseDirectory, "settings", "cal");
        // A failure to create the folder is ignored; the file writes that follow then fail quietly
        // inside TryWrite.
        try { Directory.CreateDirectory(dir); }
        catch { }
        return dir;
    }

    #endregion

    #region Finish

    /// <summary>
    /// Closing the window also runs the Closing handler set up in the constructor.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    #endregion

    #region Small UI + parse helpers

    // ✓ completion tick (dark until done).
    private static TextBlock Tick() => new()
    {
        Text = "✓",
        FontSize = 16,
        FontWeight = FontWeight.Bold,
        Foreground = TickOff,
        VerticalAlignment = VerticalAlignment.Center,
        Width = 20,
        TextAlignment = TextAlignment.Center
    };

    /// <summary>
    /// With the default NaN the label sizes to its text; a number fixes its width.
    /// </summary>
    private static TextBlock Lab(string t, double w = double.NaN) => new()
    {
        Text = t,
        Foreground = Label,
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center,
        Width = double.IsNaN(w) ? double.NaN : w
    };

    /// <summary>
    /// A 90-wide entry whose watermark names the reading to type or read in.
    /// </summary>
    private static TextBox Entry(string watermark) => new()
    {
        Width = 90,
        FontFamily = new FontFamily("Consolas"),
        Watermark = watermark,
        VerticalAlignment = VerticalAlignment.Center,
        Background = new SolidColorBrush(Color.Parse("#1E1E1E")),
        Classes = { "dark" }
    };

    /// <summary>
    /// MinWidth 150 by default keeps the numbered step buttons in one column.
    /// </summary>
    private static Button Btn(string t, double minW = 150) => new() { Content = t, MinWidth = minW, VerticalAlignment = VerticalAlignment.Center };

    // Small stepper button (e.g. ▲ / ▼ = raise / lower the DAC code by one LSB).
    private static Button StepBtn(string glyph) => new() { Content = glyph, MinWidth = 34, Padding = new Avalonia.Thickness(4, 2), VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Invariant culture means "9.99871" parses on any locale, while "9,99871" or an empty box
    /// yields null, which the ticks and checks treat as "no value".
    /// </summary>
    private static double? Parse(TextBox b)
        => double.TryParse(b.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (double?)null;

    /// <summary>
    /// "host:5026" gives ("host", 5026); "host" or "host:abc" keeps the default 5025; an empty or
    /// whitespace entry gives a null host, which OnConnectDmm rejects.
    /// </summary>
    private static (string? ip, int port) ParseAddress(string text)
    {
        var parts = text.Trim().Split(':');
        if (parts.Length == 0 || string.IsNullOrWhiteSpace(parts[0])) return (null, 0);
        var port = 5025;
        if (parts.Length > 1 && int.TryParse(parts[1], out var p)) port = p;
        return (parts[0].Trim(), port);
    }

    // Thin bordered card used for each cal block.
    private static Border Section(Control body) => new()
    {
        Child = body,
        Background = new SolidColorBrush(Color.Parse("#202320")),
        BorderBrush = new SolidColorBrush(Color.Parse("#3A3A3A")),
        BorderThickness = new Avalonia.Thickness(1),
        CornerRadius = new Avalonia.CornerRadius(4),
        Padding = new Avalonia.Thickness(8, 5, 8, 5)
    };

    /// <summary>
    /// A horizontal row; the optional first control is usually the row's main button.
    /// </summary>
    private static StackPanel Row(Control? first = null)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Avalonia.Thickness(0, 1, 0, 1) };
        if (first != null) sp.Children.Add(first);
        return sp;
    }

    #endregion

    #region One cal block (±10 V or ±1 V)

    // Each block: measure the +target and -target preset points, Recalculate
    // a two-point line, then output the calibrated code, Read, compute error %,
    // show ✓ ≤0.05% / FAIL.
    private sealed class CalBlock
    {
        /// <summary>
        /// Owning window; every output change, meter read, trim and log goes through it.
        /// </summary>
        private readonly WelvalixCalibrateWindow _w;
        private readonly string _range;
        private readonly string _title;
        private readonly TextBlock _tPos, _tNeg, _tCalc, _tVerPos, _tVerNeg, _adcTickPos, _adcTickNeg;
        private readonly TextBlock _calcResult, _errPos, _errNeg, _codeShow;
        private readonly TextBox _measPos, _measNeg, _verPos, _verNeg;

        // Preset output codes for the two measured points.
        public readonly int PresetPos;
        public readonly int PresetNeg;
        public readonly int ScaleNominalMv;
        public readonly double Target;
        /// <summary>
        /// True only for the 10000 mV scale; it decides whether the verify rows get Cal ADC buttons
        /// and whether AutoRunAsync captures counts.
        /// </summary>
        private readonly bool _isTenVolt;

        /// <summary>
        /// Read from the entry boxes on every access, so a typed value and a meter value feed the
        /// fit in the same way.
        /// </summary>
        public double? MeasPos => Parse(_measPos);
        public double? MeasNeg => Parse(_measNeg);

        // Output code that produced MeasPos / MeasNeg — the preset at measurement time.
        // Fed to the slope-based code predictions and WelvalixDacTrim.
        private int _setCodePos, _setCodeNeg;
        public int SetCodePos => _setCodePos;
        public int SetCodeNeg => _setCodeNeg;

        /// <summary>
        /// 0 when either reading is missing; ZeroIn treats any value ≤ 0 as "no fit yet".
        /// </summary>
        public double VoltsPerCode()
            => MeasPos is { } a && MeasNeg is { } b
                ? WelvalixDacTrim.VoltsPerCode(_setCodePos, a, _setCodeNeg, b)
                : 0;

        /// <summary>
        /// Defaults to +1 when either reading is missing.
        /// </summary>
        public int SlopeSign()
            => MeasPos is { } a && MeasNeg is { } b
                ? WelvalixDacTrim.SlopeSign(_setCodePos, a, _setCodeNeg, b)
                : 1;

        // Calibrated code per endpoint: set by Recalculate, then refined by the trim loop
        // and the ▲ / ▼ nudges.
        public int CalibratedPos { get; private set; }
        public int CalibratedNeg { get; private set; }
        public bool RecalcDone { get; private set; }

        // Last verified signed reading per endpoint (target + measured, % errors computed by report).
        public double VerifiedPos { get; private set; }
        public double VerifiedNeg { get; private set; }

        public Border Root { get; }

        public CalBlock(WelvalixCalibrateWindow w, string title, int scaleNominalMv, string range, double target, int presetPos, int presetNeg)
        {
            _w = w; _title = title; _range = range; Target = target;
            ScaleNominalMv = scaleNominalMv; PresetPos = presetPos; PresetNeg = presetNeg;
            // Starts at the presets so a fit is possible even when readings are typed in without
            // pressing the Set buttons.
            _setCodePos = presetPos; _setCodeNeg = presetNeg;
            _isTenVolt = scaleNominalMv == 10000;
            _measPos = Entry($"meas +{target:0.#} V"); _measNeg = Entry($"meas -{target:0.#} V");
            _verPos = Entry($"meas +{target:0.#} V"); _verNeg = Entry($"meas -{target:0.#} V");
            _tPos = Tick(); _tNeg = Tick(); _tCalc = Tick();
            _tVerPos = Tick(); _tVerNeg = Tick();
            _adcTickPos = Tick(); _adcTickNeg = Tick();
            _calcResult = Lab("-"); _errPos = Lab("-"); _errNeg = Lab("-"); _codeShow = Lab("");

            // Live recolour of the tick beside each measurement.
            foreach (var tb in new[] { _measPos, _measNeg, _verPos, _verNeg })
                tb.TextChanged += (_, _) => RefreshTicks();

            var sp = new StackPanel { Spacing = 3 };
            sp.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Bold, FontSize = 13, Foreground = Brushes.White });
            sp.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.Parse("#3A3A3A")) });

            // Step A: go to +preset, read.
            sp.Children.Add(MeasureRow($"1. Set DAC ≈ +{target:0.#} V", () => { SetApprox(PresetPos); _setCodePos = PresetPos; }, _measPos, _tPos));
            // Step B: go to -preset, read.
            sp.Children.Add(MeasureRow($"2. Set DAC ≈ -{target:0.#} V", () => { SetApprox(PresetNeg); _setCodeNeg = PresetNeg; }, _measNeg, _tNeg));

            // Step C: Recalculate + tick.
            var recalcBtn = Btn("3. Recalculate");
            recalcBtn.Click += (_, _) => Recalculate();
            var calcRow = Row(recalcBtn);
            calcRow.Children.Add(_calcResult);
            calcRow.Children.Add(_tCalc);
            sp.Children.Add(calcRow);

            // Step D / E: output calibrated, read, error %, pass ≤ 0.05 %.
            sp.Children.Add(VerifyRow($"4. Output +{target:0.#} V",
                () => CalibratedPos, c => CalibratedPos = c, _verPos, _errPos, _tVerPos, +target, v => VerifiedPos = v,
                _isTenVolt ? AdcPoint.Pos10 : null, _isTenVolt ? _adcTickPos : null));
            sp.Children.Add(VerifyRow($"5. Output -{target:0.#} V",
                () => CalibratedNeg, c => CalibratedNeg = c, _verNeg, _errNeg, _tVerNeg, -target, v => VerifiedNeg = v,
                _isTenVolt ? AdcPoint.Neg10 : null, _isTenVolt ? _adcTickNeg : null));

            Root = WelvalixCalibrateWindow.Section(sp);
            RefreshTicks();
        }

        // Enter approx DAC: just SET the output, show live volts + a "measure now" reminder.
        private void SetApprox(int code)
        {
            // Sets the code only; the reading is taken by the Read button or typed in.
            _w.SetDcOutput(ScaleNominalMv, code);
            _codeShow.Text = code.ToString(CultureInfo.InvariantCulture);
            _w.Log($"{_title}: DC output set to code {code}. Read the 34465A, then enter / Read it.");
        }

        // Full automation of both polarities + trim (+ ADC on ±10 V); stops if Recalculate fails.
        public async Task AutoRunAsync()
        {
            // A/D ticks are darkened so this run's captures show fresh; the ±1 V block has none.
            if (_isTenVolt)
            {
                SetTick(_adcTickPos, false);
                SetTick(_adcTickNeg, false);
            }
            _setCodePos = PresetPos;
            // The code is recorded before the read; if the read fails the box keeps its old text
            // and Recalculate works with that or logs.
            await SetAndReadAsync(PresetPos, _measPos);
            _setCodeNeg = PresetNeg;
            await SetAndReadAsync(PresetNeg, _measNeg);
            Recalculate();
            // A failed fit stops the block here, with no trim or A/D capture.
            if (!RecalcDone) return;

            // Each endpoint is trimmed and then, on ±10 V, captured at the trimmed code so its A/D
            // counts match the value written in the record.
            await TrimEndpointAsync(true);
            if (_isTenVolt) await _w.CalAdcAsync(ScaleNominalMv, CalibratedPos, AdcPoint.Pos10, "+10 V", _adcTickPos);

            await TrimEndpointAsync(false);
            if (_isTenVolt) await _w.CalAdcAsync(ScaleNominalMv, CalibratedNeg, AdcPoint.Neg10, "-10 V", _adcTickNeg);
        }

        // Run the ±1-trim loop on one endpoint starting from its calibrated code, using the
        // block's volts-per-code and slope sign; the resulting code is stored as that
        // endpoint's calibrated code (CalibratedPos/CalibratedNeg).
        private async Task TrimEndpointAsync(bool positive)
        {
            // Polarity chooses the signed target, the verify box and the starting code.
            double signedTarget = positive ? Target : -Target;
            var verifyBox = positive ? _verPos : _verNeg;
            int currentCode = positive ? CalibratedPos : CalibratedNeg;
            var result = await _w.AutoTrimAsync(
                ScaleNominalMv, currentCode, signedTarget, VoltsPerCode(), SlopeSign(), _range,
                code => { if (positive) CalibratedPos = code; else CalibratedNeg = code;
                          _codeShow.Text = code.ToString(CultureInfo.InvariantCulture); },
                m => verifyBox.Text = m.ToString("0.00000", CultureInfo.InvariantCulture),
                $"{_title} {(positive ? "+" : "-")}{Target:0.#} V");
            // Stores the kept code once more after the loop, matching the last onCode call.
            if (positive) CalibratedPos = result.code;
            else CalibratedNeg = result.code;
        }

        // SET the preset, settle, READ the 34465A and push the number to this row's box.
        private async Task SetAndReadAsync(int code, TextBox into)
        {
            _w.SetDcOutput(ScaleNominalMv, code);
            _codeShow.Text = code.ToString(CultureInfo.InvariantCulture);
            // Same 3 s settle as the trim loop before reading.
            await Task.Delay(3000); // 3 s settle
            var v = await _w.ReadDmmAsync(_range);
            // Only a valid reading overwrites the box; otherwise the previous text remains.
            if (v is { } value) into.Text = value.ToString("0.00000", CultureInfo.InvariantCulture);
        }

        // Two-point fit through the two measured points (the codes that produced them
        // and their readings), then solve each endpoint's code for ±Target.
        private void Recalculate()
        {
            // Both readings must parse; RecalcDone and the codes are changed only if every check
            // below passes.
            if (MeasPos is not { } a || MeasNeg is not { } b)
            {
                _w.Log(_title + ": enter BOTH measured voltages before Recalculate."); return;
            }
            // Sanity: a fat finger / mis-entered range would otherwise feed a garbage slope into the
            // fit. Both readings must sit within the nominal block range (±10 V or ±1 V, ~1.5×).
            double nominalBlockV = ScaleNominalMv / 1000.0;
            if (!WelvalixTwoPointDacCal.IsPlausibleReading(a, nominalBlockV) || !WelvalixTwoPointDacCal.IsPlausibleReading(b, nominalBlockV))
            {
                _w.Log($"{_title}: a measured voltage ({a:0.0000} V / {b:0.0000} V) is out of range for a {nominalBlockV:0.#} V block (expect within ±{1.5 * nominalBlockV:0.#} V) — " +
                       $"check the gain/range and re-measure.");
                return;
            }
            // Two readings too close together would give an unusable slope, so they are rejected
            // before any code is solved.
            if (!WelvalixTwoPointDacCal.IsFittable(a, b))
            {
                _w.Log($"{_title}: the two measured voltages ({a:0.0000} V and {b:0.0000} V) are too close " +
                       $"to fit — re-measure both polarities before Recalculate.");
                return;
            }
            // Solves the line through (code, volts) at both fit points. Example: 30000 → +1.002 V
            // and −30000 → −0.998 V give 1/30000 V per code, so +1 V needs about 29940 and −1 V
            // about −30060.
            int posCode = WelvalixTwoPointDacCal.CodeForVoltage(_setCodePos, a, _setCodeNeg, b, Target);
            int negCode = WelvalixTwoPointDacCal.CodeForVoltage(_setCodePos, a, _setCodeNeg, b, -Target);
            // A fit that extrapolates outside the valid DAC code range is unusable —
            // fail fast and have the user re-measure instead.
            if (!WelvalixTwoPointDacCal.IsValidDacCode(posCode) || !WelvalixTwoPointDacCal.IsValidDacCode(negCode))
            {
                _w.Log($"{_title}: fit produced an out-of-range DAC code (+{Target:0.#}V→{posCode}, -{Target:0.#}V→{negCode}); " +
                       $"valid {-32768}..{32767} — re-measure.");
                return;
            }
            CalibratedPos = posCode;
            CalibratedNeg = negCode;
            // Downstream steps (the verify rows, Cal ADC, the ZeroBlock) are gated on this flag.
            RecalcDone = true;
            _calcResult.Text = $"+{Target:0.#}V → {CalibratedPos}   -{Target:0.#}V → {CalibratedNeg}";
            _calcResult.Foreground = Brushes.White;
            _w.Log($"{_title}: fit ({_setCodePos}→{a:0.0000}V, {_setCodeNeg}→{b:0.0000}V) ⇒ " +
                   $"+{Target:0.#}V code {CalibratedPos}, -{Target:0.#}V code {CalibratedNeg}");
            // Recolours the step-3 tick now that RecalcDone is set.
            RefreshTicks();
        }

        // "<btnText> [target] [Read 34465A] [tick]" — the Set button calls onSet.
        private StackPanel MeasureRow(string btnText, Action onSet, TextBox entry, TextBlock tick)
        {
            var btn = Btn(btnText);
            // Runs the block's preset lambda, which both outputs the code and records it as a fit
            // point.
            btn.Click += (_, _) => onSet();
            var readBtn = Btn("Read 34465A", 110);
            readBtn.Click += async (_, _) =>
            {
                // Reads into the row's box; the box's TextChanged and the explicit RefreshTicks
                // then update the tick.
                var v = await _w.ReadDmmAsync(_range);
                if (v is { } value) entry.Text = value.ToString("0.00000", CultureInfo.InvariantCulture);
                RefreshTicks();
            };

            var row = Row(btn);
            row.Children.Add(entry);
            row.Children.Add(readBtn);
            row.Children.Add(tick);
            return row;
        }

        // "<btnText> [▲] [▼] [target] [Read 34465A] [err %] [tick] [Cal ADC]" — the row's
        // primary button re-outputs this cal point using the current code; Read re-reads
        // the DMM. Every verify value shows ✓/FAIL ≤ 0.05 % against the signed target and
        // calls onMeasured (records the result for the report). ▲ / ▼ nudge the DAC code ±1
        // (one LSB) and re-read. When an ADC point is supplied a "Cal ADC" button with its
        // own small ✓ (adcTick) is added.
        private StackPanel VerifyRow(string btnText, Func<int> codeGetter, Action<int> codeSetter, TextBox entry, TextBlock errLabel, TextBlock tick, double signedTarget, Action<double> onMeasured, AdcPoint? adcPoint = null, TextBlock? adcTick = null)
        {
            var btn = Btn(btnText);
            // Outputs the current code without reading; the meter value is taken with the Read
            // button.
            btn.Click += (_, _) =>
            {
                // Render only — uses whatever code is in effect after any trim.
                if (!RecalcDone) { _w.Log($"{_title}: Recalculate first."); return; }
                int code = codeGetter();
                _w.SetDcOutput(ScaleNominalMv, code);
                _codeShow.Text = code.ToString(CultureInfo.InvariantCulture);
                _w.Log($"{_title}: output calibrated {signedTarget:+0.#;-0.#} V (code {code}).");
            };
            var readBtn = Btn("Read 34465A", 110);
            readBtn.Click += async (_, _) =>
            {
                var v = await _w.ReadDmmAsync(_range);
                if (v is { } value) entry.Text = value.ToString("0.00000", CultureInfo.InvariantCulture);
                RefreshTicks();
            };

            // ▲ / ▼: nudge the calibrated code ±1 LSB, output it, wait and re-read the DMM.
            async Task StepAsync(int delta)
            {
                // Example: CalibratedPos 29940 and ▲ output 29941, and that new code is what
                // Create writes to the record.
                if (!RecalcDone) { _w.Log($"{_title}: Recalculate first."); return; }
                int code = WelvalixTwoPointDacCal.ClampDacCode(codeGetter() + delta);
                // Stored before output, so the row's code and the device output never differ, even
                // if the read below fails.
                codeSetter(code);
                _w.SetDcOutput(ScaleNominalMv, code);
                _codeShow.Text = code.ToString(CultureInfo.InvariantCulture);
                _w.Log($"{_title}: {signedTarget:+0.#;-0.#} V manual {(delta > 0 ? "+1" : "-1")} → code {code}.");
                // Shorter wait than the 3 s trim loop, since a single-step change is smaller.
                await Task.Delay(1500);
                var v = await _w.ReadDmmAsync(_range);
                if (v is { } rb) entry.Text = rb.ToString("0.00000", CultureInfo.InvariantCulture);
            }
            var upBtn = StepBtn("▲");  upBtn.Click   += async (_, _) => await StepAsync(+1);
            var downBtn = StepBtn("▼"); downBtn.Click += async (_, _) => await StepAsync(-1);
            ToolTip.SetTip(upBtn,   "Nudge the DAC code +1 (raise the output by one LSB).");
            ToolTip.SetTip(downBtn, "Nudge the DAC code −1 (lower the output by one LSB).");

            // Computes error %, shows ✓/FAIL, calls onMeasured.
            void Evaluate()
            {
                // An empty or unparseable box leaves VerifiedPos, the label and the tick as they
                // were.
                if (Parse(entry) is not { } measured) return;
                // Range check: an out-of-range verify reading must NOT be recorded or pass (mirrors
                // Recalculate's plausibility gate). Bad read → tell the user to re-read it.
                if (!WelvalixTwoPointDacCal.IsPlausibleReading(measured, signedTarget))
                {
                    _w.Log($"{_title}: verify reading {measured:0.0000} V is out of range for a {signedTarget:+0.#;-0.#} V " +
                           $"point — re-read.");
                    return;
                }
                // The value is recorded before the pass decision, so the report shows a failing
                // reading too.
                onMeasured(measured);
                var e = WelvalixTwoPointDacCal.ErrorPercent(measured, signedTarget);
                var pass = Math.Abs(e) <= PassPercent;
                // Example: an error of 0.0312 shows "err 0.0312 %" in green; 0.0731 shows "err
                // 0.0731 %  FAIL" in red.
                errLabel.Text = $"err {e:0.0000} %{(pass ? "" : "  FAIL")}";
                errLabel.Foreground = pass ? TickOn : Fail;
                tick.Foreground = pass ? TickOn : Fail;
            }

            // Covers typing, the Read button, ▲ / ▼ and every trim step, since all of them write
            // this box.
            entry.TextChanged += (_, _) => Evaluate();

            var row = Row(btn);
            row.Children.Add(upBtn);
            row.Children.Add(downBtn);
            row.Children.Add(entry);
            row.Children.Add(readBtn);
            row.Children.Add(errLabel);
            row.Children.Add(tick);

            // Per-endpoint ADC Cal point (+10/-10 only): capture the raw A/D counts
            // and show a small ✓ beside the pass tick once captured.
            if (adcPoint is { } pt && adcTick != null)
            {
                var adcBtn = Btn("Cal ADC", 80);
                adcBtn.Click += async (_, _) =>
                {
                    // The A/D capture runs at the current calibrated code, so a fitted code is
                    // required first.
                    if (!RecalcDone) { _w.Log($"{_title}: Recalculate first (need the calibrated code)."); return; }
                    await _w.CalAdcAsync(ScaleNominalMv, codeGetter(), pt, $"{signedTarget:+0.#;-0.#} V", adcTick);
                };
                ToolTip.SetTip(adcBtn, "Capture the device's raw ADC0/ADC1 counts at this point as the ADC calibration.");
                row.Children.Add(adcBtn);
                row.Children.Add(adcTick);
            }
            return row;
        }

        private void RefreshTicks()
        {
            // Green once the box holds a number; this does not judge pass or fail.
            _tPos.Foreground  = MeasPos != null ? TickOn : TickOff;
            _tNeg.Foreground  = MeasNeg != null ? TickOn : TickOff;
            // Stays green once set, because RecalcDone is never reset.
            _tCalc.Foreground = RecalcDone ? TickOn : TickOff;
            _tVerPos.Foreground = Parse(_verPos) != null ? TickOn : TickOff;
            _tVerNeg.Foreground = Parse(_verNeg) != null ? TickOn : TickOff;
        }
    }

    #endregion

    #region Block C — 0 V

    // 0 V comes from the ±1 V (Block B) fit's CODE INTERCEPT, not a DMM point.
    // The button derives it from the ±1 V fit; Output pushes THAT code and Read takes
    // the 34465A on its 100 mV range, showing the residual in mV (green when |residual| < 1 mV).
    // Zero In then trims the code by ±1 steps toward 0 V.
    private sealed class ZeroBlock
    {
        /// <summary>
        /// The window, used for output, meter reads and logging.
        /// </summary>
        private readonly WelvalixCalibrateWindow _w;
        private readonly CalBlock _oneVolt;
        private readonly TextBlock _codeShow, _measErr, _tCompute, _tVerify, _tAdc;
        private readonly TextBox _meas;

        /// <summary>
        /// Any Cal ADC capture or output before Compute uses this code.
        /// </summary>
        public int ZeroCode { get; private set; } = 1110; // fallback until Block B fits
        /// <summary>
        /// Signed volts from the latest parsed reading; becomes the 0 V report row and the AUTO
        /// pass test.
        /// </summary>
        public double MeasuredZero { get; private set; } = double.NaN;

        public Border Root { get; }

        public ZeroBlock(WelvalixCalibrateWindow w, CalBlock oneVolt)
        {
            _w = w;
            _oneVolt = oneVolt;
            _codeShow = Lab("(do Block B first)");
            _measErr = Lab("-");
            _tCompute = Tick(); _tVerify = Tick(); _tAdc = Tick();
            _meas = Entry("meas 0 V");

            var sp = new StackPanel { Spacing = 3 };
            sp.Children.Add(new TextBlock { Text = "Block C: 0 V  (intercept of the ±1 V fit)", FontWeight = FontWeight.Bold, FontSize = 13, Foreground = Brushes.White });
            sp.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.Parse("#3A3A3A")) });

            var calcBtn = Btn("1. Compute 0 V from ±1 V fit");
            calcBtn.Click += (_, _) => Compute();
            var calcRow = Row(calcBtn);
            calcRow.Children.Add(_codeShow);
            calcRow.Children.Add(_tCompute);
            sp.Children.Add(calcRow);

            var setBtn = Btn("2. Output 0 V");
            // 0 V is output on the 1000 mV scale, the same scale as the ±1 V block whose fit
            // produced the code.
            setBtn.Click += (_, _) => { _w.SetDcOutput(1000, ZeroCode); _w.Log($"0 V output (code {ZeroCode})."); };
            var readBtn = Btn("Read 34465A", 110);
            // Read on the 100 mV range for finer resolution near zero; a valid reading updates
            // MeasuredZero through the box's TextChanged.
            readBtn.Click += async (_, _) => { var v = await _w.ReadDmmAsync("100mV"); if (v is { } value) _meas.Text = value.ToString("0.00000", CultureInfo.InvariantCulture); };
            _meas.TextChanged += (_, _) =>
            {
                if (Parse(_meas) is not { } m) return;
                MeasuredZero = m; // signed reading; the residual shown below is in mV
                // Example: 0.00042 V shows "residual 0.420 mV" in green; −0.0015 V shows "residual
                // -1.500 mV" in white.
                _measErr.Text = $"residual {m * 1000.0:0.000} mV";
                _measErr.Foreground = Math.Abs(m) < 0.001 ? TickOn : Brushes.White;
                // Any parsed reading lights this tick; pass or fail here is shown only by the
                // residual colour.
                _tVerify.Foreground = TickOn; // verify is its own green
            };
            var verifyRow = Row(setBtn);
            verifyRow.Children.Add(_meas);
            verifyRow.Children.Add(readBtn);
            verifyRow.Children.Add(_measErr);
            verifyRow.Children.Add(_tVerify);
            // 0 V also needs the same ADC Cal point as the endpoints: capture the
            // raw A/D counts at the 0 V code.
            var adcZeroBtn = Btn("Cal ADC", 80);
            // Unlike the endpoint rows there is no fit check here; it captures at whatever
            // ZeroCode currently holds.
            adcZeroBtn.Click += async (_, _) => await _w.CalAdcAsync(1000, ZeroCode, AdcPoint.Zero, "0 V", _tAdc);
            ToolTip.SetTip(adcZeroBtn, "Capture the device's raw ADC0/ADC1 counts at 0 V as the ADC calibration.");
            verifyRow.Children.Add(adcZeroBtn);
            verifyRow.Children.Add(_tAdc);
            sp.Children.Add(verifyRow);

            // Same trim loop as the endpoints, aimed at 0 V with Block B's slope.
            var zeroBtn = Btn("Zero In (auto-trim to <1 mV)", 200);
            zeroBtn.Click += async (_, _) => await ZeroIn();
            sp.Children.Add(Row(zeroBtn));

            Root = WelvalixCalibrateWindow.Section(sp);
        }

        // 0 V = the ±1 V (Block B) fit's code intercept, derived from its two measured
        // points. SetCode* are the codes that produced each measured voltage.
        public void Compute()
        {
            // Needs a completed Block B fit and both readings; otherwise ZeroCode stays as it was.
            if (!_oneVolt.RecalcDone || _oneVolt.MeasPos is not { } pos || _oneVolt.MeasNeg is not { } neg)
            {
                _w.Log("0 V: complete Block B (±1 V) and Recalculate it first."); return;
            }
            // Solves Block B's line for 0 V. Continuing the ±1 V example (30000 → +1.002 V, −30000
            // → −0.998 V), 0 V falls at about code −60.
            int code = WelvalixTwoPointDacCal.CodeForVoltage(_oneVolt.SetCodePos, pos, _oneVolt.SetCodeNeg, neg, 0.0);
            // An out-of-range intercept is logged and not stored, so the previous ZeroCode stays.
            if (!WelvalixTwoPointDacCal.IsValidDacCode(code))
            {
                _w.Log($"0 V: fit produced an out-of-range DAC code ({code}); valid {-32768}..{32767} — re-measure Block B (±1 V).");
                return;
            }
            ZeroCode = code;
            _codeShow.Text = ZeroCode.ToString(CultureInfo.InvariantCulture);
            _codeShow.Foreground = Brushes.White;
            _tCompute.Foreground = TickOn;
            _w.Log($"0 V code = ±1 V fit intercept = {ZeroCode}.");
        }

        // Auto sequence for 0 V: derive the code from the ±1 V fit intercept (Compute),
        // trim it toward 0 V with the 34465A (Zero In), then capture the ADC counts.
        public async Task AutoZeroAsync()
        {
            // Darkened first so a lit A/D tick afterwards comes from this run.
            SetTick(_tAdc, false);
            // If Compute fails, ZeroIn still runs from the existing ZeroCode and makes its own
            // slope check.
            Compute();                      // establish ZeroCode from the ±1 V fit intercept
            await ZeroIn();                 // trim toward 0 V
            // Captures the A/D counts at the trimmed 0 V code, the same code written to the
            // record.
            await _w.CalAdcAsync(1000, ZeroCode, AdcPoint.Zero, "0 V", _tAdc);
        }

        // Zero In: auto-trim from the meter on the 100 mV range (3 s, ±1 LSB per step, ≤50)
        // using the ±1 V fit's slope.
        private async Task ZeroIn()
        {
            // The slope comes from Block B's measured points, so it exists only after Block B's
            // readings are in.
            double vPerCode = _oneVolt.VoltsPerCode();
            if (vPerCode <= 0) { _w.Log("0 V: complete Block B (±1 V) first. No fit slope to trim by."); return; }
            _w.Log("Zero In: dialing 0 V in by ±1 on the 100 mV range (3 s loop, ≤50)…");
            // Each reading is written to the 0 V box, whose TextChanged keeps MeasuredZero
            // current; the loop's final best reading leaves MeasuredZero at the kept code.
            var result = await _w.AutoTrimAsync(
                1000, ZeroCode, 0.0, vPerCode, _oneVolt.SlopeSign(), "100mV",
                code => { ZeroCode = code; _codeShow.Text = code.ToString(CultureInfo.InvariantCulture); },
                m => _meas.Text = m.ToString("0.00000", CultureInfo.InvariantCulture),
                "0 V");
            // Stores the kept code once more after the loop, matching the last onCode call.
            ZeroCode = result.code;
            // The best code is kept whatever the outcome, so the ✓ lights either way.
            _tCompute.Foreground = TickOn;
        }
    }

    #endregion
}
