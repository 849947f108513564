/*
 * Names the help manual the help dock renders. MainWindow finds the file inside the nearest help/
 * folder above the executable.
 */
namespace WELVALIX.App.Views;

/// <summary>Where the in-app help comes from.</summary>
public static class HelpResources
{
    /// <summary>File name of the manual inside help/: one heading per help anchor the app pushes.</summary>
    public static string ManualFilename => "WELVALIX_Manual.md";
}
