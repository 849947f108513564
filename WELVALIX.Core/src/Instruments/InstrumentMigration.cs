/*
 * Normalises instrument type names that persisted experiments may still carry from older builds,
 * so descriptor lookup and the display card see one current name.
 */
namespace WELVALIX.Core.Instruments;

public static class InstrumentMigration
{
    /// <summary>
    /// Maps a legacy in-process SPA type name onto its current name. No legacy in-process SPA
    /// names are known to this program, so every name, "DISPLAY" included, passes through as given.
    /// </summary>
    public static string RemapLegacyInProcessSpa(string instrument) => instrument;
}
