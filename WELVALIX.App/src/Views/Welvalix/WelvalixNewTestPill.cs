/*
 * Supplies the label, image, module id and tooltip to the shared test-plan action pill. As its
 * action, it creates a new, empty test plan for the pill's instrument.
 */
using WELVALIX.App.Welvalix;
using Avalonia.Controls;
using System.Threading.Tasks;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Pill that creates a NEW, empty test plan (.ept) — <see cref="WelvalixTestPlanFileService.NewAsync"/>.
/// Shares chrome and button styling with the other test-plan action pills via
/// <see cref="WelvalixTestPlanActionPill"/>.
/// </summary>
public sealed class WelvalixNewTestPill : WelvalixTestPlanActionPill
{
    public WelvalixNewTestPill(string instrumentId) : base(
        instrumentId,
        label: "New Plan",
        iconFilename: "new_EPT.png",
        moduleId: "welvalix.new-test",
        tooltip: "Create a new, empty test plan (.ept) for a board type. Add pins and components in Edit mode, then learn their golden signatures in Capture.")
    {
    }

    /// <summary>
    /// Returns the NewAsync task unchanged, passing the top-level window and this pill's instrument
    /// id.
    /// </summary>
    protected override Task InvokeAsync(TopLevel topLevel)
        => WelvalixTestPlanFileService.NewAsync(topLevel, _instrumentId);
}
