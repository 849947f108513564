/*
 * Supplies the label, image, module id and tooltip to the shared test-plan action pill. As its
 * action, it opens an existing UUT test document (.uut); the file service asks whether to continue
 * or retest one that already has results.
 */
using Avalonia.Controls;
using System.Threading.Tasks;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Pill that opens an existing UUT test document (.uut) — <see cref="WelvalixTestPlanFileService.OpenUutAsync"/>.
/// </summary>
public sealed class WelvalixOpenUutPill : WelvalixTestPlanActionPill
{
    public WelvalixOpenUutPill(string instrumentId) : base(
        instrumentId,
        label: "Open Test",
        iconFilename: "open_UUT.png",
        moduleId: "welvalix.uut-open",
        tooltip: "Open a per-board test (.uut) to continue it or to retest a repaired board; its test plan opens with it.")
    {
    }

    protected override Task InvokeAsync(TopLevel topLevel)
        => WelvalixTestPlanFileService.OpenUutAsync(topLevel, _instrumentId);
}
