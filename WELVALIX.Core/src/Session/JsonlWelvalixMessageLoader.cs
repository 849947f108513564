/*
 * Reads a message log line by line, passes each line to WelvalixMessage.FromJsonLine, and keeps the
 * non-null results in file order.
 */
using WELVALIX.Core.Comms;

namespace WELVALIX.Core.Session;

public static class JsonlWelvalixMessageLoader
{
    // Loads every message from a JSONL file. The file is opened with
    // FileShare.ReadWrite so it can be read while another writer still
    // has it open.
    //
    // Lines that fail to parse are skipped — matches the per-line
    // error-tolerance idiom in JsonlSessionLoader.
    public static IReadOnlyList<WelvalixMessage> LoadFile(string path)
    {
        List<WelvalixMessage> list = [];
        // A missing file gives an empty list rather than an exception.
        if (!File.Exists(path)) return list;

        using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using StreamReader sr = new(fs);
        string? line;
        while ((line = sr.ReadLine()) is not null)
        {
            // Every line is passed whole, blank ones included. Whatever FromJsonLine returns null
            // for is dropped.
            WelvalixMessage? m = WelvalixMessage.FromJsonLine(line);
            if (m is not null) list.Add(m);
        }
        return list;
    }
}
