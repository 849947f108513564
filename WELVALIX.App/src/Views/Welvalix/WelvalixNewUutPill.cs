/*
 * Supplies the label, image, module id and tooltip to the shared test-plan action pill. As its
 * action, it starts a new UUT test document (.uut) from the plan open on the pill's instrument.
 */
using Avalonia.Controls;
using System.Threading.Tasks;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Pill that starts a new UUT test document (.uut) from the open plan — <see cref="WelvalixTestPlanFileService.NewUutAsync"/>.
/// </summary>
public sealed class WelvalixNewUutPill : WelvalixTestPlanActionPill
{
    public WelvalixNewUutPill(string instrumentId) : base(
        instrumentId,
        label: "New Test",
        iconFilename: "new_UUT.png",
        moduleId: "welvalix.uut-new",
        tooltip: "Start a new per-board test (.uut) from the open test plan: enter the board's serial, then test it in Auto Test.")
    {
    }

    protected override Task InvokeAsync(TopLevel topLevel)
        => WelvalixTestPlanFileService.NewUutAsync(topLevel, _instrumentId);
}
