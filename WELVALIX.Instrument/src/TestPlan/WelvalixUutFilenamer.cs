/*
 * Builds a suggested .uut path next to the plan file from the board name, the serial and a UTC
 * stamp, replacing characters the platform forbids in file names.
 */
namespace WELVALIX.Instrument.TestPlan;

using System.Globalization;
using System.Text;

/// <summary>
/// Suggests a save-as filename for a <see cref="WelvalixUutFile"/>. The board-name segment aids
/// readability at a glance; the timestamp keeps files unique per second.
/// </summary>
public static class WelvalixUutFilenamer
{
    /// <summary>
    /// File extension of the UUT format, including the dot.
    /// </summary>
    public const string UutExt = ".uut";

    /// <summary>
    /// Returns the same directory as <paramref name="planPath"/> (its directory component; if there
    /// is none it is treated as empty, so the result is just the file name), with file
    /// <c>&lt;SanitisedBoardName&gt;_&lt;SanitisedSerial&gt;_&lt;UTC→second&gt;.uut</c>.
    /// Deterministic for a fixed <paramref name="boardName"/>, <paramref name="serial"/> and
    /// <paramref name="utcNow"/>; the directory follows this machine's path semantics. Composes the
    /// full path.
    /// <para>
    /// <paramref name="boardName"/> is trimmed and sanitised the same way as the serial
    /// (<see cref="Sanitise"/>, invalid chars → <c>'_'</c>) and falls back to
    /// <c>"unknown"</c> when it is null, empty, or whitespace.
    /// </para>
    /// </summary>
    public static string Suggest(string planPath, string boardName, string serial, DateTime utcNow)
    {
        // GetDirectoryName gives "" for a bare file name and null for a root or null path; both
        // become "", so Path.Combine yields just the file name.
        var Dir = Path.GetDirectoryName(planPath) ?? "";
        var SanitisedName = string.IsNullOrWhiteSpace(boardName)
            ? "unknown"
            : Sanitise(boardName.Trim());
        // The DateTime is formatted as given and Z is added literally, so it must already be UTC.
        // Hyphens keep ':' out of the name; for example, 14:03:07 becomes T14-03-07Z.
        var Stamp = utcNow.ToString("yyyy-MM-dd'T'HH-mm-ss'Z'", CultureInfo.InvariantCulture);
        // The serial is neither trimmed nor defaulted. Board "Main/CPU" with serial "" gives
        // "Main_CPU__<stamp>.uut".
        return Path.Combine(Dir, SanitisedName + "_" + Sanitise(serial) + "_" + Stamp + UutExt);
    }

    /// <summary>
    /// Replaces each character in <see cref="Path.GetInvalidFileNameChars"/> with <c>'_'</c>.
    /// Order preserved; all other characters are kept, so valid names pass through untouched.
    /// </summary>
    public static string Sanitise(string serial)
    {
        // The invalid set depends on the running OS, so one name can sanitise differently on
        // Windows and Linux.
        var Invalid = Path.GetInvalidFileNameChars();
        var Sb = new StringBuilder(serial.Length);
        foreach (var C in serial)
            Sb.Append(Array.IndexOf(Invalid, C) >= 0 ? '_' : C);
        return Sb.ToString();
    }
}
