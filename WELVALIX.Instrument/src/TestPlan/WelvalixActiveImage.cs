/*
 * Maps a plan to the id and path of the one image to draw under the canvas, without changing the
 * plan. Every caller that passes the same plan gets the same pair.
 */
namespace WELVALIX.Instrument.TestPlan;


/// <summary>
/// Project-level active-image resolver (ADR_AI_0004 — multi-image plans).
///
/// An .asaplan v=2 may carry several <see cref="WelvalixPlanImage"/> photos of the
/// same DUT; exactly one is <see cref="WelvalixPlanFile.ActiveImageId"/>-active and
/// rendered as the underlay. Pins / components / dimensions are project-level
/// and image-independent.
///
/// Resolution rule (deterministic, used by every caller):
///   1. If <c>ActiveImageId</c> is set AND refers to an image still in
///      <c>Images</c> → that image.
///   2. Else → <c>Images[0]</c> (first, by document order).
///   3. Empty <c>Images</c> (v=1 model-only, or a image-less v=2) →
///      <c>("", "")</c> — the canvas then renders no underlay.
///
/// This never mutates the plan; <c>ActiveImageId</c> is persisted solely by
/// the explicit Image Library set-active / add / delete operations
/// (ADR_AI_0004 §1.3 — never a side-effect of plain navigation).
///
/// Free of WPF so the dotnet-test net8.0 cell can exercise it.
/// </summary>
public static class WelvalixActiveImage
{
    /// <summary>
    /// Resolve the effective (id, path) of the plan's active image.
    /// </summary>
    public static (string Id, string Path) Resolve(WelvalixPlanFile plan)
    {
        // A null plan is handled like an image-less one, so callers need no null check before
        // using the returned pair.
        if (plan == null || plan.Images.Count == 0)
        {
            return ("", "");
        }
        if (!string.IsNullOrEmpty(plan.ActiveImageId))
        {
            // List.Find returns the first match using a case-sensitive ordinal comparison, so if
            // two images share the active id the earlier one in Images wins. An id that matches
            // nothing falls through to Images[0], not to the empty pair.
            var named = plan.Images.Find(i => i.Id == plan.ActiveImageId);
            if (named != null)
            {
                return (named.Id, named.Path);
            }
        }
        // Missing / dangling ActiveImageId under-determines → first image.
        return (plan.Images[0].Id, plan.Images[0].Path);
    }
}
