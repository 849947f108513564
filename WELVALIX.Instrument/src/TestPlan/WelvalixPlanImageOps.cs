/*
 * Finds and removes plan images by working on the Images list directly, keeping ActiveImageId
 * pointing at an image that still exists.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Pure helpers for the v2 image set: finding and removing images — without
/// tripping the <see cref="WelvalixPlanFile.PcbImagePath"/> alias, which would
/// mis-handle a plan that has zero or several images. Kept here (beside the
/// model) so the UI logic lives with the file format and is exercised by the
/// tests.
/// </summary>
public static class WelvalixPlanImageOps
{
    /// <summary>
    /// Returns the first image whose Path equals the given one ignoring case, or null for a null
    /// list or no match.
    /// </summary>
    public static WelvalixPlanImage? FindByPath(IEnumerable<WelvalixPlanImage>? images, string? path)
        => images?.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Remove an image by id (no-op for an unknown id). If it was the active
    /// image, switch to the first remaining one, or to no image ("") when it was
    /// the last — the operator then points-and-clicks to pick a new active image.
    /// </summary>
    public static bool Remove(WelvalixPlanFile? plan, string? id)
    {
        if (plan is null || string.IsNullOrEmpty(id)) return false;
        int ix = plan.Images.FindIndex(i => i.Id == id);
        if (ix < 0) return false;
        plan.Images.RemoveAt(ix);

        // Pins and probes whose ImageRef named the removed image are left untouched; only the
        // image list and the active id change.
        if (plan.ActiveImageId == id)
            plan.ActiveImageId = plan.Images.Count > 0 ? plan.Images[0].Id : "";
        return true;
    }
}
