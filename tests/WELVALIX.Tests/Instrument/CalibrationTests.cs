// Calibration: cal text to the stand-in's EEPROM and back, word packing, parsing, verify,
// report, cert ID, two-point DAC fit and trim.
using WELVALIX.Instrument.Cal;
using WELVALIX.Instrument.Driver;
using WELVALIX.Instrument.Models;

namespace WELVALIX.Tests.Instrument;

[Collection(StandIn.Collection)]
public class CalibrationTests
{
    [Fact]
    public void Cal_text_is_programmed_to_the_eeprom_read_back_and_verified()
    {
        using var ftdi = new FtdiDevice();
        ftdi.Open(0);
        string Read() => ftdi.ReadEepromText(FtdiDevice.CalUserAreaStart, FtdiDevice.CalUserAreaEnd);
        var factory = Read();
        try
        {
            var cal = WelvalixCalibration.LoadFromText(factory);
            // Values taken from the factory text: serial WX100001, and 998.7 ohms stored for the
            // nominal 1000-ohm point.
            Assert.Equal(("WX100001", 998.7), (cal.Serial, cal.TrueResistances[1000]));
            Assert.True(WelvalixCalCertId.IsValid(cal.CalCertId));
            // The seeded Random makes the generated cert ID repeatable. "0123ABIO" is expected to
            // fail validation.
            cal.CalCertId = WelvalixCalCertId.Generate(new Random(7));
            Assert.True(WelvalixCalCertId.IsValid(cal.CalCertId) && !WelvalixCalCertId.IsValid("0123ABIO"));
            var text = WelvalixCalText.Serialize(cal);

            Assert.Equal(896, ftdi.WriteEepromText(text));
            var readBack = Read();

            // Check passes only when the read-back bytes are identical to what was written and
            // parse to the same calibration.
            Assert.True(WelvalixCalEepromVerify.Check(text, readBack).Ok);
            Assert.Equal(cal.CalCertId, WelvalixCalibration.LoadFromText(readBack).CalCertId);
        }
        finally
        {
            // The factory text is restored even when an assert above fails, so later tests see the
            // original EEPROM.
            ftdi.WriteEepromText(factory);
        }
        Assert.Equal(factory, Read());
        ftdi.Close();
        // Once the device is closed, writing is expected to throw IOException.
        Assert.Throws<IOException>(() => ftdi.WriteEepromText(factory));
    }

    [Fact]
    public void Eeprom_text_writer_pads_with_zeros_and_refuses_reserved_words_and_unpackable_text()
    {
        var image = Enumerable.Range(0x80, 16).ToDictionary(a => (uint)a, _ => (ushort)0xFFFF);   // an older, longer text

        // Writing "abc" across 0x80..0x83 packs two bytes per word, low byte first. That gives
        // 0x80 = 'b'<<8 | 'a' = 0x6261 and 0x81 = 0x0063. The words 0x82 and 0x83 are zero-padded
        // and 0x84 keeps its old 0xFFFF, so the call returns 4 words.
        Assert.Equal(4, EepromTextWriter.Write((a, w) => image[a] = w, "abc", 0x80, 0x83));

        Assert.Equal(new ushort[] { 0x6261, 0x0063, 0, 0, 0xFFFF }, Enumerable.Range(0x80, 5).Select(a => image[(uint)a]));
        Assert.Equal("abc", EepromTextReader.Read(a => image[a], 0x80, 0x83));
        Assert.Equal("AB=\xE9", EepromTextDecoder.Decode(EepromTextEncoder.Encode("AB=\xE9")));
        // A range starting at 0x7F is refused. So are text outside single-byte characters, such as
        // the euro sign, and an embedded NUL. A Latin-1 character such as é round-trips.
        Assert.Throws<InvalidOperationException>(() => EepromTextWriter.Write((_, _) => { }, "x", 0x7F, 0x90));
        Assert.Throws<ArgumentException>(() => EepromTextEncoder.Encode("\u20AC"));
        Assert.Throws<ArgumentException>(() => EepromTextEncoder.Encode("a\0b"));
    }

    [Fact]
    public void Cal_text_parse_rules_and_derived_adc_coefficients()
    {
        // Keys and values are trimmed. "serial=SN=1" splits on the first '=', giving "SN=1". A
        // line with no '=' is ignored, and \r\n and \n endings are accepted together.
        var cal = WelvalixCalibration.LoadFromText("Calibration date = 2024-03-18 14:05\r\nserial=SN=1\r\nDAC@10V=40000\nDAC@-10V=x\n" +
            "ADC0@10V=3000\nADC0@-10V=1000\nADC1@10V=1000\nADC1@-10V=3000\n1Kohm=998.5\n2Kohm=-1\nno equals sign\n" +
            "DCBIAS@10V=2948\nDCBIAS@-10V=1148\n");

        Assert.Equal(("2024-03-18 14:05", "SN=1"), (cal.CalibrationDate, cal.Serial));
        // 40000 comes out as 32767, and the unparsable "x" comes out as 0.
        Assert.Equal((32767, 0), (cal.DacAt10V, cal.DacAtNeg10V));
        // ADC0 spans 20 V over codes 1000 to 3000, so the gain is 20 / 2000 = 0.01, and the offset
        // is the negated midpoint code, -2000.
        Assert.Equal(0.01, cal.Adc0Gain, 1e-12);
        Assert.Equal(-2000.0, cal.Adc0Offset, 1e-6);
        Assert.Equal((1.0, 0.0), (cal.Adc1Gain, cal.Adc1Offset));      // inverted anchors: neutral
        // The negative 2Kohm value falls back to its nominal 2000, while 998.5 is kept.
        Assert.Equal((998.5, 2000.0), (cal.TrueResistances[1000], cal.TrueResistances[2000]));
        Assert.True(WelvalixCalibration.AreEqual(cal, WelvalixCalibration.LoadFromText(WelvalixCalText.Serialize(cal))));
    }

