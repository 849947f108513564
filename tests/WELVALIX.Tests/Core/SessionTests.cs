// Session utilities - the JSONL measurement loader, file navigation, the one-shot move of
// legacy sessions/ files into results/<folder>/, and session file naming.
using WELVALIX.Core.Comms;
using WELVALIX.Core.Session;

namespace WELVALIX.Tests.Core;

public sealed class SessionTests
{
    [Fact]
    public void JsonlSessionLoaderKeepsMeasurementRecordsInOrder()
    {
        using var tmp = new TempDir();
        var path = tmp.Sub("system_1.jsonl");
        File.WriteAllLines(path,
        [
            """{"t":10,"type":"measurement","ch1_current":0.5,"ch1_range":3,"ch1_stable":true}""",
            "",
            "{ not json",
            """{"t":11,"type":"configReply","ch1_current":1}""",
            """{"t":12,"type":"measurement","ch1_stable":"true"}""",
            """{"t":13,"type":"measurement","ch1_current":0.25,"ch1_stable":1,"ch2_current":0.1,"ch2_range":2,"ch2_stable":false}""",
        ]);

        // Only t=10 and t=13 are kept: the blank line, the broken JSON, the configReply and the
        // t=12 record are dropped. At t=13, ch1_stable 1 reads as false, the missing ch1_range
        // reads as 0, and the ch2 fields fill the trailing arguments.
        Assert.Equal(
            [new SpaReplayPoint(10, 0.5, 3, true), new SpaReplayPoint(13, 0.25, 0, false, 0.1, 2, false)],
            JsonlSessionLoader.LoadFile(path));
        // A missing file gives an empty list, not an exception.
        Assert.Empty(JsonlSessionLoader.LoadFile(tmp.Sub("missing.jsonl")));
    }

    [Fact]
    public void JsonlLoadersSkipALineOfAnotherShapeAndKeepTheRest()
    {
        using var tmp = new TempDir();
        var path = tmp.Sub("system_2.jsonl");
        File.WriteAllLines(path,
        [
            "[1]",
            """{"t":1,"type":5}""",
            """{"t":"2","type":"measurement","ch1_current":0.5}""",
            """{"t":3,"type":"measurement","ch1_current":0.25}""",
        ]);

        // The measurement loader keeps the record whose t is a string, using 0 for t, while the
        // message loader below drops it. Both skip the array line and the record whose type is a
        // number.
        Assert.Equal([new SpaReplayPoint(0, 0.5, 0, false), new SpaReplayPoint(3, 0.25, 0, false)], JsonlSessionLoader.LoadFile(path));
        Assert.Equal([3L], JsonlWelvalixMessageLoader.LoadFile(path).Select(m => m.T));
    }

    /// <summary>
    /// Index 0 is the newest file. Previous moves to an older, higher index and Next to a newer
    /// one, each stopping at the end. First jumps to the oldest (count-1) and Last to the newest
    /// (0). An empty list gives -1, and with no current file (-1), First gives 0.
    /// </summary>
    [Theory]
    [InlineData(0, 2, FileNavAction.Next, -1)]
    [InlineData(5, -1, FileNavAction.First, 0)]
    [InlineData(5, 2, FileNavAction.Previous, 3)]
    [InlineData(5, 2, FileNavAction.Next, 1)]
    [InlineData(5, 2, FileNavAction.First, 4)]
    [InlineData(5, 2, FileNavAction.Last, 0)]
    [InlineData(5, 4, FileNavAction.Previous, 4)]
    [InlineData(5, 0, FileNavAction.Next, 0)]
    public void NavigatorMovesThroughANewestFirstList(int count, int current, FileNavAction action, int expected)
        => Assert.Equal(expected, SessionFileNavigator.Navigate(count, current, action));

    [Fact]
    public void ResultsMigrationMovesLegacySessionsByInstrumentType()
    {
        using var tmp = new TempDir();
        var sessions = tmp.Sub("sessions");
        var results = tmp.Sub("results");
        Directory.CreateDirectory(sessions);
        Directory.CreateDirectory(Path.Combine(results, "dmm_default"));
        const string dmm = """{"t":1,"type":"measurement","instrumentType":"dmm"}""";
        File.WriteAllLines(Path.Combine(sessions, "system_a.jsonl"), [dmm, dmm]);
        File.WriteAllLines(Path.Combine(sessions, "system_b.jsonl"), [dmm, """{"instrumentType":"relay"}"""]);
        File.WriteAllLines(Path.Combine(sessions, "system_c.jsonl"), ["""{"type":"configReply"}"""]);
        File.WriteAllLines(Path.Combine(sessions, "system_d.jsonl"), [dmm]);
        File.WriteAllText(Path.Combine(results, "dmm_default", "system_d.jsonl"), "kept");
        File.WriteAllLines(Path.Combine(sessions, "other.jsonl"), [dmm]);

        // Three files move: system_a, whose lines all say dmm, goes to dmm_default; system_b with
        // mixed types and system_c with none go to _unsorted. system_d stays because its target
        // already exists, and other.jsonl, the one file not named system_*, is left.
        Assert.Equal(3, SessionResultsMigration.Migrate(sessions, results));

        Assert.True(File.Exists(Path.Combine(results, "dmm_default", "system_a.jsonl")));
        Assert.True(File.Exists(Path.Combine(results, "_unsorted", "system_b.jsonl")));
        Assert.True(File.Exists(Path.Combine(results, "_unsorted", "system_c.jsonl")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(results, "dmm_default", "system_d.jsonl")));
        Assert.Equal(["other.jsonl", "system_d.jsonl"], Directory.GetFiles(sessions).Select(Path.GetFileName).Order());
        // A second run moves nothing, and a missing sessions folder gives 0.
        Assert.Equal(0, SessionResultsMigration.Migrate(sessions, results));
        Assert.Equal(0, SessionResultsMigration.Migrate(tmp.Sub("none"), results));
    }

    /// <summary>
    /// A serial with a hyphen, one of 21 characters, or no serial falls back to COM plus the port
    /// number, here COM3. The UTC time is written as yyyyMMddTHHmmssZ.
    /// </summary>
    [Theory]
    [InlineData("ABC123", "WELVALIX100_ABC123_20260430T143022Z.jsonl")]
    [InlineData("ABC-123", "WELVALIX100_COM3_20260430T143022Z.jsonl")]
    [InlineData("123456789012345678901", "WELVALIX100_COM3_20260430T143022Z.jsonl")]
    [InlineData(null, "WELVALIX100_COM3_20260430T143022Z.jsonl")]
    public void SessionFilenameUsesAValidSerialElseTheComPort(string? serial, string expected)
        => Assert.Equal(expected,
            SessionFilenameBuilder.Build("WELVALIX100", serial, 3, new DateTime(2026, 4, 30, 14, 30, 22, DateTimeKind.Utc)));
}
