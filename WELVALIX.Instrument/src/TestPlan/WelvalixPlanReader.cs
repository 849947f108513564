/*
 * Picks the reader for a saved plan from its first non-whitespace character. After either reader
 * runs, the result is passed through WelvalixPinOrder.NormalizeInPlace before it is returned.
 * IsJsonFormat gives the same JSON-or-legacy answer but streams the file only up to that
 * character.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Format-agnostic .welvalix.ept loader. <see cref="Load"/> sniffs the first character — '{' (after
/// optional whitespace) means native JSON (v1); otherwise the legacy EPT text.
/// </summary>
public static class WelvalixPlanReader
{
    /// <summary>Loads a plan, sniffing its format. Null when unreadable/unrecognised.</summary>
    public static WelvalixPlanFile? Load(string path)
    {
        string text;
        try { text = File.ReadAllText(path); }
        catch { return null; }

        string head = text.TrimStart();
        if (head.Length == 0) return null;

        char first = head[0];
        if (first == '{')
        {
            // A results (UUT) JSON file is not a plan.
            if (WelvalixUutSniffer.IsUutJson(text)) return null;
            // The JSON reader can return null, and that null is still handed to NormalizeInPlace
            // and then returned.
            var file = WelvalixPlanJsonReader.Load(path);                 // native JSON
            WelvalixPinOrder.NormalizeInPlace(file);
            return file;
        }
        // Anything whose first character is not '{' goes to the legacy reader, with no further
        // check on the text.
        var legacy = WelvalixLegacyEptReader.Load(path);                  // legacy raw text
        WelvalixPinOrder.NormalizeInPlace(legacy);
        return legacy;
    }

    /// <summary>
    /// Classifies a saved file by its first non-whitespace character: '{' → JSON; anything
    /// else → legacy. Mirrors <see cref="Load"/>; no full parse, just the leading character.
    /// </summary>
    public static bool IsJsonFormat(string path)
    {
        try
        {
            using var sr = new StreamReader(path);
            // skip leading whitespace, read the first significant char.
            int ch;
            // Read returns -1 at end of file, so an empty or whitespace-only file gives false,
            // matching Load's null for the same input.
            do
            {
                ch = sr.Read();
            } while (ch != -1 && char.IsWhiteSpace((char)ch));
            return ch == '{';
        }
        catch { return false; }
    }
}
