/*
 * Maps graph text-size modes between index, config string and scale multiplier. The same index
 * selects from Multipliers and Names, so the two arrays must keep the same order and length.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Shared canonical text-size options for interactive graph controls.
/// Neutral home for <see cref="Multipliers"/> (axis labels / key text scale);
/// dropdown labels stay UI-local.
/// </summary>
public static class GraphTextSizes
{
    /// <summary>Index for "large".</summary>
    public const int DefaultMode = 3;

    /// <summary>
    /// Multiplier table — xsmall(0)/small(1)/normal(2)/large(3).
    /// </summary>
    public static readonly double[] Multipliers = { 0.82, 1.0, 1.18, 1.36 };

    /// <summary>
    /// StringToMode lowercases its input, so "Large" maps to 3. Unknown strings and out-of-range
    /// indices both fall back to small (multiplier 1.0), which differs from DefaultMode, large.
    /// </summary>
    private static readonly string[] Names = { "xsmall", "small", "normal", "large" };

    /// <summary>Maps mode index → config string. Defaults to "small" on out-of-range input.</summary>
    public static string ModeToString(int mode) =>
        mode >= 0 && mode < Names.Length ? Names[mode] : "small";

    /// <summary>Maps mode string → index; defaults to small (1) for unknown values.</summary>
    public static int StringToMode(string? name) => name?.ToLowerInvariant() switch
    {
        "xsmall" => 0,
        "small"  => 1,
        "normal" => 2,
        "large"  => 3,
        _        => 1
    };
}
