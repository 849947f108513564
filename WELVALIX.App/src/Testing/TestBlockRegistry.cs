/*
 * Maps names that UI test scripts use to runnable test blocks. A fixed table of eight entries,
 * each with a key, display name, async run delegate taking the harness and aliases, is indexed
 * once into one lookup that Find consults.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.App.Testing;

public sealed class TestBlockEntry
{
    public string Key { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>
    /// The default Run completes at once, so an entry built without a delegate runs as a no-op.
    /// </summary>
    public Func<UiTestHarness, System.Threading.Tasks.Task> Run { get; init; } =
        static _ => System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// Extra names a test script may use for this block. The canonical
    /// <see cref="Key"/> always resolves as well.
    /// </summary>
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Resolves block keys and aliases, case-insensitively and ignoring
/// surrounding whitespace, to the test blocks they name.
/// </summary>
public static class TestBlockRegistry
{
    /// <summary>
    /// This order is what All exposes; it has no effect on lookup.
    /// </summary>
    public static IReadOnlyList<TestBlockEntry> All { get; } = new[]
    {
        new TestBlockEntry
        {
            Key = "block1", DisplayName = "Connection", Run = UiTestSuite.Block1_Connection,
            Aliases = new[] { "connection" },
        },
        new TestBlockEntry
        {
            Key = "block2", DisplayName = "HV Enable", Run = UiTestSuite.Block2_HvEnable,
            Aliases = new[] { "hv" },
        },
        new TestBlockEntry
        {
            Key = "block3", DisplayName = "DUT Selection", Run = UiTestSuite.Block3_DutSelection,
            Aliases = new[] { "dut" },
        },
        new TestBlockEntry
        {
            Key = "block4", DisplayName = "Sweep Execution", Run = UiTestSuite.Block4_SweepExecution,
            Aliases = new[] { "sweep" },
        },
        new TestBlockEntry
        {
            Key = "block5", DisplayName = "Results Viewer", Run = UiTestSuite.Block5_ResultsViewer,
            Aliases = new[] { "results" },
        },
        new TestBlockEntry
        {
            Key = "block6", DisplayName = "Cursors", Run = UiTestSuite.Block6_Cursors,
            Aliases = new[] { "cursors" },
        },
        new TestBlockEntry
        {
            Key = "block7", DisplayName = "Export", Run = UiTestSuite.Block7_Export,
            Aliases = new[] { "export" },
        },
        new TestBlockEntry
        {
            Key = "block8", DisplayName = "Right-click popups",
            Run = UiTestSuite.Block8_BottomRibbonRightClick,
            Aliases = new[] { "rightclick", "popups", "bottomribbon" },
        },
    };

    /// <summary>
    /// Initialised after All because static initialisers run in textual order and BuildIndex reads
    /// All.
    /// </summary>
    private static readonly Dictionary<string, TestBlockEntry> _byName = BuildIndex();

    private static Dictionary<string, TestBlockEntry> BuildIndex()
    {
        var by = new Dictionary<string, TestBlockEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var block in All)
        {
            by[block.Key] = block;
            // Keys and aliases share one namespace and are set through the indexer, so a name
            // listed twice maps to the later entry instead of throwing.
            foreach (var alias in block.Aliases)
                by[alias] = block;
        }
        return by;
    }

    /// <summary>
    /// Only outer whitespace is trimmed: " hv " finds block2 but "h v" does not, and null counts as
    /// blank.
    /// </summary>
    public static TestBlockEntry? Find(string name) =>
        string.IsNullOrWhiteSpace(name) ? null : _byName.TryGetValue(name.Trim(), out var e) ? e : null;
}
