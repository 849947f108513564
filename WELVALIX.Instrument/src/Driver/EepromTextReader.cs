/*
 * Calls the word reader once per address, from start through end inclusive in ascending order,
 * then decodes the result. An exception from the reader propagates and no partial text is
 * returned.
 */
namespace WELVALIX.Instrument.Driver;

/// <summary>
/// Reads the EEPROM words <paramref name="start"/>..<paramref name="end"/>
/// (inclusive) through a word reader and decodes them as text.
/// </summary>
public static class EepromTextReader
{
    public static string Read(Func<uint, ushort> readAt, uint start, uint end)
    {
        if (end < start)
            return string.Empty;

        // Inclusive range, so 0x80..0x3FF reads 896 words.
        var words = new ushort[(int)(end - start) + 1];
        for (uint address = start; address <= end; address++)
            words[(int)(address - start)] = readAt(address);
        return EepromTextDecoder.Decode(words);
    }
}
