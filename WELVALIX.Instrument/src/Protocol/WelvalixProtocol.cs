/*
 * Wire format for the instrument. Commands are streams of 8-byte register-write records with a
 * seeded 16-bit checksum. Streamed data arrives as 520-byte packets: three header words, 64
 * samples of two 32-bit ADC readings, and a checksum word over everything before it. DecodePacket
 * applies the averager and calibration and sets ChecksumValid. ConvertToSignature then turns the
 * two calibrated channels into voltage and current arrays.
 */
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Protocol;

public static class WelvalixProtocol
{
    /// <summary>
    /// 520 = 6 header + 64 × 8 sample bytes + 2 checksum bytes.
    /// </summary>
    public const int PacketSize = 520;
    public const int SamplesPerCycle = 64;
    public const int HeaderBytes = 6;
    public const int SampleBytes = 8;
    public const int ChecksumBytes = 2;
    public const byte RegControl = 0x01;
    public const byte RegDcOutputValue = 0x03;
    public const byte RegDacAmplitude = 0x04;
    public const byte RegDacOffset = 0x05;
    public const byte RegTestVoltage = 0x06;
    public const byte RegResistance = 0x08;
    public const byte RegSampleSize = 0x0A;
    public const byte RegSamplesPerPt = 0x0B;
    public const byte RegCyclesPerMsg = 0x0C;
    public const byte RegFrequency = 0x0E;
    public const byte RegMuxSignal = 0x10;
    public const byte RegMuxCommon = 0x11;
    public const byte RegDcBiasActive = 0x14;
    public const byte RegDcBiasIdle = 0x15;
    public const byte RegDcBiasMode = 0x16;
    public const byte RegDcBiasSlew = 0x17;
    public const byte RegCalOffset = 0x1E;
    public const byte RegCalData = 0x1F;

    public const int CtrlStop = 4;
    public const int CtrlDcDisabled = 8;
    public const int CtrlGainHigh = 32;
    public const int CtrlDcOutput = 16;
    public const int CtrlCalSync = 8192;

    /// <summary>
    /// Added into every command record's checksum in BuildRegisterWriteBatch.
    /// </summary>
    private const int CommandChecksumSeed = 21845;

    public static WelvalixRawSamples DecodePacket(byte[] data, WelvalixCalibration cal, int averager)
    {
        // Short or missing packets yield zeroed sample arrays.
        if (data is null || data.Length < PacketSize)
            return new WelvalixRawSamples
            {
                Adc0 = new double[SamplesPerCycle],
                Adc1 = new double[SamplesPerCycle],
                RawAdc0 = new double[SamplesPerCycle],
                RawAdc1 = new double[SamplesPerCycle],
            };

        // An averager of zero or less is treated as 1, so samples are not divided by zero.
        double avg = averager > 0 ? averager : 1.0;
        ushort house0 = ReadBE16(data, 0);
        ushort house1 = ReadBE16(data, 2);
        ushort house2 = ReadBE16(data, 4);

        var raw = new WelvalixRawSamples
        {
            Adc0 = new double[SamplesPerCycle],
            Adc1 = new double[SamplesPerCycle],
            RawAdc0 = new double[SamplesPerCycle],
            RawAdc1 = new double[SamplesPerCycle],
            House0 = house0,
            House1 = house1,
            House2 = house2,
        };

        // The packet checksum starts with the three header words and is completed by the sample
        // words in the loop below.
        int sum = house0 + house1 + house2;

        int sampleOffset = HeaderBytes;
        for (int i = 0; i < SamplesPerCycle; i++)
        {
            ushort s0Hi = ReadBE16(data, sampleOffset);
            ushort s0Lo = ReadBE16(data, sampleOffset + 2);
            ushort s1Hi = ReadBE16(data, sampleOffset + 4);
            ushort s1Lo = ReadBE16(data, sampleOffset + 6);
            sum += s0Hi + s0Lo + s1Hi + s1Lo;

            // Shifting the high word into an int makes the result a signed 32-bit value: a high
            // word of 0x8000 or more gives a negative sample.
            int rawSample0 = (s0Hi << 16) | s0Lo;
            int rawSample1 = (s1Hi << 16) | s1Lo;

            raw.RawAdc0[i] = rawSample0 / avg;
            raw.RawAdc1[i] = rawSample1 / avg;
            // The calibration offset is added to the averaged count before the gain is applied.
            raw.Adc0[i] = (raw.RawAdc0[i] + cal.Adc0Offset) * cal.Adc0Gain;
            raw.Adc1[i] = (raw.RawAdc1[i] + cal.Adc1Offset) * cal.Adc1Gain;

            sampleOffset += SampleBytes;
        }

        // The checksum word sits right after the samples: 6 + 64 × 8 = 518.
        ushort chk = ReadBE16(data, 518);
        // Example: if all 16-bit words sum to 0x1_2345, only 0x2345 is compared.
        raw.ChecksumValid = (ushort)(sum & 0xFFFF) == chk;

        return raw;
    }

