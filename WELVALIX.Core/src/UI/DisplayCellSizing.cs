/*
 * Answers whether a module id belongs to a fixed set of modules that size themselves to their own
 * content. HugsContent is a plain case-insensitive set lookup; any id outside the set, and null,
 * reads as false.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Marks which Display-HUB modules self-size (width AND height hug their
/// own rendered content) rather than stretch-filling their parent slot.
/// </summary>
public static class DisplayCellSizing
{
    /// <summary>
    /// True if <paramref name="moduleId"/> is a module whose rendered content
    /// owns its own size (case-insensitive); null → false.
    /// </summary>
    public static bool HugsContent(string moduleId) =>
        moduleId != null && HugModuleIds.Contains(moduleId);

    /// <summary>
    /// Ids are matched whole, so a shared prefix such as "spa." on its own does not match.
    /// </summary>
    private static readonly HashSet<string> HugModuleIds =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "ctl503.collector-supply",
            "ctl503.step-generator",
            "ctl503.device-type-standard",
            "ctl503.device-type-fet",
            "ctl503.device-type-other",
            "ctl503.live-data",
            "spa.source",
            "spa.input",
            "spa.sample-rate",
            "spa.averaging",
            "spa.x-axis",
            "spa.y-axis",
            "spa.cal",
            "dmm.control",
            "welvalix.signature-gen",
        };
}