    [Theory]
    [InlineData("DAC@10V=100\n", true, "verified")]
    [InlineData("DAC@10V=100\n\n", false, "DIFFER")]
    [InlineData("DAC@10V=101\n", false, "MISMATCH")]
    public void Eeprom_verify_needs_identical_bytes_and_the_same_calibration(string readBack, bool ok, string word)
    {
        // The same calibration followed by an extra blank line still fails with DIFFER, because
        // the bytes are not identical. A changed value gives MISMATCH.
        var (got, detail) = WelvalixCalEepromVerify.Check("DAC@10V=100\n", readBack);

        Assert.Equal(ok, got);
        Assert.Contains(word, detail);
    }

    [Fact]
    public void Cal_report_marks_points_outside_the_threshold_as_fail()
    {
        var cal = new WelvalixCalibration { Serial = "A1 /7", DacAt10V = 28949 };
        // Error is signed relative to the target. 10.004 against 10 gives +0.0400 %. The zero
        // target is reported as 0.400 mV instead, and -1 against -1 gives +0.0000 %.
        var points = new[] { new WelvalixCalVerifyPoint("+10 V", 10, 10.004), new WelvalixCalVerifyPoint("0 V", 0, 0.0004),
            new WelvalixCalVerifyPoint("-1 V", -1, -1) };

        var good = WelvalixCalReport.Build(cal, points, "DMM", "2025-09-14 10:00");
        // Adding -10.01 against -10 gives (-10.01 - -10) / -10 = +0.1000 %, which fails the whole
        // report.
        var bad = WelvalixCalReport.Build(cal, points.Append(new("-10 V", -10, -10.01)).ToList(), "DMM", "d");

        Assert.Contains("| +10 V |    28949 |", good);
        Assert.Contains("+0.0400 % |", good);
        Assert.Contains("0.400 mV |", good);                       // a zero target reads in mV
        Assert.Contains("+0.0000 % |", good);                      // exactly on a negative target
        Assert.DoesNotContain("-+", good);
        Assert.Contains("**Result: PASS**", good);
        Assert.Contains("+0.1000 %  FAIL", bad);
        Assert.Contains("**Result: FAIL**", bad);
        // The space and the slash in "A1 /7" each become an underscore, and a missing cert gives
        // NOCERT.
        Assert.Equal("WELVALIX_Cal_A1__7_NOCERT", WelvalixCalReport.FileStem(cal));
    }

    [Fact]
    public void Two_point_fit_and_one_code_trim_bring_the_dac_onto_its_target()
    {
        // The board's supply: 976 at 0 V, 2797.3 codes per volt; the meter reads 0.2 % high.
        static double Supply(int code) => (code - 976) / 2797.3;
        int pos = 28949, neg = -26997;
        // Both meter readings carry the same 0.2 % gain error.
        double measPos = Supply(pos) * 1.002, measNeg = Supply(neg) * 1.002;
        Assert.True(WelvalixTwoPointDacCal.IsFittable(measPos, measNeg) && WelvalixTwoPointDacCal.IsPlausibleReading(measPos, 10));

        // The fit on the meter readings puts 5 V near 976 + 5 × 2797.3 / 1.002 ≈ 14935. The true
        // supply needs about 976 + 13986.5 ≈ 14962, so the trim has to close a gap of roughly 28
        // codes.
        int code = WelvalixTwoPointDacCal.CodeForVoltage(pos, measPos, neg, measNeg, 5.0);
        // VoltsPerCode and SlopeSign come from the true supply: about 1 / 2797.3 V per code, with
        // a positive slope.
        double perCode = WelvalixDacTrim.VoltsPerCode(pos, Supply(pos), neg, Supply(neg));
        int sign = WelvalixDacTrim.SlopeSign(pos, Supply(pos), neg, Supply(neg));
        int steps = 0;
        // The loop steps one code at a time until Step returns 0, giving up after 100 steps.
        for (int s; (s = WelvalixDacTrim.Step(Supply(code), 5.0, perCode, sign)) != 0 && steps < 100; steps++) code += s;

        Assert.InRange(steps, 1, 99);
        Assert.InRange(Supply(code) - 5.0, -perCode / 2, perCode / 2);
        // 0.996 is 0.004 below 1.0, more than half of 0.005. On a falling slope that means
        // stepping down by one code.
        Assert.Equal(-1, WelvalixDacTrim.Step(0.996, 1.0, 0.005, -1));       // falling slope: step down to rise
        // 0.002 below the target is inside half of 0.005, so no step is taken.
        Assert.Equal(0, WelvalixDacTrim.Step(0.998, 1.0, 0.005));           // inside half an LSB
        // Equal readings of 1.0 at both codes cannot be fitted, so the positive code, 100, is
        // returned.
        Assert.Equal(100, WelvalixTwoPointDacCal.CodeForVoltage(100, 1.0, 200, 1.0, 5.0));   // no fit: the positive code
    }
}
