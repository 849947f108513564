/*
 * Composes a session file name from the instrument, a device part and a UTC stamp, choosing
 * between the serial and the COM port by a validity check.
 */
namespace WELVALIX.Core.Comms;

using System.Globalization;
using System.Linq;

/// <summary>
/// Build canonical JSONL session filenames of the form
///     {instrument}_{serial-or-COMn}_{utc-compact}.jsonl
/// e.g. <c>Fluke5502A_ABC123_20260430T143022Z.jsonl</c>. The serial is used when it
/// is 1–20 letters or digits; otherwise the COM port is used.
///
/// Kept pure (no static clock) so tests can pin the timestamp
/// and exercise the serial vs COM-fallback path deterministically.
/// </summary>
public static class SessionFilenameBuilder
{
    public static string Build(string instrument, string? serialId, int comPort, DateTime utcNow)
    {
        // For example, 2026-04-30 14:30:22 formats as 20260430T143022Z; the Z is written whatever
        // the DateTime's Kind is.
        var stamp = utcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var device = IsValidSerial(serialId) ? serialId! : $"COM{comPort}";
        return $"{instrument}_{device}_{stamp}.jsonl";
    }

    /// <summary>
    /// ABC-123 fails because of its hyphen, as does any serial over 20 characters, and both fall
    /// back to COM{comPort}.
    /// </summary>
    private static bool IsValidSerial(string? serial)
        => !string.IsNullOrEmpty(serial)
           && serial!.Length <= 20
           && serial.All(char.IsLetterOrDigit);
}
