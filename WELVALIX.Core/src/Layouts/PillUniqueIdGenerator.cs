/*
 * Produces pill ids from a new Guid's "N" format, which is 32 lowercase hex digits without
 * hyphens. It keeps only the first eight digits and prefixes them with "p_".
 */
namespace WELVALIX.Core.Layouts;

/// <summary>
/// Mints the stable per-instance pill IDs: <c>"p_"</c> followed by 8
/// lowercase hex characters (e.g. <c>"p_a3f7b2c1"</c>).
///
/// This is the ONE formatter for that format, so "where does a unique id
/// come from" never has two answers.
/// </summary>
public static class PillUniqueIdGenerator
{
    /// <summary>
    /// Generate a fresh <c>p_</c>-prefixed 8-hex-char ID.
    /// </summary>
    public static string Generate()
    {
        // 8 hex chars = 32 bits from a fresh Guid's leading run (16^8 ≈ 4.3e9,
        // far more than this app's pill count).
        string hex = Guid.NewGuid().ToString("N")[..8];
        return "p_" + hex;
    }
}
