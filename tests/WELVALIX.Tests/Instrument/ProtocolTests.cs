// Protocol and generator: command records and batches, packet decoding, reassembly and
// resync, the steppers and limit envelope through the manager, auto-frequency and auto-voltage.
using WELVALIX.Instrument.Driver;
using WELVALIX.Instrument.Manager;
using WELVALIX.Instrument.Models;
using WELVALIX.Instrument.Protocol;
using F = WELVALIX.Instrument.Models.WelvalixTestFrequency;
using R = WELVALIX.Instrument.Models.WelvalixResistance;

namespace WELVALIX.Tests.Instrument;

public class ProtocolTests
{
    /// <summary>Register → value of each 8-byte record, checking its seeded checksum.</summary>
    private static Dictionary<int, uint> Registers(IEnumerable<byte[]> batches)
    {
        var regs = new Dictionary<int, uint>();
        // Each batch is a run of 8-byte records, all big-endian words: address, high value half,
        // low value half, checksum.
        foreach (var b in batches)
            for (int o = 0; o < b.Length; o += 8)
            {
                int W(int k) => b[o + k] << 8 | b[o + k + 1];
                // The checksum is 0x5555 plus the other three words, kept to 16 bits. For register
                // 6 = 1000: 0x5555 + 0x8006 + 0x0000 + 0x03E8 = 0xD943.
                Assert.Equal((0x5555 + W(0) + W(2) + W(4)) & 0xFFFF, W(6));
                // The address word carries the 0x8000 flag, which is stripped here. A register
                // written twice keeps its last value.
                regs[W(0) ^ 0x8000] = (uint)(W(2) << 16 | W(4));
            }
        return regs;
    }

    /// <summary>A device packet: 3 header words, 64 (ADC0, ADC1) int32 sums, word-sum checksum.</summary>
    private static byte[] Packet(int seq, Func<int, (int S0, int S1)> sample)
    {
        // Layout: header words at bytes 0, 2 and 4, then 64 samples of 8 bytes from byte 6 (ADC0
        // high, low, ADC1 high, low). The samples end at byte 518, where the checksum word sits,
        // 520 bytes in all.
        var p = new byte[WelvalixProtocol.PacketSize];
        // Writes the low 16 bits of v big-endian; the shifts by 16 below send the high half of
        // each int32 sum.
        void Put(int at, int v) { p[at] = (byte)(v >> 8); p[at + 1] = (byte)v; }
        // Word 0 is the sequence number, read back as House0; the other two header words are
        // fixed.
        Put(0, seq); Put(2, 32); Put(4, 100);
        for (int j = 0; j < 64; j++)
        {
            var (s0, s1) = sample(j);
            Put(6 + 8 * j, s0 >> 16); Put(8 + 8 * j, s0); Put(10 + 8 * j, s1 >> 16); Put(12 + 8 * j, s1);
        }
        int sum = 0;
        // The checksum is the sum of the 259 preceding words, truncated to 16 bits by Put.
        for (int k = 0; k < 518; k += 2) sum += p[k] << 8 | p[k + 1];
        Put(518, sum);
        return p;
    }

    [Fact]
    public void Register_write_record_carries_address_value_and_seeded_checksum()
    {
        // 1000 is 0x03E8. With the 0x8006 address, the checksum traced above gives D9 43.
        Assert.Equal(new byte[] { 0x80, 0x06, 0x00, 0x00, 0x03, 0xE8, 0xD9, 0x43 }, WelvalixProtocol.BuildRegisterWriteBatch(0x06, new uint[] { 1000 }));
        // Two values starting at register 0x0E land in 0x0E and 0x0F, and the 32-bit maximum
        // survives the split into two words.
        Assert.Equal(0xFFFF_FFFFu, Registers(new[] { WelvalixProtocol.BuildRegisterWriteBatch(0x0E, new uint[] { 100, 0xFFFF_FFFF }) })[0x0F]);
    }

    [Theory]
    [InlineData(WelvalixTestVoltage.V5, 32u, 27973u, 5000u)]
    [InlineData(WelvalixTestVoltage.V1, 0u, 57124u, 1000u)]       // up to 1 V: the ±1 V DAC range
    [InlineData(WelvalixTestVoltage.V7_5, 32u, 41960u, 15000u)]   // 7.5 V is served by the 15 V setting
    public void Operating_point_becomes_gain_amplitude_and_register_values(WelvalixTestVoltage v, uint control, uint amp, uint deviceMv)
    {
        // Only DAC points are given; the 0 V count, 976, reappears as register 5.
        var cal = WelvalixCalibration.LoadFromText("DAC@10V=28949\nDAC@1V=29538\nDAC@0V=976\nDAC@-1V=-27586\nDAC@-10V=-26997");

        var regs = Registers(WelvalixCommandSequence.Build(v, R.R2K, F.Hz500, cal));

        // Register 1 is 0 only for the 1 V row. Register 6 holds the device voltage in mV, 15000
        // for the 7.5 V request. The register 4 amplitude differs per row.
        Assert.Equal((control, amp, 976u, deviceMv), (regs[1], regs[4], regs[5], regs[6]));
        // Registers 8 and 0x0E carry 2000 Ω and 500 Hz directly; 0x0B and 0x0C are the same for
        // all three voltages.
        Assert.Equal((2000u, 2u, 40u, 500u), (regs[8], regs[0x0B], regs[0x0C], regs[0x0E]));
    }

