/*
 * Turns the paths of the open plan and the open unit-under-test file into bare file names for
 * display, with the None text when there is nothing to show.
 */
using System.IO;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>Names for the info strip's PLAN FILE / UUT FILE lines: the file name
    /// (no path) of the live plan while a UUT is open, else the editor's saved plan,
    /// and the open .uut on its own line. "(none)" when there's nothing.</summary>
    public static class WelvalixInfoStripNames
    {
        public const string None = "(none)";

        /// <summary>The open .ept's file name (no path), or "(none)". A UUT's plan wins;
        /// otherwise it is the editor's saved plan.</summary>
        public static string PlanFile(string? planSourcePath, string? uutPlanRef, bool uutOpen)
        {
            // While a UUT is open, the editor path is ignored even if the UUT has no plan
            // reference, and the line then shows None; for example, uutOpen with "plans/board.ept"
            // shows "board.ept".
            var p = (uutOpen ? uutPlanRef : planSourcePath) ?? "";
            return string.IsNullOrEmpty(p) ? None : Path.GetFileName(p);
        }

        /// <summary>The open .uut's file name (no path), or "(none)".</summary>
        public static string UutFile(string? uutPath, bool uutOpen)
            => uutOpen && !string.IsNullOrEmpty(uutPath) ? Path.GetFileName(uutPath)! : None;
    }
}
