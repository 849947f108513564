/*
 * Builds the byte streams sent to the instrument, each as 8-byte register-write records from
 * WelvalixProtocol.BuildRegisterWriteBatch. Build returns five batches in order: zero the calibration
 * pair, set control with DAC amplitude and offset, set the test voltage, set resistance and
 * sampling, then the mux block. BuildStreamStartSequence does similar setup as single-register
 * writes. BuildDcOutput writes all 32 registers from address 0 in one batch. BuildStop and
 * BuildKeepaliveRead each return one record. The gain bit and the DAC amplitude both come from the
 * voltage in millivolts and the calibration.
 */
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Protocol;

public static class WelvalixCommandSequence
{
    /// Data nominally in mV DIFFERENTIAL, DAC code in the range 0..MAX-MIN (no offset).
    public static byte[] BuildDcOutput(int scaleNominalMv, int dacCode)
    {
        int control = WelvalixProtocol.CtrlDcOutput;
        // Same 2000 mV gain boundary as ComputeControlBits, so DC output and AC test agree on the
        // gain range.
        if (scaleNominalMv >= 2000)
            control |= WelvalixProtocol.CtrlGainHigh;

        // Indexed by register address and written from address 0, so all 32 registers (0..31) are
        // written; every slot not set below goes out as zero. The result is 32 × 8 = 256 bytes.
        var values = new uint[32];
        values[WelvalixProtocol.RegControl] = (uint)control;
        values[WelvalixProtocol.RegDcOutputValue] = (uint)dacCode;
        values[WelvalixProtocol.RegTestVoltage] = 1000;
        values[WelvalixProtocol.RegResistance] = 100;
        values[WelvalixProtocol.RegSampleSize] = 64;
        values[WelvalixProtocol.RegSamplesPerPt] = 10;
        values[WelvalixProtocol.RegCyclesPerMsg] = 8;
        values[WelvalixProtocol.RegFrequency] = 100;

        return WelvalixProtocol.BuildRegisterWriteBatch(0, values);
    }

    public static IReadOnlyList<byte[]> Build(
        WelvalixTestVoltage voltage,
        WelvalixResistance resistance,
        WelvalixTestFrequency frequency,
        WelvalixCalibration cal)
    {
        if (cal is null) throw new ArgumentNullException(nameof(cal));

        // Two consecutive zeros starting at RegCalOffset also clear RegCalData, the next address.
        byte[] calDisable = WelvalixProtocol.BuildRegisterWriteBatch(
            WelvalixProtocol.RegCalOffset, new uint[] { 0, 0 });
        // The enum's integer value is used directly as millivolts, both here and in the DAC
        // amplitude.
        uint control = ComputeControlBits((int)voltage);
        int dacAmp = ComputeDacAmplitude((int)voltage, cal);
        int dacOff = cal.DacAt0V;
        int deviceVoltage = DeviceVoltageTrigger(voltage);

        // Six values from address 0 land on registers 0..5: control at RegControl (1), amplitude
        // at RegDacAmplitude (4), offset at RegDacOffset (5); the rest are zeroed.
        byte[] controlRegister = WelvalixProtocol.BuildRegisterWriteBatch(
            0,
            new uint[] { 0, control, 0, 0, (uint)dacAmp, (uint)dacOff });

        byte[] testV = WelvalixProtocol.BuildRegisterWriteBatch(
            WelvalixProtocol.RegTestVoltage, new uint[] { (uint)deviceVoltage });

        // Nine values from address 7 cover 7..15: resistance at RegResistance (8), sampling values
        // at 0x0A..0x0C, frequency at RegFrequency (0x0E); the gaps are zero.
        byte[] freqPar = WelvalixProtocol.BuildRegisterWriteBatch(
            7,
            new uint[] {
                0,
                (uint)resistance,
                0,
                (uint)WelvalixSamplingTable.SampleSize(frequency),
                (uint)WelvalixSamplingTable.SamplesPerPoint(frequency),
                (uint)WelvalixSamplingTable.CyclesPerMessage(frequency),
                0,
                (uint)frequency,
                0,
            });

        // Eight values from RegMuxSignal (0x10) zero 0x10..0x16, and the final 5 lands at 0x17,
        // the address named RegDcBiasSlew.
        byte[] mux = WelvalixProtocol.BuildRegisterWriteBatch(
            WelvalixProtocol.RegMuxSignal,
            new uint[] { 0, 0, 0, 0, 0, 0, 0, 5 });

        return new[] { calDisable, controlRegister, testV, freqPar, mux };
    }

