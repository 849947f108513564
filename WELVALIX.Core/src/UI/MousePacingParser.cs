/*
 * Turns a free-text pacing tag into one of the three MousePacing presets, trimming and
 * lower-casing it first so " Slow " matches slow.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Maps descriptor <c>pacing</c> strings ("fast" / "normal" / "slow") to a
/// concrete <see cref="MousePacing"/> preset.
/// </summary>
public static class MousePacingParser
{
    /// <summary>
    /// Parse a pacing tag (case-insensitive, whitespace-tolerant). Unknown or
    /// missing tags fall through to <see cref="MousePacing.Fast"/>.
    /// </summary>
    public static MousePacing Parse(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
        {
            return MousePacing.Fast;
        }

        // An unknown tag such as "medium" gets the same Fast preset as the explicit fast case, so
        // no tag raises an error.
        return tag.Trim().ToLowerInvariant() switch
        {
            "slow"   => MousePacing.Slow,
            "normal" => MousePacing.Normal,
            "fast"   => MousePacing.Fast,
            _        => MousePacing.Fast,
        };
    }
}
