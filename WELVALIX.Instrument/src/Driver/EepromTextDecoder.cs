/*
 * Unpacks 16-bit EEPROM words into characters, low byte then high. Each byte maps straight to the
 * char of the same code, and every zero byte is dropped wherever it appears, so a zero-filled tail
 * after the text vanishes.
 */
using System.Text;

namespace WELVALIX.Instrument.Driver;

/// <summary>
/// Turns EEPROM words back into text: each word carries two characters,
/// low byte first; NUL bytes are skipped.
/// </summary>
public static class EepromTextDecoder
{
    public static string Decode(IReadOnlyList<ushort> words)
    {
        if (words.Count == 0)
            return string.Empty;

        var sb = new StringBuilder(words.Count * 2);
        foreach (ushort word in words)
        {
            byte low = (byte)(word & 0xFF);
            byte high = (byte)((word >> 8) & 0xFF);
            if (low != 0)
                sb.Append((char)low);
            if (high != 0)
                sb.Append((char)high);
        }
        return sb.ToString();
    }
}
