// The stand-in device: enumeration and auto-assignment to an experiment row;
// WelvalixManager connecting, adopting the EEPROM calibration and streaming the default 1 kΩ part.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using WELVALIX.Core.Comms;
using WELVALIX.Core.Experiments;
using WELVALIX.Instrument.Bootstrap;
using WELVALIX.Instrument.Driver;
using WELVALIX.Instrument.Manager;
using WELVALIX.Instrument.Models;
using WELVALIX.Instrument.Reference;

namespace WELVALIX.Tests.Instrument;

/// <summary>The stand-in is one device per process: its users never run in parallel.</summary>
[CollectionDefinition(Collection, DisableParallelization = true)]
public sealed class StandIn
{
    public const string Collection = "Instrument stand-in";

    // The stand-in reads its probe file name from the native environment when the device opens.
    [DllImport("libc")] public static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] public static extern int unsetenv(string name);
}

[Collection(StandIn.Collection)]
public class DeviceTests
{
    [Fact]
    public void Detected_device_is_assigned_to_the_experiments_welvalix_row()
    {
        var devices = FtdiDevice.EnumerateDevices();
        var experiment = new Experiment
        {
            Instruments =
            {
                new ConnectionConfig { InstrumentType = "DMM6500" },
                new ConnectionConfig { InstrumentType = "welvalix100" },
            },
        };

        Assert.Equal(1, WelvalixAutoAssigner.Assign(experiment, devices));

        var d = Assert.Single(devices);
        Assert.Equal((0u, "WX100001", "WELVALIX V-I (stand-in)"), (d.Index, d.SerialNumber, d.Description));
        var row = experiment.Instruments[1];
        Assert.Equal(("ftdi", "0", "WX100001"), (row.Transport, row.Address, row.ExpectedSerialId));
        Assert.Equal("", experiment.Instruments[0].Transport);
        Assert.Equal(0, WelvalixAutoAssigner.Assign(experiment, devices));
    }

    /// <param name="rows">WELVALIX rows as transport:expectedSerial, separated by '|'.</param>
    [Theory]
    [InlineData(":WX999", 0)]                     // a row bound to another unit waits for it
    [InlineData("ftdi:WX100001|:", 0)]            // the device is taken by a bound row
    [InlineData("ftdi:|:", 1)]                    // a bound row without a serial claims nothing
    [InlineData(":|:", 1)]                        // one device, one row
    [InlineData(":|:WX100001", 1)]                // a device claimed in this pass is not handed out again
    public void Auto_assigner_claims_each_device_once(string rows, int assigned)
    {
        var experiment = new Experiment();
        foreach (var r in rows.Split('|'))
        {
            var (transport, serial) = (r.Split(':')[0], r.Split(':')[1]);
            experiment.Instruments.Add(new ConnectionConfig { InstrumentType = "WELVALIX200", Transport = transport, ExpectedSerialId = serial == "" ? null : serial });
        }

        Assert.Equal(assigned, WelvalixAutoAssigner.Assign(experiment, new[] { new FtdiDeviceInfo { Index = 0, SerialNumber = "WX100001" } }));
        Assert.Equal(0, WelvalixAutoAssigner.Assign(experiment, Array.Empty<FtdiDeviceInfo>()));
    }

    [Fact]
    public async Task Manager_connects_reads_the_eeprom_calibration_and_streams_the_1k_part()
    {
        using var manager = new WelvalixManager { Variant = WelvalixVariantTag.WELVALIX100, FtdiDeviceIndex = 0 };
        var frames = new ConcurrentQueue<SignatureCapture>();
        var states = new ConcurrentQueue<string>();
        manager.MeasurementReceived += frames.Enqueue;
        manager.ConfigReplyReceived += r => states.Enqueue(r.ConnectButtonState);

        Assert.True(await manager.ConnectAsync());
        frames.Clear();                                 // frames from before the stream settings were complete
        for (int t = 0; t < 100 && frames.Count < 3; t++) await Task.Delay(50);
        var got = frames.ToArray();
        var (serial, calLoaded, trueOhms) = (manager.SerialNumber, manager.IsCalLoaded, manager.Calibration?.TrueResistances[1000]);
        manager.Disconnect();

        Assert.Equal(("WX100001", true, (double?)998.7), (serial, calLoaded, trueOhms));
        Assert.Contains("connected", states);
        Assert.Equal("idle", states.Last());
        Assert.True(got.Length >= 3, $"{got.Length} frames after connect");
        var frame = got[^1];
        Assert.Equal((WelvalixTestVoltage.V5, WelvalixResistance.R1K, WelvalixTestFrequency.Hz100), (frame.TestVoltage, frame.Resistance, frame.Frequency));
        Assert.Equal("Stable", frame.Activity);
        var estimate = WelvalixComponentEstimator.Estimate(frame.Voltages, frame.Currents, (int)frame.Frequency);
        Assert.Equal(WelvalixComponentKind.Resistive, estimate.Dominant);
        Assert.Equal(1000, estimate.ResistanceOhms, 30.0);
        Assert.Equal(2.5, frame.Voltages.Max(), 0.1);   // 5 V through 1 kΩ into 1 kΩ
    }

    [Fact]
    public async Task Manager_connects_again_while_connected()
    {
        using var manager = new WelvalixManager { Variant = WelvalixVariantTag.WELVALIX100, FtdiDeviceIndex = 0 };

        Assert.True(await manager.ConnectAsync());
        Assert.True(await manager.ConnectAsync());

        Assert.True(manager.IsConnected);
        manager.Disconnect();
    }

    [Fact]
    public async Task Manager_connect_to_an_absent_device_fails_and_offers_retry()
    {
        using var manager = new WelvalixManager { Variant = WelvalixVariantTag.WELVALIX100, FtdiDeviceIndex = 1 };
        WelvalixConfigReply? last = null;
        bool disconnected = false;
        manager.ConfigReplyReceived += r => last = r;
        manager.Disconnected += () => disconnected = true;

        Assert.False(await manager.ConnectAsync());

        Assert.Equal(("failed", "Retry", false), (last!.ConnectButtonState, last.ConnectButtonText, manager.IsConnected));
        Assert.True(disconnected);
    }
}
