/*
 * A one-column ribbon is always compact; otherwise only sections whose Width is "half", ignoring
 * case.
 */
using WELVALIX.Core.Instruments;

namespace WELVALIX.Core.UI;

public static class RibbonCompactPolicy
{
    public static bool IsCompact(int ribbonColumnCount, TileDef section)
    {
        if (ribbonColumnCount <= 1)
            return true;

        return string.Equals(section.Width, "half", StringComparison.OrdinalIgnoreCase);
    }
}