    public static byte[] BuildStop()
    {
        return WelvalixProtocol.BuildRegisterWriteBatch(WelvalixProtocol.RegControl, new uint[] { WelvalixProtocol.CtrlStop });
    }

    /// <summary>
    /// Single-register writes of the start sequence. Send before streaming.
    /// </summary>
    public static IReadOnlyList<byte[]> BuildStreamStartSequence(WelvalixCalibration cal)
    {
        if (cal is null) throw new ArgumentNullException(nameof(cal));

        // The amplitude and control bits are fixed at 5000 mV here, not taken from a chosen test
        // voltage.
        int dacAmp = ComputeDacAmplitude(5000, cal);
        int dacOff = cal.DacAt0V;
        uint control5 = ComputeControlBits(5000);

        // Writes go out in list order, so register 14 gets 10 and then 100, and RegResistance gets
        // 100 and then 1000.
        var writes = new[]
        {
            (WelvalixProtocol.RegControl, control5),
            (WelvalixProtocol.RegDacAmplitude, (uint)dacAmp),
            (WelvalixProtocol.RegDacOffset, (uint)dacOff),
            (WelvalixProtocol.RegFrequency, 10u),
            (WelvalixProtocol.RegResistance, 100u),
            (WelvalixProtocol.RegTestVoltage, 200u),
            (WelvalixProtocol.RegTestVoltage, 5000u),
            (WelvalixProtocol.RegSampleSize, 64u),
            (WelvalixProtocol.RegSamplesPerPt, 10u),
            (WelvalixProtocol.RegCyclesPerMsg, 8u),
            (WelvalixProtocol.RegFrequency, 100u),
            (WelvalixProtocol.RegResistance, 1000u),
        };

        var list = new List<byte[]>(writes.Length);
        foreach (var (addr, val) in writes)
            list.Add(WelvalixProtocol.BuildRegisterWriteBatch(addr, new[] { val }));

        return list;
    }

    /// <summary>
    /// Keepalive: 8-byte block read at addr 0x0000.
    /// </summary>
    public static byte[] BuildKeepaliveRead()
    {
        return new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x55, 0x55 };
    }

    /// <summary>
    /// 7.5 V is served by the 15 V setting, other steps as-is.
    /// </summary>
    private static int DeviceVoltageTrigger(WelvalixTestVoltage voltage) => voltage switch
    {
        WelvalixTestVoltage.V7_5  => 15000,
        _                    => (int)voltage,
    };
    /// <summary>
    /// Example: 1000 mV gives 0 and 5000 mV gives CtrlGainHigh (32); the boundary 2000 itself
    /// selects high gain.
    /// </summary>
    private static uint ComputeControlBits(int voltageMv)
    {
        return voltageMv >= 2000
            ? (uint)WelvalixProtocol.CtrlGainHigh
            : 0x00000000u;
    }

    /// <summary>
    /// DAC_AMP = rangeWidth * (voltage / fullScale): up to 1 V the ±1 V range over 1000 mV,
    /// above that the ±10 V range over 10000 mV.
    /// </summary>
    private static int ComputeDacAmplitude(int voltageMv, WelvalixCalibration cal)
    {
        // Zero or negative voltage gives zero amplitude, whatever the calibration.
        if (voltageMv <= 0)
            return 0;

        // Example: 500 mV with DacAt1V − DacAtNeg1V = 4000 gives 2000; 5000 mV with a ±10 V width
        // of 40000 gives 20000. Exactly 1000 mV still uses the ±1 V range.
        return voltageMv <= 1000
            ? (int)Math.Round((cal.DacAt1V - cal.DacAtNeg1V) * (voltageMv / 1000.0))
            : (int)Math.Round((cal.DacAt10V - cal.DacAtNeg10V) * (voltageMv / 10000.0));
    }
}
