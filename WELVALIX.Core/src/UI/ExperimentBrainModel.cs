namespace WELVALIX.Core.UI;

/// <summary>
/// The module-type split: which module-types in an experiment's module-list
/// are DRIVEN live by a Brain and which are replay/static consumers.
/// </summary>
/// <remarks>
/// Kept UI-free so a headless test can pin the classification without a
/// WinForms host, a Brain, or a database.
/// </remarks>
public static class ExperimentBrainModel
{
    /// <summary>Module-types DRIVEN live by a Brain. Only CTL503 today.</summary>
    private static readonly HashSet<string> BrainDriven =
        new(StringComparer.OrdinalIgnoreCase) { "CTL503" };

    /// <summary>
    /// True iff <paramref name="instrumentType"/> is a Brain-driven client.
    /// Case-insensitive; null/empty → false.
    /// </summary>
    public static bool IsBrainDriven(string? instrumentType)
        => !string.IsNullOrEmpty(instrumentType) && BrainDriven.Contains(instrumentType);
}
