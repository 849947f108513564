/*
 * Validates a string, then packs it into 16-bit words as the inverse of EepromTextDecoder.
 */
namespace WELVALIX.Instrument.Driver;

/// <summary>
/// Packs text into EEPROM words, two characters per word, low byte first.
/// An odd-length text gets a zero high byte in its last word.
/// </summary>
public static class EepromTextEncoder
{
    public static ushort[] Encode(string text)
    {
        text ??= "";

        // Both checks run over the whole text before any packing, so a bad character throws with
        // nothing produced. Null is treated as empty and gives zero words.
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] > 0xFF)
                throw new ArgumentException(
                    $"cal text char '{text[i]}' (U+{(int)text[i]:X4}) at index {i} is above 0xFF and cannot be packed into one EEPROM byte.",
                    nameof(text));
            if (text[i] == '\0')
                throw new ArgumentException(
                    $"cal text contains an embedded NUL at index {i}; the decoder skips NULs, so it would not round-trip.",
                    nameof(text));
        }

        // Rounds up: 5 characters need 3 words, and the last word holds the fifth character in its
        // low byte and 0 above it.
        int wordCount = (text.Length + 1) / 2;
        var words = new ushort[wordCount];
        for (int w = 0; w < wordCount; w++)
        {
            byte low = (byte)text[w * 2];
            byte high = w * 2 + 1 < text.Length ? (byte)text[w * 2 + 1] : (byte)0;
            words[w] = (ushort)((high << 8) | low);
        }
        return words;
    }
}