    [Fact]
    public void Packet_decodes_with_calibration_and_converts_to_volts_and_amps()
    {
        // 10 V ↔ 3000 counts and −10 V ↔ 1000 counts give 0.01 V per count, with 0 V at 2000.
        var cal = WelvalixCalibration.LoadFromText("ADC0@10V=3000\nADC0@-10V=1000\nADC1@10V=3000\nADC1@-10V=1000");
        // Sums of 80 readings; the negative one checks the sign of the 32-bit words.
        var data = Packet(7, j => (80 * (2000 + j), j == 3 ? -80 * 1000 : 80 * (2100 + j)));

        // The expected values below only work if the 100 Hz averager divides each sum by 80.
        var raw = WelvalixProtocol.DecodePacket(data, cal, WelvalixSamplingTable.AveragerFor(F.Hz100));
        // Voltages come from ADC1, and current from the ADC1 − ADC0 difference over the 1000 Ω
        // passed in.
        var sig = WelvalixProtocol.ConvertToSignature(raw, 1000, WelvalixTestVoltage.V5, R.R1K, F.Hz100, 0);

        Assert.True(raw.ChecksumValid);
        Assert.Equal(7, raw.House0);
        Assert.Equal(0.05, raw.Adc0[5], 1e-12);            // (2005 - 2000) × 0.01 V
        // The negative sum −80000 averages to −1000 counts: (−1000 − 2000) × 0.01 = −30 V.
        Assert.Equal(-30.0, raw.Adc1[3], 1e-12);
        Assert.Equal(1.05, sig.Voltages[5], 1e-12);
        Assert.Equal(0.001, sig.Currents[5], 1e-12);        // (1.05 - 0.05) V / 1000 Ω
        // Flipping one bit inside the sample data breaks the word sum.
        data[100] ^= 1;
        Assert.False(WelvalixProtocol.DecodePacket(data, cal, 80).ChecksumValid);
        // A 519-byte packet is one byte short and must decode as invalid.
        Assert.False(WelvalixProtocol.DecodePacket(data[..519], cal, 80).ChecksumValid);
    }

    [Fact]
    public void Split_reads_reassemble_packets_and_a_misaligned_stream_asks_for_one_resync()
    {
        var cal = new WelvalixCalibration();
        // The 19 packets differ in content, so misaligned frames are not accidentally valid.
        var packets = Enumerable.Range(0, 19).Select(n => Packet(n, j => (n * 7919 + j * 104729, j * 31 - n))).ToArray();
        var stream = packets.SelectMany(p => p).ToArray();
        var buffer = new WelvalixPacketBuffer();
        // The gate asks for a resync only after 16 consecutive bad frames.
        var gate = new WelvalixFrameResyncGate(16);
        bool Valid(byte[] f) => WelvalixProtocol.DecodePacket(f, cal, 80).ChecksumValid;

        // 300 bytes are under one 520-byte packet, so nothing drains. The next 1000 make 1300,
        // which is two packets with 260 bytes held back.
        buffer.Append(stream[..300], 300);
        Assert.Empty(buffer.Drain());
        buffer.Append(stream[300..1300], 1000);
        Assert.Equal(new[] { packets[0], packets[1] }, buffer.Drain().ToList());
        Assert.False(gate.OnFrame(false));
        Assert.False(gate.OnFrame(true));                   // a good frame ends the bad streak

        // Three bytes lost: every frame fails its checksum, and the 16th in a row asks for a resync.
        buffer.Clear();
        // Skipping 2 packets and 3 bytes leaves 19 × 520 − 1043 = 8837 bytes: 16 whole frames plus
        // 517 bytes still buffered.
        var shifted = stream[(2 * 520 + 3)..];
        buffer.Append(shifted, shifted.Length);
        Assert.Equal(Enumerable.Repeat(false, 15).Append(true), buffer.Drain().Select(f => gate.OnFrame(Valid(f))).ToList());

        // Clearing drops those 517 bytes, so the next packet is read aligned.
        buffer.Clear();
        buffer.Append(packets[18], 520);
        Assert.True(Valid(buffer.Drain().Single()));
    }

