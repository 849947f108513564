/*
 * Represents the point-marker toggle as the ints 0 and 1, with text for its button.
 */
namespace WELVALIX.Core.UI;

public static class MarkerMode
{
    public const int Off = 0;
    public const int On = 1;

    /// <summary>
    /// Any value other than On, such as 5, advances to On.
    /// </summary>
    public static int NextMode(int current) => current == On ? Off : On;

    /// <summary>
    /// Anything but 1 collapses to Off.
    /// </summary>
    public static int Normalize(int value) => value == On ? On : Off;

    public static string Glyph(int mode) => mode switch
    {
        On => "POINTS:ON",
        _ => "POINTS:OFF",
    };

    public static bool ShowMarkers(int mode, bool traceFlag, int pointCount) => mode == On;
}
