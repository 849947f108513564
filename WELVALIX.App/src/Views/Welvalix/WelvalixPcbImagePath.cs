/*
 * Turns an image reference stored in a plan into a file path. Plan images are copied into the
 * images/ folder beside the plan file and stored by file name; a reference that could not be
 * copied is kept as the original path. The first candidate that exists wins.
 */
using System.IO;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Resolves a plan's PCB image reference against the plan file's folder.
/// </summary>
public static class WelvalixPcbImagePath
{
    /// <summary>
    /// Full path of the image: an absolute reference as is, else &lt;plan dir&gt;/images/&lt;ref&gt;,
    /// else &lt;plan dir&gt;/&lt;ref&gt;. Null when none of these files exists.
    /// </summary>
    public static string? Resolve(string relative, string planPath)
    {
        if (string.IsNullOrEmpty(relative)) return null;
        if (Path.IsPathRooted(relative)) return File.Exists(relative) ? relative : null;
        var dir = Path.GetDirectoryName(planPath) ?? "";
        var inImages = Path.Combine(dir, WELVALIX.Instrument.TestPlan.WelvalixPlanFolder.ImagesSubdir, relative);
        if (File.Exists(inImages)) return inImages;
        var beside = Path.Combine(dir, relative);
        return File.Exists(beside) ? beside : null;
    }
}
