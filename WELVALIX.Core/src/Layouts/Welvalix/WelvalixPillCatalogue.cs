/*
 * The WELVALIX100's own pill kinds: the module ids MainDisplayView renders in the Action Strip and
 * the Info Strip. The Action Strip order is the catalogue order, grouped as the strip's dividers
 * expect: mode pills ending with Auto Freeze, the test pills ending with UUT update, then the four
 * file pills that the compact strip folds into one File menu (Open Test and New Test for a .uut,
 * Open Plan and New Plan for an .ept). The Info Strip kinds show the open documents and the
 * calibration status.
 */
namespace WELVALIX.Core.Layouts.Welvalix;

public static class WelvalixPillCatalogue
{
    public static IReadOnlyList<PillKind> KindsFor() =>
    [
        new PillKind(ChannelTag: null, ModuleId: "welvalix.basic", DefaultLabel: "Basic") { Container = "actionStrip" },
        new PillKind(ChannelTag: null, ModuleId: "welvalix.compare", DefaultLabel: "Compare") { Container = "actionStrip" },
        new PillKind(ChannelTag: null, ModuleId: "welvalix.auto-freeze", DefaultLabel: "Auto Freeze") { Container = "actionStrip" },
        new PillKind(ChannelTag: null, ModuleId: "welvalix.mode-author", DefaultLabel: "Author") { Container = "actionStrip" },
        new PillKind(ChannelTag: null, ModuleId: "welvalix.mode", DefaultLabel: "Test") { Container = "actionStrip" },
        new PillKind(ChannelTag: null, ModuleId: "welvalix.prev-pin", DefaultLabel: "Prev Pin") { Container = "actionStrip" },
        new PillKind(ChannelTag: null, ModuleId: "welvalix.uut-update", DefaultLabel: "Update From Plan") { Container = "actionStrip" },
        new PillKind(ChannelTag: null, ModuleId: "welvalix.uut-open", DefaultLabel: "Open Test") { Container = "actionStrip" },
        new PillKind(ChannelTag: null, ModuleId: "welvalix.uut-new", DefaultLabel: "New Test") { Container = "actionStrip" },
        new PillKind(ChannelTag: null, ModuleId: "welvalix.open-test", DefaultLabel: "Open Plan") { Container = "actionStrip" },
        new PillKind(ChannelTag: null, ModuleId: "welvalix.new-test", DefaultLabel: "New Plan") { Container = "actionStrip" },
        new PillKind(ChannelTag: null, ModuleId: "welvalix.plan-name", DefaultLabel: "Plan") { Container = "infoStrip" },
        new PillKind(ChannelTag: null, ModuleId: "welvalix.uut-name", DefaultLabel: "UUT") { Container = "infoStrip" },
        new PillKind(ChannelTag: null, ModuleId: "welvalix.serial", DefaultLabel: "Serial") { Container = "infoStrip" },
        new PillKind(ChannelTag: null, ModuleId: "welvalix.cal-status", DefaultLabel: "Cal") { Container = "infoStrip" },
    ];
}
