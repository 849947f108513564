// WelvalixSession on the instrument stand-in: the connect pill's click
// streams and a second click disconnects, with comms traffic; a voltage step reaches the device; the
// probe moved onto 1 µF reads as a capacitor; the calibration's DC output decodes to the EEPROM's
// ADC counts whatever frequency was set before, the sine and its operating point come back after,
// and the generator's auto loops leave the DC output alone while the calibration holds the device.
using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using WELVALIX.App.Views.Welvalix;
using WELVALIX.App.Welvalix;
using WELVALIX.Instrument.Manager;
using WELVALIX.Instrument.Models;
using WELVALIX.Instrument.Reference;
using WELVALIX.Tests.Instrument;

namespace WELVALIX.Tests.Session;

[Collection(StandIn.Collection)]
public sealed class SessionDeviceTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("welvalix-session-").FullName;
    readonly string _probe;
    readonly WelvalixSession _session;
    readonly ConcurrentQueue<SignatureCapture> _frames = new();
    volatile WelvalixConfigReply? _reply;

    public SessionDeviceTests()
    {
        _probe = Path.Combine(_root, "probe.txt");
        File.WriteAllText(_probe, "r:1000\n");
        StandIn.setenv("WELVALIX_STUB_DUT_FILE", _probe, 1);
        _session = new WelvalixSession(WelvalixVariantTag.WELVALIX100, settingsDir: _root, marshal: a => a());
        _session.MeasurementReceived += _frames.Enqueue;
        _session.ConfigReplyReceived += r => _reply = r;
    }

    public void Dispose()
    {
        _session.Dispose();
        StandIn.unsetenv("WELVALIX_STUB_DUT_FILE");
        Directory.Delete(_root, true);
    }

    async Task ClickConnectAsync(string until)
    {
        _session.ConnectClicked();
        for (int t = 0; t < 200 && _reply?.ConnectButtonState != until; t++) await Task.Delay(50);
        Assert.Equal(until, _reply?.ConnectButtonState);
        // Frames flip the pill to connected while the stream-start writes still run (12 at 200 ms).
        if (until == "connected") await Task.Delay(2500);
    }

    /// <summary>The last of six frames that arrive from now on (the probe file is re-read every 200 ms).</summary>
    async Task<SignatureCapture> FreshFrameAsync()
    {
        _frames.Clear();
        for (int t = 0; t < 100 && _frames.Count < 6; t++) await Task.Delay(50);
        Assert.True(_frames.Count >= 6, $"{_frames.Count} frames");
        return _frames.Last();
    }

    [Fact]
    public async Task Connect_click_streams_a_voltage_step_reaches_the_device_and_a_second_click_disconnects()
    {
        await ClickConnectAsync("connected");
        _session.IncrementVoltage();
        var frame = await FreshFrameAsync();
        var comms = default(WelvalixCommsStats);
        _session.CommsStatsChanged += c => comms = c;
        _session.PollCommsStats();
        await ClickConnectAsync("idle");

        Assert.Equal(WelvalixTestVoltage.V7_5, frame.TestVoltage);
        Assert.Equal(3.75, frame.Voltages.Max(), 0.05);      // 7.5 V through 1 kΩ into 1 kΩ
        Assert.True(comms.TxKBs > 0 && comms.RxKBs > 0, comms.ToString());
        Assert.False(_session.IsConnected);
    }

    [Fact]
    public async Task Probe_moved_onto_a_capacitor_reads_as_one_microfarad()
    {
        await ClickConnectAsync("connected");
        File.WriteAllText(_probe, "c:1e-6\n");
        var frame = await FreshFrameAsync();

        var estimate = WelvalixComponentEstimator.Estimate(frame.Voltages, frame.Currents, (int)frame.Frequency);
        Assert.Equal(WelvalixComponentKind.Capacitive, estimate.Dominant);
        Assert.Equal(1e-6, estimate.CapacitanceFarads!.Value, 0.05e-6);
    }

    [Fact]
    public async Task Calibration_dc_output_reads_the_eeprom_adc_counts_at_20_hz_and_the_sine_returns_after()
    {
        await ClickConnectAsync("connected");
        var cal = _session.Calibration;                       // downloaded from the EEPROM at connect
        _session.SetFrequency(20);                            // where the operator left the generator
        _session.EnterCalCaptureMode();
        _session.SetDcOutputCalCode(10000, cal.DacAt10V);
        await Task.Delay(400);
        var counts = await _session.ReadAveragedRawCountsAsync(8, 3000);
        _session.ExitDcOutputCalMode();
        _session.ExitCalCaptureMode();
        var frame = await FreshFrameAsync();

        Assert.Equal(8, counts.FrameCount);
        Assert.Equal(cal.Adc0At10V, counts.Adc0, 5.0);
        Assert.Equal(cal.Adc1At10V, counts.Adc1, 5.0);
        Assert.Equal(100, _reply!.FrequencyHz);               // the frequency the DC output left running
        Assert.Equal(2.5, frame.Voltages.Max(), 0.05);        // 5 V sine through 1 kΩ into 1 kΩ again
    }

    [AvaloniaFact]
    public async Task Generator_auto_loops_leave_the_calibration_dc_output_alone()
    {
        using var session = new WelvalixSession(WelvalixVariantTag.WELVALIX100, settingsDir: _root);
        var window = new Window { Content = new WelvalixSignatureGenPill(WelvalixSession.InstrumentId, session) };
        window.Show();                                        // attached: auto-frequency engages
        WelvalixConfigReply? reply = null;
        session.ConfigReplyReceived += r => reply = r;
        session.ConnectClicked();
        for (int t = 0; t < 200 && reply?.ConnectButtonState != "connected"; t++) await Task.Delay(50);
        await Task.Delay(3500);                               // auto-frequency is on the 1 kΩ part by now
        var cal = session.Calibration;
        session.EnterCalCaptureMode();
        session.SetDcOutputCalCode(10000, cal.DacAt10V);
        await Task.Delay(1000);                               // open-circuit DC frames reach the pill
        var counts = await session.ReadAveragedRawCountsAsync(8, 3000);
        session.ExitDcOutputCalMode();
        session.ExitCalCaptureMode();
        window.Close();

        Assert.Equal(cal.Adc0At10V, counts.Adc0, 5.0);
    }
}
