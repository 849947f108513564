/*
 * Decides whether a PCB image must be loaded again. It reloads when no bitmap is loaded or no
 * loaded path is recorded, and otherwise only when the requested path differs from the loaded one.
 */
using System.IO;

namespace WELVALIX.Instrument.TestPlan;

/// <summary>Pure decision helper for the PCB image reload guard. A path equal
/// (case-insensitively) to the one already loaded is treated as
/// already-loaded; any other path triggers a reload.</summary>
/// <remarks>
/// The "same path" test is purely textual. <c>File.Exists</c> has no bearing
/// on the decision — the caller is expected to have validated the file first.
/// </remarks>
public static class WelvalixPcbImageLoadDecision
{
    /// <summary>Should the caller load <paramref name="requestedFull"/>?
    /// <para>True if any of:</para>
    /// <list type="bullet">
    /// <item>No bitmap is loaded (<paramref name="hasBitmap"/> is false).</item>
    /// <item><paramref name="loadedFull"/> is null or empty.</item>
    /// <item>The path differs (case-insensitively) from
    ///       <paramref name="loadedFull"/>.</item>
    /// </list></summary>
    public static bool ShouldReload(string requestedFull, string loadedFull, bool hasBitmap)
    {
        if (!hasBitmap) return true;

        // Empty loaded path == "this isn't a real image" marker — reload.
        if (string.IsNullOrEmpty(loadedFull)) return true;

        // The comparison is ordinal and ignores case, so "C:\Boards\A.PNG" and "c:\boards\a.png"
        // count as the same. A relative path, or different separators for the same file, count as
        // different and cause a reload.
        return !string.Equals(requestedFull, loadedFull, StringComparison.OrdinalIgnoreCase);
    }
}
