using WELVALIX.Core.Layouts;

namespace WELVALIX.Core.Layouts.Welvalix;

/// <summary>
/// The WELVALIX-100 makeup's Action Strip group separators — its RENDER layout, NOT a
/// serialised shape.
///
/// Exactly four pills end a group: <c>"epic.connect"</c>,
/// <c>"welvalix.auto-freeze"</c>, <c>"welvalix.uut-update"</c> and <c>"welvalix.file-menu"</c>,
/// so Connect stands alone in its own group.
/// </summary>
public static class WelvalixActionStripLayout
{
    /// <summary>
    /// The Action Strip group-boundary set — "does a group break follow this
    /// pill".
    /// </summary>
    public static bool GroupBreakAfter(string moduleId) => moduleId switch
    {
        "epic.connect"    => true,   // ── End Connect after ──
        "welvalix.auto-freeze" => true,   // ── End freeze cycle after ──
        "welvalix.uut-update"  => true,   // ── End UUT update after ──
        "welvalix.file-menu"   => true,   // ── and beside File ──
        _                 => false,
    };
}
