/*
 * Encodes the text and writes one word to every address in the inclusive range, padding the rest
 * with zero words.
 */
namespace WELVALIX.Instrument.Driver;

/// <summary>
/// Writes text across the EEPROM words <c>startWord</c>..<c>endWord</c>
/// (inclusive); words past the text are written as zero. Refuses to write
/// below the user area.
/// </summary>
public static class EepromTextWriter
{
    public const uint UserAreaStart = 0x80;

    /// <returns>The number of words written.</returns>
    public static int Write(Action<uint, ushort> writeWord, string text, uint startWord, uint endWord)
    {
        if (writeWord == null)
            throw new ArgumentNullException(nameof(writeWord));
        // The lower-bound check runs before the empty-range check and before encoding, so a low
        // start throws even when nothing would be written.
        if (startWord < UserAreaStart)
            throw new InvalidOperationException(
                $"EEPROM write refused: startWord 0x{startWord:X4} is in the FTDI-reserved region (< 0x{UserAreaStart:X4}).");
        if (endWord < startWord)
            return 0;

        ushort[] words = EepromTextEncoder.Encode(text);
        int written = 0;
        // Every address in the range is written, so zeros overwrite any longer earlier text. Text
        // words beyond endWord are never written, and a completed call returns endWord - startWord
        // + 1.
        for (uint address = startWord; address <= endWord; address++)
        {
            int offset = (int)(address - startWord);
            ushort word = offset < words.Length ? words[offset] : (ushort)0;
            writeWord(address, word);
            written++;
        }
        return written;
    }
}