    [Fact]
    public void Generator_steppers_and_limit_envelope_change_the_operating_point()
    {
        using var manager = new WelvalixManager { Variant = WelvalixVariantTag.WELVALIX100 };
        WelvalixConfigReply r = manager.GetCurrentReply();
        // r always holds the last reply pushed after a change.
        manager.ConfigReplyReceived += x => r = x;
        void Set(string action, double value) => manager.ProcessConfigRequest(new Dictionary<string, object?> { ["action"] = action, ["value"] = value });

        // 7.4 V becomes the 7.5 V rung and 150 Ω becomes 100 Ω; one frequency step then reads 200
        // Hz.
        Set("setVoltage", 7.4);
        Set("setResistance", 150);
        manager.ProcessAction("incrementFrequency");
        Assert.Equal((7500, 100, 200), (r.TestVoltageMv, r.ResistanceOhms, r.FrequencyHz));
        // The limit pulls the point back to 5 V and 1 kΩ, and further steps up in voltage or down
        // in resistance are held there.
        manager.ProcessAction("toggleLimit");
        Assert.Equal((5000, 1000, true), (r.TestVoltageMv, r.ResistanceOhms, r.LimitActive));
        foreach (var a in new[] { "incrementVoltage", "decrementResistance" }) manager.ProcessAction(a);
        Assert.Equal((5000, 1000), (r.TestVoltageMv, r.ResistanceOhms));
        manager.ProcessAction("toggleLimit");
        // From 5 V, the three steps give 7.5 V, then 10 V, then no change.
        for (int k = 0; k < 3; k++) manager.ProcessAction("incrementVoltage");
        Assert.Equal(10000, r.TestVoltageMv);               // the ladder stops at 10 V
    }

    [Fact]
    public void Auto_frequency_climbs_to_the_most_open_loop_and_returns_home_on_lift()
    {
        // The loop area per frequency peaks at 500 Hz; 1000 Hz is slightly less.
        var area = new Dictionary<F, double> { [F.Hz10] = 1, [F.Hz20] = 2, [F.Hz50] = 4, [F.Hz100] = 5, [F.Hz200] = 8, [F.Hz500] = 12, [F.Hz1000] = 11 };
        var set = new List<F>();
        // Every frequency the controller applies is recorded, so set[^1] is the one in force.
        var ctl = new WelvalixAutoFrequencyController(set.Add, settleCycles: 2);
        void Frame(string activity)
        {
            // A 90° lead traces an ellipse of area π·1·(A/π) = A, where A is the area listed for
            // the current frequency.
            var f = Curves.Frame(Curves.Sine(1, area[set[^1]] / Math.PI, 90));    // loop area ≈ area[f]
            f.Activity = activity;
            ctl.OnMeasurement(f);
        }

        // Engaging applies 100 Hz first (area 5) and tries 50 (4, worse). It then climbs 200 (8),
        // 500 (12) and 1000 (11, worse), and steps back to 500.
        ctl.SetEngaged(true);
        for (int k = 0; k < 30 && !ctl.IsSettled; k++) Frame("Stable");
        // The Stable frame breaks the run of opens, so only two consecutive opens precede the
        // assertion.
        foreach (var a in new[] { "OpenCircuit", "Stable", "OpenCircuit", "OpenCircuit" }) Frame(a);
        Assert.True(ctl.IsSettled);                          // a lift takes three opens in a row
        // This third consecutive open counts as a lift and sends the controller back to 100 Hz.
        Frame("OpenCircuit");

        Assert.Equal(new[] { 100, 50, 200, 500, 1000, 500, 100 }, set.Select(f => (int)f));
        Assert.False(ctl.IsSettled || ctl.IsSearching);
    }

    [Theory]
    [InlineData(20000, new[] { 5000, 7500, 10000 })]             // holds everywhere: climbs to the ceiling
    [InlineData(7500, new[] { 5000, 7500, 10000, 7500 })]        // 10 V won't settle: back one rung
    [InlineData(3000, new[] { 5000, 4000, 3000 })]               // 5 V won't settle: ramps down until one does
    [InlineData(500, new[] { 5000, 4000, 3000, 2000, 1000 })]    // never settles: stops at the 1 V floor
    public void Auto_voltage_settles_on_the_highest_rung_the_part_holds(int holdsUpToMv, int[] applied)
    {
        var set = new List<WelvalixTestVoltage>();
        var ctl = new WelvalixAutoVoltageController(set.Add);
        ctl.SetHomeVoltage(WelvalixTestVoltage.V5);
        // Engaging applies the home voltage first, so set is not empty when the first frame reads
        // set[^1].
        ctl.SetEngaged(true);

        // Frames report Stable while the applied rung is at or below holdsUpToMv and Varying above
        // it. The loop stops once settled, or after 200 frames.
        for (int k = 0; k < 200 && !ctl.IsSettled; k++)
            ctl.OnMeasurement(new SignatureCapture { Activity = (int)set[^1] <= holdsUpToMv ? "Stable" : "Varying" });
        // Three opens in a row count as a lift, which restores the 5 V home voltage, the last
        // entry expected.
        for (int k = 0; k < 3; k++) ctl.OnMeasurement(new SignatureCapture { Activity = "OpenCircuit" });

        Assert.Equal(applied.Append(5000), set.Select(v => (int)v));
    }
}
