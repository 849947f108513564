/*
 * Compares intended and read-back calibration text two ways: an ordinal string test, and parsing
 * both through WelvalixCalibration and comparing the results. It passes only when both agree.
 * Because EepromTextDecoder drops zero bytes, the zero-filled tail of the user area reads back as
 * nothing, which is what lets an exact string match happen.
 */
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Cal;

/// <summary>
/// Write + read-back integrity verification for the calibration EEPROM.
/// The only way to tell a good flash from a silently-wrong one is to read
/// the EEPROM back after writing and compare.
///
/// Two layers (they catch different failures and BOTH must pass):
///   1. byte-identity — the read-back text must equal the intended text
///      character-for-character (catches a truncated/garbled write even if
///      the value still happens to parse);
///   2. semantic round-trip — both texts are decoded through the SAME
///      production decoder everything else uses
///      (<see cref="WelvalixCalibration.LoadFromText"/>) and the resulting
///      calibrations compared (catches bytes that reconstruct a wrong
///      calibration).
/// </summary>
public static class WelvalixCalEepromVerify
{
    /// <summary>
    /// Compare the text that was intended to be written with the text read
    /// back from EEPROM. Returns (ok, detail) where <c>detail</c> names the
    /// failing layer, so a tester can report it verbatim.
    /// </summary>
    public static (bool Ok, string Detail) Check(string intendedText, string readBackText)
    {
        bool byteMatch = string.Equals(readBackText, intendedText, StringComparison.Ordinal);

        var intended = WelvalixCalibration.LoadFromText(intendedText);
        var readBack = WelvalixCalibration.LoadFromText(readBackText);
        // Both texts are parsed on every call, even when the strings already match, so the
        // semantic layer is always evaluated.
        bool semanticMatch = WelvalixCalibration.AreEqual(intended, readBack);

        if (byteMatch && semanticMatch)
            return (true, "written + read-back verified: bytes identical and the production decoder reconstructs the same calibration");

        // The pass case is tested first, so reaching here with a semantic match means only the
        // bytes differ. Every case with a semantic mismatch falls through to the last message.
        if (semanticMatch && !byteMatch)
            return (false, "read-back bytes DIFFER though they decode to the same calibration (padding / formatting?): EEPROM suspect, not trusted");

        return (false, "read-back MISMATCH: the production decoder reconstructs a DIFFERENT calibration; EEPROM not trusted");
    }
}