    public static SignatureCapture ConvertToSignature(
        WelvalixRawSamples raw,
        double trueResistance,
        WelvalixTestVoltage voltage,
        WelvalixResistance resistance,
        WelvalixTestFrequency frequency,
        int muxChannel)
    {
        int n = raw.Adc0.Length;
        var sig = new SignatureCapture
        {
            Voltages = new double[n],
            Currents = new double[n],
            TestVoltage = voltage,
            Resistance = resistance,
            Frequency = frequency,
            MuxChannel = muxChannel,
        };

        for (int i = 0; i < n; i++)
        {
            // Voltage is taken from ADC1; current is the ADC1−ADC0 difference divided by the
            // resistance, and it stays 0 when the resistance is zero or negative.
            sig.Voltages[i] = raw.Adc1[i];
            sig.Currents[i] = trueResistance > 0
                ? (raw.Adc1[i] - raw.Adc0[i]) / trueResistance
                : 0.0;
        }
        return sig;
    }

    public static byte[] BuildRegisterWriteBatch(byte startAddr, uint[] values)
    {
        if (values is null) throw new ArgumentNullException(nameof(values));

        var buf = new byte[values.Length * 8];
        for (int i = 0; i < values.Length; i++)
        {
            // The high address byte always has 0x80 set; consecutive values go to consecutive
            // addresses from startAddr.
            byte addrHi = (byte)(((startAddr + i) >> 8) | 0x80);
            byte addrLo = (byte)((startAddr + i) & 0xFF);
            uint v = values[i];
            byte b0 = (byte)(v >> 24);
            byte b1 = (byte)(v >> 16);
            byte b2 = (byte)(v >> 8);
            byte b3 = (byte)v;

            // Sum of the seed, the address word and the two value words, kept to 16 bits. Example:
            // address 0x06 with value 1000 adds 0x8006, 0x0000 and 0x03E8 to the seed.
            int checksum = (CommandChecksumSeed + ((addrHi << 8) | addrLo) + ((b0 << 8) | b1) + ((b2 << 8) | b3)) & 0xFFFF;

            int off = i * 8;
            buf[off] = addrHi;
            buf[off + 1] = addrLo;
            buf[off + 2] = b0;
            buf[off + 3] = b1;
            buf[off + 4] = b2;
            buf[off + 5] = b3;
            buf[off + 6] = (byte)(checksum >> 8);
            buf[off + 7] = (byte)(checksum & 0xFF);
        }
        return buf;
    }

    /// <summary>
    /// Big-endian: first byte high. No bounds check; callers check the length first.
    /// </summary>
    private static ushort ReadBE16(byte[] buf, int offset)
        => (ushort)((buf[offset] << 8) | buf[offset + 1]);
}
